/*
 * Checks that the first idle pass after loading adds one button to the end of a visible toolbar
 * docked at the top, saves the user's toolbar file and records the ToolbarButtonInserted flag.
 * Another install must not add a second copy. When no such toolbar exists, the idle handler gives
 * up without writing.
 */
using System.Reflection;
using System.Xml.Linq;
using Rhino;
using Xunit;

namespace CommandOverlay.Tests;

public class ToolbarTests
{
    /// <summary>
    /// This setting records that the button was already inserted.
    /// </summary>
    const string Flag = "ToolbarButtonInserted";

    /// <summary>The left and right scripts of each button of the user's top toolbar, as saved on disk.</summary>
    static string[] Buttons(string config)
    {
        var root = XDocument.Load(Host.UserToolbarFile(config)).Root;
        // Resolves a button's macro guid to that macro's script text, or null when none matches.
        string Script(XElement item, string side) =>
            (string)root.Element("macros").Elements().FirstOrDefault(m => (string)m.Attribute("guid") == (string)item.Element(side))?.Element("script");
        return root.Element("tool_bars").Element("tool_bar").Elements("tool_bar_item")
            .Select(i => (string)i.Attribute("guid") + " " + Script(i, "left_macro_id") + " | " + Script(i, "right_macro_id")).ToArray();
    }

    [Fact]
    public void TheButtonIsAddedAtTheEndOfTheTopToolbarAndSaved()
    {
        using var host = new Host();
        var before = Buttons(host.Config);
        // A single idle pass performs the install.
        RhinoApp.Wait();
        var after = Buttons(host.Config);
        // The earlier buttons are kept in order, and the new one comes last. Its left click opens
        // _CommandOverlay, and its right click toggles the overlay.
        Assert.Equal(before, after[..^1]);
        Assert.EndsWith(" ! _CommandOverlay | ! _CommandOverlayToggle", after[^1]);
        Assert.True(OverlayPlugin.Instance.Settings.GetBool(Flag, false));
    }

    [Fact]
    public void ASecondInstallAddsNoSecondCopyAndKeepsTheUsersOrder()
    {
        string config;
        using (var host = new Host())
        {
            RhinoApp.Wait();
            config = host.Config;
        }
        var first = Buttons(config);
        // The second host reuses the same user folder, so it sees the saved flag and the button
        // already present.
        using (new Host(config)) RhinoApp.Wait();
        Assert.Equal(first, Buttons(config));
        Assert.True(OverlayPlugin.Instance.Settings.GetBool(Flag, false));
    }

    [Fact]
    public void WithNoVisibleToolbarDockedAtTheTopNothingIsWrittenAndTheInstallGivesUpAfter20Tries()
    {
        var config = Directory.CreateTempSubdirectory("overlay-tests").FullName;
        using (var shipped = typeof(RhinoApp).Assembly.GetManifestResourceStream("Rhino.UI.Resources.default.rui"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Host.UserToolbarFile(config)));
            // The shipped toolbar file is copied with every top dock moved to the left, so no
            // toolbar is docked at the top.
            File.WriteAllText(Host.UserToolbarFile(config), new StreamReader(shipped).ReadToEnd().Replace("dock_location=\"Top\"", "dock_location=\"Left\""));
        }
        var written = File.ReadAllText(Host.UserToolbarFile(config));
        using var host = new Host(config);
        // The non-public static field behind RhinoApp.Idle is non-null while a handler is still
        // subscribed.
        var idle = typeof(RhinoApp).GetField(nameof(RhinoApp.Idle), BindingFlags.Static | BindingFlags.NonPublic);
        // After 20 idle passes the handler is still waiting.
        for (var i = 0; i < 20; i++) RhinoApp.Wait();
        Assert.NotNull(idle.GetValue(null));
        // The next pass removes it.
        RhinoApp.Wait();
        Assert.Null(idle.GetValue(null));
        // The toolbar file is left byte for byte as written, and the flag stays unset.
        Assert.Equal(written, File.ReadAllText(Host.UserToolbarFile(config)));
        Assert.False(OverlayPlugin.Instance.Settings.GetBool(Flag, false));
    }
}
