/*
 * Helpers that key overlay positions by monitor setup and keep an offset inside a work area.
 */
namespace ObdaZo.Launcher.Core;

public static class OverlayPlacementRules
{
    public static string BuildKey(string monitorId, int workAreaWidth, int workAreaHeight, uint dpiX, uint dpiY) =>
        $"{monitorId.Trim().ToUpperInvariant()}|{Math.Max(0, workAreaWidth)}x{Math.Max(0, workAreaHeight)}|{dpiX}x{dpiY}";

    public static int ClampOffset(int offset, int workAreaSize, int windowSize, int margin = 8)
    {
        var safeMargin = Math.Max(0, margin);
        // For example, with an area of 1920 and a window of 390, max is 1522. A window wider than
        // the area makes max equal to the margin.
        var max = Math.Max(safeMargin, workAreaSize - Math.Max(0, windowSize) - safeMargin);
        return Math.Clamp(offset, safeMargin, max);
    }
}
