using Avalonia;
using Avalonia.Controls;

namespace Jalrarix.Helpers;

/// <summary>
/// Adapte la taille d'une fenêtre à l'écran qui l'affiche.
/// </summary>
public static class WindowSizeHelper
{
    /// <summary>
    /// Limite la fenêtre à widthRatio × largeur et heightRatio × hauteur de la zone de travail
    /// de son écran, puis la recentre si elle a été réduite.
    /// </summary>
    public static void AdaptToScreen(Window window, double widthRatio = 0.95, double heightRatio = 0.9)
    {
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen == null)
            return;

        var area = screen.WorkingArea;
        var maxWidth = area.Width / screen.Scaling * widthRatio;
        var maxHeight = area.Height / screen.Scaling * heightRatio;

        var resized = false;
        if (window.MinWidth > maxWidth) window.MinWidth = maxWidth;
        if (window.MinHeight > maxHeight) window.MinHeight = maxHeight;
        if ((double.IsNaN(window.Width) ? window.Bounds.Width : window.Width) > maxWidth) { window.Width = maxWidth; resized = true; }
        if ((double.IsNaN(window.Height) ? window.Bounds.Height : window.Height) > maxHeight) { window.Height = maxHeight; resized = true; }

        if (resized)
        {
            window.Position = new PixelPoint(
                area.X + (int)((area.Width - window.Width * screen.Scaling) / 2),
                area.Y + (int)((area.Height - window.Height * screen.Scaling) / 2));
        }
    }
}
