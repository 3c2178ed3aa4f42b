/*
 * Decides which URIs the launcher may contact: HTTPS or WSS on the Origin host, default port, no
 * user info or fragment, and fixed paths. Images must sit under /assets/ or /uploads/.
 * NormalizeImageUrl turns configured values into trusted absolute URLs or falls back to a default
 * asset, while RequireTrustedImageUri throws instead.
 */
using ObdaZo.Launcher.Core;
namespace ObdaZo.Launcher.Infrastructure;

public static class FirstPartyUriPolicy
{
    public static readonly Uri Origin = new("https://obdazo.ru/");
    public const string DefaultLogoPath = "/assets/server_default_logo.png";
    public const string DefaultBannerPath = "/assets/server-catalog-hero-v1.jpg";

    public static string NormalizeImageUrl(string? value, string fallbackPath)
    {
        // The fallback is validated before the value, so a bad fallbackPath throws even when the
        // value itself is fine.
        var fallback = TrustedFallback(fallbackPath);
        if (string.IsNullOrWhiteSpace(value)) return fallback.AbsoluteUri;
        if (!Uri.TryCreate(value.Trim(), UriKind.RelativeOrAbsolute, out var candidate)) return fallback.AbsoluteUri;
        // A relative value such as uploads/a.png resolves under Origin to /uploads/a.png before
        // the trust check.
        var absolute = candidate.IsAbsoluteUri ? candidate : new Uri(Origin, candidate);
        return IsTrustedImageUri(absolute) ? absolute.AbsoluteUri : fallback.AbsoluteUri;
    }

    public static Uri RequireTrustedImageUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !IsTrustedImageUri(uri))
            throw new InvalidOperationException("Разрешены только HTTPS-изображения ObdaZo из /assets или /uploads.");
        return uri;
    }

    public static bool IsTrustedImageUri(Uri uri)
        => IsTrustedHttps(uri)
        && (uri.AbsolutePath.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase));

    public static bool IsTrustedVoicePageUri(Uri uri)
        => IsTrustedHttps(uri) && string.Equals(uri.AbsolutePath, "/assets/player-launcher-voice.html", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the default WSS port is accepted, and the path must be /livekit with or without
    /// trailing slashes.
    /// </summary>
    public static bool IsTrustedVoiceEndpointUri(Uri uri)
        => uri.IsAbsoluteUri
        && string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
        && string.Equals(uri.Host, Origin.Host, StringComparison.OrdinalIgnoreCase)
        && uri.IsDefaultPort
        && string.IsNullOrEmpty(uri.UserInfo)
        && string.IsNullOrEmpty(uri.Fragment)
        && string.Equals(uri.AbsolutePath.TrimEnd('/'), "/livekit", StringComparison.OrdinalIgnoreCase);

    private static bool IsTrustedHttps(Uri uri) => uri.IsAbsoluteUri && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
        && string.Equals(uri.Host, Origin.Host, StringComparison.OrdinalIgnoreCase) && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Fragment);
    private static Uri TrustedFallback(string path)
    {
        // Leading slashes are trimmed so the path resolves relative to Origin's own path.
        var uri = new Uri(Origin, path.TrimStart('/'));
        if (!IsTrustedImageUri(uri)) throw new ArgumentException("Fallback image must be a trusted ObdaZo asset.", nameof(path));
        return uri;
    }
}
