using System.Linq;

namespace ElleTra;

/// <summary>
/// Capacidades opcionales, negociadas por separado con un dispositivo.
/// Se transmiten como una lista de nombres separados por espacios.
/// </summary>
public static class Features
{
    static readonly string[] Known = [Chat.Capability, Monitors.Capability];

    public static string? Join(params string?[] names)
    {
        // Null names are skipped, so callers can pass a capability conditionally.
        var list = names.Where(n => n != null).ToArray();
        // Returns null rather than an empty string when no capability remains.
        return list.Length == 0 ? null : string.Join(' ', list);
    }

    /// <summary>
    /// Matches whole space-separated tokens only, so "chat" does not match "chat-v1".
    /// </summary>
    public static bool Has(string? list, string name) =>
        list != null && list.Split(' ').Contains(name);

    /// <summary>Solo las conocidas, sin repetir y en orden propio: el texto que manda un visor entra en sus ajustes guardados.</summary>
    public static string? Clean(string? list) => list == null || list.Length > 64
        ? null
        : Join(Known.Where(k => Has(list, k)).ToArray());
}
