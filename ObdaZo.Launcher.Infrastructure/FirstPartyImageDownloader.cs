/*
 * Downloads PNG and JPEG images from trusted first-party URIs, shares one download among
 * concurrent requests for the same URI, and keeps results in an expiring LRU cache. DownloadAsync
 * validates the URI, then checks the cache. On a miss it joins or starts a download in the
 * in-flight map. DownloadAndCacheAsync streams the body under an 8 MB cap. It checks the media
 * type and leading bytes, and only then caches the payload. The dictionary, LRU list and byte
 * counter change together under _cacheGate, and Remove keeps them consistent.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
namespace ObdaZo.Launcher.Infrastructure;

public sealed record FirstPartyImagePayload(byte[] Bytes, string MediaType);

public sealed class FirstPartyImageDownloader : IFirstPartyImageDownloader
{
    internal const int MaximumImageBytes = 8 * 1024 * 1024;
    private const int DefaultMaximumEntries = 48;
    private const long DefaultMaximumCacheBytes = 32L * 1024 * 1024;
    private static readonly TimeSpan DefaultCacheLifetime = TimeSpan.FromMinutes(30);
    private readonly HttpClient _http;
    private readonly int _maximumEntries;
    private readonly long _maximumCacheBytes;
    private readonly TimeSpan _cacheLifetime;
    private readonly TimeProvider _time;
    private readonly object _cacheGate = new();
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// The head is the most recently used key, and eviction takes from the tail.
    /// </summary>
    private readonly LinkedList<string> _lru = new();
    /// <summary>
    /// Each key maps to a Lazy so that only one download task runs per URI at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<FirstPartyImagePayload>>> _inflight = new(StringComparer.Ordinal);
    /// <summary>
    /// Sum of payload lengths in _cache, changed only under _cacheGate.
    /// </summary>
    private long _cachedBytes;

    public FirstPartyImageDownloader(HttpClient http)
        : this(http, DefaultMaximumEntries, DefaultMaximumCacheBytes, DefaultCacheLifetime, TimeProvider.System)
    {
    }

    internal FirstPartyImageDownloader(HttpClient http, int maximumEntries, long maximumCacheBytes, TimeSpan cacheLifetime, TimeProvider time)
    {
        _http = http;
        // The cache byte limit is never below MaximumImageBytes, so any image that passes the size
        // check can be cached; a non-positive lifetime becomes one minute.
        _maximumEntries = Math.Max(1, maximumEntries);
        _maximumCacheBytes = Math.Max(MaximumImageBytes, maximumCacheBytes);
        _cacheLifetime = cacheLifetime > TimeSpan.Zero ? cacheLifetime : TimeSpan.FromMinutes(1);
        _time = time;
    }

    internal int CacheEntryCount { get { lock (_cacheGate) return _cache.Count; } }

    public async Task<FirstPartyImagePayload> DownloadAsync(string url, CancellationToken ct)
    {
        var uri = FirstPartyUriPolicy.RequireTrustedImageUri(url);
        // Keys are compared ordinally on the absolute URI, so paths differing only in case get
        // separate entries.
        var key = uri.AbsoluteUri;
        if (TryGetCached(key, out var cached)) return cached;
        // GetOrAdd may invoke its factory more than once under a race, but only the stored Lazy is
        // used, and ExecutionAndPublication starts its download once.
        var lazy = _inflight.GetOrAdd(key, _ => new Lazy<Task<FirstPartyImagePayload>>(() => DownloadAndCacheAsync(uri), LazyThreadSafetyMode.ExecutionAndPublication));
        var task = lazy.Value;
        // The finished download leaves the map even when every caller has stopped waiting, so a
        // later request starts a fresh one.
        _ = task.ContinueWith(_ => _inflight.TryRemove(new KeyValuePair<string, Lazy<Task<FirstPartyImagePayload>>>(key, lazy)), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Cancelling ct only stops this caller's wait; the download runs with
        // CancellationToken.None, so other waiters and the cache still get the result. The
        // pair-based TryRemove removes the entry only while it still holds this same Lazy, leaving
        // a newer download for the key untouched.
        try { return await task.WaitAsync(ct); }
        finally { if (task.IsCompleted) _inflight.TryRemove(new KeyValuePair<string, Lazy<Task<FirstPartyImagePayload>>>(key, lazy)); }
    }

    private async Task<FirstPartyImagePayload> DownloadAndCacheAsync(Uri uri)
    {
        // Reading headers first lets the body be streamed and cut off at the size cap.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
        response.EnsureSuccessStatusCode();
        var mediaType = NormalizeMediaType(response.Content.Headers.ContentType);
        // The declared length rejects oversized images early, but the loop check still applies
        // when the header is absent or wrong.
        if (response.Content.Headers.ContentLength is > MaximumImageBytes) throw new InvalidDataException("Изображение превышает допустимый размер 8 МБ.");
        await using var source = await response.Content.ReadAsStreamAsync(CancellationToken.None);
        using var destination = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = await source.ReadAsync(buffer, CancellationToken.None);
            if (read == 0) break;
            // At 8,380,000 bytes read, a further 64 KB chunk would exceed 8,388,608, so the
            // download fails before writing it.
            if (destination.Length + read > MaximumImageBytes) throw new InvalidDataException("Изображение превышает допустимый размер 8 МБ.");
            await destination.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None);
        }
        var bytes = destination.ToArray();
        // Validation runs before caching, so mismatched content is never cached and its exception
        // reaches every waiter.
        ValidateSignature(bytes, mediaType);
        var payload = new FirstPartyImagePayload(bytes, mediaType);
        AddToCache(uri.AbsoluteUri, payload);
        return payload;
    }

    private bool TryGetCached(string key, out FirstPartyImagePayload payload)
    {
        lock (_cacheGate)
        {
            if (_cache.TryGetValue(key, out var entry))
            {
                // An expired entry is dropped on lookup, and the caller falls through to a new
                // download.
                if (entry.ExpiresAt > _time.GetUtcNow())
                {
                    _lru.Remove(entry.Node);
                    _lru.AddFirst(entry.Node);
                    payload = entry.Payload;
                    return true;
                }
                Remove(entry);
            }
        }
        payload = null!;
        return false;
    }

    private void AddToCache(string key, FirstPartyImagePayload payload)
    {
        if (payload.Bytes.Length > _maximumCacheBytes) return;
        lock (_cacheGate)
        {
            // Removing an existing entry first subtracts its bytes, keeping _cachedBytes exact
            // when a key is refreshed.
            if (_cache.TryGetValue(key, out var replaced)) Remove(replaced);
            var node = _lru.AddFirst(key);
            var entry = new CacheEntry(key, payload, _time.GetUtcNow() + _cacheLifetime, node);
            _cache.Add(key, entry);
            _cachedBytes += payload.Bytes.Length;
            // With 48 entries allowed, adding a 49th evicts the tail; the new entry sits at the
            // head, so it is evicted last.
            while (_cache.Count > _maximumEntries || _cachedBytes > _maximumCacheBytes)
            {
                var oldest = _lru.Last;
                if (oldest is null) break;
                Remove(_cache[oldest.Value]);
            }
        }
    }

    private void Remove(CacheEntry entry)
    {
        _cache.Remove(entry.Key);
        _lru.Remove(entry.Node);
        _cachedBytes -= entry.Payload.Bytes.Length;
    }

    /// <summary>
    /// Media-type parameters such as charset are ignored, and image/jpg is folded into image/jpeg;
    /// a missing or other type throws.
    /// </summary>
    private static string NormalizeMediaType(MediaTypeHeaderValue? contentType) => contentType?.MediaType?.Trim().ToLowerInvariant() switch
    {
        "image/png" => "image/png",
        "image/jpeg" or "image/jpg" => "image/jpeg",
        _ => throw new InvalidDataException("Сервер вернул неподдерживаемый тип изображения. Разрешены PNG и JPEG.")
    };

    internal static void ValidateSignature(ReadOnlySpan<byte> bytes, string mediaType)
    {
        var png = bytes.Length >= 8 && bytes[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        // JPEG must begin with the FF D8 start marker and end with the FF D9 end marker.
        var jpeg = bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[^2] == 0xFF && bytes[^1] == 0xD9;
        // && binds tighter than ||, so each type is checked only against its own signature.
        if (mediaType == "image/png" && !png || mediaType == "image/jpeg" && !jpeg) throw new InvalidDataException("Содержимое изображения не соответствует заявленному PNG/JPEG типу.");
    }

    private sealed record CacheEntry(string Key, FirstPartyImagePayload Payload, DateTimeOffset ExpiresAt, LinkedListNode<string> Node);
}
