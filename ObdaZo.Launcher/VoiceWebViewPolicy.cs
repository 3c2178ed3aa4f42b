/*
 * Holds the settings and checks for the WebView2 voice page: its address and request filter, a
 * per-launcher user data folder, the page bundled as a manifest resource, and trust checks on
 * navigations. Browser switches come from the current user's Windows Internet Settings proxy. They
 * are filtered to a narrow character set, and the first-party host always bypasses the proxy. A
 * finished navigation is turned into a ready flag plus a status message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ObdaZo.Launcher.Infrastructure;

namespace ObdaZo.Launcher;

public static class VoiceWebViewPolicy
{
    public static readonly Uri PageUri = new("https://obdazo.ru/assets/player-launcher-voice.html?v=stage8-spatial");
    public const string PageFilter = "https://obdazo.ru/assets/player-launcher-voice.html*";
    private const string EmbeddedPageResource = "ObdaZo.Launcher.Assets.voice.html";
    private const string FirstPartyProxyBypass = "obdazo.ru";

    /// <summary>
    /// Reads the user's Windows proxy configuration from the registry
    /// and forwards the validated value as browser switches.
    /// </summary>
    public static string AdditionalBrowserArguments => ReadAdditionalBrowserArguments();

    public static string UserDataFolder => Path.Combine(LauncherStoragePath.Current, "webview2", "voice");

    public static byte[] LoadEmbeddedPage()
    {
        // A missing resource throws here instead of yielding null, so callers get either the page
        // bytes or an exception.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPageResource) ?? throw new InvalidDataException("Launcher не содержит встроенный голосовой интерфейс.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        // Anything under 1024 bytes counts as empty or damaged: a 1023-byte resource throws, while
        // a 1024-byte one is returned.
        if (bytes.Length < 1024) throw new InvalidDataException("Встроенный голосовой интерфейс пуст или повреждён.");
        return bytes;
    }

    /// <summary>
    /// Relative or unparseable values fail TryCreate and return false before the trust check runs.
    /// </summary>
    public static bool IsEmbeddedPageRequest(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && IsTrustedNavigation(uri.AbsoluteUri);

    public static string BuildAdditionalBrowserArguments(bool proxyEnabled, string? proxyServer)
    {
        if (!proxyEnabled || string.IsNullOrWhiteSpace(proxyServer)) return string.Empty;

        var server = proxyServer.Trim();
        // One disallowed character, such as a space or quote, drops the whole proxy setting rather
        // than being stripped, so no extra switch can be appended: "host:8080" passes, but "host
        // 8080" returns an empty string.
        if (server.Length > 512 || server.Any(character => !IsSafeProxyCharacter(character))) return string.Empty;
        return "--proxy-server=" + server + " --proxy-bypass-list=" + FirstPartyProxyBypass;
    }

    private static string ReadAdditionalBrowserArguments()
    {
        try
        {
            // If the key is missing, the null-conditional reads make ProxyEnable compare as not 1
            // and leave the server null, so no switches are produced.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            return BuildAdditionalBrowserArguments(
                Convert.ToInt32(key?.GetValue("ProxyEnable", 0)) == 1,
                key?.GetValue("ProxyServer") as string);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException or FormatException)
        {
            // Registry access or conversion failures fall back to running without proxy switches.
            return string.Empty;
        }
    }

    private static bool IsSafeProxyCharacter(char value)
        => char.IsAsciiLetterOrDigit(value)
           || value is '.' or ':' or '/' or '_' or '-' or '*' or ';' or ',' or '=' or '[' or ']';

    public static bool IsTrustedNavigation(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && FirstPartyUriPolicy.IsTrustedVoicePageUri(uri);

    public static VoiceNavigationResult EvaluateNavigationCompletion(bool isSuccess, string? webErrorStatus, string? source)
    {
        if (!isSuccess) return new(false, NavigationFailureMessage(webErrorStatus));
        // A successful load is still rejected when the final source fails the FirstPartyUriPolicy
        // check.
        if (!IsTrustedNavigation(source))
            return new(false, "Голосовой интерфейс загрузился с недоверенного адреса.");
        return new(true, "Голосовой интерфейс загружен. Получаю токен…");
    }

    public static string NavigationFailureMessage(string? webErrorStatus)
        => "Не удалось загрузить голосовой интерфейс ObdaZo (" + (string.IsNullOrWhiteSpace(webErrorStatus) ? "неизвестная сетевая ошибка" : webErrorStatus) + ").";
}

/// <summary>
/// Ready is true only for a navigation that both succeeded and ended at a trusted address.
/// </summary>
public sealed record VoiceNavigationResult(bool Ready, string Status);
