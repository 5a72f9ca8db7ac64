/*
 * A Rhino plugin loaded at startup that creates the shared overlay controller and starts it. It
 * then tries on each idle event to install a toolbar button. It gives up after 20 attempts or once
 * a saved flag shows the button was added. On shutdown it unhooks the idle handler and disposes
 * the controller.
 */
using System;
using Rhino;
using Rhino.PlugIns;

namespace CommandOverlay;

public sealed class OverlayPlugin : PlugIn
{
    public static OverlayPlugin Instance { get; private set; }
    public OverlayController Controller { get; private set; }

    public OverlayPlugin() => Instance = this;

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        try
        {
            Controller = new();
            Controller.Start();
            RhinoApp.Idle += InstallToolbar;
            return LoadReturnCode.Success;
        }
        catch (Exception ex) { errorMessage = ex.Message; return LoadReturnCode.ErrorShowDialog; }
    }

    int toolbarAttempts;

    void InstallToolbar(object sender, EventArgs args)
    {
        // Every idle event counts as an attempt; after the twentieth, the handler removes itself.
        if (++toolbarAttempts > 20)
        {
            RhinoApp.Idle -= InstallToolbar;
            return;
        }
        // The persisted flag stops the installer from running again in later sessions.
        if (Settings.GetBool("ToolbarButtonInserted", false))
        {
            RhinoApp.Idle -= InstallToolbar;
            return;
        }
        try
        {
            // The flag is set only when EnsureAvailable reports success; a false result leaves the
            // handler attached for another try.
            if (ToolbarInstaller.EnsureAvailable(System.IO.Path.GetDirectoryName(GetType().Assembly.Location)))
            {
                Settings.SetBool("ToolbarButtonInserted", true);
                RhinoApp.Idle -= InstallToolbar;
            }
        }
        catch (Exception ex)
        {
            // Errors are written to the command line, and the next idle event retries.
            RhinoApp.WriteLine("Command Overlay toolbar: " + ex.Message);
        }
    }

    protected override void OnShutdown()
    {
        RhinoApp.Idle -= InstallToolbar;
        Controller?.Dispose();
        base.OnShutdown();
    }
}
