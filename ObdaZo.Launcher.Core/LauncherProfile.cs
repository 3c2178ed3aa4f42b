/*
 * Immutable records hold a user's account details and subscription state, grouped with a session
 * expiry time into one profile.
 */
using System;

namespace ObdaZo.Launcher.Core;

public sealed record LauncherUser(
    int Id,
    string Email,
    string Nickname,
    string Role,
    string? Avatar,
    string? MinecraftGamertag,
    string? MinecraftXuid,
    bool XuidLinked);

public sealed record Subscription(
    bool Active,
    string Plan,
    bool IsLifetime,
    bool IsTrial,
    int DaysLeft,
    DateTime? ExpiresAt);

/// <summary>
/// Record equality compares every member, so the nested user and subscription records are compared
/// by value too.
/// </summary>
public sealed record LauncherProfile(
    LauncherUser User,
    Subscription Subscription,
    DateTime SessionExpiresAt);
