using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using ElleTra;

namespace ElleTra.Tests;

public class WireTests
{
    // Two ends of a real WebSocket over a loopback TCP connection.
    static async Task<(Wire Server, Wire Client)> Pair()
    {
        // Port 0 lets the OS pick a free port, so parallel tests do not collide.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        // Stopping the listener leaves the already accepted connection open.
        listener.Stop();
        // The two ends need opposite IsServer roles, because WebSocket masking rules differ by
        // side.
        return (new Wire(WebSocket.CreateFromStream(server.GetStream(), new WebSocketCreationOptions { IsServer = true })),
            new Wire(WebSocket.CreateFromStream(client.GetStream(), new WebSocketCreationOptions())));
    }

    [Fact]
    public async Task JsonMessageComesBackThroughReceiveAndParse()
    {
        var (server, client) = await Pair();
        using (server) using (client)
        {
            // The code travels only as its proof, so the receiving end compares proofs.
            await client.Json(new("join", "123456789", Wire.Proof("ABCD"), "key", Control: true));
            var message = Wire.Parse((await server.Receive())!);
            Assert.Equal(new Message("join", "123456789", Wire.Proof("ABCD"), "key", Control: true), message);
        }
    }

    [Fact]
    public async Task MessageLongerThanMaxThrows()
    {
        var (server, client) = await Pair();
        using (server) using (client)
        {
            await client.Send(new byte[40_000], WebSocketMessageType.Binary);
            // 40,000 bytes exceeds the 32,000 cap passed here, which makes Receive throw instead
            // of returning.
            await Assert.ThrowsAsync<InvalidDataException>(() => server.Receive(32_000));
        }
    }

    [Fact]
    public async Task PeerCloseGivesNull()
    {
        var (server, client) = await Pair();
        using (server) using (client)
        {
            // Not awaited: the close handshake completes only once the server reads the close
            // frame below.
            _ = client.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
            Assert.Null(await server.Receive());
        }
    }

    [Fact]
    public void ParseRefusesBinaryAndOversizedText()
    {
        // A binary frame is refused even when it holds valid JSON.
        Assert.Throws<InvalidDataException>(() => Wire.Parse(new(WebSocketMessageType.Binary, "{\"Type\":\"grant\"}"u8.ToArray())));
        // Text the socket delivers whole can still exceed Parse's own size cap.
        var big = "{\"Type\":\"grant\",\"Text\":\"" + new string('a', 8200) + "\"}";
        Assert.Throws<InvalidDataException>(() => Wire.Parse(new(WebSocketMessageType.Text, System.Text.Encoding.UTF8.GetBytes(big))));
    }

    [Fact]
    public void ProofIgnoresCaseDashesAndSpaces()
    {
        Assert.Equal(Wire.Proof("ABCDEF"), Wire.Proof("ab-cd ef"));
        // Always 64 upper-case hex digits, so proofs compare as plain strings.
        Assert.Matches("^[0-9A-F]{64}$", Wire.Proof("ab-cd ef"));
    }
}
