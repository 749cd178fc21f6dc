/*
 * Sets up an encrypted two-way channel. Each side shares PublicKey, then Establish turns the
 * peer's P-256 key and a shared secret into separate send and receive AES-GCM keys. Establish must
 * run before Protect or Unprotect. Protect numbers each packet with a rising counter, Unprotect
 * rejects any counter not above the last accepted, and Dispose wipes both keys.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ElleTra;

public sealed class SecureSession : IDisposable
{
    private readonly ECDiffieHellman ec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Random per-instance bytes that, with the send counter, make up the 12-byte nonce.
    /// </summary>
    private readonly byte[] prefix = RandomNumberGenerator.GetBytes(4);
    private byte[]? sendKey, receiveKey;
    private ulong sent, received;
    public string PublicKey => Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());

    public void Establish(string remoteKey, string secret, bool host)
    {
        var remote = Convert.FromBase64String(remoteKey);
        if (remote.Length > 256) throw new CryptographicException();
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(remote, out int read);
        // Rejects input with bytes left over after the encoded key, or a key that is not 256 bits.
        if (read != remote.Length || peer.KeySize != 256) throw new CryptographicException();
        var raw = ec.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
        // The normalized secret keys this HMAC, so both sides derive matching keys only when their
        // secrets also match.
        var prk = HMACSHA256.HashData(Encoding.UTF8.GetBytes(Wire.NormalizeSecret(secret)), raw);
        var hostKey = HMACSHA256.HashData(prk, "LANLENOR-REMOTE/1 HOST"u8);
        var viewerKey = HMACSHA256.HashData(prk, "LANLENOR-REMOTE/1 VIEWER"u8);
        // Roles are crossed: the host sends with hostKey, and the viewer receives with hostKey.
        sendKey = host ? hostKey : viewerKey;
        receiveKey = host ? viewerKey : hostKey;
        CryptographicOperations.ZeroMemory(raw);
        CryptographicOperations.ZeroMemory(prk);
    }

    public byte[] Protect(byte kind, byte[] data)
    {
        if (sendKey is null) throw new InvalidOperationException();
        // Layout: counter (0-7, authenticated, not encrypted), nonce (8-19: prefix then counter),
        // tag (20-35), then kind plus data encrypted. For example, 10 data bytes give 47 bytes.
        var packet = new byte[37 + data.Length];
        BinaryPrimitives.WriteUInt64BigEndian(packet, ++sent);
        prefix.CopyTo(packet, 8);
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(12), sent);
        var plain = new byte[data.Length + 1]; plain[0] = kind; data.CopyTo(plain, 1);
        using var gcm = new AesGcm(sendKey, 16);
        gcm.Encrypt(packet.AsSpan(8, 12), plain, packet.AsSpan(36), packet.AsSpan(20, 16), packet.AsSpan(0, 8));
        return packet;
    }

    public (byte Type, byte[] Payload) Unprotect(byte[] packet)
    {
        if (receiveKey is null || packet.Length < 37) throw new CryptographicException();
        var counter = BinaryPrimitives.ReadUInt64BigEndian(packet);
        // The counter is checked before decrypting, but received only advances after the tag
        // verifies, so a forged packet cannot move it.
        if (counter <= received) throw new CryptographicException("Paquete repetido.");
        var plain = new byte[packet.Length - 36];
        using var gcm = new AesGcm(receiveKey, 16);
        // The nonce is read from the packet, so the sender's prefix is the one used.
        gcm.Decrypt(packet.AsSpan(8, 12), packet.AsSpan(36), packet.AsSpan(20, 16), plain, packet.AsSpan(0, 8));
        received = counter;
        return (plain[0], plain[1..]);
    }

    public void Dispose()
    {
        ec.Dispose();
        if (sendKey is not null) CryptographicOperations.ZeroMemory(sendKey);
        if (receiveKey is not null) CryptographicOperations.ZeroMemory(receiveKey);
    }
}
