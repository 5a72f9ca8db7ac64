/*
 * Drives the settings window through its own controls. Each change must reach
 * OverlayController.Options and the settings file at once. The window must follow changes made by
 * commands, reuse one instance until closed, and report a failed save.
 */
using Eto.Forms;
using Xunit;

namespace CommandOverlay.Tests;

/// <summary>The settings window as `_CommandOverlay` opens it, worked through its own controls.</summary>
public class WindowTests
{
    /// <summary>
    /// Fails unless exactly one settings window is open.
    /// </summary>
    static OverlaySettingsWindow Window() => Application.Instance.Windows.OfType<OverlaySettingsWindow>().Single();
    static T Control<T>(Window window, string text) where T : TextControl => window.Children.OfType<T>().Single(c => c.Text == text);
    static T[] Controls<T>(Window window) => window.Children.OfType<T>().ToArray();

    [Fact]
    public void EveryControlWritesThroughTheController()
    {
        using var host = new Host();
        Assert.True(host.Run("_CommandOverlay"));
        var window = Window();
        var controller = host.Controller;
        foreach (var (text, position) in new[] { ("Top left", OverlayPosition.TopLeft), ("Top center", OverlayPosition.TopCenter),
            ("Bottom left", OverlayPosition.BottomLeft), ("Bottom center", OverlayPosition.BottomCenter),
            ("Bottom right", OverlayPosition.BottomRight), ("Top right", OverlayPosition.TopRight) })
        {
            // Each radio button sets the position, and only one stays checked.
            Control<RadioButton>(window, text).Checked = true;
            Assert.Equal(position, controller.Options.Position);
            Assert.Equal(1, Controls<RadioButton>(window).Count(r => r.Checked));
        }
        var (sliders, steppers, dropDowns) = (Controls<Slider>(window), Controls<NumericStepper>(window), Controls<DropDown>(window));
        // The slider and the stepper for an offset mirror each other.
        sliders[0].Value = 40;
        Assert.Equal((40, 40.0), (controller.Options.OffsetX, steppers[0].Value));
        // A stepper value beyond the slider's range raises the slider's maximum to match.
        steppers[1].Value = 700;
        Assert.Equal((700, 700, 700), (controller.Options.OffsetY, sliders[1].Value, sliders[1].MaxValue));
        dropDowns[0].SelectedIndex = 1;
        Assert.True(controller.Options.ModernIcons);
        // Switching to modern icons moves the theme list to index 2.
        Assert.Equal(2, dropDowns[1].SelectedIndex);
        dropDowns[1].SelectedIndex = 0;
        Assert.Equal(OverlayIconTheme.MatchOverlay, controller.Options.IconTheme);
        dropDowns[1].SelectedIndex = 1;
        Assert.Equal(OverlayIconTheme.Light, controller.Options.IconTheme);
        dropDowns[2].SelectedIndex = 1;
        Assert.False(controller.Options.Dark);
        // Hiding the icon disables the icon family list.
        Control<CheckBox>(window, "Show command icon").Checked = false;
        Assert.False(controller.Options.ShowIcon);
        Assert.False(dropDowns[0].Enabled);
        steppers[2].Value = 3;
        Assert.Equal(3, controller.Options.HoldSeconds);
        Control<CheckBox>(window, "Enable command overlay").Checked = false;
        Assert.False(controller.IsEnabled);
        Assert.Equal(controller.Options, OverlaySettingsStore.Load(host.SettingsFile));
        // Position is not listed because the last radio chosen was Top right, the default.
        Assert.Equal(new OverlayOptions { Enabled = false, OffsetX = 40, OffsetY = 700, ModernIcons = true, IconTheme = OverlayIconTheme.Light,
            Dark = false, ShowIcon = false, HoldSeconds = 3 }, controller.Options);
    }

    [Fact]
    public void TheWindowFollowsChangesMadeByCommands()
    {
        using var host = new Host();
        // The window opened by _Settings then tracks the commands run after it. Preview is
        // disabled while the overlay is off.
        host.Run("-_CommandOverlay _Settings");
        var window = Window();
        host.Run("_CommandOverlayOff");
        host.Run("-_CommandOverlay _BottomLeft");
        Assert.False(Control<CheckBox>(window, "Enable command overlay").Checked);
        Assert.True(Control<RadioButton>(window, "Bottom left").Checked);
        Assert.False(Control<RadioButton>(window, "Top right").Checked);
        Assert.False(Control<Button>(window, "Preview").Enabled);
    }

    [Fact]
    public void PreviewShowsTheCard()
    {
        using var host = new Host();
        host.Run("_CommandOverlay");
        Control<Button>(Window(), "Preview").PerformClick();
        host.Settle();
        // Preview shows a card labelled Join.
        Assert.Contains(host.Frame, l => l.StartsWith("text \"Join\""));
    }

    [Fact]
    public void RunningTheCommandAgainBringsTheSameWindowAndCloseLetsANewOneOpen()
    {
        using var host = new Host();
        host.Run("_CommandOverlay");
        var first = Window();
        host.Run("-_CommandOverlay _Settings");
        // Running the command again brings back the open window. After Close, a new window is
        // created.
        Assert.Same(first, Window());
        Control<Button>(first, "Close").PerformClick();
        Assert.Empty(Application.Instance.Windows.OfType<OverlaySettingsWindow>());
        host.Run("_CommandOverlay");
        Assert.NotSame(first, Window());
    }

    [Fact]
    public void ASettingsFolderThatCannotBeWrittenIsReported()
    {
        using var host = new Host();
        host.Run("_CommandOverlay");
        var window = Window();
        // The status label starts empty and hidden.
        var status = Controls<Label>(window).Single(l => l.Text == "");
        Assert.False(status.Visible);
        var file = Path.Combine(host.Config, "not-a-folder");
        File.WriteAllText(file, "");
        // Pointing the user folder at a plain file makes the save fail.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", file);
        Control<RadioButton>(window, "Top left").Checked = true;
        Assert.True(status.Visible);
        Assert.Equal("Settings could not be saved.", status.Text);
        // The position still changes in memory even though saving failed.
        Assert.Equal(OverlayPosition.TopLeft, host.Controller.Options.Position);
    }

    [Fact]
    public void SyncSettingsReplacesOtherPositionsWithBottomCentreOrTopRight()
    {
        using var host = new Host();
        var controller = host.Controller;
        host.Run("-_CommandOverlay _TopLeft");
        // The first, third and fourth flags set Enabled, ModernIcons and Dark. The second flag
        // false leaves TopLeft as it is.
        controller.SyncSettings(true, false, false, true, host.Doc);
        Assert.Equal(OverlayPosition.TopLeft, controller.Options.Position);
        // The second flag true moves TopLeft to BottomCenter.
        controller.SyncSettings(false, true, true, false, host.Doc);
        Assert.Equal(new OverlayOptions { Enabled = false, Position = OverlayPosition.BottomCenter, ModernIcons = true, Dark = false }, controller.Options);
        // The second flag false turns BottomCenter into TopRight, which gives all defaults.
        controller.SyncSettings(true, false, false, true, host.Doc);
        Assert.Equal(new OverlayOptions(), controller.Options);
    }
}
