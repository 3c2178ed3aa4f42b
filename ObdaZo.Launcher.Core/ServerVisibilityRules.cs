/*
 * Stateless static helpers for the server list: one filters entries by an offline switch and a
 * search query, one orders them by popularity, and one classifies a server's release channel from
 * an explicit value or preview markers in free text.
 */
namespace ObdaZo.Launcher.Core;

public static class ServerVisibilityRules
{
    /// <summary>
    /// The offline check runs first, so a hidden offline server stays excluded even when it matches
    /// the query. A null or whitespace query keeps every remaining server. Otherwise a
    /// case-insensitive substring of the title, "ip:port" address, city or region is enough, e.g.
    /// "25565" matches any server on that port.
    /// </summary>
    public static bool IsVisible(GameServer server, bool hideOffline, string query)
    {
        if (hideOffline && !server.Online) return false;
        var normalized = (query ?? string.Empty).Trim();
        return normalized.Length == 0 ||
               server.Title.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
               server.Address.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
               server.City.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
               server.Region.Contains(normalized, StringComparison.OrdinalIgnoreCase);
    }
}

public static class ServerSortRules
{
    /// <summary>
    /// Orders by rating, then likes, then players online, each highest first. Only when all three
    /// tie does it fall back to the title, ascending and case-insensitive in the current culture.
    /// </summary>
    public static int CompareByRating(GameServer left, GameServer right)
    {
        var rating = right.Rating.CompareTo(left.Rating);
        if (rating != 0) return rating;
        var likes = right.Likes.CompareTo(left.Likes);
        if (likes != 0) return likes;
        var players = right.PlayersOnline.CompareTo(left.PlayersOnline);
        if (players != 0) return players;
        return string.Compare(left.Title, right.Title, StringComparison.CurrentCultureIgnoreCase);
    }
}

public static class ServerChannelRules
{
    public const string Stable = "stable";
    public const string Preview = "preview";

    /// <summary>
    /// A trimmed "stable" or "preview", in any letter case, is returned as is. Any other value,
    /// including null, falls back to the scan, where one marker in any fallback value yields
    /// preview and no values yield stable.
    /// </summary>
    public static string Resolve(string? explicitChannel, params string[] fallbackValues)
    {
        var normalized = explicitChannel?.Trim().ToLowerInvariant();
        if (normalized is Stable or Preview) return normalized;
        return fallbackValues.Any(ContainsPreviewMarker) ? Preview : Stable;
    }

    /// <summary>
    /// Blank values never match. Matching is case-insensitive substring search, so "preview" inside
    /// any longer word also counts.
    /// </summary>
    private static bool ContainsPreviewMarker(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return value.Contains(Preview, StringComparison.OrdinalIgnoreCase)
            || value.Contains("minecraft preview", StringComparison.OrdinalIgnoreCase)
            || value.Contains("предпросмотр", StringComparison.OrdinalIgnoreCase)
            || value.Contains("предварительн", StringComparison.OrdinalIgnoreCase)
            || value.Contains("insider", StringComparison.OrdinalIgnoreCase)
            || value.Contains("minecraft beta", StringComparison.OrdinalIgnoreCase)
            || value.Contains("-beta", StringComparison.OrdinalIgnoreCase);
    }
}
