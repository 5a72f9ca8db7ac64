/*
 * Builds the searchable list of Rhino macros and the drawings that go with them. The constructor
 * loads the bundled list from the plugin's own resources, reads the bitmap-id table from Rhino's
 * UI assembly, and then forces a first Refresh. Each Refresh layers entries in a fixed order,
 * later ones replacing earlier ones with the same family, library and macro id: first the bundled
 * list, then the RUI files embedded in the UI assembly, then the toolbar files on disk, then bare
 * Rhino commands that have a shipped drawing. The result is swapped into Resolver. ReadSvg and
 * ArtworkKey share the "rhino:" key format that ParseRui and Refresh produce.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Rhino;
using Rhino.Commands;

namespace CommandOverlay;

// The searchable catalog: every macro Rhino knows. Bundled ones load instantly,
// then the toolbar files on disk decide what is real and the embedded RUI is the
// rescue copy for the ones that were deleted.
internal sealed class MacroCatalog
{
    private readonly List<MacroEntry> bundled;       // the rescue copy, from the binary
    private readonly Assembly ui;                    // where Rhino wrote down how to draw itself
    private readonly string[] uiResources;
    /// <summary>
    /// Maps a bitmap id, compared without regard to case, to its light and dark resource names in
    /// that order; ParseRui relies on index 0 being light and index 1 being dark.
    /// </summary>
    private readonly Dictionary<string, string[]> iconIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts empty so that the forced first Refresh always stores a real value here.
    /// </summary>
    private string fingerprint = "";
    /// <summary>
    /// Caches ArtworkKey results per "rhino:" resource so each drawing is hashed at most once per
    /// catalog.
    /// </summary>
    private readonly Dictionary<string, string> artworkKeys = new();

    public MacroResolver Resolver { get; private set; }
    public string? LastError { get; private set; }
    public int RuntimeMacros { get; private set; }

    public MacroCatalog()
    {
        using var data = typeof(MacroCatalog).Assembly.GetManifestResourceStream("Assets/macros.json")!;
        bundled = JsonSerializer.Deserialize<List<MacroEntry>>(data)!;
        Resolver = new MacroResolver(bundled);

        // Each bitmap id names a light and a dark drawing in Rhino's UI assembly, one id a line.
        try
        {
            // Prefers a copy of Rhino.UI that is already loaded and loads it by name only when
            // none is found.
            ui = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Rhino.UI") ?? Assembly.Load("Rhino.UI");
            uiResources = ui.GetManifestResourceNames();
            var ids = uiResources.FirstOrDefault(n => n.EndsWith(".icon_ids.txt"));
            if (ids != null)
            {
                using var reader = new StreamReader(ui.GetManifestResourceStream(ids)!);
                while (reader.ReadLine() is { } line)
                {
                    // Strips spaces and quotes from each comma-separated field; rows with fewer
                    // than three fields are ignored, and a repeated id keeps the last row read.
                    var row = line.Split(',').Select(p => p.Trim().Trim('"')).ToArray();
                    if (row.Length >= 3) iconIds[row[0]] = row.Skip(1).Take(2).ToArray();
                }
            }
        }
        catch (Exception ex) { LastError = ex.Message; uiResources = Array.Empty<string>(); }

        // Forcing is needed here: with no toolbar files on disk the fingerprint is "", which
        // equals the initial value, so an unforced call would return early and never build
        // anything beyond the bundled list.
        Refresh(force: true);
    }

    // The single loader for the drawings Rhino ships.
    public string? ReadSvg(string key)
    {
        // Keys look like "rhino:Rhino.UI.Resources.svg.X.svg"; [6..] removes the six-character
        // prefix to get the manifest name.
        if (!key.StartsWith("rhino:")) return null;
        using var stream = ui?.GetManifestResourceStream(key[6..]);
        return stream is null ? null : new StreamReader(stream).ReadToEnd();
    }

    public bool Refresh(bool force = false)
    {
        try
        {
            // Sorting and removing duplicates keeps the fingerprint the same however Rhino orders
            // its toolbar file list.
            var paths = RhinoApp.ToolbarFiles.Select(f => f.Path).Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).Distinct().OrderBy(p => p).ToArray();
            // For files a and b the result reads "a:ticks:length|b:ticks:length", so any write,
            // resize, addition or removal changes it.
            var fp = string.Join("|", paths.Select(p => p + ":" + File.GetLastWriteTimeUtc(p).Ticks + ":" + new FileInfo(p).Length));
            if (!force && fp == fingerprint) return false;

            // Rhino rewrites the toolbar file whenever it changes its own mind, and the
            // file doesn't remember who a caption belonged to, only which button it was.
            var entries = bundled.ToDictionary(e => e.Family + ":" + e.LibraryId + ":" + e.MacroId, e => e);
            void Add(MacroEntry entry)
            {
                var key = entry.Family + ":" + entry.LibraryId + ":" + entry.MacroId;
                entries.TryGetValue(key, out var previous);
                entry.InheritMissingCaption(previous);
                entries[key] = entry;
            }
            int seen = 0;
            foreach (var resource in uiResources.Where(n => n.EndsWith(".rui")))
                using (var stream = ui.GetManifestResourceStream(resource)!)
                    foreach (var entry in ParseRui(stream)) { Add(entry); seen++; }
            foreach (var path in paths)
                try
                {
                    // Sharing read, write and delete lets the file open while Rhino holds it or
                    // rewrites it. A failure on one file is recorded in LastError and the other
                    // files are still read.
                    using var document = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    foreach (var entry in ParseRui(document)) { Add(entry); seen++; }
                }
                catch (Exception ex)
                {
                    LastError = Path.GetFileName(path) + ": " + ex.Message;
                }

            // Rhino 9 and later use the "Modern" family and earlier versions use "Classic";
            // ParseRui applies the same rule to its entries.
            var family = RhinoApp.ExeVersion >= 9 ? "Modern" : "Classic";
            // A command counts as already covered when some entry of this family has a script that
            // parses to just that command. For example, "_Line" parses to ["line"], which matches
            // Command "Line" once it is lowercased.
            var macrosDefined = entries.Values.Where(e => e.Family == family && MacroSyntax.Parse(e.Script).SequenceEqual(new[] { e.Command.ToLowerInvariant() }))
                .Select(e => e.Command).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var command in Command.GetCommandNames(true, false))
            {
                if (macrosDefined.Contains(command)) continue;
                // A captionless catalog command still gets its drawing if Rhino ships one.
                var file = uiResources.Where(n => n.Equals("Rhino.UI.Resources." + command + ".svg", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("Rhino.UI.Resources.svg." + command + ".svg", StringComparison.OrdinalIgnoreCase)).ToArray();
                // Continues only when exactly one matching drawing exists. No match, or copies in
                // both the root and svg folders, leaves the command out.
                if (file.Length != 1) continue;
                var light = "rhino:" + file[0];
                // Drops ".svg" and appends "_darkmode.svg", so "….svg.Line.svg" becomes
                // "….svg.Line_darkmode.svg". When that resource is absent, the light drawing is
                // used for dark mode too.
                var darkName = file[0][..^4] + "_darkmode.svg";
                var dark = uiResources.Contains(darkName) ? "rhino:" + darkName : light;
                var entry = new MacroEntry
                {
                    Family = family, LibraryId = "Rhino.UI", MacroId = "native:" + command,
                    IconId = "native:" + command, Command = command, Label = command, Script = "_" + command,
                    Light = light, Dark = dark, NativeResource = true, ArtworkKey = ArtworkKey(light),
                };
                entries[family + ":Rhino.UI:" + entry.MacroId] = entry;
            }
            // State changes only after everything has succeeded. An exception leaves the old
            // fingerprint in place, so the next call tries again.
            Resolver = new MacroResolver(entries.Values);
            RuntimeMacros = seen;
            fingerprint = fp;
            return true;   // something changed
        }
        catch (Exception ex) { LastError = ex.Message; return false; }
    }

    private string ArtworkKey(string resource)
    {
        if (artworkKeys.TryGetValue(resource, out var key)) return key;
        using var stream = ui.GetManifestResourceStream(resource[6..])!;
        // Keeps the first 24 hex characters of the SHA-256 of the drawing's bytes, so identical
        // drawings under different names share one key.
        key = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()[..24] + ".svg";
        return artworkKeys[resource] = key;
    }

    // A toolbar file is the source of truth: where a button sits, what sits next to
    // it, and the script that carries either into the modern panel.
    private IEnumerable<MacroEntry> ParseRui(Stream stream)
    {
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var root = System.Xml.Linq.XDocument.Load(reader).Root;
        // A document with no root element yields no entries.
        if (root == null) yield break;
        var placements = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var toolbar in root.Elements("tool_bars").Elements("tool_bar"))
            foreach (var item in toolbar.Elements("tool_bar_item"))
                foreach (var button in new[] { (string?)item.Element("left_macro_id"), (string?)item.Element("right_macro_id") })
                {
                    if (string.IsNullOrWhiteSpace(button)) continue;
                    if (!placements.TryGetValue(button!, out var contexts)) placements[button!] = contexts = new List<string>();
                    // Records the toolbar's caption once for each left or right slot that names
                    // this macro, so a macro placed twice gets its caption twice.
                    contexts.Add((string?)toolbar.Element("text")?.Element("locale_1033") ?? "");
                }

        foreach (var item in root.Elements("macros").Elements("macro_item"))
        {
            var script = (string?)item.Element("script") ?? "";
            var tokens = MacroSyntax.Parse(script);
            // Parse has already lowercased and stripped echo prefixes, so this keeps only scripts
            // whose first token is a letter followed by letters or digits.
            if (tokens.Length == 0 || !Regex.IsMatch(tokens[0], "^[a-z][a-z0-9]*$")) continue;

            var bitmap = (string?)item.Attribute("bitmap_id") ?? "";
            // Skips a macro when its bitmap id has no row in the table, or when either drawing
            // name contains "notoolbutton".
            if (!iconIds.TryGetValue(bitmap, out var resources) || resources.Any(r => r.Contains("notoolbutton"))) continue;
            var light = SvgResource(resources[0]);
            var dark = SvgResource(resources[1]);
            // One missing drawing is allowed: ArtworkKey below falls back from light to dark.
            if (light == null && dark == null) continue;

            var id = (string?)item.Attribute("guid") ?? "";
            yield return new MacroEntry
            {
                Family = RhinoApp.ExeVersion >= 9 ? "Modern" : "Classic",
                MacroId = id,
                LibraryId = (string?)root.Attribute("guid") ?? "",
                IconId = bitmap,
                Command = tokens[0],
                Label = (string?)item.Element("text")?.Element("locale_1033") ?? "",
                Script = script,
                Light = light,
                Dark = dark,
                ArtworkKey = ArtworkKey(light ?? dark!),
                ToolbarBound = placements.ContainsKey(id),
                ContextText = placements.TryGetValue(id, out var words) ? string.Join(" | ", words) : "",
                ArtworkContext = resources[0].Replace('_', ' '),
            };
        }
    }

    // Rhino's drawings live in one folder of the UI assembly.
    private string? SvgResource(string image)
    {
        // Only the svg subfolder is searched here, unlike the two folders Refresh checks for bare
        // commands.
        var name = "Rhino.UI.Resources.svg." + image;
        return uiResources.Contains(name) ? "rhino:" + name : null;
    }
}
