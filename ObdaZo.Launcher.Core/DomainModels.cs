/*
 * Sealed immutable records that group chat messages with the caller's chat rights, an expiring
 * owner claim, update release metadata, link start and poll results, and city entries.
 */
using System;
using System.Collections.Generic;

namespace ObdaZo.Launcher.Core;

public sealed record ServerChatAccess(bool CanPost, DateTime? BannedUntil, bool CanModerate);
public sealed record ServerChat(IReadOnlyList<ServerChatMessage> Messages, ServerChatAccess Access);

public sealed record OwnerClaim(string ChallengeName, DateTime ExpiresAt);

public sealed record UpdateRelease(
    string Version,
    string DownloadUrl,
    long SizeBytes,
    string Sha256,
    string SignatureThumbprint,
    string ReleaseNotes,
    bool Mandatory,
    DateTime CreatedAt);

public sealed record LinkStart(string LoginUrl, int ExpiresIn, int PollInterval);
public sealed record LinkPoll(string Status, string AccessToken, int ExpiresIn);

public sealed record CityItem(int Id, string Name, string Region)
{
    /// <summary>
    /// A Region that is null, empty or only whitespace yields just the Name; otherwise the Region
    /// is appended after a comma, so Name "A" and Region "B" give "A, B".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Region) ? Name : $"{Name}, {Region}";
}
