using System.Net.Http.Json;
using System.Text.Json;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi : IPlayerLauncherApi
{
    /// <summary>
    /// Response body of the connections call: sign-in accounts and in-game player links come back
    /// together in one payload, so both lists are filled by a single request.
    /// </summary>
    private sealed record ConnectionsEnvelope(
        IReadOnlyList<OAuthDto> Connections,
        IReadOnlyList<PlayerLinkDto> PlayerLinks,
        string WebLink);

    private sealed record OAuthDto(string Provider, string Username, bool IsPublic);

    private sealed record PlayerLinkDto(long Id, int ServerId, string ServerTitle, string Gamertag, string Xuid, bool IsOnline);

    private sealed record LinkCodeEnvelope(string Code);

    /// <summary>
    /// Cities arrive beside the servers.
    /// </summary>
    private sealed record OwnedServersEnvelope(
        IReadOnlyList<OwnedServerDto> Servers,
        IReadOnlyList<CityDto> Cities,
        bool Premium);

    /// <summary>
    /// Nullable members may be absent in the payload; the rest are expected on every server entry.
    /// </summary>
    private sealed record OwnedServerDto(
        int Id,
        string Title,
        string Ip,
        int Port,
        string? Description,
        string Status,
        int PlayersOnline,
        int PlayersMax,
        int? CityId,
        string? WebsiteUrl,
        string? DiscordUrl,
        string? LogoPath,
        string? BannerPath);

    private sealed record NotificationsEnvelope(IReadOnlyList<NotificationDto> Notifications);
}
