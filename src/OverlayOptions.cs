/*
 * Holds overlay settings as an immutable record and stores them as JSON. Normalize replaces
 * undefined enum values, clamps offsets to ±10000 and clamps the hold time to 0–30 seconds. Load
 * normalizes what it reads and falls back to defaults on read, access or parse errors. Save writes
 * the normalized form to a temporary file and moves it over the target.
 */
using System.Text.Json;
namespace CommandOverlay;
public sealed record OverlayOptions
{
    public bool Enabled{get;init;}=true;
    public OverlayPosition Position{get;init;}=OverlayPosition.TopRight;
    public int OffsetX{get;init;}
    public int OffsetY{get;init;}
    public bool ShowIcon{get;init;}=true;
    public bool ModernIcons{get;init;}
    public bool Dark{get;init;}=true;
    public OverlayIconTheme IconTheme{get;init;}=OverlayIconTheme.Dark;
    public double HoldSeconds{get;init;}=6;
    /// <summary>
    /// Dark icons come from an explicit Dark theme, or from the Dark flag when the theme holds the
    /// enum's default value.
    /// </summary>
    public bool UseDarkIcons=>IconTheme==OverlayIconTheme.Dark||(IconTheme==default&&Dark);
    public OverlayOptions Normalize()=>this with{Position=Enum.IsDefined(Position)?Position:OverlayPosition.TopRight,IconTheme=Enum.IsDefined(IconTheme)?IconTheme:OverlayIconTheme.Dark,OffsetX=Math.Clamp(OffsetX,-10000,10000),OffsetY=Math.Clamp(OffsetY,-10000,10000),HoldSeconds=double.IsFinite(HoldSeconds)?Math.Clamp(HoldSeconds,0,30):6};
}
public static class OverlaySettingsStore
{
    public static string DefaultPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"talroLin","CommandOverlay","settings.json");
    public static OverlayOptions Load(string? path=null)
    {
        try{return (JsonSerializer.Deserialize<OverlayOptions>(File.ReadAllText(path??DefaultPath))??new OverlayOptions()).Normalize();}
        catch(IOException){return new OverlayOptions();}catch(UnauthorizedAccessException){return new OverlayOptions();}catch(JsonException){return new OverlayOptions();}
    }
    public static void Save(OverlayOptions options,string? path=null)
    {
        string destination=path??DefaultPath;Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);string temp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Moving a fully written temp file with overwrite keeps a failed write from leaving a
        // half-written settings file; finally removes the temp file if the move did not happen.
        try{File.WriteAllText(temp,JsonSerializer.Serialize(options.Normalize(),new JsonSerializerOptions{WriteIndented=true}));File.Move(temp,destination,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
