/*
 * Checks how the overlay picks a catalog entry, meaning its caption, icon and drawing, for what
 * the user does. It covers typed options, the selected geometry, display-mode changes, icon theme
 * and family, Rhino's own icons, and a toolbar file edited on disk. Each test starts a fresh Host
 * and drives it with scripts. It then reads the controller's label, the lines of the last frame,
 * or the JSON from DebugStatus. Settle pumps the idle loop first wherever the drawn card is
 * inspected.
 */
using Rhino.Display;
using Rhino.DocObjects;
using Xunit;

namespace CommandOverlay.Tests;

public class CatalogTests
{
    const string LineBothSidesIcon = "3f0e2a10-0000-4000-8000-000000000004";

    [Fact]
    public void ATypedOptionPicksTheVariantsCaptionAndDrawing()
    {
        using var host = new Host();
        host.Run("_Line _BothSides");
        host.Settle();
        // The caption is cut short with an ellipsis on the card, so only the start of the text
        // line is compared.
        Assert.StartsWith("text \"LineFromMidpointBothSi…\"", host.Label);
        Assert.Equal(LineBothSidesIcon, host.Status.GetProperty("iconId").GetString());
        // The typed _BothSides option is reported as the input that chose this entry.
        Assert.Equal("observed options", host.Status.GetProperty("selectionSource").GetString());
    }

    [Fact]
    public void TheIconThemeChoosesTheLightOrDarkDrawing()
    {
        using var host = new Host();
        string Bitmap() => host.Frame.Single(l => l.StartsWith("bitmap "));
        host.Run("_Join");
        host.Settle();
        // This drawing comes from the default options and serves as the reference.
        var dark = Bitmap();
        // With MatchOverlay on a light overlay, the drawing must differ from the reference.
        host.Controller.ApplyOptions(host.Controller.Options with { IconTheme = OverlayIconTheme.MatchOverlay, Dark = false }, host.Doc);
        host.Settle();
        Assert.NotEqual(dark, Bitmap());
        // Setting the overlay dark again through the command brings back the reference drawing, so
        // MatchOverlay follows the overlay's Dark flag.
        host.Run("-_CommandOverlay _Dark");
        host.Settle();
        Assert.Equal(dark, Bitmap());
    }

    [Fact]
    public void SelectedMeshesChooseTheMeshVariant()
    {
        using var host = new Host();
        host.Doc.Objects.Add(ObjectType.Mesh);
        host.Doc.Objects.Add(ObjectType.Curve);
        // A mesh and a curve exist but nothing is selected, so the first variant is expected.
        host.Run("_Join");
        Assert.Equal("3f0e2a10-0000-4000-8000-000000000001", host.Status.GetProperty("iconId").GetString());
        // Once only the mesh is selected, Join resolves to the second variant, and the status
        // reports the geometry as Mesh.
        host.Run("_SelMesh");
        host.Run("_Join");
        Assert.Equal("3f0e2a10-0000-4000-8000-000000000002", host.Status.GetProperty("iconId").GetString());
        Assert.Equal("Mesh", host.Status.GetProperty("geometry").GetString());
    }

    [Fact]
    public void ADisplayModeChangeWithNoCommandRunningShowsItsMacro()
    {
        using var host = new Host();
        var viewport = host.Doc.Views.ActiveView.ActiveViewport;
        viewport.DisplayMode = new DisplayModeDescription("Ghosted");
        // Switching to Ghosted records no current command, so what follows comes from the Shaded
        // change alone.
        Assert.Null(host.Controller.CurrentCommand);
        viewport.DisplayMode = new DisplayModeDescription("Shaded");
        Assert.Equal("ShadedViewport", host.Controller.CurrentLabel);
        Assert.Equal("display state", host.Status.GetProperty("selectionSource").GetString());
        // The card's expiry lies between 5 and 6 seconds from now.
        Assert.InRange(host.Controller.Expires - DateTime.UtcNow, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(6));
    }

    [Fact]
    public void AModeChangeOfAnotherCommandIsIgnoredWhileOneRuns()
    {
        using var host = new Host();
        // This handler changes the display mode while Line is starting.
        void Change(object sender, Rhino.Commands.CommandEventArgs e) => host.Doc.Views.ActiveView.ActiveViewport.DisplayMode = new("Shaded");
        Rhino.Commands.Command.BeginCommand += Change;
        // The handler is removed in finally so that it cannot fire during later tests, which share
        // the static event.
        try { host.Run("_Line"); }
        finally { Rhino.Commands.Command.BeginCommand -= Change; }
        // The label stays on the running command rather than the mode change.
        Assert.Equal("Line", host.Controller.CurrentLabel);
    }

    [Fact]
    public void TheModernFamilyUsesTheBundledEntries()
    {
        using var host = new Host();
        // The _Modern option switches the overlay to the bundled icon family.
        host.Run("-_CommandOverlay _Modern");
        host.Run("_Line _BothSides");
        Assert.Equal("modern:line-both-sides", host.Status.GetProperty("iconId").GetString());
    }

    [Fact]
    public void RhinosOwnDrawingGivesANativeEntry()
    {
        using var host = new Host();
        host.Run("_Circle");
        // A command with no toolbar entry but a drawing of its own gets a macro id prefixed
        // "native:".
        Assert.Equal("native:Circle", host.Status.GetProperty("macroId").GetString());
    }

    [Fact]
    public void RefreshPicksUpAChangedFileOnDiskWhichWinsOverTheShippedOne()
    {
        using var host = new Host();
        var file = Host.UserToolbarFile(host.Config);
        // The caption in the user's toolbar file is changed on disk while the host is running.
        File.WriteAllText(file, File.ReadAllText(file).Replace("Line from midpoint, both sides", "Line both ways"));
        host.Run("_Line _BothSides");
        // The catalog is not reread until _Refresh, so the old caption still gives the label.
        Assert.Equal("LineFromMidpointBothSides", host.Controller.CurrentLabel);
        host.Run("-_CommandOverlay _Refresh");
        host.Run("_Line _BothSides");
        // The caption becomes the label with its spaces removed and its words capitalised: "Line
        // both ways" gives LineBothWays.
        Assert.Equal("LineBothWays", host.Controller.CurrentLabel);
        // A blank caption keeps the one of the entry it replaces.
        File.WriteAllText(file, File.ReadAllText(file).Replace("Line both ways", ""));
        host.Run("-_CommandOverlay _Refresh");
        host.Run("_Line _BothSides");
        // With the caption blank, the shipped entry's caption comes back.
        Assert.Equal("LineFromMidpointBothSides", host.Controller.CurrentLabel);
    }

    [Fact]
    public void AToolbarFileThatFailsToParseIsReportedAndTheRestStillLoads()
    {
        using var host = new Host();
        // A truncated XML root makes the user's toolbar file fail to parse.
        File.WriteAllText(Host.UserToolbarFile(host.Config), "<RhinoUI");
        host.Run("-_CommandOverlay _Refresh");
        // The error is prefixed with the file's name.
        Assert.StartsWith("default.rui: ", host.Status.GetProperty("catalogError").GetString());
        host.Run("_Line _BothSides");
        // The shipped entry still resolves, so one bad file does not empty the catalog.
        Assert.Equal(LineBothSidesIcon, host.Status.GetProperty("iconId").GetString());
    }
}
