using System.Net.Http.Json;
using System.Text.Json;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed partial class PlayerLauncherApi : IPlayerLauncherApi
{
    private sealed partial record NotificationsEnvelope;
    private sealed record NotificationDto(
        long Id,
        string Type,
        string Title,
        string Body,
        string? TargetUrl,
        bool IsRead,
        DateTime CreatedAt);

    /// <summary>
    /// Conversations is nullable, so a reply that omits the list or sends null deserializes without
    /// error; callers must treat null as no conversations.
    /// </summary>
    private sealed record ConversationsEnvelope(IReadOnlyList<ConversationDto>? Conversations);
    private sealed record ConversationDto(
        int UserId,
        string Nickname,
        string? AvatarPath,
        string? LastMessage,
        DateTime LastAt,
        int UnreadCount);

    /// <summary>
    /// User and Messages are both nullable, so a missing conversation or empty reply yields nulls
    /// rather than throwing.
    /// </summary>
    private sealed record ConversationEnvelope(
        ConversationUserDto? User,
        IReadOnlyList<DirectMessageDto>? Messages);

    /// <summary>
    /// Avatar here pairs with AvatarPath in ConversationDto.
    /// </summary>
    private sealed record ConversationUserDto(int Id, string Nickname, string? Avatar);

    private sealed record DirectMessageDto(
        long Id,
        int SenderId,
        int RecipientId,
        string Body,
        DateTime CreatedAt,
        string? SenderNickname,
        string? SenderAvatarPath);
}
