using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElleTra;

public sealed record Message(string Type,string? Id=null,string? Proof=null,string? PublicKey=null,string? Name=null,string? Text=null,bool Control=false,string? Customer=null,string? WorkOrder=null,string? Reference=null);
public sealed record RemoteInput(string Type,double X=0,double Y=0,int Key=0,bool Down=false,int Button=0,int Delta=0);
public sealed record Packet(WebSocketMessageType Type,byte[] Data);
public sealed class Wire:IDisposable
{
    private WebSocket socket; private readonly SemaphoreSlim sendLock=new(1);
    public Wire(WebSocket socket)=>this.socket=socket;
    public WebSocket Socket=>socket;
    public async Task Send(byte[] bytes,WebSocketMessageType type,CancellationToken ct=default)
    { await sendLock.WaitAsync(ct); try { await socket.SendAsync(bytes.AsMemory(),type,true,ct); } finally { sendLock.Release(); } }
    public Task Json(Message m,CancellationToken ct=default)=>Send(JsonSerializer.SerializeToUtf8Bytes(m),WebSocketMessageType.Text,ct);
    public async Task<Packet?> Receive(int max=2000000,CancellationToken ct=default)
    {
        using var stream=new MemoryStream(); var buffer=new byte[16*1024];
        WebSocketReceiveResult result;
        do { result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),ct); if(result.MessageType==WebSocketMessageType.Close)return null;
            // Checked before writing, so an oversized message throws without buffering past max.
            if(stream.Length+result.Count>max)throw new InvalidDataException("Mensaje demasiado grande."); stream.Write(buffer,0,result.Count);
        } while(!result.EndOfMessage);
        return new Packet(result.MessageType,stream.ToArray());
    }
    public static Message Parse(Packet p)
    {
        // Only text frames of at most 8192 bytes are parsed as control messages.
        if(p.Type!=WebSocketMessageType.Text||p.Data.Length>8192)throw new InvalidDataException();
        return JsonSerializer.Deserialize<Message>(p.Data)??throw new InvalidDataException();
    }
    public static string NormalizeSecret(string value)=>value.Replace("-","").Replace(" ","").Trim().ToUpperInvariant();
    public static string Proof(string secret)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeSecret(secret))));
    public void Dispose(){socket.Abort();socket.Dispose();}
}
public sealed class SecureSession:IDisposable
{
    private readonly ECDiffieHellman ec=ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private byte[]? sendKey,receiveKey;
    private ulong sent,received;
    private readonly byte[] prefix=RandomNumberGenerator.GetBytes(4);
    public string PublicKey=>Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
    public void Establish(string remoteKey,string secret,bool host)
    {
        var otherBytes=Convert.FromBase64String(remoteKey);
        if(otherBytes.Length>256)throw new CryptographicException();
        using var other=ECDiffieHellman.Create();other.ImportSubjectPublicKeyInfo(otherBytes,out var used);
        // Rejects trailing bytes and any curve size other than 256 bits before deriving.
        if(used!=otherBytes.Length||other.KeySize!=256)throw new CryptographicException();
        var shared=ec.DeriveKeyFromHash(other.PublicKey,HashAlgorithmName.SHA256);
        // Mixing the normalized PIN into the shared secret means both ends derive matching keys
        // only when they hold the same PIN.
        var pin=HMACSHA256.HashData(Encoding.UTF8.GetBytes(Wire.NormalizeSecret(secret)),shared);
        var host_=HMACSHA256.HashData(pin,"LANLENOR-REMOTE/1 HOST"u8.ToArray());
        var viewer=HMACSHA256.HashData(pin,"LANLENOR-REMOTE/1 VIEWER"u8.ToArray());
        // Each side sends with its own role's key and receives with the other's, so the two
        // directions never share a key and nonce.
        sendKey=host?host_:viewer;receiveKey=host?viewer:host_;
        CryptographicOperations.ZeroMemory(shared);CryptographicOperations.ZeroMemory(pin);
    }
    public byte[] Protect(byte kind,byte[] data)
    {
        // The counter is pre-incremented, so the first packet carries 1 and passes the receiver's
        // check against its initial 0.
        if(sendKey is null)throw new InvalidOperationException();var n=++sent;
        var payload=new byte[data.Length+1];payload[0]=kind;data.CopyTo(payload,1);
        // Layout: 8-byte counter (also the associated data), 12-byte nonce of a random 4-byte
        // prefix plus the same counter, 16-byte tag, then ciphertext. Overhead is 36 bytes plus
        // the kind byte, e.g. 10 data bytes give 47.
        var output=new byte[37+data.Length];BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(),n);prefix.CopyTo(output,8);BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(12),n);
        using var aes=new AesGcm(sendKey,16);aes.Encrypt(output.AsSpan(8,12),payload,output.AsSpan(36),output.AsSpan(20,16),output.AsSpan(0,8));return output;
    }
    public (byte Kind,byte[] Data) Unprotect(byte[] packet)
    {
        if(receiveKey is null||packet.Length<37)throw new CryptographicException();
        // Replay guard: a packet is accepted only if its counter exceeds the last accepted one, so
        // repeats and out-of-order packets both fail. received advances only after Decrypt
        // succeeds, so a forged packet cannot push the window forward.
        var n=BinaryPrimitives.ReadUInt64BigEndian(packet);if(n<=received)throw new CryptographicException("Paquete repetido.");
        var payload=new byte[packet.Length-36];using var aes=new AesGcm(receiveKey,16);
        aes.Decrypt(packet.AsSpan(8,12),packet.AsSpan(36),packet.AsSpan(20,16),payload,packet.AsSpan(0,8));received=n;return(payload[0],payload[1..]);
    }
    public void Dispose(){ec.Dispose();if(sendKey is not null)CryptographicOperations.ZeroMemory(sendKey);if(receiveKey is not null)CryptographicOperations.ZeroMemory(receiveKey);}
}
