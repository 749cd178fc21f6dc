using System.Security.Cryptography;
using ElleTra;

namespace ElleTra.Tests;

public class SecureSessionTests
{
    /// <summary>
    /// Thirty-two hex digits; the viewer tests write the same code with other casing and
    /// separators.
    /// </summary>
    const string Code = "0A1B2C3D4E5F60718293A4B5C6D7E8F9";

    // As MainWindow does: the viewer's key comes in "join", the host's in "grant".
    static (SecureSession Host, SecureSession Viewer) Pair(string hostCode, string viewerCode)
    {
        SecureSession host = new(), viewer = new();
        // Each side takes the other's public key; only the host passes true.
        host.Establish(viewer.PublicKey, hostCode, true);
        viewer.Establish(host.PublicKey, viewerCode, false);
        return (host, viewer);
    }

    [Fact]
    public void FrameAndInputCrossWhenBothHoldTheSameCodeWrittenDifferently()
    {
        // Lower case, dashes and spaces must not change the derived key, or this pairing fails.
        var (host, viewer) = Pair(Code, "0a1b-2c3d 4e5f-6071-8293-a4b5-c6d7-e8f9");
        var frame = viewer.Unprotect(host.Protect(0, [0xFF, 0xD8, 1, 2]));
        Assert.Equal(0, frame.Type);
        Assert.Equal([0xFF, 0xD8, 1, 2], frame.Payload);
        var input = host.Unprotect(viewer.Protect(1, "{}"u8.ToArray()));
        Assert.Equal(1, input.Type);
        Assert.Equal("{}"u8.ToArray(), input.Payload);
    }

    [Fact]
    public void ViewerWithAnotherCodeCannotOpenTheHostsPacket()
    {
        var (host, viewer) = Pair(Code, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");
        // A wrong code must surface as a thrown CryptographicException, never as garbled bytes.
        Assert.ThrowsAny<CryptographicException>(() => viewer.Unprotect(host.Protect(0, [1])));
    }

    [Fact]
    public void ReplayedAndTamperedPacketsAreRefusedAndTheNextGoodOneStillOpens()
    {
        var (host, viewer) = Pair(Code, Code);
        var first = host.Protect(0, [1]);
        viewer.Unprotect(first);
        // A packet already opened once is refused.
        Assert.ThrowsAny<CryptographicException>(() => viewer.Unprotect(first));
        var second = host.Protect(0, [2]);
        var tampered = (byte[])second.Clone();
        // One flipped bit at the end must fail authentication.
        tampered[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => viewer.Unprotect(tampered));
        // Refused packets leave the session usable for later ones.
        Assert.Equal([2], viewer.Unprotect(second).Payload);
    }

    [Fact]
    public void ProtectBeforeEstablishThrows()
    {
        using var session = new SecureSession();
        Assert.Throws<InvalidOperationException>(() => session.Protect(0, [1]));
    }
}
