/*
 * Checks that OverlaySettingsStore falls back to default options when the settings file is missing
 * or unreadable, and that Save creates missing folders and writes values that are already
 * normalised.
 */
using Xunit;

namespace CommandOverlay.Tests;

public class SettingsStoreTests
{
    readonly string folder = Directory.CreateTempSubdirectory("overlay-settings").FullName;

    [Fact]
    public void AMissingOrBrokenFileGivesTheDefaults()
    {
        var path = Path.Combine(folder, "settings.json");
        Assert.Equal(new OverlayOptions(), OverlaySettingsStore.Load(path));
        File.WriteAllText(path, "{ not json");
        Assert.Equal(new OverlayOptions(), OverlaySettingsStore.Load(path));
    }

    [Fact]
    public void SaveThenLoadKeepsNormalizedValues()
    {
        var path = Path.Combine(folder, "nested", "settings.json");
        // NaN hold time becomes 6, offsets are clamped to ±10000, and an undefined position
        // returns to the default.
        OverlaySettingsStore.Save(new OverlayOptions { HoldSeconds = double.NaN, OffsetX = 20000, OffsetY = -20000, Position = (OverlayPosition)42 }, path);
        Assert.Equal(new OverlayOptions { HoldSeconds = 6, OffsetX = 10000, OffsetY = -10000 }, OverlaySettingsStore.Load(path));
        OverlaySettingsStore.Save(new OverlayOptions { HoldSeconds = 45 }, path);
        // A hold time of 45 is capped at 30 seconds.
        Assert.Equal(30, OverlaySettingsStore.Load(path).HoldSeconds);
    }
}
