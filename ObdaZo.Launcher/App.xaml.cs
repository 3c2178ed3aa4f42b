/*
 * Starts the launcher and chooses how far to go from its arguments. A native smoke test and a
 * bootstrap update each run alone and then exit. In modes that may change the installed state,
 * startup either joins an update handshake or waits for an update gate, asks older instances to
 * exit, and may install and relaunch. A named mutex allows one instance per runtime mode: a second
 * instance stores its arguments and sets a named event, so the first instance brings its window
 * forward and handles them. The first instance then builds a host, shows the main window and sends
 * the startup arguments through the same activation path.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ObdaZo.Launcher.Core;
using ObdaZo.Launcher.Infrastructure;
using System.Reflection;
using System.Threading;

namespace ObdaZo.Launcher;
public partial class App : Application
{
    private static readonly string ProductVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    private IHost? _host; private Mutex? _mutex; private EventWaitHandle? _activationEvent; private RegisteredWaitHandle? _activationWait;
    private LauncherApplicationHandshake? _updateHandshake;
    private RegisteredWaitHandle? _updateAbortWait;
    /// <summary>
    /// Built from empty arguments so the field is never null; OnStartup replaces it with the mode
    /// from the real arguments.
    /// </summary>
    private LauncherRuntimeMode _runtimeMode = LauncherRuntimeMode.FromArguments(Array.Empty<string>());
    /// <summary>
    /// Static so that FirstPartyImage controls created from XAML can reach the loader. It stays
    /// null until the host has started.
    /// </summary>
    internal static FirstPartyImageSourceLoader? ImageSourceLoader { get; private set; }
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Smoke mode needs no host and no window. It exits with code 0 when the native backend
        // loads and starts disconnected and muted, and with 42 on any exception.
        if (e.Args.Contains("--native-livekit-smoke", StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!NativeLiveKitBackend.IsAvailable(out _)) throw new DllNotFoundException("AmeLiveKitNative is unavailable.");
                await using var backend = new NativeLiveKitBackend();
                if (backend.Connected || backend.MicrophoneEnabled) throw new InvalidOperationException("Native smoke did not start disconnected and muted.");
                Shutdown(0);
            }
            catch (Exception) { Shutdown(42); }
            return;
        }
        // A bootstrap invocation applies the update and then shuts down in every case; a failure
        // is only reported in a message box.
        if (LauncherSelfUpdater.IsBootstrapInvocation(e.Args))
        {
            try { await LauncherSelfUpdater.ApplyBootstrapUpdateAsync(LauncherSelfUpdater.ParseBootstrapArguments(e.Args), CancellationToken.None); }
            catch (Exception ex)
            {
                MessageBox.Show("Обновление ObdaZo Launcher не применено:\n" + ex.Message, "ObdaZo Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown();
            return;
        }
        _runtimeMode = LauncherRuntimeMode.FromArguments(e.Args);
        // A handshake is tried only in modes that may change the installed state. If creating it
        // throws, the launch cannot be confirmed and the process exits.
        if (_runtimeMode.AllowsInstalledStateMutation)
        {
            try
            {
                _updateHandshake = LauncherSelfUpdater.TryCreateApplicationHandshake(e.Args);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Launcher не смог подтвердить безопасный запуск обновления:\n" + ex.Message, "ObdaZo Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
        }
        // With no handshake this is an ordinary start, which waits up to 60 seconds for any
        // running update to release its gate. A timeout or error ends the process instead of
        // starting during an update.
        if (_runtimeMode.AllowsInstalledStateMutation && _updateHandshake is null)
        {
            try { await LauncherSelfUpdater.WaitForUpdateGateReleaseAsync(TimeSpan.FromSeconds(60), CancellationToken.None); }
            catch (Exception ex)
            {
                MessageBox.Show("Launcher ожидает завершения безопасного обновления:\n" + ex.Message, "ObdaZo Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }
        }
        // Falls back to 0.0 when the assembly has no version.
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        if (_runtimeMode.AllowsInstalledStateMutation && _updateHandshake is null)
        {
            // Only an ordinary start asks older instances to exit; a start that came through the
            // handshake skips this.
            LauncherInstallation.RequestOlderStableInstanceExit(currentVersion);
        }
        // When this returns true the process ends here.
        if (_runtimeMode.AllowsInstalledStateMutation && LauncherInstallation.InstallAndRelaunchIfNeeded(e.Args))
        {
            Shutdown();
            return;
        }
        if (_updateHandshake is not null)
        {
            // A one-shot wait on the handshake's abort handle. Its callback runs on a pool thread,
            // so Shutdown is queued to the UI dispatcher. With an infinite timeout, timedOut is
            // not expected to be true.
            _updateAbortWait = ThreadPool.RegisterWaitForSingleObject(
                _updateHandshake.AbortWaitHandle,
                (_, timedOut) =>
                {
                    if (!timedOut) Dispatcher.BeginInvoke(new Action(Shutdown));
                },
                null,
                Timeout.Infinite,
                true);
        }
        // The event is opened before the mutex so a second instance can set it. Names come from
        // the runtime mode, so instances of different modes do not collide. With AutoReset, each
        // Set releases a single wait.
        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _runtimeMode.ActivationEventName);
        // The mutex is requested with initial ownership; firstInstance is false when another
        // process already holds this name.
        _mutex = new Mutex(true, _runtimeMode.MutexName, out var firstInstance);
        if (!firstInstance)
        {
            // In modes that may not change installed state, a second instance exits without
            // forwarding its arguments.
            if (_runtimeMode.AllowsInstalledStateMutation)
            {
                LauncherProtocolRegistration.StoreActivation(e.Args);
                _activationEvent.Set();
            }
            Shutdown();
            return;
        }
        if (_runtimeMode.AllowsInstalledStateMutation)
        {
            // Any failure to register the protocol is ignored and startup continues.
            try { LauncherProtocolRegistration.Ensure(); } catch { }
        }
        // This wait repeats (executeOnlyOnce is false), so every later signal from a second
        // instance is handled. The window work is run on the UI thread.
        _activationWait = ThreadPool.RegisterWaitForSingleObject(_activationEvent, (_, _) =>
        {
            Dispatcher.Invoke(async () =>
            {
                // If no window exists yet, the stored activation is left unconsumed.
                if (MainWindow is null) return;
                MainWindow.Show();
                MainWindow.WindowState = WindowState.Normal;
                MainWindow.Activate();
                await HandleActivationAsync(LauncherProtocolRegistration.ConsumeActivation());
            });
        }, null, Timeout.Infinite, false);

        // Logging keeps Information and above, limits HttpClient logs to warnings, and writes only
        // to the file provider.
        _host = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders().SetMinimumLevel(LogLevel.Information)
                    .AddFilter("System.Net.Http.HttpClient", LogLevel.Warning)
                    .AddProvider(new SafeFileLoggerProvider());
            })
            .ConfigureServices(services =>
            {
                // The mode is registered as an existing instance, so every service gets the same
                // object.
                services.AddSingleton(_runtimeMode);
                services.AddSingleton<ITokenStore, DpapiTokenStore>();
                services.AddSingleton<ISettingsStore, JsonSettingsStore>();
                services.AddSingleton<IMinecraftLauncher, MinecraftLauncher>();
                if (_runtimeMode.IsLocalCandidate)
                {
                    // Локальный кандидат обновления не имеет права трогать сохранённую автозагрузку пользователя.
                    services.AddSingleton<IStartupRegistration, LocalCandidateStartupRegistration>();
                }
                else
                {
                    services.AddSingleton<IStartupRegistration, StartupRegistration>();
                }
                services.AddSingleton<LauncherSnapshotCache>();
                // All three HTTP clients use the same origin, User-Agent and transport handler.
                // API and image calls time out after 20 seconds; update downloads get 10 minutes.
                services.AddHttpClient<IPlayerLauncherApi, PlayerLauncherApi>(client =>
                    {
                        client.BaseAddress = FirstPartyUriPolicy.Origin;
                        client.Timeout = TimeSpan.FromSeconds(20);
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObdaZo-PlayerLauncher/" + ProductVersion);
                    })
                    .ConfigurePrimaryHttpMessageHandler(static () => FirstPartyHttpTransport.CreateHandler());
                services.AddHttpClient<SafeUpdateDownloader>(client =>
                    {
                        client.BaseAddress = FirstPartyUriPolicy.Origin;
                        client.Timeout = TimeSpan.FromMinutes(10);
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObdaZo-PlayerLauncher/" + ProductVersion);
                    })
                    .ConfigurePrimaryHttpMessageHandler(static () => FirstPartyHttpTransport.CreateHandler());
                services.AddHttpClient("FirstPartyImages", client =>
                    {
                        client.BaseAddress = FirstPartyUriPolicy.Origin;
                        client.Timeout = TimeSpan.FromSeconds(20);
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObdaZo-PlayerLauncher/" + ProductVersion);
                    })
                    .ConfigurePrimaryHttpMessageHandler(static () => FirstPartyHttpTransport.CreateHandler());
                // The downloader is a singleton, so it keeps the one named client created when it
                // is first resolved.
                services.AddSingleton<IFirstPartyImageDownloader>(provider =>
                    new FirstPartyImageDownloader(provider.GetRequiredService<IHttpClientFactory>().CreateClient("FirstPartyImages")));
                services.AddSingleton<FirstPartyImageSourceLoader>();
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<MainWindow>();
            }).Build();

        // The loader is published before the window is shown, so images that load as the window
        // appears can find it.
        await _host.StartAsync();
        ImageSourceLoader = _host.Services.GetRequiredService<FirstPartyImageSourceLoader>();
        var window = _host.Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        // The suffix shows the runtime mode in the window title.
        window.Title += _runtimeMode.WindowTitleSuffix;
        window.Show();
        // The view model is initialized before the startup arguments are handled, so links and
        // play requests act on loaded state.
        await window.ViewModel.InitializeAsync();
        await HandleActivationAsync(e.Args);
        // Readiness is signalled only after the window is shown and the arguments handled.
        // Bootstrap cleanup then runs without being awaited.
        if (_updateHandshake is not null)
        {
            try
            {
                _updateHandshake.SignalReady(ProductVersion);
                _ = CleanupBootstrapAfterReadyAsync(_updateHandshake.BootstrapCleanupPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Launcher не смог завершить безопасное обновление:\n" + ex.Message, "ObdaZo Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
    /// <summary>
    /// Checks run in a fixed order, and only the first match is acted on: a link state, then a play
    /// server id, then a voice server id. Nothing happens unless the main window is a MainWindow.
    /// </summary>
    private async Task HandleActivationAsync(IEnumerable<string> arguments)
    {
        if (MainWindow is not MainWindow window) return;
        var link = LauncherProtocolRegistration.GetState(arguments);
        if (link is not null)
        {
            await window.ViewModel.ResumeLinkAsync(link);
            return;
        }
        var serverId = LauncherProtocolRegistration.GetPlayServerId(arguments);
        if (serverId is not null)
        {
            await window.RequestPlayByServerIdAsync(serverId.Value);
            return;
        }
        var voiceServerId = LauncherProtocolRegistration.GetVoiceServerId(arguments);
        if (voiceServerId is not null) window.RequestVoiceByServerId(voiceServerId.Value);
    }
    /// <summary>
    /// IO, access and invalid-operation errors from cleanup are swallowed.
    /// </summary>
    private static async Task CleanupBootstrapAfterReadyAsync(string? bootstrapPath)
    {
        try
        {
            await LauncherSelfUpdater.CleanupBootstrapAfterReadyAsync(bootstrapPath, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }
    /// <summary>
    /// The waits are unregistered before the handles are disposed, so no callback fires on a
    /// disposed handle; the mutex is released last. The host is stopped synchronously, since the
    /// dispatcher is shutting down and an await would not come back here.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _updateAbortWait?.Unregister(null);
        _activationWait?.Unregister(null);
        _activationEvent?.Dispose();
        if (_host is not null) { _host.StopAsync().GetAwaiter().GetResult(); _host.Dispose(); }
        _updateHandshake?.Dispose();
        _mutex?.Dispose(); base.OnExit(e);
    }

    private sealed class LocalCandidateStartupRegistration : IStartupRegistration
    {
        public void Apply(bool enabled)
        {
            // Проверка кандидата не должна менять настройку пользовательского автозапуска.
        }
    }
}
