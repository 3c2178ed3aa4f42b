/*
 * Tests the rules that run without WPF: push-to-talk transitions, runtime mode separation, the
 * voice page's proxy and navigation policy, and the native voice backend. The backend test loads
 * the real library and depends on its exact error texts and on the participant list it reports.
 */
using ObdaZo.Launcher.Core;
using Xunit;

namespace ObdaZo.Launcher.Tests;

/// <summary>The app's WPF-free rules, compiled in as linked files.</summary>
public class AppRulesTests
{
    [Fact]
    public void Push_to_talk_reports_transitions_and_fails_closed_after_a_forced_mute()
    {
        var ptt = new PushToTalkSafetyController();
        // Push-to-talk mode on and connected; each later result tells whether DesiredUnmuted
        // changed.
        ptt.SetContext(true, true);
        // A controller that has no context ignores the key.
        Assert.False(new PushToTalkSafetyController().SampleKeyboard(true));
        Assert.True(ptt.SampleKeyboard(true));
        Assert.True(ptt.DesiredUnmuted);
        // After the forced mute, a held key stays muted, releasing it reports no change, and only
        // a fresh press unmutes.
        Assert.True(ptt.ForceSafeMute());
        Assert.False(ptt.SampleKeyboard(true));
        Assert.False(ptt.DesiredUnmuted);
        Assert.False(ptt.SampleKeyboard(false));
        Assert.True(ptt.SampleKeyboard(true));
        // Disconnecting mutes. Reconnecting alone does not report a change.
        Assert.True(ptt.SetContext(true, connected: false));
        Assert.False(ptt.SetContext(true, true));
        // A pointer press unmutes, and a server switch mutes again.
        Assert.True(ptt.PointerDown());
        Assert.True(ptt.ResetForServerSwitch());
    }

    [Fact]
    public void Runtime_mode_keeps_a_local_candidate_apart()
    {
        // The flag is matched regardless of case.
        var candidate = LauncherRuntimeMode.FromArguments(["--LOCAL-CANDIDATE"]);
        var stable = LauncherRuntimeMode.FromArguments([]);
        Assert.False(candidate.AllowsInstalledStateMutation);
        Assert.True(stable.AllowsInstalledStateMutation);
        // Separate mutex and activation event names keep the two modes from clashing.
        Assert.NotEqual(stable.MutexName, candidate.MutexName);
        Assert.NotEqual(stable.ActivationEventName, candidate.ActivationEventName);
    }

    [Fact]
    public void Voice_page_policy_forwards_only_safe_proxies_and_trusts_only_the_voice_page()
    {
        Assert.Equal("--proxy-server=proxy:8080 --proxy-bypass-list=obdazo.ru", VoiceWebViewPolicy.BuildAdditionalBrowserArguments(true, " proxy:8080 "));
        // A value carrying an extra switch yields no arguments at all, not a partial string.
        Assert.Equal("", VoiceWebViewPolicy.BuildAdditionalBrowserArguments(true, "proxy:8080 --evil"));
        Assert.Equal("", VoiceWebViewPolicy.BuildAdditionalBrowserArguments(false, "proxy:8080"));
        // Only the page's own URI is trusted, not other files beside it.
        Assert.True(VoiceWebViewPolicy.IsTrustedNavigation(VoiceWebViewPolicy.PageUri.AbsoluteUri));
        Assert.False(VoiceWebViewPolicy.IsTrustedNavigation("https://obdazo.ru/assets/other.html"));
        // A successful navigation that ended on an untrusted URL is not ready.
        Assert.False(VoiceWebViewPolicy.EvaluateNavigationCompletion(true, null, "https://evil.example/").Ready);
        Assert.Contains("неизвестная сетевая ошибка", VoiceWebViewPolicy.EvaluateNavigationCompletion(false, " ", null).Status);
    }

    [Fact]
    public async Task Native_backend_reads_its_state_back_from_the_library_and_throws_its_errors()
    {
        // The diagnostics text doubles as the failure message.
        Assert.True(NativeLiveKitBackend.IsAvailable(out var diagnostics), diagnostics);
        await using var backend = new NativeLiveKitBackend();
        Assert.False(backend.Connected || backend.MicrophoneEnabled);
        Assert.StartsWith("AmeLiveKitNative ", diagnostics);
        // The diagnostics and the constructor read the same version export.
        Assert.EndsWith(backend.SdkVersion, diagnostics);

        // The library's own error text becomes the exception message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => backend.SetMicrophoneEnabledAsync(true));
        Assert.Equal("not connected", refused.Message);
        refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => backend.ConnectAsync(new VoiceJoin("wss://voice", "", "room", "me", null), false, CancellationToken.None));
        Assert.Equal("empty token", refused.Message);
        Assert.False(backend.Connected);

        await backend.ConnectAsync(new VoiceJoin("wss://voice", "token", "room", "me", null), true, CancellationToken.None);
        await backend.SetMicrophoneEnabledAsync(true);
        await backend.SetParticipantMutedAsync("other \"one\"", true);
        await backend.RefreshStatsAsync();
        Assert.True(backend.Connected && backend.MicrophoneEnabled);
        Assert.Equal(0ul, backend.AudioBytesSent);
        var participants = await backend.GetParticipantsAsync();
        // Quotes in the identity survive the UTF-8 round trip and the JSON, and the mute set at
        // 520 comes back as MutedByListener.
        Assert.Equal(new NativeVoiceParticipant("local", "local", null, false, true, false, false), participants[0]);
        Assert.Equal(new NativeVoiceParticipant("other \"one\"", "other \"one\"", null, false, false, false, true), participants[1]);

        await backend.DisconnectAsync();
        await backend.RefreshStatsAsync();
        // After disconnect, the refresh reads the disconnected state back from the library.
        Assert.False(backend.Connected || backend.MicrophoneEnabled);
        Assert.Empty(await backend.GetParticipantsAsync());
    }
}
