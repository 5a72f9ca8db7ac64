// Stand-in for the CAD host's commands: the command base class, its events, the recent macros,
// and a short list of the host's own commands.
using Rhino.DocObjects;

namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }
public enum RunMode { Interactive, Scripted }

public sealed class CommandEventArgs(Command command, Guid id, RhinoDoc doc, Result result) : EventArgs
{
    public string CommandEnglishName => command.EnglishName;
    public Guid CommandId => id;
    public uint DocumentRuntimeSerialNumber => doc.RuntimeSerialNumber;
    public Result CommandResult => result;
}

public sealed class MostRecentCommandDescription(string macro)
{
    public string Macro => macro;
}

public abstract class Command
{
    static readonly Dictionary<string, Command> registered = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<string> recent = [];
    static readonly string[] native = ["Join", "Line", "Circle", "Zoom", "SelCrv", "SelMesh", "SelPolysrf", "SelSubD", "SelNone", "SetDisplayMode"];
    /// <summary>What is left of the command line being run, read by the running command's prompts.</summary>
    internal static Queue<string> Typed { get; private set; } = new();

    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    public static event EventHandler<CommandEventArgs> BeginCommand;
    public static event EventHandler<CommandEventArgs> EndCommand;

    public static MostRecentCommandDescription[] GetMostRecentCommands() => recent.Select(m => new MostRecentCommandDescription(m)).ToArray();
    public static string[] GetCommandNames(bool english, bool loaded) => [.. native, .. registered.Keys.Except(native)];

    internal static void Register(Command command) => registered[command.EnglishName] = command;
    internal static Command Find(string name) =>
        registered.GetValueOrDefault(name) ?? (native.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } own ? new HostCommand(own) : null);
    internal static void AddRecent(string macro) => recent.Insert(0, macro);

    internal static void Reset()
    {
        registered.Clear();
        recent.Clear();
    }

    /// <summary>Runs the command between BeginCommand and EndCommand, with the given words to read.</summary>
    internal Result Execute(RhinoDoc doc, RunMode mode, Queue<string> words)
    {
        var outer = Typed;
        Typed = words;
        var id = Guid.NewGuid();
        try
        {
            BeginCommand?.Invoke(this, new(this, id, doc, Result.Success));
            var result = RunCommand(doc, mode);
            EndCommand?.Invoke(this, new(this, id, doc, result));
            return result;
        }
        finally { Typed = outer; }
    }
}

/// <summary>
/// One of the host's own commands: it echoes its name and each word typed after it to the command
/// history; _Cancel cancels it, and a word starting with an apostrophe runs that command nested.
/// SetDisplayMode sets the active viewport's mode from a typed Mode=&lt;name&gt;; the Sel commands
/// select the document's objects by kind.
/// </summary>
sealed class HostCommand(string name) : Command
{
    public override string EnglishName => name;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        RhinoApp.WriteLine("Command: " + name);
        while (Typed.TryDequeue(out var word))
        {
            if (word.Equals("_Cancel", StringComparison.OrdinalIgnoreCase)) return Result.Cancel;
            if (word.StartsWith('\''))
            {
                Find(word.TrimStart('\'', '_', '-', '!'))?.Execute(doc, RunMode.Interactive, new());
                continue;
            }
            RhinoApp.WriteLine(word);
            var typed = word.TrimStart('_', '-');
            if (name == "SetDisplayMode" && typed.StartsWith("Mode=", StringComparison.OrdinalIgnoreCase))
                doc.Views.ActiveView.ActiveViewport.DisplayMode = new(typed[5..].TrimStart('_'));
        }
        switch (name)
        {
            case "SelNone": doc.Objects.Select(_ => true, false); break;
            case "SelCrv": doc.Objects.Select(o => o.ObjectType == ObjectType.Curve, true); break;
            case "SelMesh": doc.Objects.Select(o => o.ObjectType == ObjectType.Mesh, true); break;
            case "SelPolysrf": doc.Objects.Select(o => o.ObjectType == ObjectType.Brep, true); break;
            case "SelSubD": doc.Objects.Select(o => o.ObjectType == ObjectType.SubD, true); break;
        }
        return Result.Success;
    }
}
