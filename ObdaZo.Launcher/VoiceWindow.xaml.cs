/*
 * Runs the voice room for one game server in one of two modes, picked from the voice backend
 * setting when the window loads. In WebView mode a WebView2 page does the audio: it is driven by
 * script calls and reports its state back as JSON messages. In native mode a LiveKit backend does
 * the audio, and a timer polls its state. Both modes feed the same connected and speaking flags.
 * Changes in those flags start or stop the presence, speaking and spatial timers, and they send
 * reports to the API and the view model. Joining, push-to-talk and closing each run in a fixed
 * order of awaited steps, guarded by semaphores or flags so that overlapping calls are skipped or
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObdaZo.Launcher.Core;
using ObdaZo.Launcher.Infrastructure;
using Microsoft.Web.WebView2.Core;

namespace ObdaZo.Launcher;

public partial class VoiceWindow : Window
{
    private readonly IPlayerLauncherApi _api;
    private readonly GameServer _server;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Every 20 seconds while connected, re-sends presence and re-applies this user's listener
    /// mutes to the server.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _presenceTimer;
    /// <summary>
    /// Every 500 milliseconds, re-queues the speaking report while connected and speaking, so the
    /// server keeps seeing the flag.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _spatialTimer;
    /// <summary>
    /// Every 400 milliseconds while connected, fetches spatial positions and applies them to the
    /// page or to the native backend.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _speakingTimer;
    /// <summary>
    /// Polls the native backend every 400 milliseconds. It is started only in native mode.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _nativeTimer;
    /// <summary>
    /// _ready is set once the page has loaded or the native backend is built, and it gates joining
    /// and push-to-talk. _presenceConnected and _localSpeaking hold the last observed state, used
    /// to detect transitions. _spatialBusy stops spatial fetches from overlapping.
    /// _automaticJoinRequested only changes the join status prefix.
    /// </summary>
    private bool _ready, _presenceConnected, _localSpeaking, _spatialBusy, _automaticJoinRequested;
    /// <summary>
    /// Lets only one speaking flush run at a time. It is taken with a zero timeout, so extra
    /// callers return at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _speakingGate = new(1, 1);
    /// <summary>
    /// _closing stops a second close attempt from starting shutdown again while the first is still
    /// awaiting.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Lets the Close that is re-issued after shutdown pass without being cancelled.
    /// </summary>
    private bool _allowClose;
    private bool _usingNative;
    /// <summary>
    /// Stops native polls from overlapping when a tick fires while the previous refresh is still
    /// awaiting.
    /// </summary>
    private bool _nativeBusy;
    /// <summary>
    /// Latest participant snapshot from the native backend, reused by the spatial boundary pass. It
    /// stays empty until the first refresh.
    /// </summary>
    private IReadOnlyList<NativeVoiceParticipant> _nativeParticipants = Array.Empty<NativeVoiceParticipant>();
    /// <summary>
    /// Incremented for every queued speaking change. A flush compares it before and after sending
    /// to detect changes that arrived meanwhile.
    /// </summary>
    private int _speakingRevision;
    /// <summary>
    /// Highest audio counters seen. The WebView path only raises them; the native path overwrites
    /// them on each poll.
    /// </summary>
    private long _lastAudioBytes;
    private long _lastAudioPackets;
    /// <summary>
    /// Allows one join at a time. A join that arrives while another is running is dropped, not
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _joinGate = new(1, 1);
    /// <summary>
    /// Serializes push-to-talk, so a release waits for a pending press to finish or fail.
    /// </summary>
    private readonly SemaphoreSlim _pttGate = new(1, 1);
    /// <summary>
    /// Checked before each join, fed with connected and microphone-error observations, and reset on
    /// leave and on every error.
    /// </summary>
    private readonly VoiceJoinRequestGate _joinRequests = new();
    /// <summary>
    /// Cancels the 20 second page load watchdog once navigation completes or the window closes.
    /// </summary>
    private CancellationTokenSource? _navigationTimeout;
    /// <summary>
    /// Pending push-to-talk confirmation. OnWebMessage completes it when a reported state matches
    /// _pttConfirmationExpected.
    /// </summary>
    private TaskCompletionSource<bool>? _pttConfirmation;
    private bool _pttConfirmationExpected;
    /// <summary>
    /// Page bytes served from memory for matching document requests. Cleared on close.
    /// </summary>
    private byte[]? _embeddedVoicePage;
    /// <summary>
    /// Stays null in WebView mode. Set only after the native library is found.
    /// </summary>
    private IVoiceBackend? _nativeBackend;

    /// <summary>
    /// Values read from a native participant's JSON metadata. Missing fields become empty strings,
    /// false or null.
    /// </summary>
    private sealed record ParticipantMetadata(int? UserId, string Avatar, string ProfileUrl, string Role, bool Premium, bool Owner);

    /// <summary>
    /// Shape of the JSON messages the page posts. Muted defaults to true, so a message without that
    /// field counts as muted.
    /// </summary>
    private sealed class VoiceUiState
    {
        public string? Action { get; init; }
        public string? ProfileUrl { get; init; }
        public string? Status { get; init; }
        public long SignalAt { get; init; }
        public long AudioBytesSent { get; init; }
        public long AudioPacketsSent { get; init; }
        public bool Connected { get; init; }
        public bool LocalSpeaking { get; init; }
        public bool PttActive { get; init; }
        public bool MicrophoneReady { get; init; }
        public string? MicrophoneError { get; init; }
        public bool Muted { get; init; } = true;
        public int Participants { get; init; }
        public VoiceMemberState[]? Members { get; init; }
    }

    /// <summary>
    /// One member entry from a page message. InRange defaults to true when the page leaves it out.
    /// </summary>
    private sealed class VoiceMemberState
    {
        public string? Identity { get; init; }
        public int? UserId { get; init; }
        public string? Name { get; init; }
        public string? Avatar { get; init; }
        public string? ProfileUrl { get; init; }
        public string? Role { get; init; }
        public bool Premium { get; init; }
        public bool Owner { get; init; }
        public bool Speaking { get; init; }
        public bool IsLocal { get; init; }
        public bool MicrophoneMuted { get; init; }
        public bool MutedByMe { get; init; }
        public double? Distance { get; init; }
        public bool InRange { get; init; } = true;
    }

    public int ServerId => _server.Id;

    /// <summary>
    /// Only creates and wires the timers here and starts none of them. The backend is chosen and
    /// started in OnLoaded, and push-to-talk is released whenever the window is deactivated.
    /// </summary>
    public VoiceWindow(
        IPlayerLauncherApi api,
        GameServer server,
        MainViewModel viewModel,
        bool automaticJoinRequested = false)
    {
        InitializeComponent();
        _api = api;
        _server = server;
        _viewModel = viewModel;
        _automaticJoinRequested = automaticJoinRequested;
        RoomTitle.Text = server.Title;
        _presenceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        // Re-sends presence first, then replays listener mutes. It does nothing while
        // disconnected, even if the timer is still running.
        _presenceTimer.Tick += async (_, _) =>
        {
            if (_presenceConnected)
            {
                await SafePresenceAsync(true);
                await RefreshListenerMutesAsync();
            }
        };
        _speakingTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        // Re-checks both flags, because a tick can still fire after the state has changed but
        // before the timer has been stopped.
        _speakingTimer.Tick += (_, _) =>
        {
            if (!_presenceConnected || !_localSpeaking)
            {
                return;
            }

            QueueSpeakingState();
        };
        _spatialTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _spatialTimer.Tick += async (_, _) =>
        {
            if (_presenceConnected)
            {
                await SafeSpatialAsync();
            }
        };
        _nativeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // RefreshNativeStateAsync returns at once if a previous poll is still running, so slow
        // ticks are dropped, not stacked.
        _nativeTimer.Tick += async (_, _) => await RefreshNativeStateAsync();
        Loaded += OnLoaded;
        // Releasing push-to-talk on deactivation keeps a press from staying active after focus
        // moves to another window.
        Deactivated += async (_, _) => await SetPttAsync(false);
    }

    /// <summary>
    /// An async void handler: WebView setup failures are caught and shown as status, not thrown. In
    /// native mode it returns after the backend load, so the WebView is never created.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _usingNative = VoiceBackendPolicy.Normalize(_viewModel.Settings.VoiceBackend) == "native";
        if (_usingNative)
        {
            await LoadNativeBackendAsync();
            return;
        }

        SetVoiceStatus("Загрузка голосового интерфейса…");
        try
        {
            // The user data folder must exist before the environment is created on it.
            Directory.CreateDirectory(VoiceWebViewPolicy.UserDataFolder);
            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = VoiceWebViewPolicy.AdditionalBrowserArguments
            };
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: VoiceWebViewPolicy.UserDataFolder,
                options: options);
            await Web.EnsureCoreWebView2Async(environment);
            Web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            Web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            // The page bytes are loaded before the request filter is registered, so the first
            // document request can already be served from memory.
            _embeddedVoicePage = VoiceWebViewPolicy.LoadEmbeddedPage();
            // Intercepts only document requests that match PageFilter. Every other request goes
            // through the normal network path.
            Web.CoreWebView2.AddWebResourceRequestedFilter(
                VoiceWebViewPolicy.PageFilter,
                CoreWebView2WebResourceContext.Document,
                CoreWebView2WebResourceRequestSourceKinds.Document);
            Web.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
            Web.CoreWebView2.PermissionRequested += OnPermission;
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            Web.CoreWebView2.NavigationStarting += NavigationStarting;
            Web.CoreWebView2.ProcessFailed += OnProcessFailed;
            Web.NavigationCompleted += NavigationCompleted;
            // The watchdog starts before navigation, so a page that never completes still produces
            // an error after 20 seconds.
            _navigationTimeout = new CancellationTokenSource();
            _ = WatchNavigationTimeoutAsync(_navigationTimeout.Token);
            // Assigning Source starts navigation. Readiness and the first join follow in
            // NavigationCompleted.
            Web.Source = VoiceWebViewPolicy.PageUri;
        }
        catch (Exception ex)
        {
            SetVoiceError("WebView2 не удалось инициализировать: " + ex.Message);
        }
    }

    /// <summary>
    /// Hides the WebView, checks the native library, subscribes to status changes, marks ready,
    /// starts polling and joins. Any failure leaves _ready false and shows an error. The WebView is
    /// not used as a fallback.
    /// </summary>
    private async Task LoadNativeBackendAsync()
    {
        Web.Visibility = Visibility.Collapsed;
        try
        {
            if (!NativeLiveKitBackend.IsAvailable(out var diagnostics))
            {
                // Turns a failed availability check into an exception carrying the diagnostics, so
                // it reaches the same catch as other load failures.
                throw new DllNotFoundException(diagnostics);
            }
            var backend = new NativeLiveKitBackend();
            _nativeBackend = backend;
            // Goes through the dispatcher so StatusText is only written on the UI thread. Blank
            // statuses are ignored.
            backend.StatusChanged += status =>
            {
                if (!string.IsNullOrWhiteSpace(status))
                {
                    Dispatcher.BeginInvoke(() => StatusText.Text = status);
                }
            };
            // Set before joining, because ConfigureAndJoinAsync and SetPttAsync refuse to act
            // until the backend is ready.
            _ready = true;
            SetVoiceStatus("Native backend готов · " + diagnostics);
            _nativeTimer.Start();
            await ConfigureAndJoinAsync();
        }
        catch (Exception ex)
        {
            _ready = false;
            SetVoiceError("Native LiveKit недоступен; backend не переключён автоматически: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancels every navigation that the policy does not accept and reports it as an error.
    /// </summary>
    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (VoiceWebViewPolicy.IsTrustedNavigation(e.Uri))
        {
            return;
        }

        e.Cancel = true;
        SetVoiceError("Заблокирована навигация голосового окна на недоверенный адрес.");
    }

    /// <summary>
    /// Answers matching document requests from the in-memory page and leaves other requests alone.
    /// Each response gets a new read-only stream over the same byte array, and no-store keeps the
    /// page out of the cache.
    /// </summary>
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (_embeddedVoicePage is null || !VoiceWebViewPolicy.IsEmbeddedPageRequest(e.Request.Uri))
        {
            return;
        }

        e.Response = Web.CoreWebView2.Environment.CreateWebResourceResponse(
            new MemoryStream(_embeddedVoicePage, writable: false),
            200,
            "OK",
            "Content-Type: text/html; charset=utf-8\r\n" +
            "Cache-Control: no-store\r\n" +
            "X-Content-Type-Options: nosniff");
    }

    private void OnProcessFailed(
        object? sender,
        CoreWebView2ProcessFailedEventArgs e)
    {
        SetVoiceError(
            "Процесс голосового WebView2 завершился с ошибкой: " +
            e.ProcessFailedKind + ".");
    }

    /// <summary>
    /// Profile and chat actions open a window and return without touching voice state. Any other
    /// message is a full state snapshot that updates the view model, the confirmation and the
    /// timers. Malformed JSON only changes the status text.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            var state = JsonSerializer.Deserialize<VoiceUiState>(
                args.TryGetWebMessageAsString(),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (state is null)
            {
                return;
            }

            if (string.Equals(state.Action, "profile", StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(state.ProfileUrl))
            {
                new UserProfileWindow(state.ProfileUrl) { Owner = this }.Show();
                return;
            }

            if (string.Equals(state.Action, "chat", StringComparison.Ordinal))
            {
                new ServerChatWindow(_api, _server) { Owner = this }.Show();
                return;
            }

            // Reports whether the room connected and whether the page reported a microphone error.
            _joinRequests.Observe(state.Connected, !string.IsNullOrWhiteSpace(state.MicrophoneError));
            StatusText.Text = state.Status ?? "Голосовая комната";
            // Fills gaps in each member: the name falls back to the identity and then to a fixed
            // placeholder, and the avatar falls back to the logo path.
            var members = (state.Members ?? Array.Empty<VoiceMemberState>())
                .Select(x => new VoiceParticipant(
                    x.Identity ?? string.Empty,
                    x.UserId,
                    x.Name ?? x.Identity ?? "Участник",
                    x.Avatar ?? "/assets/logo.png",
                    x.ProfileUrl ?? string.Empty,
                    x.Role ?? string.Empty,
                    x.Premium,
                    x.Speaking,
                    x.IsLocal,
                    x.MicrophoneMuted,
                    x.MutedByMe,
                    x.Owner,
                    x.Distance,
                    x.InRange))
                .ToArray();
            // Speaking counts only while connected. The change is measured before the field is
            // overwritten.
            var stateSpeaking = state.Connected && state.LocalSpeaking;
            var localSpeakingChanged = stateSpeaking != _localSpeaking;
            _localSpeaking = stateSpeaking;

            // Keeps the counters from going down. For example, a stored 5000 bytes stays 5000 when
            // a later message reports 3000.
            _lastAudioBytes = Math.Max(_lastAudioBytes, state.AudioBytesSent);
            _lastAudioPackets = Math.Max(_lastAudioPackets, state.AudioPacketsSent);
            var confirmation = _pttConfirmation;
            if (confirmation is not null)
            {
                // A press is confirmed only when the page is connected, push-to-talk is active and
                // the page is unmuted. A release needs only muted, which is also the default when
                // the field is missing.
                var expectedStateReached =
                    _pttConfirmationExpected
                        ? state.Connected && state.PttActive && !state.Muted
                        : state.Muted;
                if (expectedStateReached)
                {
                    confirmation.TrySetResult(true);
                }
            }
            _viewModel.UpdateVoiceState(
                StatusText.Text,
                state.Connected,
                state.Muted,
                state.Participants,
                members);
            // _presenceConnected is set before QueueSpeakingState, so on disconnect the flush
            // sends speaking false. On connect, presence, speaking and spatial are each sent at
            // once instead of waiting for the first tick.
            if (state.Connected != _presenceConnected)
            {
                _presenceConnected = state.Connected;
                if (state.Connected)
                {
                    _presenceTimer.Start();
                    _spatialTimer.Start();
                    if (stateSpeaking)
                    {
                        _speakingTimer.Start();
                    }
                    _ = SafePresenceAsync(true);
                    QueueSpeakingState();
                    _ = SafeSpatialAsync();
                }
                else
                {
                    _presenceTimer.Stop();
                    _spatialTimer.Stop();
                    _speakingTimer.Stop();
                    QueueSpeakingState();
                    _ = SafePresenceAsync(false);
                }
            }
            else if (state.Connected && localSpeakingChanged)
            {
                if (stateSpeaking)
                {
                    _speakingTimer.Start();
                }
                else
                {
                    _speakingTimer.Stop();
                }
                QueueSpeakingState();
            }
        }
        catch (JsonException)
        {
            StatusText.Text = "Некорректное состояние голосовой комнаты.";
        }
    }

    /// <summary>
    /// Handles only the first completion before readiness. Later completions do not rejoin. Only a
    /// result the policy marks ready leads to a join, and join failures become a status error.
    /// </summary>
    private async void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_ready)
        {
            return;
        }

        _navigationTimeout?.Cancel();
        var result = VoiceWebViewPolicy.EvaluateNavigationCompletion(
            e.IsSuccess,
            e.WebErrorStatus.ToString(),
            Web.Source?.AbsoluteUri);
        if (!result.Ready)
        {
            SetVoiceError(result.Status);
            return;
        }

        _ready = true;
        SetVoiceStatus(result.Status);
        try
        {
            await ConfigureAndJoinAsync();
        }
        catch (Exception ex)
        {
            SetVoiceError(ex.Message);
        }
    }

    /// <summary>
    /// Grants only the microphone, and only to an https document whose host matches the first-party
    /// origin host. Every other permission and every other document is denied.
    /// </summary>
    private static void OnPermission(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var trustedDocument = Uri.TryCreate(e.Uri, UriKind.Absolute, out var documentUri) &&
                              documentUri.Scheme == Uri.UriSchemeHttps &&
                              string.Equals(documentUri.Host, FirstPartyUriPolicy.Origin.Host, StringComparison.OrdinalIgnoreCase);
        e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone && trustedDocument
            ? CoreWebView2PermissionState.Allow
            : CoreWebView2PermissionState.Deny;
    }

    /// <summary>
    /// In WebView mode the optional-call syntax makes this a no-op when the page does not define
    /// the function.
    /// </summary>
    public async Task ToggleMuteAsync()
    {
        if (_usingNative && _nativeBackend is not null)
        {
            await _nativeBackend.SetMicrophoneEnabledAsync(!_nativeBackend.MicrophoneEnabled);
            return;
        }
        await ExecuteAsync("window.toggleVoiceMute?.()");
    }

    /// <summary>
    /// Native mode sets the microphone and then checks the backend flag. WebView mode publishes a
    /// confirmation, runs the script and waits up to 3 seconds for OnWebMessage to complete it. On
    /// failure or timeout an error is shown and the microphone is forced off. A release while not
    /// ready returns silently.
    /// </summary>
    public async Task SetPttAsync(bool pressed)
    {
        await _pttGate.WaitAsync();
        TaskCompletionSource<bool>? confirmation = null;
        try
        {
            if (_usingNative)
            {
                if (_nativeBackend is null || !_ready)
                {
                    if (pressed)
                    {
                        SetVoiceError("Native bridge не готов; микрофон остаётся выключен.");
                    }
                    return;
                }
                await _nativeBackend.SetMicrophoneEnabledAsync(pressed);
                if (_nativeBackend.MicrophoneEnabled != pressed)
                {
                    throw new InvalidOperationException("Native PTT state was not confirmed.");
                }
                return;
            }

            if (Web.CoreWebView2 is null || !_ready)
            {
                if (pressed)
                {
                    SetVoiceError("WebView bridge не готов; микрофон остаётся выключен.");
                }
                return;
            }

            // RunContinuationsAsynchronously keeps TrySetResult in OnWebMessage from running the
            // rest of this method inline inside the message handler.
            confirmation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The expected state and the confirmation are both set before the script runs, so a
            // reply that arrives right away is matched.
            _pttConfirmationExpected = pressed;
            _pttConfirmation = confirmation;
            // The boolean is lowercased because the script needs the literal true or false.
            await Web.ExecuteScriptAsync("window.setVoicePtt?.(" + pressed.ToString().ToLowerInvariant() + ")");
            await confirmation.Task.WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or TimeoutException)
        {
            SetVoiceError((_usingNative ? "Native bridge" : "WebView bridge") + " не выполнил Push-to-Talk; микрофон принудительно выключен: " + ex.Message);
            if (_usingNative && _nativeBackend is not null)
            {
                try { await _nativeBackend.SetMicrophoneEnabledAsync(false); }
                catch (InvalidOperationException) { }
            }
            else if (pressed)
            {
                try { await Web.ExecuteScriptAsync("window.setVoicePtt?.(false)"); }
                catch (Exception disableEx) when (disableEx is InvalidOperationException or COMException) { }
            }
        }
        finally
        {
            // Clears the shared field only if it still holds this call's confirmation.
            if (ReferenceEquals(_pttConfirmation, confirmation))
            {
                _pttConfirmation = null;
            }

            _pttGate.Release();
        }
    }

    /// <summary>
    /// Mutes locally through the backend or the page first, then reports the mute for participants
    /// with a user id and refreshes spatial state. HTTP failures are ignored, so the local mute
    /// stands even if the server was not updated.
    /// </summary>
    public async Task SetParticipantMutedAsync(VoiceParticipant participant, bool muted)
    {
        if (_usingNative && _nativeBackend is not null)
        {
            await _nativeBackend.SetParticipantMutedAsync(participant.Identity, muted);
        }
        else
        {
            // Serializing the identity yields a quoted, escaped string literal that can be placed
            // in the script safely.
            var identity = JsonSerializer.Serialize(participant.Identity);
            await ExecuteAsync($"window.setParticipantMuted?.({identity},{muted.ToString().ToLowerInvariant()})");
        }

        if (participant.UserId is int userId)
        {
            try
            {
                await _api.SetVoiceListenerMuteAsync(_server.Id, userId, muted, CancellationToken.None);
                await SafeSpatialAsync();
            }
            catch (HttpRequestException)
            {
            }
        }
    }

    public async Task LeaveAsync()
    {
        // Resetting first keeps earlier join bookkeeping from blocking a later rejoin.
        _joinRequests.Reset();
        if (_usingNative && _nativeBackend is not null)
        {
            await _nativeBackend.DisconnectAsync();
            return;
        }
        await ExecuteAsync("window.leaveVoice?.()");
    }

    public async Task RejoinAsync()
    {
        if (!_ready)
        {
            return;
        }

        await ConfigureAndJoinAsync();
    }

    /// <summary>
    /// The flag is recorded even before readiness, so the join that starts once loading finishes
    /// still shows the automatic prefix.
    /// </summary>
    public async Task JoinAutomaticallyAsync()
    {
        _automaticJoinRequested = true;
        if (!_ready)
        {
            return;
        }

        await ConfigureAndJoinAsync();
    }

    /// <summary>
    /// Skips the join when another is running or when the join request gate refuses. Otherwise it
    /// fetches and validates a token, then either connects natively or sends the settings to the
    /// page. In native push-to-talk mode the room must come up with the microphone closed. Any
    /// exception becomes a status error.
    /// </summary>
    private async Task ConfigureAndJoinAsync()
    {
        if (!await _joinGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            if (!_joinRequests.TryBegin(DateTime.UtcNow))
            {
                return;
            }

            StatusText.Text = "Получаю короткоживущий токен…";
            var join = await _api.GetVoiceTokenAsync(_server.Id, CancellationToken.None);
            VoiceConnectionPolicy.Validate(join, _server.Id);
            var mode = VoiceConnectionPolicy.NormalizeMode(_viewModel.Settings.VoiceMode);
            if (_usingNative)
            {
                if (_nativeBackend is null)
                {
                    throw new InvalidOperationException("Native LiveKit backend не инициализирован.");
                }
                StatusText.Text = "Native LiveKit: подключение с короткоживущим токеном…";
                await _nativeBackend.ConnectAsync(join, mode == "ptt", CancellationToken.None);
                // Auto mode opens the microphone right after connecting. Push-to-talk mode treats
                // an already open microphone as a failure.
                if (mode == "auto")
                {
                    await _nativeBackend.SetMicrophoneEnabledAsync(true);
                }
                else if (_nativeBackend.MicrophoneEnabled)
                {
                    throw new InvalidOperationException("PTT room connected with an open microphone.");
                }
                await RefreshNativeStateAsync();
                return;
            }
            // Falls back to F when no key is set, and trims whitespace from a configured key.
            var pttKey = string.IsNullOrWhiteSpace(_viewModel.Settings.PushToTalkKey) ? "F" : _viewModel.Settings.PushToTalkKey.Trim();
            var settings = new
            {
                url = join.Url,
                token = join.Token,
                room = join.Room,
                identity = join.Identity,
                displayName = join.DisplayName,
                mode,
                pttKey,
                proximityEnabled = _viewModel.Settings.VoiceProximityEnabled,
                proximityDistance = Math.Clamp(_viewModel.Settings.VoiceProximityDistance, 8, 96)
            };
            var serialized = JsonSerializer.Serialize(
                settings,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            await Web.ExecuteScriptAsync($"window.configureVoice({serialized})");
            var prefix = _automaticJoinRequested ? "Автоматический вход" : "Вход";
            StatusText.Text = mode == "ptt"
                ? $"{prefix}; чтобы говорить, удерживайте {pttKey}"
                : $"{prefix} и включение микрофона…";
        }
        catch (Exception ex)
        {
            SetVoiceError(ex.Message);
        }
        finally
        {
            _joinGate.Release();
        }
    }

    /// <summary>
    /// Does nothing before the WebView exists, and swallows InvalidOperationException. Other
    /// exceptions from the script call reach the caller.
    /// </summary>
    private async Task ExecuteAsync(string script)
    {
        if (Web.CoreWebView2 is not null)
        {
            try
            {
                await Web.ExecuteScriptAsync(script);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The first close is cancelled so PTT release, leaving and the final reports can be
        // awaited before the window closes, and Closed tells the main window that all of them are
        // done. The close is then re-issued with _allowClose set. Repeat attempts during this are
        // ignored.
        if (_allowClose)
        {
            return;
        }

        e.Cancel = true;
        if (_closing)
        {
            return;
        }

        _closing = true;
        // Releasing push-to-talk first closes the microphone before the room is left.
        await SetPttAsync(false);
        if (_usingNative && _nativeBackend is not null)
        {
            await _nativeBackend.DisconnectAsync();
        }
        else
        {
            await ExecuteAsync("window.leaveVoice?.()");
        }

        // Cancelling the watchdog keeps it from reporting a load timeout after the window is gone.
        _navigationTimeout?.Cancel();
        _navigationTimeout?.Dispose();
        _navigationTimeout = null;
        if (Web.CoreWebView2 is not null)
        {
            Web.CoreWebView2.WebResourceRequested -= OnWebResourceRequested;
        }
        _embeddedVoicePage = null;
        _presenceTimer.Stop();
        _spatialTimer.Stop();
        _speakingTimer.Stop();
        _nativeTimer.Stop();
        // The flags are cleared before the final reports, so any flush still running sends not
        // speaking.
        _presenceConnected = false;
        _localSpeaking = false;
        await SafeSpeakingAsync(false);
        await SafePresenceAsync(false);
        if (_nativeBackend is not null)
        {
            await _nativeBackend.DisposeAsync();
            _nativeBackend = null;
        }
        _viewModel.UpdateVoiceState("Голос отключён", false, true, 0);
        _allowClose = true;
        // BeginInvoke re-issues Close after this handler returns, instead of from inside the
        // Closing event.
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// After 20 seconds it reports a timeout only if the window is still not ready. Cancellation is
    /// swallowed only when it came from this token.
    /// </summary>
    private async Task WatchNavigationTimeoutAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
            if (!_ready)
            {
                SetVoiceError("Превышено время загрузки голосового интерфейса ObdaZo.");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Reports the status as disconnected and muted with zero participants.
    /// </summary>
    private void SetVoiceStatus(string status)
    {
        StatusText.Text = status;
        _viewModel.UpdateVoiceState(status, false, true, 0);
    }

    /// <summary>
    /// Resets the join request gate so a later join can retry. The prefix is added only when the
    /// message does not already start with the error word, so an already prefixed message is not
    /// doubled.
    /// </summary>
    private void SetVoiceError(string message)
    {
        _joinRequests.Reset();
        var status = message.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
            ? message
            : "Ошибка голосового подключения: " + message;
        StatusText.Text = status;
        _viewModel.UpdateVoiceState(status, false, true, 0);
    }

    /// <summary>
    /// Speaking is reported only alongside connected. HTTP failures are dropped, and the next
    /// presence tick sends again.
    /// </summary>
    private async Task SafePresenceAsync(bool connected)
    {
        try
        {
            await _api.SetVoicePresenceAsync(
                _server.Id,
                connected,
                connected && _localSpeaking,
                CancellationToken.None);
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Replays the mute for every remote member this user muted who has a user id. ToArray takes a
    /// snapshot before the awaits, and each failure is skipped on its own.
    /// </summary>
    private async Task RefreshListenerMutesAsync()
    {
        foreach (var member in _viewModel.VoiceMembers
            .Where(x => !x.IsLocal && x.MutedByMe && x.UserId is not null)
            .ToArray())
        {
            try
            {
                await _api.SetVoiceListenerMuteAsync(
                    _server.Id,
                    member.UserId!.Value,
                    true,
                    CancellationToken.None);
            }
            catch (HttpRequestException)
            {
            }
        }
    }

    /// <summary>
    /// Bumps the revision before starting a flush. If a flush is already running, it sees the new
    /// revision and sends again.
    /// </summary>
    private void QueueSpeakingState()
    {
        Interlocked.Increment(ref _speakingRevision);
        _ = FlushSpeakingStateAsync();
    }

    /// <summary>
    /// Sends the current speaking state until no newer revision arrives. For example, the revision
    /// is 1 and the flush reads 1 and sends; during the send a change raises it to 2, and the
    /// second flush returns because the gate is held; the loop sees 2 ≠ 1 and sends again. The
    /// check after release catches a bump that lands between the last read and the release.
    /// </summary>
    private async Task FlushSpeakingStateAsync()
    {
        if (!await _speakingGate.WaitAsync(0))
        {
            return;
        }

        var observed = -1;
        try
        {
            do
            {
                observed = Volatile.Read(in _speakingRevision);
                await SafeSpeakingAsync(_presenceConnected && _localSpeaking);
            }
            while (observed != Volatile.Read(in _speakingRevision));
        }
        finally
        {
            _speakingGate.Release();
            if (observed != Volatile.Read(in _speakingRevision))
            {
                _ = FlushSpeakingStateAsync();
            }
        }
    }

    private async Task SafeSpeakingAsync(bool speaking)
    {
        try
        {
            await _api.SetVoiceSpeakingAsync(_server.Id, speaking, CancellationToken.None);
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Overlapping calls are dropped while a fetch is in flight. The spatial state goes to the view
    /// model and then to either the native boundary pass or the page. HTTP failures are ignored
    /// until the next tick.
    /// </summary>
    private async Task SafeSpatialAsync()
    {
        if (_spatialBusy) return;
        _spatialBusy = true;
        try
        {
            var state = await _api.GetVoiceSpatialAsync(_server.Id, CancellationToken.None);
            _viewModel.UpdateVoiceGamePresence(state);
            if (_usingNative && _nativeBackend is not null)
            {
                await ApplyNativeSpatialBoundaryAsync(state);
                return;
            }
            var json = JsonSerializer.Serialize(new
            {
                available = state.Available,
                updatedAt = state.UpdatedAt,
                players = state.Players
            }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            await ExecuteAsync("window.updateVoiceSpatial?.(" + json + ")");
        }
        catch (HttpRequestException)
        {
        }
        finally { _spatialBusy = false; }
    }

    /// <summary>
    /// Polls stats and participants, then applies the same connect and speaking transitions as
    /// OnWebMessage, awaiting the presence and spatial reports. The listed failures show an error
    /// and force the microphone off.
    /// </summary>
    private async Task RefreshNativeStateAsync()
    {
        if (!_usingNative || _nativeBackend is null || _nativeBusy)
        {
            return;
        }

        _nativeBusy = true;
        try
        {
            await _nativeBackend.RefreshStatsAsync();
            _nativeParticipants = await _nativeBackend.GetParticipantsAsync();
            var connected = _nativeBackend.Connected;
            var speaking = connected && _nativeBackend.LocalSpeaking;
            // The native path has no microphone error signal, so false is passed.
            _joinRequests.Observe(connected, false);
            var members = _nativeParticipants.Select(ToVoiceParticipant).ToArray();
            var status = connected
                ? $"Native LiveKit {_nativeBackend.SdkVersion} · {members.Length} участн."
                : "Native LiveKit отключён";
            StatusText.Text = status;
            // Muted is derived as the opposite of the backend's microphone flag.
            _viewModel.UpdateVoiceState(status, connected, !_nativeBackend.MicrophoneEnabled, members.Length, members);
            // Clamping to long.MaxValue before the cast keeps a larger counter from overflowing
            // the long range.
            _lastAudioBytes = (long)Math.Min(long.MaxValue, _nativeBackend.AudioBytesSent);
            _lastAudioPackets = (long)Math.Min(long.MaxValue, _nativeBackend.AudioPacketsSent);
            var presenceChanged = connected != _presenceConnected;
            var speakingChanged = speaking != _localSpeaking;
            _presenceConnected = connected;
            _localSpeaking = speaking;
            if (presenceChanged)
            {
                if (connected)
                {
                    _presenceTimer.Start();
                    _spatialTimer.Start();
                    if (speaking)
                    {
                        _speakingTimer.Start();
                    }
                    await SafePresenceAsync(true);
                    QueueSpeakingState();
                    await SafeSpatialAsync();
                }
                else
                {
                    _presenceTimer.Stop();
                    _spatialTimer.Stop();
                    _speakingTimer.Stop();
                    QueueSpeakingState();
                    await SafePresenceAsync(false);
                }
            }
            else if (connected && speakingChanged)
            {
                if (speaking)
                {
                    _speakingTimer.Start();
                }
                else
                {
                    _speakingTimer.Stop();
                }
                QueueSpeakingState();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or DllNotFoundException or EntryPointNotFoundException)
        {
            SetVoiceError("Native state: " + ex.Message);
            if (_nativeBackend is not null)
            {
                try { await _nativeBackend.SetMicrophoneEnabledAsync(false); }
                catch (InvalidOperationException) { }
            }
        }
        finally
        {
            _nativeBusy = false;
        }
    }

    /// <summary>
    /// Combines the backend's live flags with parsed metadata. The name goes through IfBlank with
    /// the identity.
    /// </summary>
    private static VoiceParticipant ToVoiceParticipant(NativeVoiceParticipant participant)
    {
        var metadata = ParseParticipantMetadata(participant.Metadata);
        return new VoiceParticipant(
            participant.Identity,
            metadata.UserId,
            participant.Name.IfBlank(participant.Identity),
            metadata.Avatar,
            metadata.ProfileUrl,
            metadata.Role,
            metadata.Premium,
            participant.Speaking,
            participant.Local,
            participant.MicrophoneMuted,
            participant.MutedByListener,
            metadata.Owner);
    }

    /// <summary>
    /// Blank metadata parses as an empty object. Fields of the wrong JSON kind yield empty, false
    /// or null. For example, {"userId":12,"premium":"yes"} gives user id 12 and premium false.
    /// Malformed JSON yields an all-empty record.
    /// </summary>
    private static ParticipantMetadata ParseParticipantMetadata(string? value)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(value) ? "{}" : value);
            var root = document.RootElement;
            string Read(string name) =>
                root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
                    ? element.GetString() ?? string.Empty
                    : string.Empty;
            bool ReadBool(string name) => root.TryGetProperty(name, out var element) &&
                (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
                    ? element.GetBoolean()
                    : false;
            int? userId = root.TryGetProperty("userId", out var id) && id.TryGetInt32(out var parsed)
                ? parsed : null;
            return new ParticipantMetadata(
                userId,
                Read("avatar"),
                Read("profileUrl"),
                Read("role"),
                ReadBool("premium"),
                ReadBool("owner"));
        }
        catch (JsonException)
        {
            return new ParticipantMetadata(null, "", "", "", false, false);
        }
    }

    /// <summary>
    /// Skipped when spatial data is unavailable or proximity is off. Players are matched by user id
    /// first and by a case-insensitive gamertag second. Remote players are muted when they are in
    /// another dimension or beyond the distance limit. Unmatched participants are left as they are.
    /// </summary>
    private async Task ApplyNativeSpatialBoundaryAsync(VoiceSpatialState state)
    {
        if (!state.Available || !_viewModel.Settings.VoiceProximityEnabled)
        {
            return;
        }
        var localInfo = _nativeParticipants.FirstOrDefault(x => x.Local);
        var localMeta = localInfo is null ? new ParticipantMetadata(null, "", "", "", false, false) : ParseParticipantMetadata(localInfo.Metadata);
        var local = state.Players.FirstOrDefault(x => localMeta.UserId is not null && x.UserId == localMeta.UserId)
            ?? state.Players.FirstOrDefault(x => string.Equals(x.Gamertag, localInfo?.Name, StringComparison.OrdinalIgnoreCase));
        if (local is null)
        {
            return;
        }
        var maximum = Math.Clamp(_viewModel.Settings.VoiceProximityDistance, 8, 96);
        foreach (var participant in _nativeParticipants.Where(x => !x.Local))
        {
            var meta = ParseParticipantMetadata(participant.Metadata);
            var remote = state.Players.FirstOrDefault(x => meta.UserId is not null && x.UserId == meta.UserId)
                ?? state.Players.FirstOrDefault(x => string.Equals(x.Gamertag, participant.Name, StringComparison.OrdinalIgnoreCase));
            if (remote is null)
            {
                continue;
            }
            var dx = remote.X - local.X;
            var dy = remote.Y - local.Y;
            var dz = remote.Z - local.Z;
            // Straight-line distance in three axes. For example, the local player at (0,0,0) and a
            // remote at (30,40,0) gives 50, which is muted with a limit of 48 and audible with 64.
            var distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var outsideBoundary =
                !string.Equals(remote.Dimension, local.Dimension, StringComparison.OrdinalIgnoreCase) ||
                distance > maximum;
            // Combining with MutedByListener keeps a manual mute in place when the player comes
            // back within range.
            await _nativeBackend!.SetParticipantMutedAsync(participant.Identity, outsideBoundary || participant.MutedByListener);
        }
    }
}
