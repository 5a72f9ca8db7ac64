// Stand-in for the CAD host's document: its views, its objects and their selection.
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino;

public sealed class RhinoDoc
{
    static readonly List<RhinoDoc> open = [];
    static uint lastSerial;

    public static RhinoDoc ActiveDoc { get; private set; }
    public uint RuntimeSerialNumber { get; } = ++lastSerial;
    public ViewTable Views { get; }
    public ObjectTable Objects { get; } = new();

    RhinoDoc() => Views = new(this);

    /// <summary>Opens a new document with one view and makes it the active document.</summary>
    public static RhinoDoc Create()
    {
        RhinoApp.Start();
        var doc = new RhinoDoc();
        open.Add(doc);
        return ActiveDoc = doc;
    }

    public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

    internal static void CloseAll()
    {
        open.Clear();
        ActiveDoc = null;
    }
}

public sealed class ViewTable
{
    readonly RhinoDoc doc;
    readonly List<RhinoView> views;

    internal ViewTable(RhinoDoc doc) => views = [new(this.doc = doc)];

    public RhinoView ActiveView => views[0];

    /// <summary>Every enabled conduit draws the foreground of each view; the view keeps what was drawn.</summary>
    public void Redraw()
    {
        foreach (var view in views)
        {
            var display = new DisplayPipeline();
            foreach (var conduit in DisplayConduit.Registered.ToArray())
                conduit.Draw(new DrawEventArgs(display, view.ActiveViewport, doc));
            view.LastFrame = display.Frame;
        }
    }
}

public sealed class RhinoView
{
    internal RhinoView(RhinoDoc doc) => ActiveViewport = new(doc);
    public RhinoViewport ActiveViewport { get; }
    public Guid ActiveViewportID => ActiveViewport.Id;
    /// <summary>What the conduits drew in this view's last redraw, one line a call.</summary>
    public IReadOnlyList<string> LastFrame { get; internal set; } = [];
}

public sealed class ObjectTable
{
    readonly List<RhinoObject> objects = [];

    public RhinoObject Add(ObjectType kind)
    {
        var item = new RhinoObject(kind);
        objects.Add(item);
        return item;
    }

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
        objects.Where(o => !settings.SelectedObjectsFilter || o.IsSelected).ToArray();

    internal void Select(Func<RhinoObject, bool> filter, bool select)
    {
        foreach (var item in objects.Where(filter)) item.IsSelected = select;
    }
}
