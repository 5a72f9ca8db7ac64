/*
 * Checks that options set through -_CommandOverlay, _CommandOverlayOff and _CommandOverlayToggle
 * reach the controller and are written to the settings file, while an unknown option cancels the
 * command and writes nothing.
 */
using Xunit;

namespace CommandOverlay.Tests;

public class CommandTests
{
    [Fact]
    public void CommandsChangeTheOptionsAndSaveThem()
    {
        using var host = new Host();
        Assert.True(host.Run("-_CommandOverlay _BottomLeft"));
        Assert.True(host.Run("_CommandOverlayOff"));
        Assert.False(host.Controller.IsEnabled);
        Assert.True(host.Run("_CommandOverlayToggle"));
        // Toggle after Off enables the overlay again, so only the position differs from the
        // defaults.
        Assert.Equal(new OverlayOptions { Position = OverlayPosition.BottomLeft }, host.Controller.Options);
        Assert.Equal(host.Controller.Options, OverlaySettingsStore.Load(host.SettingsFile));
    }

    [Fact]
    public void AWordThatIsNoOptionCancelsAndChangesNothing()
    {
        using var host = new Host();
        Assert.False(host.Run("-_CommandOverlay _Sideways"));
        Assert.Equal(new OverlayOptions(), host.Controller.Options);
        Assert.False(File.Exists(host.SettingsFile));
    }
}
