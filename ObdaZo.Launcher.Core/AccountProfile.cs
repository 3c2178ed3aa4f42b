/*
 * Immutable records hold account profile fields, profile editor data with its city list, and
 * linked OAuth and game-server player accounts, two of them adding computed display labels.
 */
using System;
using System.Collections.Generic;

namespace ObdaZo.Launcher.Core;

public sealed record AccountProfile(string Email, string Nickname, string Role, string Gender, string FullName, string BirthDate, string About, string Telegram, string Vk, string Phone, string Website, string AvatarPath, int? CityId, bool ShowEmail, bool ShowPhone, bool ShowTelegram, bool ShowVk, bool ShowWebsite);

public sealed record ProfileEditorData(AccountProfile Profile, IReadOnlyList<CityItem> Cities);

public sealed record OAuthConnection(string Provider, string Username, bool IsPublic)
{
    /// <summary>
    /// A null or whitespace Username falls back to "привязан", so Provider "vk" with an empty
    /// Username gives "VK: привязан".
    /// </summary>
    public string Label => $"{Provider.ToUpperInvariant()}: {(string.IsNullOrWhiteSpace(Username) ? "привязан" : Username)}";
}

public sealed record PlayerAccountLink(long Id, int ServerId, string ServerTitle, string Gamertag, string Xuid, bool IsOnline)
{
    /// <summary>
    /// Depends only on IsOnline, not on the server.
    /// </summary>
    public string StatusLabel => IsOnline ? "В ИГРЕ" : "НЕ В ИГРЕ";
}

public sealed record ConnectionsData(IReadOnlyList<OAuthConnection> OAuth, IReadOnlyList<PlayerAccountLink> Players, string WebLink);
