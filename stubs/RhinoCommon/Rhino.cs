// Stand-in for RhinoCommon (namespace Rhino): the application, the document and the unit table.
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Kilometers = 5,
        Inches = 8,
        Feet = 9,
        Miles = 10,
        Decimeters = 14,
        Yards = 19,
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        internal static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);

        /// <summary>Length of one unit of <paramref name="from"/> in units of <paramref name="to"/>.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);

        private static double Metres(UnitSystem u) => u switch
        {
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2,
            UnitSystem.Decimeters => 1e-1,
            UnitSystem.Kilometers => 1e3,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344,
            _ => 1.0,   // metres, and no unit at all
        };
    }

    public static class RhinoApp
    {
        private static readonly Queue<string> Typed = new Queue<string>();

        /// <summary>Raised when the host has nothing else to do; the host here never is idle.</summary>
        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Types <paramref name="chars"/> on the command line, for the next prompt to read, e.g. a point
        /// as "x,y,z". An empty string is Enter.</summary>
        public static void SendKeystrokes(string chars, bool appendReturn) => Typed.Enqueue(chars ?? "");

        internal static string NextTyped() => Typed.Count > 0 ? Typed.Dequeue() : null;

        /// <summary>Runs the command named first in <paramref name="script"/> (a leading _ - ! is dropped);
        /// the words after it are typed for its prompts. False when no loaded command has that name.</summary>
        public static bool RunScript(string script, bool echo)
        {
            string[] words = (script ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            Command cmd = Command.Find(words[0].TrimStart('_', '-', '!'));
            if (cmd == null)
            {
                WriteLine("Unknown command: " + words[0]);
                return false;
            }
            foreach (string w in words.Skip(1))
                SendKeystrokes(w, true);
            if (echo) WriteLine("Command: " + cmd.EnglishName);
            cmd.Run(RhinoDoc.ActiveDoc);
            return true;
        }

        internal static bool TryParsePoint(string text, out Geometry.Point3d point)
        {
            point = Geometry.Point3d.Origin;
            string[] parts = (text ?? "").Split(',');
            var v = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            point = new Geometry.Point3d(v[0], v[1], v[2]);
            return true;
        }
    }

    /// <summary>A model held in memory: objects, layers, groups, styles and views.</summary>
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>A new empty model (millimetres, tolerance 0.001), made the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            ActiveDoc = new RhinoDoc();
            return ActiveDoc;
        }

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Groups = new GroupTable(this);
        }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public ViewTable Views { get; } = new ViewTable();

        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        internal void OnSelect(bool selected) =>
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this, selected));

        internal void OnDeselectAll(int count) =>
            DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
    }
}
