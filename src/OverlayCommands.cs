/*
 * Exposes the overlay as Rhino commands that forward to the plugin's shared controller. The main
 * command opens the settings window when run interactively. In a scripted run it offers the option
 * list and passes the chosen name to Configure. The two short commands switch the overlay on or
 * off directly.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CommandOverlay;

public sealed class OverlayCommand : Command
{
    public override string EnglishName => nameof(CommandOverlay);
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var controller = OverlayPlugin.Instance?.Controller;
        if (controller == null) return Result.Failure;
        // Interactive runs go straight to the settings window, so the option prompt below is
        // reached only from scripted or macro runs.
        if (mode == RunMode.Interactive)
        {
            controller.ShowSettings(doc);
            return Result.Success;
        }
        using var go = new GetOption();
        go.SetCommandPrompt("Command overlay");
        var names = new[] { "On", "Off", "Toggle", "Settings", "TopLeft", "TopCenter", "TopRight", "BottomLeft", "BottomCenter",
            "BottomRight", "Classic", "Modern", "Light", "Dark", "Preview", "Refresh" };
        foreach (var name in names) go.AddOption(name);
        go.AcceptNothing(true);
        var get = go.Get();
        if (get == GetResult.Cancel) return Result.Cancel;
        // GetOption numbers options from 1, hence the minus one; pressing Enter with no option
        // falls back to opening settings.
        controller.Configure(get == GetResult.Option ? names[go.OptionIndex() - 1] : "Settings", doc);
        return Result.Success;
    }
}

public sealed class OverlayOnCommand : Command
{
    public override string EnglishName => "CommandOverlayOn";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        OverlayPlugin.Instance?.Controller?.Configure("On", doc);
        return Result.Success;
    }
}

public sealed class OverlayOffCommand : Command
{
    public override string EnglishName => "CommandOverlayOff";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        OverlayPlugin.Instance?.Controller?.Configure("Off", doc);
        return Result.Success;
    }
}
