// Stand-in for the CAD host's document objects, fonts and 2-D points.
namespace Rhino.DocObjects
{
    public enum ObjectType { None, Point, Curve, Surface, Brep, PolysrfFilter, Mesh, SubD }

    public sealed class RhinoObject
    {
        internal RhinoObject(ObjectType kind) => ObjectType = kind;
        public ObjectType ObjectType { get; }
        public bool IsSelected { get; internal set; }
    }

    public sealed class ObjectEnumeratorSettings
    {
        public bool SelectedObjectsFilter { get; set; }
        /// <summary>The stand-in selects whole objects only, so this changes nothing.</summary>
        public bool SubObjectSelected { get; set; }
    }

    public sealed class Font
    {
        Font(string family, string face) => (FamilyPlusFaceName, PostScriptName) = ($"{family} {face}", $"{family}-{face}");
        public string FamilyPlusFaceName { get; }
        public string PostScriptName { get; }

        /// <summary>The stand-in's own short list of fonts.</summary>
        public static Font[] InstalledFonts() => [new("Host Sans", "Regular"), new("Host Sans", "Bold"), new("Host Mono", "Regular")];
    }
}

namespace Rhino.Geometry
{
    public readonly record struct Point2d(double X, double Y);
}
