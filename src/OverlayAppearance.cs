/*
 * Draws a screen-space overlay: a 300 by 50 rounded pill at the position from
 * OverlayLayout.Origin, an optional icon and the command name. The font is resolved once per
 * process unless overridden, colours follow the dark flag, and the name is shortened with an
 * ellipsis until it fits the space left beside the icon.
 */
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Linq;
using Font = Rhino.DocObjects.Font;

namespace CommandOverlay;

public static class OverlayAppearance
{
    /// <summary>
    /// Lazy defers the font lookup to the first Draw call without fontOverride and reuses the
    /// result afterwards.
    /// </summary>
    private static readonly Lazy<string> installedFont = new Lazy<string>(ResolveFont);
    private static string ResolveFont()
    {
        Font[] fonts = Font.InstalledFonts();
        string name = OverlayFontChoice.Select(fonts.Select(f => f.FamilyPlusFaceName));
        Font selected = fonts.FirstOrDefault(f => f.FamilyPlusFaceName.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        // On macOS the matching font's PostScript name is returned when it has one; otherwise the
        // family-plus-face name is used.
        return OperatingSystem.IsMacOS() && !string.IsNullOrWhiteSpace(selected?.PostScriptName)
            ? selected.PostScriptName
            : name;
    }
    public static void Draw(DisplayPipeline display, Size viewport, string name, OverlayPosition position,
        bool dark, bool showIcon, DisplayBitmap icon, int offsetX = 0, int offsetY = 0, ScreenIcon screenIcon = null,
        bool? macStyle = null, string fontOverride = null)
    {
        // The clamp only affects the non-mac font size, e.g. DpiScale 1.5 gives 24; the pill
        // geometry stays unscaled.
        double dpi = Math.Clamp(display.DpiScale, 1.0, 3.0);
        bool mac = macStyle ?? OperatingSystem.IsMacOS();
        string family = fontOverride ?? installedFont.Value;
        int fontSize = mac ? 20 : (int)Math.Round(16 * dpi);
        // Viewports under 320 by 70 get no overlay.
        if (viewport.Width < 320 || viewport.Height < 70) return;
        (int x, int y) = OverlayLayout.Origin(viewport.Width, viewport.Height, position, offsetX, offsetY);
        Color fill = dark ? Color.FromArgb(36, 44, 48) : Color.FromArgb(247, 249, 251);
        Color text = dark ? Color.White : Color.FromArgb(26, 32, 38);
        // The rectangle is given by its centre, so x+150, y+25 places a 300 by 50 pill at the
        // origin, and radius 25 fully rounds its ends.
        display.DrawRoundedRectangle(new PointF(x + 150, y + 25), 300, 50, 25, fill, 0, fill);
        int left = x + 10, top = y + 5;
        if (showIcon && screenIcon != null)
        {
            // Each run is a one-pixel-high horizontal strip of one colour, drawn as a thin
            // rectangle.
            foreach (ScreenIcon.Run r in screenIcon.Runs)
            {
                display.Draw2dRectangle(new Rectangle(left + r.X, top + r.Y, r.Width, 1),
                    Color.FromArgb(r.Argb), 0, Color.FromArgb(r.Argb));
            }
        }
        else if (showIcon && icon != null && !mac)
            display.DrawBitmap(icon, left, top);
        else if (showIcon) display.Draw2dText(">", text, new Point2d(left + 20, y + 25), true, fontSize, family);
        string fit = name;
        Rectangle b = display.Measure2dText(fit, new Point2d(0, 0), false, 0, fontSize, family);
        // The text area is 225 pixels wide with an icon (45 to 270) and 260 without (20 to 280).
        int startX = showIcon ? 45 : 20, endX = showIcon ? 270 : 280, available = endX - startX;
        if (b.Width > available)
        {
            // Each pass drops one more character and appends an ellipsis, stopping when the text
            // fits or only "…" remains.
            int n = name.Length;
            do { fit = name[..--n] + "…"; b = display.Measure2dText(fit, new Point2d(0, 0), false, 0, fontSize, family); }
            while (n > 0 && b.Width > available);
        }
        // Subtracting b.Left and b.Top cancels the measured bounds' offset so the text centres in
        // its area, and 3 more pixels lift it slightly.
        Point2d center = new Point2d(x + (startX + endX) / 2.0 - b.Width / 2.0 - b.Left,
            y + (50 - b.Height) / 2.0 - b.Top - 3.0);
        display.Draw2dText(fit, text, center, false, fontSize, family);
    }
}
