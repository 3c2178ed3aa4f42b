/*
 * Exercises the core rules with fixed inputs: list visibility and sorting, channel resolution,
 * validation and the launch URI, the voice session tracker and join gate, participant merging and
 * labels, and the storage folder. Every test builds its own data through Server or record
 * constructors, so no state is shared between tests.
 */
using ObdaZo.Launcher.Core;
using Xunit;

namespace ObdaZo.Launcher.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Defaults are chosen to pass validation: a positive id, a plain host, an in-range port and an
    /// online status. The city field set here is what the "kazan" query matches.
    /// </summary>
    private static GameServer Server(string title = "Alpha", string status = "online", int rating = 0, int likes = 0,
        int players = 0, string ip = "play.example.net", int port = 19132, int id = 1, string version = "", string channel = "")
        => new(id, title, ip, port, "", "", status, players, 10, null, "Kazan", "Tatarstan", Rating: rating, Likes: likes,
            BedrockVersion: version, ServerChannel: channel);

    [Fact]
    public void Visibility_hides_offline_servers_first_and_matches_title_address_and_location()
    {
        // With hiding on, an offline server is refused even for an empty query, so status is
        // checked before any text match.
        Assert.False(ServerVisibilityRules.IsVisible(Server(status: "offline"), true, ""));
        Assert.True(ServerVisibilityRules.IsVisible(Server(status: "offline"), false, "  "));
        Assert.True(ServerVisibilityRules.IsVisible(Server(), true, "kazan"));
        // ":19132" can only match text that joins host and port, so the address is searched in
        // host:port form.
        Assert.True(ServerVisibilityRules.IsVisible(Server(), true, ":19132"));
        Assert.False(ServerVisibilityRules.IsVisible(Server(), true, "beta"));
    }

    [Fact]
    public void Servers_sort_by_rating_then_likes_then_players_then_title()
    {
        // Among the rating 1 servers, "d" wins on likes, "c" wins on players, and "a" beats "b"
        // only by title. "e" leads on rating 3.
        var list = new List<GameServer>
        {
            Server("b", rating: 1), Server("a", rating: 1), Server("c", rating: 1, players: 5),
            Server("d", rating: 1, likes: 2), Server("e", rating: 3)
        };
        list.Sort(ServerSortRules.CompareByRating);
        Assert.Equal(["e", "d", "c", "a", "b"], list.Select(x => x.Title));
    }

    /// <summary>
    /// " Stable " is trimmed and lowercased. "weird" is no known word, so the "beta" marker in the
    /// version decides preview. An empty channel with a plain version stays stable.
    /// </summary>
    [Theory]
    [InlineData(" Stable ", "1.21-beta2", "stable")]
    [InlineData("weird", "1.21-beta2", "preview")]
    [InlineData("", "1.21.50", "stable")]
    public void Channel_prefers_an_explicit_word_and_otherwise_looks_for_preview_markers(string channel, string version, string expected)
        => Assert.Equal(expected, Server(version: version, channel: channel).ResolvedServerChannel);

    [Fact]
    public void Validation_of_state_server_and_versions()
    {
        Assert.True(LauncherValidation.IsSafeState(new string('a', 32)));
        Assert.False(LauncherValidation.IsSafeState(new string('a', 31)));
        // This input is still 32 characters, but the "!" makes it fail, so the character set is
        // checked as well as the length.
        Assert.False(LauncherValidation.IsSafeState(new string('a', 31) + "!"));
        Assert.True(LauncherValidation.IsSafeServer(Server()));
        Assert.False(LauncherValidation.IsSafeServer(Server(id: 0)));
        Assert.False(LauncherValidation.IsSafeServer(Server(port: 70000)));
        Assert.False(LauncherValidation.IsSafeServer(Server(ip: "bad host")));
        Assert.NotNull(LauncherValidation.CompatibilityWarning(Server(version: "1.21.50"), "1.21.40.3"));
        Assert.Null(LauncherValidation.CompatibilityWarning(Server(version: "1.21.50"), "1.21.50.7"));
        Assert.Null(LauncherValidation.CompatibilityWarning(Server(version: "1.21.50"), "unknown"));
        // The colon in the host is escaped as %3A, and the preview channel selects the preview
        // scheme.
        Assert.Equal("minecraft-preview://connect?serverUrl=a%3Ab&serverPort=1",
            LauncherValidation.MinecraftUri(Server(ip: "a:b", port: 1, channel: "preview")));
    }

    [Fact]
    public void Game_tracker_keeps_voice_through_a_short_stop_and_leaves_after_the_delay()
    {
        var tracker = new GameVoiceSessionTracker(TimeSpan.FromMinutes(10));
        var start = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
        Assert.Equal(GameVoiceSessionAction.None, tracker.Observe(false, start));
        Assert.Equal(GameVoiceSessionAction.GameStarted, tracker.Observe(true, start));
        // The tracker stays quiet until it has seen the game running. The first stop then opens a
        // ten-minute grace period whose end is inclusive: nothing at nine minutes, leave at
        // exactly ten.
        Assert.Equal(GameVoiceSessionAction.GracePeriodStarted, tracker.Observe(false, start));
        Assert.Equal(GameVoiceSessionAction.None, tracker.Observe(false, start.AddMinutes(9)));
        Assert.Equal(GameVoiceSessionAction.LeaveVoice, tracker.Observe(false, start.AddMinutes(10)));
        Assert.False(tracker.ObservedRunning);
    }

    [Fact]
    public void Join_gate_refuses_repeat_clicks_until_disconnect_failure_or_timeout()
    {
        var gate = new VoiceJoinRequestGate();
        var now = new DateTime(2030, 1, 1);
        Assert.True(gate.TryBegin(now));
        // The 30-second window ends inclusively. After a reported connection the gate refuses even
        // an hour later, and a plain disconnect reopens it.
        Assert.False(gate.TryBegin(now.AddSeconds(29)));
        Assert.True(gate.TryBegin(now.AddSeconds(30)));
        gate.Observe(connected: true, failed: false);
        Assert.False(gate.TryBegin(now.AddHours(1)));
        gate.Observe(connected: false, failed: false);
        Assert.True(gate.TryBegin(now.AddHours(1)));
    }

    [Fact]
    public void Merge_keeps_game_presence_of_a_known_participant()
    {
        var incoming = new VoiceParticipant("id", 1, "n", null, null, null, false, true, true, false, false);
        var first = VoiceParticipantState.Merge(null, incoming, localGameRunning: true);
        Assert.True(first.InGame);
        // The second merge runs with the local game stopped, yet it keeps InGame and NotHeardBy
        // from the previous state, while Speaking comes from the incoming record.
        var later = VoiceParticipantState.Merge(first with { NotHeardBy = "Bob" }, incoming with { Speaking = false }, false);
        Assert.Equal((true, "Bob", false), (later.InGame, later.NotHeardBy, later.Speaking));
    }

    [Fact]
    public void Participant_labels_follow_mute_distance_and_role()
    {
        var remote = new VoiceParticipant("id", 1, "n", null, null, "MODER", false, true, false, false, false, DistanceMeters: 12.6);
        // The "MODER" role maps to the admin badge, and 12.6 metres is rounded to 13.
        Assert.Equal(("АДМИН", "Говорит", "13 м"), (remote.Badge, remote.MicLabel, remote.DistanceLabel));
        Assert.Equal("Assets/voice_microphone_muted.png", (remote with { MutedByMe = true }).MicIcon);
        Assert.Equal("ВНЕ РАДИУСА", (remote with { InRange = false }).DistanceLabel);
    }

    [Fact]
    public void Storage_folder_depends_on_the_package_family()
    {
        Assert.Equal(Path.Combine("/data", "ObdaZo", "PlayerLauncher"), LauncherStorageRules.Resolve("/data", null));
        // A package family inserts Packages/<family>/LocalState between the root and the launcher
        // folder. A whitespace root throws instead.
        Assert.Equal(Path.Combine("/data", "Packages", "fam", "LocalState", "ObdaZo", "PlayerLauncher"), LauncherStorageRules.Resolve("/data", "fam"));
        Assert.Throws<ArgumentException>(() => LauncherStorageRules.Resolve(" ", null));
    }
}
