/*
 * Tracks which Rhino command is running and shows its label and icon as a viewport overlay. Begin
 * and End events push and pop frames on a stack of running commands. A 30 ms UI timer diffs the
 * command history text and the recent-macro list so that typed options and selection kinds refine
 * the top frame. Resolve picks a catalog macro for a frame and queues a Visual in a stable
 * presentation. Each tick commits any ready Visual as the displayed one, and OverlayConduit draws
 * only that committed Visual. Start must run before any event arrives, and Dispose undoes all its
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Command = Rhino.Commands.Command;

namespace CommandOverlay;

public sealed class OverlayController : IDisposable
{
    public OverlayOptions Options { get; private set; }
    public bool IsEnabled => Options.Enabled;
    public bool BottomMiddle => Options.Position == OverlayPosition.BottomCenter;
    public bool Modern => Options.ModernIcons;
    public bool Dark => Options.Dark;
    public event EventHandler OptionsChanged;
    public string SettingsError { get; private set; }
    /// <summary>
    /// Resolved visuals wait here and become the drawn overlay only when TakeReady returns them
    /// during a tick.
    /// </summary>
    readonly StablePresentation<Visual> presentation = new(90);
    /// <summary>
    /// Monotonic millisecond timestamps for queueing and committing visuals, unaffected by
    /// wall-clock changes.
    /// </summary>
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// The committed visual and its rendered icon are what the conduit draws; they can lag behind
    /// CurrentLabel, which holds the latest resolved label.
    /// </summary>
    Visual displayed;
    DisplayBitmap displayedImage;
    ScreenIcon displayedScreenIcon;
    /// <summary>
    /// Keeps a record of recent commits for DebugStatus; it is trimmed to the last 24 entries in
    /// PresentReady.
    /// </summary>
    readonly Queue<object> transitions = new();
    public int PresentationCommits { get; private set; }
    internal string DisplayLabel => displayed?.Label;
    internal uint DisplayDocumentSerial => displayed?.Doc ?? 0;
    readonly OverlayConduit conduit;
    readonly Icons icons = new();
    readonly MacroCatalog catalog = new();
    readonly UITimer timer = new() { Interval = 0.03 };
    /// <summary>
    /// Stack of commands in progress, so nested commands work; the last entry is the innermost
    /// command and the one that receives observed inputs.
    /// </summary>
    readonly List<Frame> running = [];
    OverlaySettingsWindow settingsWindow;
    Frame shown;
    bool started, disposed;
    /// <summary>
    /// Baselines for diffing: the full command-history text and a fingerprint of the eight most
    /// recent macros.
    /// </summary>
    string history = "", mru = "";
    DateTime refreshAt = DateTime.MinValue;
    public string CurrentCommand { get; private set; }
    public string CurrentLabel { get; private set; }
    public uint DocumentSerial { get; private set; }
    public DateTime Expires { get; private set; } = DateTime.MinValue;
    public int BeginEvents { get; private set; }
    public int EndEvents { get; private set; }
    public int DrawCount { get; internal set; }
    public string LastDrawError { get; internal set; }
    /// <summary>
    /// While any command runs, Expires is DateTime.MaxValue; afterwards the overlay stays visible
    /// until the hold period ends.
    /// </summary>
    internal bool Visible => IsEnabled && displayed != null && CurrentCommand != null &&
        (running.Count > 0 || DateTime.UtcNow < Expires);

    /// <summary>
    /// Starts from the persisted settings.
    /// </summary>
    public OverlayController() : this(OverlaySettingsStore.Load()) { }

    public OverlayController(OverlayOptions options)
    {
        Options = options.Normalize();
        // Lets icon lookup fall back to SVGs held by the macro catalog.
        icons.ExternalSvg = catalog.ReadSvg;
        conduit = new(this, icons);
        timer.Elapsed += Tick;
    }

    /// <summary>
    /// Allows only one settings window: a second call brings the open window forward, and the
    /// Closed handler clears the field so a later call can open a new one.
    /// </summary>
    public void ShowSettings(RhinoDoc doc)
    {
        if (settingsWindow != null)
        {
            settingsWindow.BringToFront();
            return;
        }

        settingsWindow = new(this, doc);
        settingsWindow.Closed += (_, _) => settingsWindow = null;
        settingsWindow.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
        settingsWindow.Show();
    }

    /// <summary>
    /// Disabling drops all frames and the presentation. Re-enabling resets the history and macro
    /// baselines, so text typed while the overlay was off is not read as command input. When
    /// enabled, the shown frame is re-resolved with its display-state macro cleared so icon-style
    /// changes take effect. If no command is running, the hold period restarts. A save failure is
    /// stored in SettingsError instead of being thrown.
    /// </summary>
    public void ApplyOptions(OverlayOptions options, RhinoDoc doc, bool persist = true)
    {
        options = options.Normalize();
        var wasEnabled = IsEnabled;
        Options = options;
        DocumentSerial = doc.RuntimeSerialNumber;
        if (!IsEnabled)
        {
            running.Clear();
            CurrentCommand = null;
            CurrentLabel = null;
            shown = null;
            ClearPresentation();
        }
        else
        {
            if (!wasEnabled)
            {
                history = RhinoApp.CommandHistoryWindowText;
                mru = RecentFingerprint();
            }
            if (shown != null)
            {
                shown.StateMacro = null;
                Resolve(shown);
                if (running.Count == 0) Expires = DateTime.UtcNow.AddSeconds(Options.HoldSeconds);
            }
        }
        if (persist)
        {
            try
            {
                OverlaySettingsStore.Save(Options);
                SettingsError = null;
            }
            catch (Exception ex) { SettingsError = ex.Message; }
        }
        OptionsChanged?.Invoke(this, EventArgs.Empty);
        Redraw();
    }

    /// <summary>
    /// Throws once disposed and ignores repeat calls. Baselines are captured before subscribing, so
    /// the first Observe only sees text added after startup.
    /// </summary>
    public void Start()
    {
        if (disposed) throw new ObjectDisposedException(nameof(OverlayController));
        if (started) return;
        started = true;
        history = RhinoApp.CommandHistoryWindowText;
        mru = RecentFingerprint();
        Command.BeginCommand += Begin;
        Command.EndCommand += End;
        DisplayPipeline.DisplayModeChanged += ModeChanged;
        RhinoApp.Closing += Closing;
        conduit.Enabled = true;
        timer.Start();
    }

    void Closing(object sender, EventArgs e) => Dispose();

    /// <summary>
    /// The first eight recent macros joined by newlines; a change in this string is how a newly
    /// recorded macro is detected.
    /// </summary>
    static string RecentFingerprint() => string.Join("\n",
        Command.GetMostRecentCommands().Take(8).Select(m => m.Macro));

    /// <summary>
    /// Returns a kind only when every selected object maps to the same kind and that kind is not
    /// "Other". For example, two curves give "Curve", a curve plus a mesh gives null, and an empty
    /// selection gives null.
    /// </summary>
    static string SelectionGeometry(uint serial)
    {
        var doc = RhinoDoc.FromRuntimeSerialNumber(serial);
        if (doc == null) return null;
        var selected = doc.Objects.GetObjectList(new ObjectEnumeratorSettings
        {
            SelectedObjectsFilter = true, SubObjectSelected = true,
        });
        var kinds = selected.Select(o => o.ObjectType switch
        {
            ObjectType.SubD => "SubD",
            ObjectType.Mesh => "Mesh",
            ObjectType.Surface or ObjectType.PolysrfFilter or ObjectType.Brep => "Brep",
            ObjectType.Curve => "Curve",
            _ => "Other",
        }).Distinct().ToArray();
        return kinds.Length == 1 && kinds[0] != "Other" ? kinds[0] : null;
    }

    /// <summary>
    /// The history baseline always advances, even with no command running, so stray text is never
    /// attributed to a later command. A null selection kind leaves the frame's earlier kind in
    /// place. The frame is re-resolved only when new tokens arrived or the kind changed.
    /// </summary>
    void Observe()
    {
        var after = RhinoApp.CommandHistoryWindowText;
        var added = MacroSyntax.Delta(history, after);
        history = after;
        if (running.Count == 0) return;
        var frame = running[^1];
        var geometry = SelectionGeometry(frame.Doc);
        var changed = geometry != null && geometry != frame.Geometry;
        if (changed) frame.Geometry = geometry;
        var tokens = MacroSyntax.Echo(added,
            catalog.Resolver.Vocabulary(frame.Name, Modern));
        if (tokens.Length > 0) frame.Inputs.AddRange(tokens);
        if (tokens.Length > 0 || changed) Resolve(frame);
    }

    /// <summary>
    /// Does nothing unless the recent-macro fingerprint changed. The newest macro is kept only if
    /// the resolver recognises it as an exact macro for this command.
    /// </summary>
    void ReadFreshMacro(Frame frame)
    {
        var recent = Command.GetMostRecentCommands();
        var fingerprint = string.Join("\n", recent.Take(8).Select(m => m.Macro));
        if (fingerprint == mru) return;
        mru = fingerprint;
        var candidate = recent.FirstOrDefault()?.Macro;
        if (candidate != null && catalog.Resolver.ExactMacro(frame.Name, candidate, Modern, frame.Geometry) != null)
            frame.Recent = candidate;
    }

    /// <summary>
    /// Sources are tried in order: options observed from history, then a display-mode macro, then
    /// the fresh recent macro (only while no inputs have been observed), and finally the command's
    /// default entry. Source records which one won.
    /// </summary>
    void Resolve(Frame frame)
    {
        frame.Source = "command";
        var resolved = catalog.Resolver.Resolve(frame.Name, frame.Inputs, Modern, frame.Geometry);
        if (resolved != null) frame.Source = "observed options";
        if (resolved == null && frame.StateMacro != null)
        {
            resolved = frame.StateMacro;
            frame.Source = "display state";
        }
        if (resolved == null && frame.Inputs.Count == 0 && frame.Recent != null)
        {
            resolved = catalog.Resolver.ExactMacro(frame.Name, frame.Recent, Modern, frame.Geometry);
            if (resolved != null) frame.Source = "fresh macro";
        }
        frame.Macro = resolved ?? catalog.Resolver.Default(frame.Name, Modern, frame.Geometry);
        Show(frame);
    }

    void Show(Frame frame)
    {
        shown = frame;
        CurrentCommand = frame.Name;
        // Counts macro tokens other than "enter" and "enterend". If exactly one remains, or there
        // is no macro, the label falls back to the command name. It also falls back when the
        // source is "command" or the macro label is blank.
        var mechanicalOnly = frame.Macro == null ||
            frame.Macro.Tokens.Count(t => t != "enter" && t != "enterend") == 1;
        CurrentLabel = CommandLabels.Compact(frame.Source == "command" || mechanicalOnly
            || string.IsNullOrWhiteSpace(frame.Macro?.Label) ? frame.Name : frame.Macro.Label);
        DocumentSerial = frame.Doc;
        // Uses the preferred light or dark asset, falling back to the other when only one exists.
        var asset = Options.UseDarkIcons
            ? frame.Macro?.Dark ?? frame.Macro?.Light
            : frame.Macro?.Light ?? frame.Macro?.Dark;
        var visual = new Visual(frame.Name, CurrentLabel, asset, frame.Macro?.IconId, frame.Doc);
        // The key combines document, command, label, asset, theme and icon setting, so a change to
        // any of them gives a different key.
        presentation.Queue($"{frame.Doc}|{frame.Name}|{CurrentLabel}|{asset}|{Dark}|{Options.ShowIcon}",
            visual, clock.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// On macOS a screen icon is built; elsewhere a display bitmap is built. Both are 40 in size
    /// and both are skipped when icons are off. When the displayed document changes, the old
    /// document's views are redrawn so its overlay is erased.
    /// </summary>
    void PresentReady()
    {
        var ready = presentation.TakeReady(clock.Elapsed.TotalMilliseconds);
        if (ready == null) return;
        var mac = OperatingSystem.IsMacOS();
        var image = Options.ShowIcon && !mac ? icons.GetAsset(ready.Asset, 40) : null;
        var screenIcon = Options.ShowIcon && mac ? icons.GetScreenAsset(ready.Asset, 40, Dark) : null;
        var previousDocument = displayed?.Doc;
        displayedImage = image;
        displayedScreenIcon = screenIcon;
        displayed = ready;
        PresentationCommits++;
        transitions.Enqueue(new
        {
            ready.Command, ready.Label, ready.IconId,
            committedMs = clock.Elapsed.TotalMilliseconds,
        });
        while (transitions.Count > 24) transitions.Dequeue();
        if (previousDocument.HasValue && previousDocument.Value != ready.Doc)
            RhinoDoc.FromRuntimeSerialNumber(previousDocument.Value)?.Views.Redraw();
        Redraw();
    }

    void ClearPresentation()
    {
        presentation.Clear();
        displayed = null;
        displayedImage = null;
        displayedScreenIcon = null;
    }

    /// <summary>
    /// The overlay's own commands, whose names start with CommandOverlay, are ignored. Observe runs
    /// first so pending history is credited to the outer command before the new frame is pushed.
    /// </summary>
    void Begin(object sender, CommandEventArgs e)
    {
        if (!IsEnabled || e.CommandEnglishName.StartsWith(nameof(CommandOverlay), StringComparison.OrdinalIgnoreCase)) return;
        Observe();
        BeginEvents++;
        var frame = new Frame
        {
            Id = e.CommandId, Name = e.CommandEnglishName, Doc = e.DocumentRuntimeSerialNumber,
            Geometry = SelectionGeometry(e.DocumentRuntimeSerialNumber),
        };
        running.Add(frame);
        ReadFreshMacro(frame);
        Expires = DateTime.MaxValue;
        Resolve(frame);
        Redraw();
    }

    /// <summary>
    /// Frames are matched by command id and document, searching from the top for nested repeats.
    /// Ends with no matching frame, such as commands begun while disabled, are ignored.
    /// </summary>
    void End(object sender, CommandEventArgs e)
    {
        var index = running.FindLastIndex(s => s.Id == e.CommandId && s.Doc == e.DocumentRuntimeSerialNumber);
        if (index < 0) return;
        Observe();
        EndEvents++;
        var frame = running[index];
        ReadFreshMacro(frame);
        // A command that did not succeed loses its recent and display-state macros, so its label
        // falls back to observed inputs or the default.
        if (e.CommandResult != Result.Success) { frame.Recent = null; frame.StateMacro = null; }
        Resolve(frame);
        running.RemoveAt(index);
        // The outer command becomes current again; with none left, the hold countdown starts.
        if (running.Count > 0) Resolve(running[^1]);
        else Expires = DateTime.UtcNow.AddSeconds(Options.HoldSeconds);
        Redraw();
    }

    /// <summary>
    /// Maps the new display mode to a catalog macro. While a command runs, the macro attaches only
    /// if the top frame is that same command in the same document. Otherwise a temporary frame,
    /// never pushed onto the stack, is shown for the hold period.
    /// </summary>
    void ModeChanged(object sender, DisplayModeChangedEventArgs e)
    {
        if (!IsEnabled || e.RhinoDoc == null) return;
        var macro = catalog.Resolver.DisplayMode(e.Viewport.DisplayMode.EnglishName, Modern);
        if (macro == null) return;
        if (running.Count > 0)
        {
            var frame = running[^1];
            if (!frame.Name.Equals(macro.Command, StringComparison.OrdinalIgnoreCase) ||
                frame.Doc != e.RhinoDoc.RuntimeSerialNumber) return;
            frame.StateMacro = macro;
            Resolve(frame);
            return;
        }
        else
        {
            var frame = new Frame { Name = macro.Command, Doc = e.RhinoDoc.RuntimeSerialNumber, StateMacro = macro };
            Expires = DateTime.UtcNow.AddSeconds(Options.HoldSeconds);
            Resolve(frame);
        }
        Redraw();
    }

    /// <summary>
    /// While idle, this clears an expired overlay and refreshes the catalog at most every five
    /// seconds. It then commits any ready visual; exceptions are stored in LastDrawError rather
    /// than escaping the timer.
    /// </summary>
    void Tick(object sender, EventArgs e)
    {
        try
        {
            if (running.Count > 0) Observe();
            else
            {
                if (CurrentCommand != null && DateTime.UtcNow >= Expires)
                {
                    CurrentCommand = null;
                    CurrentLabel = null;
                    shown = null;
                    ClearPresentation();
                    Redraw();
                }
                if (DateTime.UtcNow >= refreshAt)
                {
                    refreshAt = DateTime.UtcNow.AddSeconds(5);
                    catalog.Refresh(force: false);
                }
            }
            PresentReady();
        }
        catch (Exception ex) { LastDrawError = ex.Message; }
    }

    /// <summary>
    /// Redraws only the document recorded in DocumentSerial.
    /// </summary>
    void Redraw() => RhinoDoc.FromRuntimeSerialNumber(DocumentSerial)?.Views.Redraw();

    /// <summary>
    /// Settings, Refresh and Preview leave the options unchanged. Preview shows a "Join" frame for
    /// five seconds without pushing it onto the running stack. An unrecognised name keeps the
    /// current options but still applies and saves them.
    /// </summary>
    public void Configure(string option, RhinoDoc doc)
    {
        DocumentSerial = doc.RuntimeSerialNumber;
        if (option == "Settings") { ShowSettings(doc); return; }
        if (option == "Refresh") { catalog.Refresh(force: true); return; }
        if (option == "Preview")
        {
            if (!IsEnabled) return;
            Expires = DateTime.UtcNow.AddSeconds(5);
            Resolve(new Frame { Name = "Join", Doc = doc.RuntimeSerialNumber });
            Redraw();
            return;
        }
        var options = option switch
        {
            "Off" => Options with { Enabled = false },
            "On" => Options with { Enabled = true },
            "Toggle" => Options with { Enabled = !IsEnabled },
            "TopLeft" => Options with { Position = OverlayPosition.TopLeft },
            "TopCenter" => Options with { Position = OverlayPosition.TopCenter },
            "TopRight" => Options with { Position = OverlayPosition.TopRight },
            "BottomLeft" => Options with { Position = OverlayPosition.BottomLeft },
            "BottomMiddle" or "BottomCenter" => Options with { Position = OverlayPosition.BottomCenter },
            "BottomRight" => Options with { Position = OverlayPosition.BottomRight },
            "Classic" => Options with { ModernIcons = false },
            "Modern" => Options with { ModernIcons = true },
            "Light" => Options with { Dark = false },
            "Dark" => Options with { Dark = true },
            _ => Options,
        };
        ApplyOptions(options, doc);
    }

    /// <summary>
    /// Each differing setting is routed through Configure separately, so each change saves and
    /// raises OptionsChanged on its own; an unchecked bottom setting maps to TopRight.
    /// </summary>
    public void SyncSettings(bool enabled, bool bottom, bool modern, bool dark, RhinoDoc doc)
    {
        if (enabled != IsEnabled) Configure(enabled ? "On" : "Off", doc);
        if (bottom != BottomMiddle) Configure(bottom ? "BottomMiddle" : "TopRight", doc);
        if (modern != Modern) Configure(modern ? "Modern" : "Classic", doc);
        if (dark != Dark) Configure(dark ? "Dark" : "Light", doc);
    }

    internal DisplayBitmap Image() => displayedImage;
    internal ScreenIcon ScreenImage() => displayedScreenIcon;

    public string DebugStatus()
    {
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            options = Options, settingsError = SettingsError,
            presentationCommits = PresentationCommits,
            displayedLabel = DisplayLabel, displayedIconId = displayed?.IconId,
            transitions = transitions.ToArray(),
            enabled = IsEnabled, bottomMiddle = BottomMiddle, modern = Modern, dark = Dark, command = CurrentCommand,
            label = CurrentLabel, document = DocumentSerial, visible = Visible,
            beginEvents = BeginEvents, endEvents = EndEvents, drawCount = DrawCount,
            lastError = LastDrawError, iconError = icons.LastError, catalogError = catalog.LastError,
            catalogEntries = catalog.Resolver.Entries.Count,
            runtimeMacros = catalog.RuntimeMacros,
            runningCommands = running.Count,
            macroId = shown?.Macro?.MacroId, iconId = shown?.Macro?.IconId,
            selectionSource = shown?.Source, inputs = shown?.Inputs, geometry = shown?.Geometry,
        });
    }

    /// <summary>
    /// One running or previewed command: its id and document, the macro chosen by Resolve, any
    /// display-mode macro, tokens observed from history, the candidate recent macro, and the
    /// selection kind.
    /// </summary>
    sealed class Frame
    {
        public Guid Id;
        public string Name = "";
        public uint Doc;
        public MacroEntry Macro, StateMacro;
        public List<string> Inputs = [];
        public string Recent;
        public string Source = "command";
        public string Geometry;
    }

    /// <summary>
    /// A record, so two visuals with equal fields compare equal.
    /// </summary>
    sealed record Visual(string Command, string Label, string Asset,
        string IconId, uint Doc);

    /// <summary>
    /// Safe to call more than once. It closes the settings window, removes every event hook and
    /// stops the timer before the conduit and icons are released. The final redraw erases the
    /// overlay.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        settingsWindow?.Close();
        started = false;
        Command.BeginCommand -= Begin;
        Command.EndCommand -= End;
        DisplayPipeline.DisplayModeChanged -= ModeChanged;
        RhinoApp.Closing -= Closing;
        timer.Stop();
        timer.Elapsed -= Tick;
        timer.Dispose();
        conduit.Enabled = false;
        icons.Dispose();
        Redraw();
    }
}

/// <summary>
/// Draws only in the active viewport of the document that owns the displayed visual. Successful
/// draws are counted, and failures are stored rather than thrown into the display pipeline.
/// </summary>
internal sealed class OverlayConduit(OverlayController state, Icons icons) : DisplayConduit
{
    protected override void DrawForeground(DrawEventArgs e)
    {

        if (!state.Visible || e.RhinoDoc?.RuntimeSerialNumber != state.DisplayDocumentSerial) return;
        var view = e.RhinoDoc.Views.ActiveView;
        if (view?.ActiveViewportID != e.Viewport.Id) return;
        try
        {
            OverlayAppearance.Draw(e.Display, e.Viewport.Size, state.DisplayLabel, state.Options.Position, state.Dark,
                state.Options.ShowIcon, state.Image(), state.Options.OffsetX, state.Options.OffsetY, state.ScreenImage());
            state.DrawCount++;
            state.LastDrawError = null;
        }
        catch (Exception ex) { state.LastDrawError = ex.Message; }
    }
}
