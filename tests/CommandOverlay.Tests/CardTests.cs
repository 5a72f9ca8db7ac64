using Rhino;
using Rhino.Commands;
using Xunit;

namespace CommandOverlay.Tests;

public class CardTests
{
    [Fact]
    public void ACommandShowsItsCardWithIconInTheActiveView()
    {
        using var host = new Host();
        Assert.True(host.Run("_Join"));
        host.Settle();
        // The viewport is 1200 by 800, so a 300x50 card centred at 1040,35 has its right edge at
        // 1190 and its top at 10, each 10 pixels from the corner.
        Assert.StartsWith("card 300x50 centre 1040,35", host.Frame[0]);
        Assert.StartsWith("text \"Join\"", host.Label);
        // The 40x40 icon at 900,15 sits 10 pixels inside the card's left edge (1040 - 150 = 890)
        // and is centred on its height (35 - 20 = 15).
        var bitmap = host.Frame.Single(l => l.StartsWith("bitmap 40x40 at 900,15 file "));
        Assert.True(File.Exists(bitmap[(bitmap.IndexOf(" file ") + 6)..]));
    }

    [Fact]
    public void TheCardIsHeldAfterTheEndThenExpires()
    {
        using var host = new Host();
        host.Run("_Line");
        host.Settle();
        Assert.NotEmpty(host.Frame);
        // A zero hold lets the card expire once Join has ended, so after Settle(50) nothing is
        // drawn and no command is current.
        host.Controller.ApplyOptions(host.Controller.Options with { HoldSeconds = 0 }, host.Doc);
        host.Settle(50);
        Assert.Empty(host.Frame);
        Assert.Null(host.Controller.CurrentCommand);
    }

    [Fact]
    public void ANestedCommandIsShownThenTheOuterOneAgain()
    {
        using var host = new Host();
        var seen = new List<string>();
        void Record(object sender, CommandEventArgs e) => seen.Add(e.CommandEnglishName + ":" + host.Controller.CurrentCommand);
        Command.BeginCommand += Record;
        Command.EndCommand += Record;
        // The apostrophe makes the host command run Zoom nested inside Line, which raises Begin
        // and End for Zoom before Line ends.
        try { host.Run("_Line 'Zoom"); }
        finally
        {
            Command.BeginCommand -= Record;
            Command.EndCommand -= Record;
        }
        // Record is added after the Host is built, so each entry shows the controller's state
        // after its own handler ran. When Zoom ends, the outer Line is current again.
        Assert.Equal(["Line:Line", "Zoom:Zoom", "Zoom:Line", "Line:Line"], seen);
    }

    [Fact]
    public void ThePlugInsOwnCommandsDoNotReplaceTheShownOne()
    {
        using var host = new Host();
        host.Run("_Line");
        host.Run("_CommandOverlayOn");
        // CommandOverlayOn and CommandOverlay are the plug-in's own commands, and neither takes
        // the place of Line on the card.
        host.Run("-_CommandOverlay _TopLeft");
        host.Settle();
        Assert.Equal("Line", host.Controller.CurrentCommand);
        Assert.StartsWith("text \"Line\"", host.Label);
    }

    [Fact]
    public void ACancelledCommandDropsItsDisplayStateMatch()
    {
        using var host = new Host();
        host.Run("-_SetDisplayMode _Mode=_Shaded");
        Assert.Equal("ShadedViewport", host.Controller.CurrentLabel);
        // The mode change is made before _Cancel is read, so the command returns Cancel and Run
        // gives false. The label then falls back to the command's name.
        Assert.False(host.Run("-_SetDisplayMode _Mode=_Shaded _Cancel"));
        Assert.Equal("SetDisplayMode", host.Controller.CurrentLabel);
    }

    [Fact]
    public void PreviewShowsTheSampleForFiveSecondsAndNotWhileDisabled()
    {
        using var host = new Host();
        host.Run("-_CommandOverlay _Preview");
        host.Settle();
        Assert.StartsWith("text \"Join\"", host.Label);
        // Preview sets the expiry about five seconds ahead of now.
        Assert.InRange(host.Controller.Expires - DateTime.UtcNow, TimeSpan.FromSeconds(4.5), TimeSpan.FromSeconds(5));
        host.Run("_CommandOverlayOff");
        host.Run("-_CommandOverlay _Preview");
        host.Settle();
        Assert.Empty(host.Frame);
        Assert.Null(host.Controller.CurrentCommand);
    }

    [Fact]
    public void NothingIsDrawnInAViewportSmallerThanTheCard()
    {
        using var host = new Host();
        // At 319 pixels wide the viewport is narrower than the 300-pixel card plus a 10-pixel gap
        // at each side. The command is still tracked, but nothing is drawn.
        host.Doc.Views.ActiveView.ActiveViewport.Size = new(319, 600);
        host.Run("_Join");
        host.Settle();
        Assert.Equal("Join", host.Controller.CurrentCommand);
        Assert.Empty(host.Frame);
    }

    [Fact]
    public void DebugStatusReportsTheShownCommand()
    {
        using var host = new Host();
        host.Run("_Join");
        host.Settle();
        var status = host.Status;
        Assert.Equal("Join", status.GetProperty("command").GetString());
        Assert.Equal("Join", status.GetProperty("displayedLabel").GetString());
        Assert.True(status.GetProperty("visible").GetBoolean());
        // A single Join run raises exactly one End event.
        Assert.Equal(1, status.GetProperty("endEvents").GetInt32());
    }

    [Fact]
    public void ExitDisposesTheControllerSoNoCardIsDrawnAfter()
    {
        // There is no using here because the test disposes the Host itself and then checks that a
        // redraw draws no card and that Start throws.
        var host = new Host();
        var controller = host.Controller;
        host.Run("_Join");
        host.Settle();
        Assert.NotEmpty(host.Frame);
        host.Dispose();
        host.Doc.Views.Redraw();
        Assert.Empty(host.Frame);
        Assert.Throws<ObjectDisposedException>(controller.Start);
    }
}
