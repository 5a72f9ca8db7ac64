/*
 * Adds a button to one of Rhino's visible top-docked toolbars. The button's left click runs
 * _CommandOverlay and its right click runs _CommandOverlayToggle. It copies the button from the
 * packaged CommandOverlay.rui toolbar, opening that file first if needed. Because the work goes
 * through Rhino.UI types and members reached by name via reflection, small helpers fetch
 * properties, enumerate collections and pick overloads, returning null or empty results where a
 * lookup finds nothing. Two toolbar object models are handled, told apart by whether the target
 * has an Items property, and they differ in how the button is found, copied and saved. Blocking
 * conditions return false; a failed add or a reordered toolbar throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;

namespace CommandOverlay
{
    public static class ToolbarInstaller
    {
        // The RUI file identifies itself; the toolbar has a separate stable ID.
        public static readonly Guid FileId = new Guid("d729f595-4f7b-5c39-a2be-3914d9f95482");
        private static readonly Guid ToolbarId = new Guid("006ca955-2f7e-53e0-bb3e-451088733ff2");
        /// <summary>
        /// Lets lookups reach non-public and static members as well as public instance ones.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A null item or a missing property yields null instead of throwing, so chained lookups
        /// degrade to null.
        /// </summary>
        private static object Get(object item, string name) => item?.GetType().GetProperty(name, Flags)?.GetValue(item);
        /// <summary>
        /// Null or non-enumerable values become an empty array; enumerables are copied into an
        /// array.
        /// </summary>
        private static object[] List(object value) => value is System.Collections.IEnumerable e ? e.Cast<object>().ToArray() : Array.Empty<object>();
        /// <summary>
        /// Covers both models: toolbar contents sit under Items in one and under Collection in the
        /// other.
        /// </summary>
        private static object[] Items(object bar) => List(Get(bar, "Items") ?? Get(bar, "Collection"));
        /// <summary>
        /// Tries a property named by side, such as Left, then side + "Macro" followed by its Macro,
        /// and reads Script from whichever it finds. A missing script gives "" so comparisons never
        /// see null.
        /// </summary>
        private static string Script(object item, string side) =>
            Get(Get(item, side) ?? Get(Get(item, side + "Macro"), "Macro"), "Script") as string ?? "";
        /// <summary>
        /// Both the left and right scripts must match exactly for an item to count as this button.
        /// </summary>
        private static bool IsOurButton(object item) =>
            Script(item, "Left") == "! _CommandOverlay" &&
            Script(item, "Right") == "! _CommandOverlayToggle";
        /// <summary>
        /// Picks the first method with the given name and argument count whose parameters accept
        /// each argument, where a null argument matches any parameter. First throws if no overload
        /// fits.
        /// </summary>
        private static object Invoke(object item, string name, params object[] args) =>
            item.GetType().GetMethods(Flags).First(m => m.Name == name && m.GetParameters().Length == args.Length &&
                m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(x => x))
                .Invoke(item, args);

        // Adds the button once to a visible toolbar docked at the top, preferring one that already holds it.
        public static bool EnsureAvailable(string pluginDirectory)
        {
            // The document is needed to query each bar's state and to show bars for it at the end.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;
            Assembly rhinoUI = Assembly.Load("Rhino.UI");
            Type dockType = rhinoUI.GetType("Rhino.UI.Internal.TabPanels.TabPanelDockBars");
            if (dockType == null)
                return false;
            // GetDockBarList yields pair-like entries; the bar is taken from Item2 and missing
            // ones are dropped.
            object[] bars = List(dockType.GetMethod("GetDockBarList", Flags)?.Invoke(null, null))
                .Select(p => Get(p, "Item2")).Where(p => p != null).ToArray();
            var candidates = new List<object>();
            foreach (object bar in bars)
            {
                object collection = Get(bar, "Collection");
                if (collection == null) continue;
                Guid? source = (Guid?)Get(collection, "SourceToolBarGroupFile");
                // Bars from the packaged file itself are skipped, so the button is never copied
                // into its own source toolbar.
                if (source == FileId) continue;
                object state = Invoke(collection, "State", doc);
                object visible = Get(state, "IsVisible");
                // Only bars that are visible and docked at Top qualify; the toolbar currently
                // selected in that bar becomes a candidate.
                if (!(visible is bool shown && shown)) continue;
                object dockLocation = Get(state, "DockLocation");
                if (dockLocation?.ToString() != "Top") continue;
                object selected = Get(Get(state, "SelectedItem"), "ToolBar");
                if (selected != null) candidates.Add(selected);
            }
            if (candidates.Count == 0) return false;
            // A candidate that already holds the button wins, so repeated runs reuse it instead of
            // adding the button to another toolbar.
            object target = candidates.FirstOrDefault(b => Items(b).Any(IsOurButton)) ?? candidates[0];

            bool modern = target.GetType().GetProperty("Items", Flags) != null;
            // Open the packaged toolbar file unless one with the same ID is already loaded.
            if (!RhinoApp.ToolbarFiles.Any(file => file.Id == FileId))
            {
                string source = Path.Combine(pluginDirectory, "CommandOverlay.rui");
                if (!File.Exists(source) || RhinoApp.ToolbarFiles.Open(source) == null)
                    return false;
            }

            // The copy only happens when the button is absent, so calling this again does not
            // duplicate it.
            if (!Items(target).Any(IsOurButton))
            {
                object sourceCollection;
                if (modern)
                {
                    Type cacheType = rhinoUI.GetType("Rhino.UI.Internal.TabPanels.IO.RuiCache");
                    object cache = cacheType.GetProperty("GlobalInstance", Flags).GetValue(null);
                    MethodInfo tryFile = cacheType.GetMethods(Flags)
                        .Single(m => m.Name == "TryGetRuiFile" && m.GetParameters()[0].ParameterType == typeof(Guid));
                    // The second slot receives the out value that reflection writes back into the
                    // argument array.
                    object[] fileArguments = { FileId, null };
                    if (!(tryFile.Invoke(cache, fileArguments) is bool fileFound && fileFound))
                        return false;
                    object[] toolbarArguments = { ToolbarId, null };
                    if (!(fileArguments[1].GetType().GetMethod("TryGetToolbar", Flags)
                        .Invoke(fileArguments[1], toolbarArguments) is bool toolbarFound && toolbarFound))
                        return false;
                    sourceCollection = toolbarArguments[1];
                }
                else
                {
                    Type controllerType = rhinoUI.GetType("Rhino.UI.Internal.TabPanels.ToolBarFileController");
                    object controller = controllerType.GetMethod("FromFileId", Flags).Invoke(null, new object[] { FileId });
                    object file = Get(controller, "ToolBars");
                    sourceCollection = Invoke(file, "GetItem", ToolbarId);
                }
                // Single requires exactly one matching button in the packaged toolbar and throws
                // otherwise.
                object item = Items(sourceCollection).Single(IsOurButton);
                // Ids captured before the add are compared afterwards. [A,B] becoming [A,B,X]
                // passes, but [X,A,B] throws because existing buttons moved.
                object[] before = Items(target).Select(i => Get(i, "Id")).ToArray();
                if (modern)
                {
                    object copy = Invoke(item, "ReturnCopy", true, false);
                    if (!(Invoke(target, "TryAdd", copy) is bool added && added))
                        throw new InvalidOperationException("Could not add toolbar button.");
                }
                else Invoke(target, "DragCopyItem", item, null);
                if (!before.SequenceEqual(Items(target).Take(before.Length).Select(i => Get(i, "Id"))))
                    throw new InvalidOperationException("Toolbar order changed unexpectedly.");
            }

            if (modern)
            {
                // Refresh the icons, then save the toolbar file that owns the target toolbar.
                rhinoUI.GetType("Rhino.UI.Internal.TabPanels.OldCodeExtensions")
                    ?.GetMethod("RefreshIcons", Flags)?.Invoke(null, null);
                // Walks up the Parent chain to the owning RuiFile, stopping at the top if none is
                // found, then saves the loaded toolbar file with that Id.
                object parent = target;
                while (parent.GetType().Name != "RuiFile")
                {
                    object next = Get(parent, "Parent");
                    if (next == null)
                        break;
                    parent = next;
                }
                var file = RhinoApp.ToolbarFiles.FirstOrDefault(f => f.Id == (Guid?)Get(parent, "Id"));
                if (file == null || !file.Save())
                    return false;
            }
            else
            {
                // The other model raises the toolbar's change event and writes its XML diff file
                // in place of a save.
                Invoke(target, "RaiseChangedEvent");
                Invoke(Get(target, "FileController"), "WriteXmlDiffFile");
            }
            // Shows every bar that comes from the packaged file for the active document.
            foreach (object bar in bars)
            {
                Guid? source = (Guid?)Get(Get(bar, "Collection"), "SourceToolBarGroupFile");
                if (source == FileId)
                    Invoke(bar, "Show", doc.RuntimeSerialNumber, false);
            }
            return true;
        }
    }
}
