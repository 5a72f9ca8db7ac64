/*
 * Overlay screen anchors and icon themes; theme order matches the settings dropdown's item
 * indices.
 */
namespace CommandOverlay
{
    public enum OverlayPosition
    {
        TopLeft,
        TopCenter,
        TopRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }

    public enum OverlayIconTheme
    {
        MatchOverlay,
        Light,
        Dark
    }
}
