using System.Text.Json;
using Microsoft.Win32;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// The obdazo: links that start or activate the launcher: obdazo://link?state=…,
/// obdazo://play?server=N and obdazo://voice?server=N. A second instance hands its arguments to
/// the first one through a small file.
/// </summary>
public static class LauncherProtocolRegistration
{
    private const string Scheme = "obdazo";
    private static readonly string ActivationPath = Path.Combine(LauncherStoragePath.Current, "activation.json");

    /// <summary>
    /// Registers the scheme for the current user so that a link opens the stable EXE.
    /// </summary>
    public static void Ensure()
    {
        using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        root.SetValue(string.Empty, "URL:ObdaZo Launcher");
        root.SetValue("URL Protocol", string.Empty);
        using var command = root.CreateSubKey(@"shell\open\command");
        command.SetValue(string.Empty, $"\"{LauncherInstallation.StableExecutablePath}\" \"%1\"");
    }

    public static void StoreActivation(IEnumerable<string> args)
        => AtomicFileWriter.Write(ActivationPath, JsonSerializer.SerializeToUtf8Bytes(args.ToArray()));

    /// <summary>
    /// Returns the stored arguments once and deletes them; none, or an unreadable file, gives an
    /// empty list.
    /// </summary>
    public static string[] ConsumeActivation()
    {
        try
        {
            if (!File.Exists(ActivationPath)) return [];
            var args = JsonSerializer.Deserialize<string[]>(File.ReadAllText(ActivationPath)) ?? [];
            File.Delete(ActivationPath);
            return args;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public static string? GetState(IEnumerable<string> args)
        => ReadLinkValue(args, "link", "state") is { } state && LauncherValidation.IsSafeState(state) ? state : null;

    public static int? GetPlayServerId(IEnumerable<string> args) => ReadServerId(args, "play");

    public static int? GetVoiceServerId(IEnumerable<string> args) => ReadServerId(args, "voice");

    private static int? ReadServerId(IEnumerable<string> args, string action)
        => int.TryParse(ReadLinkValue(args, action, "server"), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;

    /// <summary>
    /// Finds the first obdazo://{action}?… argument and returns its query value for name.
    /// </summary>
    private static string? ReadLinkValue(IEnumerable<string> args, string action, string name)
    {
        foreach (var arg in args)
        {
            if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, action, StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length == 2 && string.Equals(parts[0], name, StringComparison.Ordinal))
                    return Uri.UnescapeDataString(parts[1]);
            }
        }
        return null;
    }
}
