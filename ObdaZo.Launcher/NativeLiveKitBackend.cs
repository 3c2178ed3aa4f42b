/*
 * Wraps a native voice client handle behind IVoiceBackend. The constructor reads the library
 * version and creates the handle. After that, every operation goes through CallAsync, which holds
 * a one-slot semaphore, runs the native function on a thread-pool thread and turns a non-zero
 * result into an exception carrying the library's last error text. The state properties are set
 * after successful calls and overwritten from the native stats struct by RefreshStatsAsync.
 * DisposeAsync takes the same semaphore, so destroying the handle waits for any call in progress,
 * and calls made afterwards throw ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher;

/// <summary>
/// Voice through the native library AmeLiveKitNative (not part of this repository), which ships
/// beside the launcher EXE. The C signatures this class expects, all strings UTF-8 and every int
/// result 0 on success:
/// <code>
/// const char* ame_livekit_version(void);
/// void*       ame_livekit_create(void);
/// void        ame_livekit_destroy(void* handle);
/// const char* ame_livekit_last_error(void* handle);
/// int ame_livekit_connect(void* handle, const char* url, const char* token, int push_to_talk);
/// int ame_livekit_disconnect(void* handle);
/// int ame_livekit_set_microphone_enabled(void* handle, int enabled);
/// int ame_livekit_set_participant_muted(void* handle, const char* identity, int muted);
/// typedef struct { int connected; int microphone_enabled; int local_speaking; double local_audio_level;
///                  uint64_t audio_bytes_sent; uint64_t audio_packets_sent; } ame_livekit_stats;
/// int ame_livekit_refresh(void* handle, ame_livekit_stats* stats);
/// int ame_livekit_participants_json(void* handle, char** json); /* a JSON array, freed with: */
/// void ame_livekit_free_string(char* value);
/// </code>
/// </summary>
internal sealed class NativeLiveKitBackend : IVoiceBackend
{
    /// <summary>
    /// Name resolved by both DllImport and NativeLibrary.TryLoad; the runtime adds the platform's
    /// file extension.
    /// </summary>
    private const string Library = "AmeLiveKitNative";
    /// <summary>
    /// Web defaults match camelCase JSON names case-insensitively, so keys such as "identity" or
    /// "mutedByListener" fill the record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Lets only one native call use the handle at a time, and keeps destroy from overlapping a
    /// call.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Zero means destroyed. Only the constructor and DisposeAsync assign it.
    /// </summary>
    private nint _handle;

    public NativeLiveKitBackend()
    {
        // A null version pointer becomes "unknown".
        SdkVersion = Marshal.PtrToStringUTF8(NativeMethods.ame_livekit_version()) ?? "unknown";
        _handle = NativeMethods.ame_livekit_create();
        // A null handle means construction fails, so an instance always starts with a live handle.
        if (_handle == 0) throw new InvalidOperationException("AmeLiveKitNative не создал голосовой клиент.");
    }

    public string SdkVersion { get; }
    public bool Connected { get; private set; }
    public bool MicrophoneEnabled { get; private set; }
    public bool LocalSpeaking { get; private set; }
    public double LocalAudioLevel { get; private set; }
    public ulong AudioBytesSent { get; private set; }
    public ulong AudioPacketsSent { get; private set; }

    public event Action<string>? StatusChanged;

    /// <summary>
    /// Loads the library once to report its version, or why it could not be loaded.
    /// </summary>
    public static bool IsAvailable(out string diagnostics)
    {
        // A separate explicit load, so a missing library is reported as text here rather than as
        // an exception on the first P/Invoke.
        if (!NativeLibrary.TryLoad(Library, typeof(NativeLiveKitBackend).Assembly, null, out var library))
        {
            diagnostics = Library + " не найден рядом с Launcher или не загружается.";
            return false;
        }
        try
        {
            // The export is looked up by name and called through a Cdecl delegate.
            var version = NativeLibrary.TryGetExport(library, "ame_livekit_version", out var export)
                ? Marshal.PtrToStringUTF8(Marshal.GetDelegateForFunctionPointer<VersionFunction>(export)())
                : null;
            diagnostics = version is null ? Library + " не содержит ame_livekit_version." : Library + " " + version;
            return version is not null;
        }
        finally
        {
            // Releases only the library reference taken by TryLoad above, on both paths.
            NativeLibrary.Free(library);
        }
    }

    public async Task ConnectAsync(VoiceJoin join, bool pushToTalk, CancellationToken cancellationToken)
    {
        // Connected becomes true only after success. A refused connect throws inside CallAsync and
        // leaves the flag unchanged.
        await CallAsync(handle => NativeMethods.ame_livekit_connect(handle, join.Url, join.Token, pushToTalk ? 1 : 0), cancellationToken);
        Connected = true;
        StatusChanged?.Invoke("Native LiveKit: подключено к комнате " + join.Room);
    }

    public async Task DisconnectAsync()
    {
        await CallAsync(NativeMethods.ame_livekit_disconnect);
        // LocalAudioLevel and the sent counters keep their last values until the next
        // RefreshStatsAsync.
        Connected = false;
        MicrophoneEnabled = false;
        LocalSpeaking = false;
        StatusChanged?.Invoke("Native LiveKit: отключено");
    }

    public async Task SetMicrophoneEnabledAsync(bool enabled)
    {
        await CallAsync(handle => NativeMethods.ame_livekit_set_microphone_enabled(handle, enabled ? 1 : 0));
        MicrophoneEnabled = enabled;
    }

    public Task SetParticipantMutedAsync(string identity, bool muted)
        => CallAsync(handle => NativeMethods.ame_livekit_set_participant_muted(handle, identity, muted ? 1 : 0));

    public async Task<IReadOnlyList<NativeVoiceParticipant>> GetParticipantsAsync()
    {
        // Used when the library hands back no string.
        string json = "[]";
        await CallAsync(handle =>
        {
            var result = NativeMethods.ame_livekit_participants_json(handle, out var text);
            if (text != 0)
            {
                // The text is copied into managed memory, then the native string is freed with the
                // library's own free function. Freeing happens before the result is checked, so an
                // error result does not leave it unfreed.
                json = Marshal.PtrToStringUTF8(text) ?? "[]";
                NativeMethods.ame_livekit_free_string(text);
            }
            return result;
        });
        // JSON "null" deserializes to null and becomes an empty list.
        return JsonSerializer.Deserialize<NativeVoiceParticipant[]>(json, JsonOptions) ?? [];
    }

    public async Task RefreshStatsAsync()
    {
        var stats = default(NativeStats);
        // The lambda captures the local stats variable, so the values the library wrote are
        // readable after the await.
        await CallAsync(handle => NativeMethods.ame_livekit_refresh(handle, out stats));
        // Each native int flag counts as true when it is non-zero.
        Connected = stats.Connected != 0;
        MicrophoneEnabled = stats.MicrophoneEnabled != 0;
        LocalSpeaking = stats.LocalSpeaking != 0;
        LocalAudioLevel = stats.LocalAudioLevel;
        AudioBytesSent = stats.AudioBytesSent;
        AudioPacketsSent = stats.AudioPacketsSent;
    }

    public async ValueTask DisposeAsync()
    {
        // Takes no cancellation token and waits for any native call that is running.
        await _gate.WaitAsync();
        try
        {
            // A second dispose finds zero and does nothing.
            if (_handle != 0) NativeMethods.ame_livekit_destroy(_handle);
            _handle = 0;
            Connected = false;
            MicrophoneEnabled = false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs one native call off the UI thread, one at a time; a non-zero result throws with the
    /// library's error text and reports it.
    /// </summary>
    private async Task CallAsync(Func<nint, int> call, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Checked inside the gate, so a dispose between two calls is always seen.
            if (_handle == 0) throw new ObjectDisposedException(nameof(NativeLiveKitBackend));
            var handle = _handle;
            // Blocking native calls, such as connect, stay off the UI thread. The token can stop
            // the work from starting but cannot interrupt a native call that is already running.
            var result = await Task.Run(() => call(handle), ct);
            if (result == 0) return;
            // The error text is read while the gate is still held, so no other call can replace it
            // before it is read.
            var message = Marshal.PtrToStringUTF8(NativeMethods.ame_livekit_last_error(handle)).IfBlank($"код {result}");
            StatusChanged?.Invoke("Native LiveKit: ошибка — " + message);
            throw new InvalidOperationException(message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Signature used for the dynamically resolved version export in IsAvailable.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint VersionFunction();

    /// <summary>
    /// Sequential layout keeps the C field order. Default packing aligns the double and the two
    /// 64-bit counters as a C compiler would.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeStats
    {
        public int Connected;
        public int MicrophoneEnabled;
        public int LocalSpeaking;
        public double LocalAudioLevel;
        public ulong AudioBytesSent;
        public ulong AudioPacketsSent;
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Every entry point uses Cdecl, and strings passed in are marshalled as UTF-8 through
        /// LPUTF8Str.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern nint ame_livekit_version();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern nint ame_livekit_create();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void ame_livekit_destroy(nint handle);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern nint ame_livekit_last_error(nint handle);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ame_livekit_connect(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, [MarshalAs(UnmanagedType.LPUTF8Str)] string token, int pushToTalk);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int ame_livekit_disconnect(nint handle);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int ame_livekit_set_microphone_enabled(nint handle, int enabled);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ame_livekit_set_participant_muted(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string identity, int muted);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int ame_livekit_refresh(nint handle, out NativeStats stats);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int ame_livekit_participants_json(nint handle, out nint json);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void ame_livekit_free_string(nint value);
    }
}
