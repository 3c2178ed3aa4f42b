/*
 * Mutable settings model that is loaded and saved through ISettingsStore. Property initializers
 * give a new instance its defaults, with most tray and overlay switches turned on. Saved overlay
 * positions are kept per placement key.
 */
namespace ObdaZo.Launcher.Core;

/// <summary>
/// One saved overlay position. Key identifies the placement. Offsets are kept both as int values
/// and as Dip doubles, and size is kept only as Dip values.
/// </summary>
public sealed class OverlayPlacement
{
    public string Key { get; set; } = string.Empty;
    public string Device { get; set; } = string.Empty;
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public double OffsetXDip { get; set; }
    public double OffsetYDip { get; set; }
    public double WidthDip { get; set; }
    public double HeightDip { get; set; }
}

public sealed class LauncherSettings
{
    public bool StartWithWindows { get; set; }
    public bool AutoJoinLastVoice { get; set; }
    public bool AutoConnectLastServer { get; set; }
    public bool HideOfflineServers { get; set; }
    public int DefaultsVersion { get; set; }
    public bool OverlayClickThrough { get; set; }
    public bool OverlayCollapsed { get; set; }
    /// <summary>
    /// Null on a new instance, meaning no server is remembered yet.
    /// </summary>
    public int? LastServerId { get; set; }
    /// <summary>
    /// Starts empty, and nothing in this class generates a value for it.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    public bool MinimizeToTray { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool OverlayEnabled { get; set; } = true;
    public bool HideOverlayWithoutMinecraft { get; set; } = true;
    public bool OverlayShowParticipants { get; set; } = true;
    public bool OverlayShowAvatars { get; set; } = true;
    public bool OverlayShowServerName { get; set; } = true;
    public bool OverlayShowServerPlayers { get; set; } = true;
    public bool OverlayShowServerPing { get; set; } = true;
    /// <summary>
    /// No setter here clamps anything, so ranges for opacity, scale, size and position have to be
    /// enforced where those values are used.
    /// </summary>
    public double OverlayOpacity { get; set; } = .9;
    public double OverlayScale { get; set; } = 1;
    public double OverlayWidth { get; set; } = 390;
    public double OverlayHeight { get; set; } = 360;
    public double OverlayLeft { get; set; } = 40;
    public double OverlayTop { get; set; } = 40;
    /// <summary>
    /// Starts as an empty list rather than null, so it can be iterated unless a loader assigns
    /// null.
    /// </summary>
    public List<OverlayPlacement> OverlayPlacements { get; set; } = [];
    public string LastOverlayPlacementKey { get; set; } = string.Empty;
    public string Theme { get; set; } = "dark";
    public string Language { get; set; } = "ru";
    public string MicrophoneDeviceId { get; set; } = string.Empty;
    public string OutputDeviceId { get; set; } = string.Empty;
    public string VoiceBackend { get; set; } = "webview";
    public string VoiceMode { get; set; } = "auto";
    public bool VoiceProximityEnabled { get; set; } = true;
    public double VoiceProximityDistance { get; set; } = 32;
    /// <summary>
    /// The key and hotkey are stored as text such as LeftAlt or Ctrl+Shift+V and are not parsed in
    /// this class.
    /// </summary>
    public string PushToTalkKey { get; set; } = "LeftAlt";
    public bool AutoCheckUpdates { get; set; } = true;
    public string OverlayHotkey { get; set; } = "Ctrl+Shift+V";
}
