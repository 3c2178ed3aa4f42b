/*
 * Draws a round server avatar from three stacked children of a Grid: a background ellipse, a
 * FirstPartyImage and a ring ellipse drawn on top. A change to any dependency property copies the
 * values onto those children through ApplyProperties, and a ring change also reruns
 * UpdateGeometry. UpdateGeometry recomputes margins and the image clip from the actual size on
 * load and on each resize, so every layer stays centred in the largest square that fits the cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ObdaZo.Launcher.Infrastructure;

namespace ObdaZo.Launcher;

/// <summary>
/// Circular server avatar with a circular speaking ring.
///
/// The image uses UniformToFill semantics and is clipped to the inner circle.
/// </summary>
public sealed class ServerAvatar : Grid
{
    public static readonly DependencyProperty SourceUrlProperty =
        DependencyProperty.Register(nameof(SourceUrl), typeof(string), typeof(ServerAvatar),
            new PropertyMetadata(string.Empty, OnImagePropertyChanged));

    public static readonly DependencyProperty FallbackUrlProperty =
        DependencyProperty.Register(nameof(FallbackUrl), typeof(string), typeof(ServerAvatar),
            new PropertyMetadata(FirstPartyUriPolicy.DefaultLogoPath, OnImagePropertyChanged));

    public static readonly DependencyProperty RingBrushProperty =
        DependencyProperty.Register(nameof(RingBrush), typeof(Brush), typeof(ServerAvatar),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(255, 214, 41)), OnRingPropertyChanged));

    /// <summary>
    /// RingThickness defaults to 3 and is coerced before it is stored, so the callbacks and
    /// UpdateGeometry only ever see values from 0 to 64.
    /// </summary>
    public static readonly DependencyProperty RingThicknessProperty =
        DependencyProperty.Register(nameof(RingThickness), typeof(double), typeof(ServerAvatar),
            new PropertyMetadata(3d, OnRingPropertyChanged, CoerceRingThickness));

    public static readonly DependencyProperty BackgroundBrushProperty =
        DependencyProperty.Register(nameof(BackgroundBrush), typeof(Brush), typeof(ServerAvatar),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(7, 16, 32)), OnImagePropertyChanged));

    private readonly FirstPartyImage _image;
    private readonly Ellipse _background;
    private readonly Ellipse _ring;

    public ServerAvatar()
    {
        // ClipToBounds stops any child from drawing past the grid's own cell.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        _background = new Ellipse { IsHitTestVisible = false };
        _image = new FirstPartyImage { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        _ring = new Ellipse { IsHitTestVisible = false, Fill = Brushes.Transparent };

        Children.Add(_background);
        Children.Add(_image);
        Children.Add(_ring);
        // The geometry depends on ActualWidth and ActualHeight, which are only known after layout,
        // so it is recomputed on every resize and again on load.
        SizeChanged += (_, _) => UpdateGeometry();
        Loaded += (_, _) => UpdateGeometry();
        // WPF raises no change callback for default values, so the children receive the defaults
        // here.
        ApplyProperties();
    }

    public string SourceUrl { get => (string)GetValue(SourceUrlProperty); set => SetValue(SourceUrlProperty, value); }
    public string FallbackUrl { get => (string)GetValue(FallbackUrlProperty); set => SetValue(FallbackUrlProperty, value); }
    public Brush RingBrush { get => (Brush)GetValue(RingBrushProperty); set => SetValue(RingBrushProperty, value); }
    public double RingThickness { get => (double)GetValue(RingThicknessProperty); set => SetValue(RingThicknessProperty, value); }
    public Brush BackgroundBrush { get => (Brush)GetValue(BackgroundBrushProperty); set => SetValue(BackgroundBrushProperty, value); }

    private static object CoerceRingThickness(DependencyObject _, object value)
        => Math.Clamp((double)value, 0d, 64d);
    private static void OnImagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
    { if (d is ServerAvatar avatar) avatar.ApplyProperties(); }
    private static void OnRingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
    { if (d is ServerAvatar avatar) { avatar.ApplyProperties(); avatar.UpdateGeometry(); } }

    private void ApplyProperties()
    {
        _image.SourceUrl = SourceUrl;
        _image.FallbackUrl = FallbackUrl;
        // Stretch is set again on every apply, so the image keeps filling the inner circle.
        _image.Stretch = Stretch.UniformToFill;
        _background.Fill = BackgroundBrush;
        _ring.Stroke = RingBrush;
        _ring.StrokeThickness = RingThickness;
    }

    private void UpdateGeometry()
    {
        // For a 100 by 60 cell with thickness 3, outer is 60 and the outer margins are 20 and 0.
        // strokeInset is 3 and innerDiameter is 54, which gives image margins of 23 and 3.
        var outer = Math.Max(0, Math.Min(ActualWidth, ActualHeight));
        // The background fills the centred outer square, so it stays a circle in a non-square cell.
        var outerMarginX = (ActualWidth - outer) / 2d;
        var outerMarginY = (ActualHeight - outer) / 2d;
        _background.Margin = new Thickness(outerMarginX, outerMarginY, outerMarginX, outerMarginY);
        // The inset is capped at half the outer size, so a ring thicker than the avatar's radius
        // shrinks the image to zero rather than to a negative size.
        var strokeInset = Math.Min(RingThickness, outer / 2d);
        var innerDiameter = Math.Max(0, outer - strokeInset * 2d);
        var imageMarginX = (ActualWidth - innerDiameter) / 2d;
        var imageMarginY = (ActualHeight - innerDiameter) / 2d;
        _image.Margin = new Thickness(imageMarginX, imageMarginY, imageMarginX, imageMarginY);
        // The clip uses the image's own coordinates, so its centre sits at half the inner
        // diameter, which is 27 in the example above.
        _image.Clip = new EllipseGeometry(new Point(innerDiameter / 2d, innerDiameter / 2d), innerDiameter / 2d, innerDiameter / 2d);
        // A WPF stroke is centred on the ellipse edge; insetting the centred outer square by half
        // the thickness places the whole ring inside the bounds and meeting the image edge.
        _ring.Margin = new Thickness(outerMarginX + strokeInset / 2d, outerMarginY + strokeInset / 2d,
            outerMarginX + strokeInset / 2d, outerMarginY + strokeInset / 2d);
    }
}
