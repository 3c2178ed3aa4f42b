/*
 * An image control that loads its picture from SourceUrl, with FallbackUrl as the second choice,
 * through the app-wide loader. Entering the visual tree, or changing any of the three properties
 * while loaded, starts a new load. Each new load cancels the previous one and shows a placeholder:
 * the local logo, or nothing for a banner. A result or failure is applied only if its load was not
 * cancelled. The read-only LoadFailureVisibility becomes Visible when the fallback was used or
 * loading failed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObdaZo.Launcher.Infrastructure;
namespace ObdaZo.Launcher;
/// <summary>
/// Source may be null; UsedFallback tells the control to show the failure marker.
/// </summary>
public sealed record FirstPartyImageSourceResult(BitmapSource? Source, bool UsedFallback, string? PrimaryError)
{
    /// <summary>
    /// A passed error means the primary image was not shown, so the result counts as a fallback.
    /// </summary>
    public FirstPartyImageSourceResult(BitmapSource? source, string? primaryError) : this(source, primaryError is not null, primaryError) { }
}
public sealed class FirstPartyImage : Image
{
    public static readonly DependencyProperty SourceUrlProperty = DependencyProperty.Register(nameof(SourceUrl), typeof(string), typeof(FirstPartyImage), new PropertyMetadata(string.Empty, OnImagePropertyChanged));
    public static readonly DependencyProperty FallbackUrlProperty = DependencyProperty.Register(nameof(FallbackUrl), typeof(string), typeof(FirstPartyImage), new PropertyMetadata(FirstPartyUriPolicy.DefaultLogoPath, OnImagePropertyChanged));
    public static readonly DependencyProperty BannerProperty = DependencyProperty.Register(nameof(Banner), typeof(bool), typeof(FirstPartyImage), new PropertyMetadata(false, OnImagePropertyChanged));
    private static readonly DependencyPropertyKey LoadFailureVisibilityPropertyKey = DependencyProperty.RegisterReadOnly(nameof(LoadFailureVisibility), typeof(Visibility), typeof(FirstPartyImage), new PropertyMetadata(Visibility.Collapsed));
    public static readonly DependencyProperty LoadFailureVisibilityProperty = LoadFailureVisibilityPropertyKey.DependencyProperty;
    /// <summary>
    /// One token source per load; cancelling it makes a superseded load drop its result.
    /// </summary>
    private CancellationTokenSource? _load;
    public FirstPartyImage()
    {
        Loaded += (_, _) => BeginLoad();
        // Unloading cancels and clears the load, so the next Loaded starts fresh.
        Unloaded += (_, _) => { _load?.Cancel(); _load?.Dispose(); _load = null; };
    }
    public string SourceUrl { get => (string)GetValue(SourceUrlProperty); set => SetValue(SourceUrlProperty, value); }
    public string FallbackUrl { get => (string)GetValue(FallbackUrlProperty); set => SetValue(FallbackUrlProperty, value); }
    public bool Banner { get => (bool)GetValue(BannerProperty); set => SetValue(BannerProperty, value); }
    public Visibility LoadFailureVisibility => (Visibility)GetValue(LoadFailureVisibilityProperty);
    private static void OnImagePropertyChanged(DependencyObject value, DependencyPropertyChangedEventArgs _)
    {
        // Changes made before loading are ignored, because the Loaded handler starts a load
        // anyway.
        if (value is FirstPartyImage image && image.IsLoaded) image.BeginLoad();
    }
    private void BeginLoad()
    {
        _load?.Cancel(); _load?.Dispose(); _load = new CancellationTokenSource();
        Source = Banner ? null : LocalLogoFallback();
        ToolTip = "Загрузка изображения ObdaZo…";
        SetValue(LoadFailureVisibilityPropertyKey, Visibility.Collapsed);
        _ = LoadAsync(_load.Token);
    }
    private async Task LoadAsync(CancellationToken ct)
    {
        try
        {
            var loader = App.ImageSourceLoader ?? throw new InvalidOperationException("Image loader не инициализирован.");
            var result = await loader.LoadAsync(SourceUrl, FallbackUrl, ct);
            // Since each BeginLoad cancels the previous token, only the latest load reaches this
            // point and writes Source.
            if (ct.IsCancellationRequested) return;
            Source = result.Source;
            ToolTip = result.UsedFallback ? "Основное изображение недоступно — показано резервное." : null;
            SetValue(LoadFailureVisibilityPropertyKey, result.UsedFallback ? Visibility.Visible : Visibility.Collapsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception loadError)
        {
            // A failure from a load that has already been superseded must not overwrite the newer
            // load's placeholder or result.
            if (ct.IsCancellationRequested) return;
            Source = Banner ? null : LocalLogoFallback();
            ToolTip = "Изображение недоступно — показано локальное резервное оформление.";
            SetValue(LoadFailureVisibilityPropertyKey, Visibility.Visible);
            Trace.TraceWarning("[ObdaZo Images] {0}", loadError.Message);
        }
    }
    private static ImageSource LocalLogoFallback()
    {
        // Each call builds a new bitmap from the application resource. OnLoad reads it fully at
        // EndInit, and Freeze makes it usable from any thread.
        var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.UriSource = new Uri("pack://application:,,,/Assets/logo.png", UriKind.Absolute);
        bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.EndInit(); bitmap.Freeze(); return bitmap;
    }
}
