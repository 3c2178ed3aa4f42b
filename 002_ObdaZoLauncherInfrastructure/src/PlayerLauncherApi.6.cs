using System.Text.Json.Serialization;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi : IPlayerLauncherApi
{
    private sealed partial record SpatialEnvelope
    {
    }

    /// <summary>
    /// Only this property has an explicit JSON name, so the server's "voice_server_id" maps here;
    /// the other records rely on the serializer options for name matching. A null id deserializes
    /// when the field is absent or null.
    /// </summary>
    private sealed record ActivationEnvelope([property: JsonPropertyName("voice_server_id")] int? VoiceServerId);

    /// <summary>
    /// Cities is sent alongside the profile so CityId can be resolved against it.
    /// </summary>
    private sealed record AccountProfileEnvelope(AccountProfileDto Profile, IReadOnlyList<CityDto> Cities);

    /// <summary>
    /// CityId is nullable so a profile with no city deserializes without a default zero id.
    /// </summary>
    private sealed record AccountProfileDto(
        string Email,
        string Nickname,
        string Role,
        string Gender,
        string FullName,
        string BirthDate,
        string About,
        string Telegram,
        string Vk,
        string Phone,
        string Website,
        string AvatarPath,
        int? CityId,
        bool ShowEmail,
        bool ShowPhone,
        bool ShowTelegram,
        bool ShowVk,
        bool ShowWebsite);

    private sealed record CityDto(int Id, string Name, string Region);

    private sealed partial record ConnectionsEnvelope(IReadOnlyList<OAuthDto> Connections, IReadOnlyList<PlayerLinkDto> PlayerLinks, string WebLink);
}
