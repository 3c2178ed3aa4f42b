/*
 * Routes play, voice and chat requests for a catalog server and keeps one voice window at a time,
 * with three timers around it. A 10-second poll asks the view model for a pending voice activation
 * and opens voice for that server. Opening a voice window starts a 50 ms keyboard sample for
 * push-to-talk and a 5-second game check, and that window's Closed handler stops both.
 * Push-to-talk decisions come from one shared controller, and the voice window is told only when a
 * decision reports a change. Failures in timer ticks and most button handlers end up in the status
 * message.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher;

/// <summary>
/// The launcher's main window. Beside the bindings to MainViewModel it owns the one voice window,
/// push-to-talk sampling, the game-and-voice tracker and the poll for voice activations.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IPlayerLauncherApi _api;
    private readonly IMinecraftLauncher _minecraft;
    /// <summary>
    /// Shared push-to-talk state; the bool each of its calls returns is passed to ApplyPttAsync as
    /// the "changed" flag.
    /// </summary>
    private readonly PushToTalkSafetyController _ptt = new();
    /// <summary>
    /// A key press shorter than one 50 ms tick can fall between samples and be missed.
    /// </summary>
    private readonly DispatcherTimer _pttTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _gameTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Unlike the other two timers, this one runs for the whole life of the window.
    /// </summary>
    private readonly DispatcherTimer _activationTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Replaced with a fresh tracker for every new voice window, so a previous server's game state
    /// does not carry over.
    /// </summary>
    private GameVoiceSessionTracker _gameTracker = new();
    private VoiceWindow? _voice;
    private GameServer? _voiceServer;
    /// <summary>
    /// Guard flags: a DispatcherTimer keeps ticking while an awaited tick is still pending, so an
    /// overlapping tick returns at once.
    /// </summary>
    private bool _activationBusy;
    private bool _gameBusy;

    public MainWindow(MainViewModel viewModel, IPlayerLauncherApi api, IMinecraftLauncher minecraft)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        _api = api;
        _minecraft = minecraft;
        // Push-to-talk mode is on only when VoiceMode is exactly "ptt".
        viewModel.VoiceStateUpdated += connected => _ = ApplyPttAsync(_ptt.SetContext(viewModel.VoiceMode == "ptt", connected));
        // After a forced mute, a key that is already held keeps the microphone muted until it is
        // released and pressed again, as the tests show.
        viewModel.PushToTalkKeyChanged += () => _ = ApplyPttAsync(_ptt.ForceSafeMute());
        // GetAsyncKeyState reads the global key state, so the key works while another application,
        // such as the game, has focus.
        _pttTimer.Tick += async (_, _) => await ApplyPttAsync(_ptt.SampleKeyboard(IsPushToTalkKeyDown()));
        _gameTimer.Tick += async (_, _) => await ShowErrorsAsync(ObserveGameAsync);
        _activationTimer.Tick += async (_, _) => await ShowErrorsAsync(PollVoiceActivationAsync);
        _activationTimer.Start();
        // Lets the view model close the voice window and wait until it has closed.
        viewModel.CloseVoiceAsync = CloseVoiceAsync;
        Closed += (_, _) => Application.Current.Shutdown();
    }

    public MainViewModel ViewModel { get; }

    public async Task RequestPlayByServerIdAsync(int serverId)
    {
        if (ViewModel.FindServer(serverId) is { } server) await ViewModel.PlayAsync(server);
        else MessageBox.Show($"Сервер #{serverId} не найден в каталоге. Войдите и обновите список.", "ObdaZo Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public void RequestVoiceByServerId(int serverId)
    {
        if (ViewModel.FindServer(serverId) is { } server) _ = OpenVoiceAsync(server, automaticJoinRequested: true);
        else MessageBox.Show($"Сервер #{serverId} не найден в каталоге. Войдите и обновите список.", "ObdaZo Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Keeps one voice window: the one for this server is reused, one for another server is closed
    /// first.
    /// </summary>
    private async Task OpenVoiceAsync(GameServer server, bool automaticJoinRequested)
    {
        // Same server: the window is only brought forward, without resetting the tracker or
        // push-to-talk.
        if (_voice is not null && _voice.ServerId == server.Id)
        {
            _voice.Activate();
            if (automaticJoinRequested) await _voice.JoinAutomaticallyAsync();
            return;
        }
        // Awaited, so the old window's Closed handler clears the fields and stops the timers
        // before the new window sets them.
        await CloseVoiceAsync();
        _ptt.ResetForServerSwitch();
        var voice = new VoiceWindow(_api, server, ViewModel, automaticJoinRequested) { Owner = this };
        voice.Closed += (_, _) =>
        {
            // A Closed event from a window that has already been replaced must not clear the newer
            // window's fields or stop its timers.
            if (!ReferenceEquals(_voice, voice)) return;
            _voice = null;
            _voiceServer = null;
            _ptt.ResetForServerSwitch();
            _pttTimer.Stop();
            _gameTimer.Stop();
        };
        _voice = voice;
        _voiceServer = server;
        _gameTracker = new GameVoiceSessionTracker();
        _pttTimer.Start();
        _gameTimer.Start();
        voice.Show();
    }

    /// <summary>
    /// Closes the voice window, if one is open, and returns once it has closed, its final reports
    /// sent.
    /// </summary>
    private async Task CloseVoiceAsync()
    {
        if (_voice is not { } voice) return;
        // RunContinuationsAsynchronously makes the awaiting code resume after the Closed handlers
        // return, not inside them. The handler is added before Close so the event cannot be
        // missed.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        voice.Closed += (_, _) => closed.TrySetResult();
        voice.Close();
        await closed.Task;
    }

    /// <summary>
    /// Runs the work of an async void handler or a timer tick and shows its failure in
    /// StatusMessage, so no exception ends the process.
    /// </summary>
    private async Task ShowErrorsAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ViewModel.StatusMessage = "Голос: " + ex.Message;
        }
    }

    private async Task ApplyPttAsync(bool changed)
    {
        // Sends the controller's current DesiredUnmuted value, not the flag.
        if (changed && _voice is not null) await _voice.SetPttAsync(_ptt.DesiredUnmuted);
    }

    private bool IsPushToTalkKeyDown()
    {
        // A blank setting falls back to F; for example, " LeftCtrl " is trimmed and parsed as
        // Key.LeftCtrl.
        var name = string.IsNullOrWhiteSpace(ViewModel.PushToTalkKey) ? "F" : ViewModel.PushToTalkKey.Trim();
        // An unknown name or Key.None is read as "key up".
        if (!Enum.TryParse<Key>(name, ignoreCase: true, out var key) || key == Key.None) return false;
        // Bit 0x8000 of the result means the key is down right now.
        return (GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(key)) & 0x8000) != 0;
    }

    /// <summary>
    /// Leaves voice after the game has been closed for a while and rejoins when it starts again.
    /// </summary>
    private async Task ObserveGameAsync()
    {
        if (_voice is null || _voiceServer is null || _gameBusy) return;
        _gameBusy = true;
        try
        {
            // The tracker decides from the running flag and the current time; any delay before
            // leaving voice is kept inside the tracker.
            var action = _gameTracker.Observe(_minecraft.IsRunning(_voiceServer), DateTimeOffset.UtcNow);
            ViewModel.LocalGameRunning = _gameTracker.ObservedRunning;
            // A game start triggers a rejoin only when voice is not already connected.
            if (action == GameVoiceSessionAction.LeaveVoice) await _voice.LeaveAsync();
            else if (action == GameVoiceSessionAction.GameStarted && !ViewModel.VoiceConnected) await _voice.RejoinAsync();
        }
        finally
        {
            _gameBusy = false;
        }
    }

    private async Task PollVoiceActivationAsync()
    {
        if (_activationBusy || !ViewModel.IsSignedIn) return;
        _activationBusy = true;
        try
        {
            // A pending id goes through the same lookup and warning as an explicit voice request.
            if (await ViewModel.GetPendingVoiceActivationAsync() is int serverId) RequestVoiceByServerId(serverId);
        }
        finally
        {
            _activationBusy = false;
        }
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedServer is { } server) await ViewModel.PlayAsync(server);
    }

    private async void Voice_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedServer is { } server) await OpenVoiceAsync(server, automaticJoinRequested: false);
    }

    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        // Each click opens a new chat window, and this window does not track it.
        if (ViewModel.SelectedServer is { } server) new ServerChatWindow(_api, server) { Owner = this }.Show();
    }

    private async void ToggleMute_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is { } voice) await ShowErrorsAsync(voice.ToggleMuteAsync);
    }

    private async void Leave_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is { } voice) await ShowErrorsAsync(voice.LeaveAsync);
    }

    private async void Rejoin_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is { } voice) await ShowErrorsAsync(voice.RejoinAsync);
    }

    private async void MemberMute_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the participant. The local participant is skipped, and the
        // action toggles MutedByMe.
        if (_voice is { } voice && (sender as Button)?.Tag is VoiceParticipant { IsLocal: false } member)
            await ShowErrorsAsync(() => voice.SetParticipantMutedAsync(member, !member.MutedByMe));
    }

    private async void HoldToTalk_Down(object sender, MouseButtonEventArgs e)
    {
        // The capture makes the button still receive the release when the pointer is let go
        // outside it.
        HoldToTalk.CaptureMouse();
        await ShowErrorsAsync(() => ApplyPttAsync(_ptt.PointerDown()));
    }

    private async void HoldToTalk_Up(object sender, RoutedEventArgs e)
    {
        if (HoldToTalk.IsMouseCaptured) HoldToTalk.ReleaseMouseCapture();
        await ShowErrorsAsync(() => ApplyPttAsync(_ptt.PointerUp()));
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);
}
