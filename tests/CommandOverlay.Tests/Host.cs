using System.Text.Json;
using CommandOverlay;
using Rhino;
using Rhino.PlugIns;
using Xunit;

// The tests share the host's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommandOverlay.Tests;

/// <summary>
/// Starts the stand-in host as the example does: a document, then the built plug-in loaded by path.
/// Each host gets its own user folder (XDG_CONFIG_HOME), so no test touches the real user's files.
/// </summary>
sealed class Host : IDisposable
{
    public string Config { get; }
    public RhinoDoc Doc { get; }
    public OverlayController Controller => OverlayPlugin.Instance.Controller;
    public string SettingsFile => Path.Combine(Config, "talroLin", "CommandOverlay", "settings.json");
    public IReadOnlyList<string> Frame => Doc.Views.ActiveView.LastFrame;
    /// <summary>The label line of the active view's last frame.</summary>
    public string Label => Frame.SingleOrDefault(l => l.StartsWith("text "));
    public JsonElement Status => JsonDocument.Parse(Controller.DebugStatus()).RootElement;

    /// <summary>The user's toolbar file that the host opens at start, under a user folder.</summary>
    public static string UserToolbarFile(string config) => Path.Combine(config, "RhinoHost", "default.rui");

    public Host(string config = null)
    {
        Config = config ?? Directory.CreateTempSubdirectory("overlay-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Doc = RhinoDoc.Create();
        Assert.Equal(LoadReturnCode.Success, RhinoApp.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "CommandOverlay.dll")));
    }

    public bool Run(string line) => RhinoApp.RunScript(line);

    /// <summary>Pumps the idle loop past the card's 90 ms settle.</summary>
    public void Settle(int milliseconds = 200)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(10)) RhinoApp.Wait();
    }

    public void Dispose() => RhinoApp.Exit();
}
