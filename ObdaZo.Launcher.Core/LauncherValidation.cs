/*
 * Static checks and builders for launcher input and Minecraft integration. They validate link
 * state strings and server records, pick the stable or preview channel, build minecraft URIs, and
 * compare installed and server game versions. A null server, or one with IsPreview false, selects
 * the stable channel.
 */
namespace ObdaZo.Launcher.Core;

public static class LauncherValidation
{
    /// <summary>
    /// Accepts 32 to 128 characters made of letters, digits, '-' and '_'. Null, blank, or any value
    /// containing spaces or other punctuation fails.
    /// </summary>
    public static bool IsSafeState(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length is >= 32 and <= 128 && value.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The host passes if CheckHostName sees a DNS name, IPv4 or IPv6 address. Null, empty or
    /// malformed hosts give Unknown and fail, as do non-positive ids and ports outside 1-65535.
    /// </summary>
    public static bool IsSafeServer(GameServer server) => server.Id > 0 && Uri.CheckHostName(server.Ip) is not UriHostNameType.Unknown && server.Port is >= 1 and <= 65535;

    /// <summary>Возвращает URI-схему Minecraft для канала сервера.</summary>
    public static string MinecraftProtocol(GameServer? server) => server?.IsPreview == true
        ? "minecraft-preview"
        : "minecraft";

    /// <summary>Префикс пакета Microsoft Store для канала выбранного сервера.</summary>
    public static string MinecraftPackagePrefix(GameServer? server) =>
        server?.IsPreview == true ? "Microsoft.MinecraftWindowsBeta_" : "Microsoft.MinecraftUWP_";

    /// <summary>Проверяет, ведёт ли путь процесса к одному конкретному каналу Minecraft.</summary>
    public static bool IsMinecraftPackagePath(GameServer? server, string? executablePath) =>
        !string.IsNullOrWhiteSpace(executablePath) &&
        executablePath.Contains("\\WindowsApps\\" + MinecraftPackagePrefix(server), StringComparison.OrdinalIgnoreCase);

    /// <summary>Распознаёт имя процесса игры Minecraft.</summary>
    public static bool IsMinecraftGameProcessName(string? processName) =>
        string.Equals(processName, "Minecraft.Windows", StringComparison.OrdinalIgnoreCase)
        || string.Equals(processName, "MinecraftClient", StringComparison.OrdinalIgnoreCase);
    public static string MinecraftOpenUri(GameServer? server) => MinecraftProtocol(server) + "://";
    /// <summary>
    /// The host is data-escaped, and the port is an int that needs no escaping.
    /// </summary>
    public static string MinecraftUri(GameServer server) => $"{MinecraftProtocol(server)}://connect?serverUrl={Uri.EscapeDataString(server.Ip)}&serverPort={server.Port}";
    /// <summary>
    /// Title and host are escaped separately, so a '|' or ':' inside them cannot be confused with
    /// the unescaped separators between title, host and port.
    /// </summary>
    public static string MinecraftAddServerUri(GameServer server) => $"{MinecraftProtocol(server)}://?addExternalServer={Uri.EscapeDataString(server.Title)}|{Uri.EscapeDataString(server.Ip)}:{server.Port}";

    public static bool IsOlderMinecraft(string? installed, string? server)
    {
        if (!Version.TryParse(NormalizeMinecraftVersion(installed), out var current) ||
            !Version.TryParse(NormalizeMinecraftVersion(server), out var required))
            return false;
        return current < required;
    }

    public static string? CompatibilityWarning(GameServer server, string installedVersion)
    {
        // Returns null unless the installed version is older. The text depends only on IsPreview,
        // and installedVersion is shown as given, not normalized.
        if (!IsOlderMinecraft(installedVersion, server.BedrockVersion)) return null;
        return server.IsPreview
            ? $"Сервер работает на Minecraft Preview {server.BedrockVersion}, а установлена более старая Preview {installedVersion}. Обновите Minecraft Preview через Microsoft Store."
            : $"Сервер работает в стабильном канале Minecraft {server.BedrockVersion}, а установлена более старая версия {installedVersion}. Обновите стабильную Minecraft for Windows через Microsoft Store.";
    }

    private static string? NormalizeMinecraftVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Empty parts from doubled dots are dropped, so 1..21.0.4 becomes 1.21.0.
        return string.Join('.', value.Split('.', StringSplitOptions.RemoveEmptyEntries).Take(3));
    }
}
