// Stand-in for the CAD host's display: conduits, the pipeline they draw with (kept as readable
// lines), viewports with their display mode, and bitmaps loaded from PNG files.
using System.Drawing;
using Rhino.Geometry;
using SkiaSharp;

namespace Rhino.Display;

public sealed class DisplayPipeline
{
    readonly List<string> frame = [];
    internal IReadOnlyList<string> Frame => frame;

    public static event EventHandler<DisplayModeChangedEventArgs> DisplayModeChanged;
    internal static void RaiseDisplayModeChanged(DisplayModeChangedEventArgs e) => DisplayModeChanged?.Invoke(null, e);

    /// <summary>
    /// Fixed at 1 in this stub, unlike Rhino, where it follows the screen's scaling.
    /// </summary>
    public double DpiScale => 1;

    static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// This stub records a text line instead of drawing, unlike Rhino's pipeline, which draws into
    /// the viewport; the stroke colour and width are ignored.
    /// </summary>
    public void DrawRoundedRectangle(PointF center, float pixelWidth, float pixelHeight, float cornerRadius, Color strokeColor, float strokeWidth, Color fillColor) =>
        frame.Add($"card {pixelWidth}x{pixelHeight} centre {center.X},{center.Y} radius {cornerRadius} fill {Hex(fillColor)}");

    public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) =>
        frame.Add($"rectangle {rectangle.Width}x{rectangle.Height} at {rectangle.X},{rectangle.Y} fill {Hex(fillColor)}");

    public void DrawBitmap(DisplayBitmap bitmap, int left, int top) =>
        frame.Add($"bitmap {bitmap.Width}x{bitmap.Height} at {left},{top} file {bitmap.Path}");

    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) =>
        frame.Add($"text \"{text}\" at {screenCoordinate.X:0.#},{screenCoordinate.Y:0.#} size {height} font {fontface} colour {Hex(color)}");

    /// <summary>An estimate: each character is six tenths of the text height wide.</summary>
    public Rectangle Measure2dText(string text, Point2d screenCoordinate, bool middleJustified, double rotation, int height, string fontface) =>
        new((int)screenCoordinate.X, (int)screenCoordinate.Y, (int)Math.Ceiling(text.Length * height * 0.6), height);
}

public abstract class DisplayConduit
{
    internal static readonly List<DisplayConduit> Registered = [];

    public bool Enabled
    {
        get => Registered.Contains(this);
        set
        {
            Registered.Remove(this);
            if (value) Registered.Add(this);
        }
    }

    protected virtual void DrawForeground(DrawEventArgs e) { }
    internal void Draw(DrawEventArgs e) => DrawForeground(e);
}

public sealed class DrawEventArgs(DisplayPipeline display, RhinoViewport viewport, RhinoDoc doc) : EventArgs
{
    public DisplayPipeline Display => display;
    public RhinoViewport Viewport => viewport;
    public RhinoDoc RhinoDoc => doc;
}

public sealed class DisplayModeChangedEventArgs(RhinoDoc doc, RhinoViewport viewport) : EventArgs
{
    public RhinoDoc RhinoDoc => doc;
    public RhinoViewport Viewport => viewport;
}

public sealed class DisplayModeDescription(string englishName)
{
    public string EnglishName => englishName;
}

public sealed class RhinoViewport
{
    readonly RhinoDoc doc;
    DisplayModeDescription displayMode = new("Wireframe");

    internal RhinoViewport(RhinoDoc doc) => this.doc = doc;

    public Guid Id { get; } = Guid.NewGuid();
    public Size Size { get; set; } = new(1200, 800);

    /// <summary>Setting the mode raises DisplayPipeline.DisplayModeChanged for its document.</summary>
    public DisplayModeDescription DisplayMode
    {
        get => displayMode;
        set
        {
            displayMode = value;
            DisplayPipeline.RaiseDisplayModeChanged(new(doc, this));
        }
    }
}

public sealed class DisplayBitmap : IDisposable
{
    public string Path { get; }
    public int Width { get; }
    public int Height { get; }

    DisplayBitmap(string path, int width, int height) => (Path, Width, Height) = (path, width, height);

    /// <summary>Decodes a PNG file; null when it can't.</summary>
    public static DisplayBitmap Load(string path)
    {
        using var bitmap = SKBitmap.Decode(path);
        return bitmap == null ? null : new DisplayBitmap(path, bitmap.Width, bitmap.Height);
    }

    /// <summary>
    /// Empty in this stub, whereas Rhino's DisplayBitmap frees its image here.
    /// </summary>
    public void Dispose() { }
}
