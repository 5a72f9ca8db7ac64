// Stand-in for the CAD host's UI assembly: its main window, its SVG drawing helper, and the Eto
// platform that the host supplies, here a headless one.
using System.Reflection;
using System.Runtime.InteropServices;
using Eto;
using Eto.Forms;
using SkiaSharp;
using Svg.Skia;

namespace Rhino.UI;

public static class RhinoEtoApp
{
    public static Window MainWindow { get; private set; }

    internal static void Start()
    {
        if (Application.Instance != null) return;
        new Application(new HeadlessPlatform()) { UIThreadCheckMode = UIThreadCheckMode.None };
        MainWindow = new Form { Title = "Host" };
    }
}

public static class EtoExtensions
{
    /// <summary>A headless platform has no look of its own to apply, so the window stays as it is.</summary>
    public static void UseRhinoStyle(this Window window) { }
}

public static class DrawingUtilities
{
    /// <summary>Draws an SVG scaled to width by height and gives its RGBA bytes, or null when it can't be read.</summary>
    public static byte[] PixelsFromSvg(string svg, int width, int height, bool darkMode, System.Drawing.Color background)
    {
        using var document = new SKSvg();
        var picture = document.FromSvg(svg);
        if (picture == null || picture.CullRect.IsEmpty) return null;
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(background.IsEmpty ? SKColors.Transparent : new SKColor(background.R, background.G, background.B, background.A));
            canvas.Scale(width / picture.CullRect.Width, height / picture.CullRect.Height);
            canvas.Translate(-picture.CullRect.Left, -picture.CullRect.Top);
            canvas.DrawPicture(picture);
        }
        var pixels = new byte[width * height * 4];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { bitmap.PeekPixels().ReadPixels(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject(), width * 4); }
        finally { handle.Free(); }
        return pixels;
    }
}

/// <summary>Headless Eto platform: every handler interface is served by a HeadlessHandler proxy.</summary>
sealed class HeadlessPlatform : Platform
{
    public override string ID => "Headless";

    public HeadlessPlatform()
    {
        foreach (var type in typeof(Widget).Assembly.GetTypes().Where(t => t.IsInterface && t.IsNestedPublic && typeof(Widget.IHandler).IsAssignableFrom(t)))
            Add(type, () => DispatchProxy.Create(type, typeof(HeadlessHandler)));
    }
}

/// <summary>
/// A handler that keeps the values set on it and raises the widget's On&lt;Property&gt;Changed when
/// one changes, as a real platform does; a window's Close hides it and raises Closed, and a started UITimer
/// raises Elapsed each time the host pumps its idle loop.
/// </summary>
public class HeadlessHandler : DispatchProxy
{
    static readonly List<UITimer> timers = [];
    /// <summary>Controls start enabled and visible, as on a real platform.</summary>
    readonly Dictionary<string, object> values = new() { ["Enabled"] = true, ["Visible"] = true };

    internal static void Tick()
    {
        foreach (var timer in timers.ToArray()) Raise(timer, "OnElapsed");
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
        var widget = values.GetValueOrDefault("Widget") as Widget;
        switch (method.Name)
        {
            case "Start" when widget is UITimer timer && !timers.Contains(timer): timers.Add(timer); break;
            case "Stop" when widget is UITimer timer: timers.Remove(timer); break;
            case "Close" when widget is Window:
                values["Visible"] = false;
                Raise(widget, "OnClosed");
                break;
            case ['s', 'e', 't', '_', .. var name] when args.Length == 1:
                var changed = !Equals(values.GetValueOrDefault(name), args[0]);
                values[name] = args[0];
                if (changed) Raise(widget, $"On{name}Changed");
                return null;
            case ['g', 'e', 't', '_', .. var name] when values.TryGetValue(name, out var value): return value;
        }
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    static void Raise(Widget widget, string name) =>
        widget?.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(EventArgs)])
            ?.Invoke(widget, [EventArgs.Empty]);
}
