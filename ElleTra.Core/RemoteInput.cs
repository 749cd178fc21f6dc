using System.Linq;
using System.Text.Json;

namespace ElleTra;

public sealed record RemoteInput(string Type, double X = 0, double Y = 0, int Key = 0,
    bool Down = false, int Button = 0, int Delta = 0);

public sealed record ChatMessage(string Type, string? Text = null);

/// <summary>Mensajes de chat entre visor y host (Kind 2).</summary>
public static class Chat
{
    public const string Capability = "chat-v1";
    public const byte Kind = 2;
    public const int MaxLength = 1000;
    public static readonly TimeSpan SendInterval = TimeSpan.FromMilliseconds(500);
    public static readonly TimeSpan ReceiveInterval = TimeSpan.FromMilliseconds(400);

    /// <summary>Recorta, quita caracteres no imprimibles y valida la longitud. Devuelve null si no queda texto útil.</summary>
    public static string? Clean(string? value)
    {
        // Se rechaza por longitud ANTES de recortar y de depurar.
        if (value == null || value.Length > MaxLength) return null;
        // Fuera los caracteres de control, los de anchura cero, los separadores de línea y párrafo, los de formato bidi
        // (RLO/LRO y los aislantes) y el BOM.
        string clean = new string(value.Where(c => !char.IsControl(c) && c != '\uFEFF'
            && c is not ((>= (char)0x200B and <= (char)0x200F) or (>= (char)0x2028 and <= (char)0x202E)
            or (>= (char)0x2066 and <= (char)0x2069))).ToArray()).Trim();
        // Text made only of spaces or stripped characters becomes null, never an empty message.
        return clean.Length == 0 ? null : clean;
    }

    public static byte[] Encode(ChatMessage message) => JsonSerializer.SerializeToUtf8Bytes(message);

    /// <summary>Devuelve null si el mensaje está vacío, pasa de 8192 bytes o no es JSON válido.</summary>
    public static ChatMessage? Decode(byte[] data)
    {
        try
        {
            // The size cap is checked before parsing, so oversized payloads are never handed to
            // the deserializer. A JSON literal null also yields null.
            return data.Length == 0 || data.Length > 8192
                ? null
                : JsonSerializer.Deserialize<ChatMessage>(data);
        }
        catch (JsonException) { return null; }
    }
}
