/*
 * Rhino command that passes "Toggle" and the document to the plugin's controller when both exist,
 * and reports success either way.
 */
using Rhino;
using Rhino.Commands;

namespace CommandOverlay;

public sealed class OverlayToggleCommand : Command
{
  public override string EnglishName => "CommandOverlayToggle";
  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    OverlayPlugin.Instance?.Controller?.Configure("Toggle", doc);
    return Result.Success;
  }
}
