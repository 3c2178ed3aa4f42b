/*
 * Loads an image for WPF by downloading its bytes through the injected downloader and decoding the
 * first frame fully into memory. LoadAsync tries the primary URL first. It tries the fallback URL
 * only when the primary fails and the two URLs differ ordinally. Every failure is turned into an
 * error message inside the result rather than an exception. DownloadAndDecodeAsync rejects frames
 * that are missing, empty or too large, then freezes the frame it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ObdaZo.Launcher.Infrastructure;
using Microsoft.Extensions.Logging;

namespace ObdaZo.Launcher;

/// <summary>
/// Загружает изображения из one-shot-результатов first-party API.
/// Не отдаёт URL в WPF BitmapImage и не кэширует результат.
/// </summary>
public sealed class FirstPartyImageSourceLoader
{
    private readonly IFirstPartyImageDownloader _downloader;
    private readonly ILogger<FirstPartyImageSourceLoader> _log;
    /// <summary>
    /// Cap on width times height: 32 * 1024 * 1024 = 33,554,432 pixels, so 8192x4096 passes exactly
    /// and 8192x4097 is rejected.
    /// </summary>
    private const long MaximumDecodedPixels = 32L * 1024 * 1024;

    public FirstPartyImageSourceLoader(
        IFirstPartyImageDownloader downloader,
        ILogger<FirstPartyImageSourceLoader> log)
    {
        _downloader = downloader;
        _log = log;
    }

    /// <summary>
    /// Загружает изображение: сначала primaryUrl, затем при неудаче fallbackUrl.
    /// Возвращает результат с полностью декодированным BitmapSource или текстом ошибки.
    /// </summary>
    public async Task<FirstPartyImageSourceResult> LoadAsync(
        string primaryUrl,
        string fallbackUrl,
        CancellationToken ct)
    {
        // Holds the message of the latest failure; if the fallback then succeeds, the primary's
        // message is still returned beside the bitmap.
        string? lastError = null;

        // Сначала пробуем primary.
        try
        {
            var bitmap = await DownloadAndDecodeAsync(primaryUrl, ct);
            return new FirstPartyImageSourceResult(bitmap, null);
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            _log.LogWarning("Primary image failed: {PrimaryUrl}", primaryUrl);
        }

        // Fallback, если он отличается.
        if (!string.Equals(primaryUrl, fallbackUrl, StringComparison.Ordinal))
        {
            try
            {
                var bitmap = await DownloadAndDecodeAsync(fallbackUrl, ct);
                // A result with both a bitmap and an error tells the caller the fallback URL
                // supplied the image.
                return new FirstPartyImageSourceResult(bitmap, lastError);
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                _log.LogWarning("Fallback image also failed: {FallbackUrl}", fallbackUrl);
            }
        }

        return new FirstPartyImageSourceResult(null, lastError ?? "Изображение недоступно");
    }

    private async Task<BitmapSource> DownloadAndDecodeAsync(
        string url, CancellationToken ct)
    {
        var image = await _downloader.DownloadAsync(url, ct);
        // The stream only wraps the downloaded bytes for reading and is disposed when the method
        // ends.
        using var stream = new MemoryStream(image.Bytes, writable: false);

        // OnLoad decodes all pixel data during this call, so the frame stays usable after the
        // stream is disposed.
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);

        var frame = decoder.Frames.FirstOrDefault()
            ?? throw new InvalidDataException("Изображение не содержит декодируемого кадра.");
        // The product is computed in long because, for example, 50000 * 50000 would overflow int.
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0
            || (long)frame.PixelWidth * frame.PixelHeight > MaximumDecodedPixels)
        {
            throw new InvalidDataException("Изображение имеет недопустимые размеры.");
        }
        // Freezing makes the frame immutable so it can be used on a thread other than the one that
        // decoded it.
        frame.Freeze();
        return frame;
    }
}
