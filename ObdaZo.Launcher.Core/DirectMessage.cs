/*
 * Immutable records for private messages and for one conversation with a user holding its
 * messages.
 */
using System.Globalization;

namespace ObdaZo.Launcher.Core;

public sealed record DirectMessage(long Id, int SenderId, int RecipientId, string Body, DateTime CreatedAt, string? SenderNickname, string? SenderAvatarPath)
{
    /// <summary>
    /// Shows the creation time converted to local time as day.month hour:minute.
    /// </summary>
    public string TimeLabel => CreatedAt.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
}

public sealed record ConversationData(int UserId, string Nickname, string? Avatar, IReadOnlyList<DirectMessage> Messages);
