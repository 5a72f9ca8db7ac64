// Stand-in for the CAD host's toolbar model, which the plug-in reaches by reflection: the open
// toolbar files with their toolbars, buttons and macros, and the dock bars of their toolbar groups.
using System.Xml.Linq;

namespace Rhino.UI.Internal.TabPanels.IO
{
    public sealed class RuiCache
    {
        public static RuiCache GlobalInstance { get; } = new();
        internal readonly List<RuiFile> Files = [];

        public bool TryGetRuiFile(Guid id, out RuiFile file) => (file = Files.FirstOrDefault(f => f.Id == id)) != null;
    }

    /// <summary>A toolbar file: its macros, its toolbars of buttons and its toolbar groups, kept as read.</summary>
    public sealed class RuiFile
    {
        readonly XDocument xml;

        internal RuiFile(string path)
        {
            Path = path;
            xml = XDocument.Load(path);
            Id = (Guid)xml.Root.Attribute("guid");
        }

        public string Path { get; }
        public Guid Id { get; }
        internal XElement Macros => xml.Root.Element("macros") ?? Add("macros");
        internal IEnumerable<XElement> Groups => xml.Root.Elements("tool_bar_groups").Elements("tool_bar_group");

        XElement Add(string name)
        {
            var element = new XElement(name);
            xml.Root.Add(element);
            return element;
        }

        public bool TryGetToolbar(Guid id, out RuiToolbar toolbar)
        {
            var element = xml.Root.Elements("tool_bars").Elements("tool_bar").FirstOrDefault(t => (Guid)t.Attribute("guid") == id);
            toolbar = element == null ? null : new RuiToolbar(this, element);
            return toolbar != null;
        }

        internal RuiMacro Macro(string id) =>
            Macros.Elements("macro_item").FirstOrDefault(m => (string)m.Attribute("guid") == id) is { } macro ? new(macro) : null;

        /// <summary>Writes the file back to its path, toolbars and macros as they are now.</summary>
        public bool Save()
        {
            xml.Save(Path);
            return true;
        }
    }

    public sealed class RuiToolbar(RuiFile file, XElement element)
    {
        public RuiFile Parent => file;
        public Guid Id => (Guid)element.Attribute("guid");
        public List<RuiToolbarItem> Items =>
            element.Elements("tool_bar_item").Select(i => new RuiToolbarItem(i, file.Macro((string)i.Element("left_macro_id")), file.Macro((string)i.Element("right_macro_id")))).ToList();

        /// <summary>Appends the button, and its macros to this file where they are missing.</summary>
        public bool TryAdd(RuiToolbarItem item)
        {
            foreach (var macro in new[] { item.Left, item.Right }.OfType<RuiMacro>())
                if (file.Macro(macro.Id) == null) file.Macros.Add(new XElement(macro.Element));
            element.Add(new XElement(item.Element));
            return true;
        }
    }

    public sealed class RuiToolbarItem(XElement element, RuiMacro left, RuiMacro right)
    {
        internal XElement Element => element;
        public Guid Id => (Guid)element.Attribute("guid");
        public RuiMacro Left => left;
        public RuiMacro Right => right;

        /// <summary>A copy of the button under a new id, with its macros.</summary>
        public RuiToolbarItem ReturnCopy(bool newId, bool deep)
        {
            var copy = new XElement(element);
            if (newId) copy.SetAttributeValue("guid", Guid.NewGuid());
            return new(copy, left, right);
        }
    }

    public sealed class RuiMacro(XElement element)
    {
        internal XElement Element => element;
        public string Id => (string)element.Attribute("guid");
        public string Script => (string)element.Element("script") ?? "";
    }
}

namespace Rhino.UI.Internal.TabPanels
{
    using IO;

    public enum DockLocation { Floating, Top, Bottom, Left, Right }

    public static class TabPanelDockBars
    {
        /// <summary>A dock bar for each toolbar group of the open toolbar files.</summary>
        public static List<Tuple<Guid, DockBar>> GetDockBarList() =>
            RuiCache.GlobalInstance.Files.SelectMany(f => f.Groups.Select(g => Tuple.Create((Guid)g.Attribute("guid"), new DockBar(new ToolbarGroup(f, g))))).ToList();
    }

    public sealed class DockBar(ToolbarGroup collection)
    {
        public ToolbarGroup Collection => collection;
        /// <summary>Shows the bar in a document's window; headless, there is nothing to show.</summary>
        public void Show(uint documentSerialNumber, bool makeFloating) { }
    }

    /// <summary>A toolbar group: where it is docked, whether it shows, and the toolbar it shows.</summary>
    public sealed class ToolbarGroup(RuiFile file, XElement element)
    {
        public Guid SourceToolBarGroupFile => file.Id;

        public ToolbarGroupState State(RhinoDoc doc)
        {
            file.TryGetToolbar((Guid)element.Element("tool_bar_id"), out var toolbar);
            return new((bool?)element.Attribute("visible") ?? false,
                Enum.TryParse<DockLocation>((string)element.Attribute("dock_location"), out var dock) ? dock : DockLocation.Floating,
                new(toolbar));
        }
    }

    public sealed record ToolbarGroupState(bool IsVisible, DockLocation DockLocation, ToolbarGroupItem SelectedItem);
    public sealed record ToolbarGroupItem(RuiToolbar ToolBar);
}
