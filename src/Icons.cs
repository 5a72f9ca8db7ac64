/*
 * Maps command names to SVG icon assets listed in the embedded Assets/map.json, rasterizes them at
 * a requested pixel size and caches the results. Get picks one of four theme variants and passes
 * the asset name to GetAsset, which renders the SVG through Rhino, writes the pixels as a PNG into
 * a per-instance temp folder with Png.Write and loads that file as a DisplayBitmap. GetScreenAsset
 * reads SVG the same way but builds a ScreenIcon against a theme background instead of a file.
 * When ExternalSvg is set and returns text, that text replaces the embedded resource, and any
 * failure is stored in LastError with null returned.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rhino.Display;
using Rhino.UI;

namespace CommandOverlay;

public sealed class IconEntry { public string ClassicLight { get; set; } public string ClassicDark { get; set; } public string ModernLight { get; set; } public string ModernDark { get; set; } }
internal sealed class Icons : IDisposable
{
    /// <summary>
    /// cache holds at most 96 bitmaps, and recent orders their keys from least to most recently
    /// used, so its first node is the one evicted.
    /// </summary>
    private readonly Dictionary<string, IconEntry> map; private readonly Dictionary<string, DisplayBitmap> cache = new(); private readonly LinkedList<string> recent = new();
    private readonly Dictionary<string, ScreenIcon> screenCache = new();
    /// <summary>
    /// A fresh GUID per instance gives each Icons object its own folder, so PNG files from separate
    /// instances never share a path.
    /// </summary>
    private readonly Dictionary<string, string> resources; private readonly string directory = Path.Combine(Path.GetTempPath(), "talroLin.CommandOverlay", "0.1.0", Guid.NewGuid().ToString("N"));
    private readonly System.Reflection.Assembly assembly = typeof(Icons).Assembly;
    public string LastError { get; private set; } public int Count => map.Count;
    public Icons()
    {
        // Keys use forward slashes so lookups such as "Assets/map.json" work, while values keep
        // the exact names GetManifestResourceStream needs.
        resources = assembly.GetManifestResourceNames().ToDictionary(s => s.Replace('\\', '/'), s => s);
        using Stream stream = assembly.GetManifestResourceStream(resources["Assets/map.json"])!;
        map = new(JsonSerializer.Deserialize<Dictionary<string, IconEntry>>(stream)!, StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(directory);
    }
    public Func<string, string> ExternalSvg { get; set; }
    public DisplayBitmap Get(string command, bool modern, bool dark, int size)
    {
        // Leading underscores, hyphens and apostrophes are stripped, so "_-Move" looks up "Move";
        // an unknown command leaves e null and the asset falls back to "fallback.svg".
        map.TryGetValue(command.TrimStart('_', '-', '\''), out IconEntry e);
        string asset = modern ? (dark ? e?.ModernDark : e?.ModernLight) : (dark ? e?.ClassicDark : e?.ClassicLight);
        return GetAsset(asset ?? "fallback.svg", size);
    }
    public DisplayBitmap GetAsset(string asset, int size)
    {
        if (asset == null) asset = "fallback.svg";
        // Size is part of the key, e.g. "a.svg|32", so each size of one asset is cached
        // separately.
        string key = asset + "|" + size;
        if (cache.TryGetValue(key, out DisplayBitmap cached)) { recent.Remove(key); recent.AddLast(key); return cached; }
        try
        {
            // Eviction runs before rendering, so a failed render still drops the oldest entry.
            if (cache.Count >= 96 && recent.First != null) { string k = recent.First.Value; recent.RemoveFirst(); cache[k].Dispose(); cache.Remove(k); }
            string svg = ExternalSvg?.Invoke(asset);
            // An asset missing from the resources throws KeyNotFoundException, which the catch
            // turns into LastError and a null result.
            if (svg == null) using (Stream stream = assembly.GetManifestResourceStream(resources["Assets/" + asset])!) using (StreamReader reader = new(stream)) svg = reader.ReadToEnd();
            byte[] pixels = DrawingUtilities.PixelsFromSvg(svg, size, size, false, Color.Empty);
            // RGBA needs four bytes per pixel, e.g. size 32 gives 32*32*4 = 4096 bytes.
            if (pixels == null || pixels.Length != size * size * 4) throw new InvalidOperationException("SVG renderer returned invalid pixels.");
            // Hashing the key gives a fixed-length hex file name, so characters in the asset name
            // never reach the path.
            string path = Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".png");
            Png.Write(path, size, size, pixels);
            DisplayBitmap bitmap = DisplayBitmap.Load(path) ?? throw new InvalidOperationException("Rhino could not load icon texture.");
            cache[key] = bitmap; recent.AddLast(key); LastError = null; return bitmap;
        }
        catch (Exception ex) { LastError = ex.Message; return null; }
    }
    /// <summary>
    /// The key includes dark because the background colour is baked in; a hit does not reorder
    /// anything, and eviction drops whichever key the dictionary enumerates first.
    /// </summary>
    public ScreenIcon GetScreenAsset(string asset, int size, bool dark)
    {
        if (asset == null) asset = "fallback.svg";
        string key = asset + "|" + size + "|" + dark;
        if (screenCache.TryGetValue(key, out ScreenIcon cached)) return cached;
        try
        {
            string svg = ExternalSvg?.Invoke(asset);
            if (svg == null) using (Stream stream = assembly.GetManifestResourceStream(resources["Assets/" + asset])!)
                using (StreamReader reader = new(stream)) svg = reader.ReadToEnd();
            // These backgrounds match the pill fill colours in OverlayAppearance.Draw.
            ScreenIcon icon = ScreenIcon.FromRgba(DrawingUtilities.PixelsFromSvg(svg, size, size, false, Color.Empty), size,
                dark ? Color.FromArgb(36, 44, 48) : Color.FromArgb(247, 249, 251));
            if (screenCache.Count >= 96) screenCache.Remove(screenCache.Keys.First());
            screenCache[key] = icon; LastError = null; return icon;
        }
        catch (Exception ex) { LastError = ex.Message; return null; }
    }
    public void Dispose() { screenCache.Clear(); foreach (DisplayBitmap b in cache.Values) b.Dispose(); cache.Clear(); recent.Clear(); }
}
/// <summary>
/// Minimal PNG encoder: 8-bit RGBA, no per-line filtering, one IDAT chunk.
/// </summary>
internal static class Png
{
    public static void Write(string path, int width, int height, byte[] rgba)
    {
        using FileStream s = File.Create(path);
        s.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        byte[] ihdr = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0, 4), width); BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4, 4), height);
        // Bit depth 8 and colour type 6 mean truecolour with alpha; the zeroed last three bytes
        // select deflate, filter method 0 and no interlacing.
        ihdr[8] = 8; ihdr[9] = 6; Chunk(s, "IHDR", ihdr);
        using MemoryStream image = new();
        // Each scanline is prefixed with filter byte 0; leaveOpen keeps image usable after the
        // zlib stream is disposed, which flushes its data before ToArray.
        using (ZLibStream z = new(image, CompressionLevel.Fastest, true))
            for (int y = 0; y < height; y++) { z.WriteByte(0); z.Write(rgba, y * width * 4, width * 4); }
        Chunk(s, "IDAT", image.ToArray()); Chunk(s, "IEND", Array.Empty<byte>());
    }
    private static void Chunk(Stream stream, string name, byte[] bytes)
    {
        byte[] type = Encoding.ASCII.GetBytes(name); Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length); stream.Write(length); stream.Write(type); stream.Write(bytes);
        uint crc = uint.MaxValue;
        // CRC-32 with the reflected polynomial runs over the type and data but not the length, as
        // PNG requires.
        foreach (byte b in type.Concat(bytes)) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320U : 0U); }
        BinaryPrimitives.WriteUInt32BigEndian(length, ~crc); stream.Write(length);
    }
}
