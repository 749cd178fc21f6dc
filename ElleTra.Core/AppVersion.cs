using System.Reflection;

namespace ElleTra;

public static class AppVersion
{
    /// <summary>
    /// Falls back to this library's assembly when there is no entry assembly, as in some test
    /// hosts.
    /// </summary>
    public static string Current { get; } = Of(Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly);

    public static string Of(Assembly assembly)
    {
        string release = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "";
        var metadata = release.IndexOf('+');
        // Build metadata after '+', such as a commit hash, is removed: "1.4.0+abc" becomes
        // "1.4.0".
        if (metadata >= 0) release = release[..metadata];
        return Clean(release) ?? "";
    }

    /// <summary>
    /// Accepts only 1 to 32 ASCII letters, digits, '-' or '.'; anything else gives null, and Of
    /// then reports "".
    /// </summary>
    public static string? Clean(string? value) => value is { Length: > 0 and <= 32 } && value.All(c =>
        char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.') ? value : null;
}
