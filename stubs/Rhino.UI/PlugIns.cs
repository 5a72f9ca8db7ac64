// Stand-in for the CAD host's plug-in base class and the settings it keeps while the host runs.
namespace Rhino.PlugIns;

public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

public abstract class PlugIn
{
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
    public PersistentSettings Settings { get; } = new();

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    protected virtual void OnShutdown() { }

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    internal void Shutdown() => OnShutdown();
}

public sealed class PersistentSettings
{
    /// <summary>
    /// Kept in memory only in this stub, while Rhino saves plug-in settings between sessions.
    /// </summary>
    readonly Dictionary<string, bool> values = [];
    public bool GetBool(string key, bool defaultValue) => values.GetValueOrDefault(key, defaultValue);
    public void SetBool(string key, bool value) => values[key] = value;
}
