/*
 * Wraps a WebSocket so whole messages go out one at a time and come back reassembled: Send holds a
 * single-slot semaphore around each send, Receive gathers fragments until the end of the message,
 * and Parse turns a text packet into a Message. Proof hashes the normalized secret with SHA-256
 * into uppercase hex.
 */
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElleTra;

public sealed record Packet(WebSocketMessageType Type, byte[] Data);

/// <summary>Envío serializado y recepción de mensajes completos sobre un WebSocket.</summary>
public sealed class Wire : IDisposable
{
    WebSocket socket; readonly SemaphoreSlim sendLock;
    public Wire(WebSocket socket) { this.socket = socket; sendLock = new(1); }
    public WebSocket Socket => socket;
    public async Task Send(byte[] bytes, WebSocketMessageType type, CancellationToken ct = default)
    { await sendLock.WaitAsync(ct); try { await socket.SendAsync(bytes.AsMemory(), type, true, ct); } finally { sendLock.Release(); } }
    public Task Json(Message m, CancellationToken ct = default) => Send(JsonSerializer.SerializeToUtf8Bytes(m), WebSocketMessageType.Text, ct);

    public async Task<Packet?> Receive(int max = 2000000, CancellationToken ct = default)
    {
        using var stream = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            // A close frame ends receiving with null and drops any fragments already gathered.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // Checked before writing, so the stream never holds more than max bytes; with the
            // default, a message past 2,000,000 bytes throws.
            if (stream.Length + result.Count > max) throw new InvalidDataException("Mensaje demasiado grande.");
            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return new Packet(result.MessageType, stream.ToArray());
    }

    public static Message Parse(Packet p)
    {
        if (p.Type != WebSocketMessageType.Text || p.Data.Length > 8192) throw new InvalidDataException();
        return JsonSerializer.Deserialize<Message>(p.Data) ?? throw new InvalidDataException();
    }

    /// <summary>
    /// Example: " a b-c " becomes "ABC".
    /// </summary>
    public static string NormalizeSecret(string value) => value.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
    public static string Proof(string secret) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeSecret(secret))));
    public void Dispose()
    {
        socket.Abort();
        socket.Dispose();
    }
}
