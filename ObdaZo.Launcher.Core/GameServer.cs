/*
 * Immutable record for one server-list entry, whose computed properties turn its raw fields into
 * the text and colors of a launcher card. Status, panel management and the release channel each
 * switch between two label and color sets. The channel comes from ServerChannelRules: an explicit
 * ServerChannel wins, and otherwise the Bedrock version, title and description are searched for
 * preview markers.
 */
namespace ObdaZo.Launcher.Core;

public sealed record GameServer(
    int Id,
    string Title,
    string Ip,
    int Port,
    string Description,
    string LogoPath,
    string Status,
    int PlayersOnline,
    int PlayersMax,
    int? PingMs,
    string City,
    string Region,
    int? OwnerId = null,
    string OwnerNickname = "",
    string OwnerAvatar = "",
    bool PanelManaged = false,
    bool IsOwner = false,
    bool OwnerVerified = false,
    int VoiceOnline = 0,
    int Comments = 0,
    int Likes = 0,
    int Rating = 0,
    bool LikedByViewer = false,
    string BannerPath = "",
    int? BedrockProtocol = null,
    string BedrockVersion = "",
    string ServerChannel = "")
{
    /// <summary>
    /// Only the status "online", in any letter case, counts as online; any other value, including
    /// an empty one, selects the offline labels and colors below.
    /// </summary>
    public bool Online => string.Equals(Status, "online", StringComparison.OrdinalIgnoreCase);
    public string Address => $"{Ip}:{Port}";
    /// <summary>
    /// Blank parts are dropped, so city "Paris" with an empty region gives "Paris", and two blanks
    /// give an empty string.
    /// </summary>
    public string LocationLabel => string.Join(", ", new[] { City, Region }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string PlatformBadge => PanelManaged ? "◆ OBDAZO PANEL" : "◇ ВНЕШНИЙ СЕРВЕР";
    public string VoiceLabel => $"🎙 {VoiceOnline}";
    public string PlayersLabel => $"{PlayersOnline}/{PlayersMax}";
    public string PingLabel => PingMs is null ? "—" : $"{PingMs} мс";
    public string RatingLabel => $"★ {Rating}";
    public string LikeLabel => LikedByViewer ? $"♥ Понравилось · {Likes}" : $"♡ Нравится · {Likes}";
    /// <summary>
    /// Depends only on OwnerId, not on OwnerNickname or IsOwner.
    /// </summary>
    public bool CanClaim => OwnerId is null;
    /// <summary>
    /// Recomputed on every read. For example, an empty ServerChannel with BedrockVersion
    /// "1.21.0-beta" resolves to preview through the "-beta" marker.
    /// </summary>
    public string ResolvedServerChannel => ServerChannelRules.Resolve(ServerChannel, BedrockVersion, Title, Description);
    public bool IsPreview => ResolvedServerChannel == ServerChannelRules.Preview;
    public string ChannelBadge => IsPreview ? "PREVIEW" : "STABLE";
    public string ChannelDescription => IsPreview ? "Предварительный канал Minecraft Preview" : "Стабильный канал Minecraft";
    public string ChannelAccent => IsPreview ? "#FFB52E" : "#2AD889";
    public string ChannelBackground => IsPreview ? "#3A2910" : "#10342A";
    public string StatusLabel => Online ? "● ОНЛАЙН" : "● ОФЛАЙН";
    public string StatusAccent => Online ? "#27E2A4" : "#FF5E73";
    public string StatusBackground => Online ? "#0B332A" : "#3A1521";
    public string CardBackground => Online ? "#0D1B30" : "#26111B";
    public string CardBorder => Online ? "#203A5E" : "#A33A54";
    public string CompatibilityLabel => !string.IsNullOrWhiteSpace(BedrockVersion)
        ? $"{ChannelBadge} · Minecraft {BedrockVersion} · протокол {BedrockProtocol?.ToString() ?? "—"}"
        : $"{ChannelBadge} · версия Bedrock не определена";
}
