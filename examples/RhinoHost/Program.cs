// Does the CAD host's part: opens a document with a few objects, loads the built plug-in, runs each
// line of standard input as a command line and prints what the overlay drew in the active view.
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;

var doc = RhinoDoc.Create();
foreach (var kind in new[] { ObjectType.Curve, ObjectType.Mesh, ObjectType.Brep, ObjectType.SubD }) doc.Objects.Add(kind);
var loaded = RhinoApp.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "CommandOverlay.dll"));
Console.WriteLine($"CommandOverlay: {loaded}");
if (loaded != LoadReturnCode.Success)
{
    Console.WriteLine(RhinoApp.CommandHistoryWindowText);
    return 1;
}
while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    var history = RhinoApp.CommandHistoryWindowText.Length;
    var ran = RhinoApp.RunScript(line);
    // The card settles 90 ms after the command changes it; pump the idle loop past that.
    for (var i = 0; i < 10; i++)
    {
        RhinoApp.Wait();
        Thread.Sleep(30);
    }
    Console.WriteLine($"> {line}{(ran ? "" : "  (did not succeed)")}");
    foreach (var said in RhinoApp.CommandHistoryWindowText[history..].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        Console.WriteLine("  history: " + said);
    var frame = RhinoDoc.ActiveDoc.Views.ActiveView.LastFrame;
    if (frame.Count == 0) Console.WriteLine("  nothing was drawn");
    foreach (var drawn in frame) Console.WriteLine("  " + drawn);
}
RhinoApp.Exit();
return 0;
