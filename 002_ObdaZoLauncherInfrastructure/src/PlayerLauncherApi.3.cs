using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi : IPlayerLauncherApi
{
    private sealed record UserDto(
        int Id,
        string Email,
        string Nickname,
        string Role,
        string Avatar,
        string MinecraftGamertag,
        string MinecraftXuid,
        bool XuidLinked);

    /// <summary>
    /// Only the fields with JsonPropertyName bind from snake_case keys; Active and Plan rely on the
    /// serializer's own name matching. ExpiresAt is nullable and may stay null for lifetime plans.
    /// </summary>
    private sealed record SubscriptionDto(
        bool Active,
        string Plan,
        [property: JsonPropertyName("is_lifetime")] bool IsLifetime,
        [property: JsonPropertyName("is_trial")] bool IsTrial,
        [property: JsonPropertyName("days_left")] int DaysLeft,
        [property: JsonPropertyName("expires_at")] DateTime? ExpiresAt);

    /// <summary>
    /// ExpiresAt is non-nullable, so a missing key yields DateTime.MinValue rather than null.
    /// </summary>
    private sealed record SessionDto([property: JsonPropertyName("expires_at")] DateTime ExpiresAt);

    /// <summary>
    /// Server lists arrive wrapped in an object with a "servers" array, not as a bare array.
    /// </summary>
    private sealed record ServersEnvelope(IReadOnlyList<ServerDto> Servers);

    /// <summary>
    /// Status arrives as a raw string; no enum mapping happens here. BedrockVersion and
    /// ServerChannel have defaults, so a payload without them still binds, as "" and null.
    /// </summary>
    private sealed record ServerDto(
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
        int? OwnerId,
        string OwnerNickname,
        string OwnerAvatar,
        bool PanelManaged,
        bool IsOwner,
        bool OwnerVerified,
        int VoiceOnline,
        int Comments,
        int Likes,
        int Rating,
        bool LikedByViewer,
        [property: JsonPropertyName("bannerPath")] string BannerPath,
        int? BedrockProtocol,
        string BedrockVersion = "",
        [property: JsonPropertyName("serverChannel")] string ServerChannel = null);
}
