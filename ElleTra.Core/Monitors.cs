using System.Text.Json;

namespace ElleTra;

/// <summary>Un monitor tal como lo enumera el host.</summary>
public sealed record MonitorInfo(int Index, string Name, int Width, int Height, int X, int Y, bool Primary);

public sealed record MonitorMessage(string Type, MonitorInfo[]? Monitors = null, int Index = 0, string? Notice = null);

/// <summary>Elección de pantalla: el host manda la lista; el visor contesta con la que quiere ver.</summary>
public static class Monitors
{
    public const string Capability = "monitors-v1";
    public const byte Kind = 3;

    /// <summary>Tope de monitores en la lista.</summary>
    public const int Max = 16;

    public static byte[] Encode(MonitorMessage message) => JsonSerializer.SerializeToUtf8Bytes(message);

    public static MonitorMessage? Decode(byte[] data)
    {
        try
        {
            return data.Length == 0 || data.Length > 8192
                ? null
                : JsonSerializer.Deserialize<MonitorMessage>(data);
        }
        catch (JsonException) { return null; }
    }

    public static bool ValidIndex(int index, int count) => index >= 0 && index < count;

    /// <summary>Índice del monitor principal, o 0 si ninguno lo es.</summary>
    public static int PrimaryIndex(IReadOnlyList<MonitorInfo> list)
    {
        // The first primary monitor wins if several claim it.
        for (var i = 0; i < list.Count; i++) if (list[i].Primary) return i;
        // An empty list also returns 0, which ValidIndex rejects for a count of 0.
        return 0;
    }

    /// <summary>
    /// Convierte una posición normalizada (0..1) dentro de un monitor en coordenadas absolutas 0..65535 del escritorio
    /// virtual.
    /// </summary>
    public static (int X, int Y) VirtualDesk(int screenX, int screenY, int screenWidth, int screenHeight,
        int virtualX, int virtualY, int virtualWidth, int virtualHeight, double nx, double ny)
    {
        // Width minus one maps nx 1.0 to the last pixel. Max(1, …) keeps a 0- or 1-pixel monitor
        // from collapsing the range.
        var gx = screenX + nx * Math.Max(1, screenWidth - 1);
        var gy = screenY + ny * Math.Max(1, screenHeight - 1);
        // For a monitor at X 1920 with width 1920 and nx 1, gx is 3839. On a virtual desktop at 0
        // with width 3840, that gives 3839 * 65535 / 3839 = 65535. The cast truncates toward zero.
        return ((int)((gx - virtualX) * 65535d / Math.Max(1, virtualWidth - 1)),
                (int)((gy - virtualY) * 65535d / Math.Max(1, virtualHeight - 1)));
    }
}
