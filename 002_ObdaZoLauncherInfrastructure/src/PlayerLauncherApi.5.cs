using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi : IPlayerLauncherApi
{
    private sealed record ChatEnvelope(IReadOnlyList<ChatDto> Messages, ServerChatAccess Access);
    private sealed record ClaimEnvelope(OwnerClaim Claim);
    private sealed record VerifyEnvelope(bool Verified);
    private sealed record UpdateEnvelope(UpdateDto Release);

    /// <summary>
    /// Names given by JsonPropertyName stay fixed even if the serializer options change the naming
    /// policy, so renaming these properties does not change the JSON keys they read.
    /// </summary>
    private sealed record UpdateDto(
        string Version,
        [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
        [property: JsonPropertyName("sizeBytes")] long SizeBytes,
        string Sha256,
        [property: JsonPropertyName("signatureThumbprint")] string SignatureThumbprint,
        [property: JsonPropertyName("releaseNotes")] string ReleaseNotes,
        bool Mandatory,
        [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

    /// <summary>
    /// UserId is nullable, so a player in the list may carry no user id.
    /// </summary>
    private sealed record SpatialPlayerDto(
        string Gamertag,
        int? UserId,
        double X,
        double Y,
        double Z,
        string Dimension,
        double Yaw);

    /// <summary>
    /// Each entry says one listener has muted one user. It is not symmetric, so a reverse entry is
    /// a separate row.
    /// </summary>
    private sealed record ListenerMuteDto(int ListenerUserId, int MutedUserId);
    private sealed partial record SpatialEnvelope(
        bool Available,
        DateTime UpdatedAt,
        IReadOnlyList<SpatialPlayerDto> Players,
        IReadOnlyList<ListenerMuteDto> ListenerMutes);
}
