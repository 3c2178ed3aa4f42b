/*
 * Holds a timestamped snapshot of spatial voice players and listener mutes, plus an availability
 * flag.
 */
namespace ObdaZo.Launcher.Core;

using System;
using System.Collections.Generic;

public sealed record VoiceSpatialState(
    bool Available,
    DateTime UpdatedAt,
    IReadOnlyList<VoiceSpatialPlayer> Players,
    IReadOnlyList<VoiceListenerMute> ListenerMutes);
