using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi : IPlayerLauncherApi
{
    private sealed partial record ServerDto;

    /// <summary>
    /// Shared row shape for both the online and top-playtime lists.
    /// </summary>
    private sealed record PlayerDto(
        string Gamertag,
        bool IsOnline,
        long TotalSeconds,
        int? UserId,
        string Nickname,
        string Avatar);

    private sealed record DetailsDto(
        ServerDto Server,
        IReadOnlyList<PlayerDto> Online,
        IReadOnlyList<PlayerDto> Top);

    /// <summary>
    /// Wrapper for a response whose JSON nests the details under a single property, so the envelope
    /// is deserialized first and Details unwrapped.
    /// </summary>
    private sealed record DetailsEnvelope(DetailsDto Details);

    private sealed record ChatDto(
        long Id, int? ParentId, int UserId, string Nickname, string AvatarPath, string Body,
        DateTime CreatedAt, DateTime? EditedAt, bool CanEdit, bool CanDelete, string Role,
        bool ServerOwner, int Likes, int Dislikes, int ViewerReaction, bool CanBan);
}
