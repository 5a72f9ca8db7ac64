/*
 * Checks the icon pipeline. This covers the PNG writer's round trip, the texture cache's size
 * limit and eviction order, how Icons fails on a bad drawing, and ScreenIcon's conversion of RGBA
 * pixels into coloured runs blended over a background.
 */
using System.Drawing;
using SkiaSharp;
using Xunit;

namespace CommandOverlay.Tests;

public class IconTests
{
    /// <summary>
    /// Builds an 8×8 SVG square filled with the given red shade, so each numeric name yields a
    /// distinct drawing.
    /// </summary>
    static string Square(int shade) =>
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"8\" height=\"8\"><rect width=\"8\" height=\"8\" fill=\"rgb({shade},0,0)\"/></svg>";

    [Fact]
    public void PngWriteDecodesBackToTheSamePixels()
    {
        // A 3×2 RGBA image needs 24 bytes. Values run 5, 15, …, 235, so all of them fit in a byte.
        var pixels = Enumerable.Range(0, 3 * 2 * 4).Select(i => (byte)(i * 10 + 5)).ToArray();
        // Every alpha byte is made opaque, so the decoded bytes can be compared with the written
        // ones exactly.
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        var path = Path.Combine(Directory.CreateTempSubdirectory("overlay-png").FullName, "icon.png");
        Png.Write(path, 3, 2, pixels);
        using var decoded = SKBitmap.Decode(path).Copy(SKColorType.Rgba8888);
        Assert.Equal((3, 2), (decoded.Width, decoded.Height));
        Assert.Equal(pixels, decoded.Bytes);
    }

    [Fact]
    public void TheCacheKeepsAtMost96TexturesAndDropsTheLeastRecentlyUsed()
    {
        using var icons = new Icons { ExternalSvg = name => Square(int.Parse(name)) };
        var first = icons.GetAsset("0", 8);
        var second = icons.GetAsset("1", 8);
        // Names 0 to 95 fill the cache to 96 textures.
        for (var i = 2; i < 96; i++) Assert.NotNull(icons.GetAsset(i.ToString(), 8));
        // Asking for "0" again returns the cached texture and makes it the most recently used.
        Assert.Same(first, icons.GetAsset("0", 8));
        // Adding a 97th texture evicts "1", the least recently used, while "0" survives.
        Assert.NotNull(icons.GetAsset("96", 8));
        Assert.Same(first, icons.GetAsset("0", 8));
        Assert.NotSame(second, icons.GetAsset("1", 8));
    }

    [Fact]
    public void ADrawingThatFailsGivesNoTextureAndLastError()
    {
        using var icons = new Icons { ExternalSvg = _ => "<not an svg" };
        Assert.Null(icons.GetAsset("broken", 8));
        Assert.NotNull(icons.LastError);
        icons.ExternalSvg = null;
        // With no external drawing, even a null name yields a texture, and LastError is cleared.
        Assert.NotNull(icons.GetAsset(null, 8));
        Assert.Null(icons.LastError);
    }

    [Fact]
    public void ScreenIconMakesRunsOfBlendedColour()
    {
        // Each 2-pixel row has 8 bytes. Row 0 holds two half-transparent red pixels. Row 1 holds
        // one fully transparent pixel, then one opaque black pixel.
        byte[] pixels = [255, 0, 0, 128, 255, 0, 0, 128, 0, 0, 0, 0, 0, 0, 0, 255];
        var icon = ScreenIcon.FromRgba(pixels, 2, Color.FromArgb(0, 0, 255));
        // Red at alpha 128 over blue gives 255·128/255 = 128 red and 255·127/255 = 127 blue, in
        // one run of length 2. The transparent pixel is skipped, leaving a single black run.
        Assert.Equal([new(0, 0, 2, Color.FromArgb(128, 0, 127).ToArgb()), new(1, 1, 1, Color.Black.ToArgb())], icon.Runs);
        // A width of 3 does not divide the 16 bytes into whole rows, and a width of zero is
        // rejected.
        Assert.Throws<ArgumentException>(() => ScreenIcon.FromRgba(pixels, 3, Color.Black));
        Assert.Throws<ArgumentException>(() => ScreenIcon.FromRgba(new byte[0], 0, Color.Black));
    }
}
