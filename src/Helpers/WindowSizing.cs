/*
 * Keeps a window inside its screen's working area.
 */
using Avalonia;
using Avalonia.Controls;

namespace Calsara.Helpers;

public static class WindowSizing
{
    /// <summary>Shrinks and moves the window so that it lies inside its screen's working area.</summary>
    public static void FitWorkingArea(Window window)
    {
        if ((window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary) is not { } screen)
            return;
        var area = screen.WorkingArea;
        double scale = screen.Scaling;
        // WorkingArea is in physical pixels and Width in scaled units: a 2880-pixel-wide area at
        // scale 2 caps the width at 1440.
        window.Width = Math.Min(window.Bounds.Width, area.Width / scale);
        window.Height = Math.Min(window.Bounds.Height, area.Height / scale);
        // Math.Max keeps the clamp range valid when the window is still wider than the area,
        // pinning it to the left edge.
        int x = Math.Clamp(window.Position.X, area.X, Math.Max(area.X, area.Right - (int)(window.Width * scale)));
        int y = Math.Clamp(window.Position.Y, area.Y, Math.Max(area.Y, area.Bottom - (int)(window.Height * scale)));
        window.Position = new PixelPoint(x, y);
    }
}
