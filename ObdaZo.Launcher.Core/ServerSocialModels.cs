/*
 * Immutable records describe a game server's players, its details view and its chat messages, and
 * their computed properties build the Russian display labels for playtime, role badges,
 * timestamps, reaction counts and reply markers.
 */
namespace ObdaZo.Launcher.Core;

using System;
using System.Collections.Generic;

public sealed record ServerPlayer(string Gamertag, bool IsOnline, long TotalSeconds, int? UserId = null, string Nickname = "", string Avatar = "") {
    /// <summary>
    /// Under an hour the time shows in whole minutes, rounded down but at least 1, so 30 seconds
    /// reads "1 мин."; from an hour up it shows hours with at most one decimal, so 5400 seconds
    /// reads 1.5 hours.
    /// </summary>
    public string TimeLabel => this.TotalSeconds < 3600
        ? $"{Math.Max(1, this.TotalSeconds / 60)} мин."
        : $"{this.TotalSeconds / 3600.0:0.#} ч.";
}
public sealed record ServerDetails(GameServer Server, IReadOnlyList<ServerPlayer> Online, IReadOnlyList<ServerPlayer> Top);

public sealed record ServerChatMessage(
    long Id,
    int? ParentId,
    int UserId,
    string Nickname,
    string AvatarPath,
    string Body,
    DateTime CreatedAt,
    DateTime? EditedAt,
    bool CanEdit,
    bool CanDelete,
    string Role,
    bool ServerOwner,
    int Likes,
    int Dislikes,
    int ViewerReaction,
    bool CanBan) {
    /// <summary>
    /// The owner flag outranks the role, and any role other than admin or moder falls back to the
    /// plain user badge.
    /// </summary>
    public string Badge =>
        this.ServerOwner ? "ВЛАДЕЛЕЦ" :
        this.Role == "admin" ? "АДМИН" :
        this.Role == "moder" ? "МОДЕРАТОР" : "ПОЛЬЗОВАТЕЛЬ";
    public string TimeLabel => this.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm") + (this.EditedAt.HasValue ? " · изменено" : "");
    public string LikeLabel => $"👍 {this.Likes}";
    public string DislikeLabel => $"👎 {this.Dislikes}";
    public string ReplyPrefix => this.ParentId.HasValue ? "↳ Ответ" : "";
}
