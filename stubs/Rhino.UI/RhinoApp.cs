// Stand-in for the CAD host's application object: what the plug-in calls, and the host's own part
// (start, load a plug-in, run a command line, pump the idle loop, exit) for the example and the tests.
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI.Internal.TabPanels.IO;

namespace Rhino;

public static class RhinoApp
{
    static readonly List<PlugIn> plugIns = [];
    static readonly System.Text.StringBuilder history = new();
    static bool started;

    public static int ExeVersion => 8;
    public static ToolbarFileCollection ToolbarFiles { get; } = new();
    public static string CommandHistoryWindowText => history.ToString();
    public static event EventHandler Idle;
    public static event EventHandler Closing;

    public static void WriteLine(string message) => history.AppendLine(message);

    /// <summary>Starts the host once: the Eto application, and the user's toolbar file opened from disk.</summary>
    internal static void Start()
    {
        if (started) return;
        started = true;
        UI.RhinoEtoApp.Start();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RhinoHost");
        var user = Path.Combine(folder, "default.rui");
        if (!File.Exists(user))
        {
            Directory.CreateDirectory(folder);
            using var source = typeof(RhinoApp).Assembly.GetManifestResourceStream("Rhino.UI.Resources.default.rui")!;
            using var target = File.Create(user);
            source.CopyTo(target);
        }
        ToolbarFiles.Open(user);
    }

    /// <summary>Loads a plug-in: creates its PlugIn, calls OnLoad and registers its commands on success.</summary>
    public static LoadReturnCode LoadPlugIn(string path)
    {
        Start();
        var types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract).ToArray();
        var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))));
        string error = null;
        var code = plugIn.Load(ref error);
        if (code != LoadReturnCode.Success)
        {
            WriteLine($"Unable to load {Path.GetFileName(path)}: {error}");
            return code;
        }
        plugIns.Add(plugIn);
        foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
            Command.Register((Command)Activator.CreateInstance(type));
        return code;
    }

    /// <summary>
    /// Runs one command line: the first word names the command (a leading '-' runs it scripted),
    /// the rest is what the user types at its prompts.
    /// </summary>
    public static bool RunScript(string script)
    {
        var words = new Queue<string>(script.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (!words.TryDequeue(out var first) || RhinoDoc.ActiveDoc is not { } doc) return false;
        var command = Command.Find(first.TrimStart('_', '-', '!'));
        if (command == null)
        {
            WriteLine($"Unknown command: {first}");
            return false;
        }
        Command.AddRecent(script.Trim());
        var mode = first.TrimStart('_', '!').StartsWith('-') ? RunMode.Scripted : RunMode.Interactive;
        return command.Execute(doc, mode, words) == Result.Success;
    }

    /// <summary>Pumps the idle loop once: raises Idle and the Elapsed event of every started UITimer.</summary>
    public static void Wait()
    {
        Idle?.Invoke(null, EventArgs.Empty);
        UI.HeadlessHandler.Tick();
    }

    /// <summary>Closes the host: raises Closing, shuts every plug-in down and forgets its documents.</summary>
    public static void Exit()
    {
        Closing?.Invoke(null, EventArgs.Empty);
        foreach (var plugIn in plugIns) plugIn.Shutdown();
        plugIns.Clear();
        Command.Reset();
        RhinoDoc.CloseAll();
        RuiCache.GlobalInstance.Files.Clear();
        history.Clear();
        started = false;
    }
}

public sealed class ToolbarFileCollection : IEnumerable<RuiFile>
{
    public RuiFile Open(string path)
    {
        try
        {
            var file = new RuiFile(path);
            var files = RuiCache.GlobalInstance.Files;
            if (files.FirstOrDefault(f => f.Id == file.Id) is { } open) return open;
            files.Add(file);
            return file;
        }
        catch (Exception ex) when (ex is IOException or System.Xml.XmlException or FormatException)
        {
            RhinoApp.WriteLine($"Unable to open toolbar file {path}: {ex.Message}");
            return null;
        }
    }

    public IEnumerator<RuiFile> GetEnumerator() => RuiCache.GlobalInstance.Files.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
