/*
 * Immutable records hold account data (owned servers with cities and a premium flag,
 * notifications, conversations), each adding computed display strings.
 */
using System;
using System.Collections.Generic;

namespace ObdaZo.Launcher.Core;

public sealed record OwnedServerItem(
    int Id,
    string Title,
    string Ip,
    int Port,
    string Description,
    string Status,
    int PlayersOnline,
    int PlayersMax,
    int? CityId,
    string WebsiteUrl,
    string DiscordUrl,
    string LogoPath,
    string BannerPath)
{
    public string Address => $"{Ip}:{Port}";
    /// <summary>
    /// Status "online" with 12 of 50 players gives "ONLINE · 12/50".
    /// </summary>
    public string StatusLabel => $"{Status.ToUpperInvariant()} · {PlayersOnline}/{PlayersMax}";
}

public sealed record OwnedServersData(IReadOnlyList<OwnedServerItem> Servers, IReadOnlyList<CityItem> Cities, bool Premium);

public sealed record AccountNotification(long Id, string Type, string Title, string Body, string TargetUrl,
    bool IsRead, DateTime CreatedAt)
{
    /// <summary>
    /// ToLocalTime treats an Unspecified-kind value as UTC before formatting.
    /// </summary>
    public string TimeLabel => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string ReadLabel => IsRead ? "ПРОЧИТАНО" : "НОВОЕ";
}

public sealed record ConversationItem(int UserId, string Nickname, string AvatarPath, string LastMessage,
    DateTime LastAt, int UnreadCount)
{
    /// <summary>
    /// Unlike the notification label, this omits the year.
    /// </summary>
    public string TimeLabel => LastAt.ToLocalTime().ToString("dd.MM HH:mm");
}
