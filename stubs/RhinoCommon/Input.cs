// Stand-in for RhinoCommon (Rhino.Input, Rhino.Input.Custom): picks read what the user selected or typed beforehand.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 8, Object = 12, String = 13 }

    public static class RhinoGet
    {
        /// <summary>The first selected object of the wanted type; with none, Enter (Nothing) when that is
        /// accepted, otherwise Escape (Cancel).</summary>
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var go = new GetObject { GeometryFilter = filter };
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(acceptNothing);
            GetResult r = go.Get();
            rhObject = r == GetResult.Object ? go.Object(0) : null;
            return go.CommandResult();
        }
    }
}

namespace Rhino.Input.Custom
{
    [Flags]
    public enum GeometryAttributeFilter : uint { None = 0, ClosedCurve = 4, OpenCurve = 8 }

    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName, string[] listValues, int current)
        {
            Index = index;
            EnglishName = englishName;
            ListValues = listValues;
            CurrentListOptionIndex = current;
        }

        public int Index { get; }
        public string EnglishName { get; }
        public int CurrentListOptionIndex { get; internal set; }
        internal readonly string[] ListValues;
    }

    public abstract class GetBaseClass
    {
        private bool _acceptNothing;
        private GetResult _result = GetResult.NoResult;
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private CommandLineOption _chosen;

        /// <summary>Adds a list option; typing "Name=value" at the prompt picks one of its values.</summary>
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            _options.Add(new CommandLineOption(_options.Count + 1, englishOptionName, listValues.ToArray(), listCurrentIndex));
            return _options.Count;
        }

        public int OptionIndex() => _chosen?.Index ?? -1;
        public CommandLineOption Option() => _chosen;

        /// <summary>True when the typed text chooses a value of one of the list options.</summary>
        private protected bool TryOption(string typed)
        {
            string[] kv = typed.Split('=', 2);
            CommandLineOption o = _options.FirstOrDefault(x => string.Equals(x.EnglishName, kv[0].Trim(), StringComparison.OrdinalIgnoreCase));
            int i = o == null || kv.Length < 2 ? -1 : Array.FindIndex(o.ListValues, v => string.Equals(v, kv[1].Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            o.CurrentListOptionIndex = i;
            _chosen = o;
            return true;
        }

        /// <summary>
        /// The prompt is dropped in this stub. RhinoCommon shows it on the command line while it
        /// waits.
        /// </summary>
        public void SetCommandPrompt(string prompt) { }

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel or GetResult.NoResult => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success,
        };

        /// <summary>Records the outcome; with no answer it is Enter where accepted, else Escape.</summary>
        private protected GetResult Finish(GetResult answered) =>
            _result = answered != GetResult.NoResult ? answered : _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
    }

    /// <summary>Takes the objects already selected in the active document, as a user who pre-selects.</summary>
    public class GetObject : GetBaseClass
    {
        private List<ObjRef> _picked = new List<ObjRef>();

        public ObjectType GeometryFilter { get; set; }
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        public bool SubObjectSelect { get; set; } = true;

        /// <summary>
        /// This is ignored here, so the stub always takes the preselected objects. RhinoCommon uses
        /// preselection only when it is enabled, and otherwise waits for the user to pick.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }

        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            IEnumerable<RhinoObject> sel = RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(false, false) ?? [];
            List<RhinoObject> ok = sel.Where(Accepts).ToList();
            if (maximumNumber > 0 && ok.Count > maximumNumber) ok = ok.Take(maximumNumber).ToList();
            _picked = ok.Select(o => new ObjRef(o)).ToList();
            if (ok.Count == 0) return Finish(GetResult.NoResult);
            // When fewer than minimumNumber objects are accepted, this stub cancels at once.
            // RhinoCommon goes on prompting for the rest.
            return Finish(ok.Count < minimumNumber ? GetResult.Cancel : GetResult.Object);
        }

        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];
        public ObjRef[] Objects() => _picked.ToArray();

        private bool Accepts(RhinoObject ro)
        {
            ObjectType ot = ro.ObjectType;
            ObjectType f = GeometryFilter;
            bool typeOk = f == ObjectType.None || (f & ot) != 0
                || (ot is ObjectType.Surface or ObjectType.Brep or ObjectType.Extrusion)
                   && (f & (ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter)) != 0;
            if (!typeOk) return false;
            if (ro.Geometry is Curve c)
            {
                if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.ClosedCurve) && !c.IsClosed) return false;
                if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.OpenCurve) && c.IsClosed) return false;
            }
            return true;
        }
    }

    /// <summary>Takes the next point typed on the command line (<see cref="RhinoApp.SendKeystrokes"/>, "x,y,z").</summary>
    public class GetPoint : GetBaseClass
    {
        private Point3d _point = Point3d.Unset;

        /// <summary>
        /// Both do nothing in this stub. In RhinoCommon they set a base point and draw a line from
        /// a point to the cursor while the user picks.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }

        public GetResult Get()
        {
            string typed = RhinoApp.NextTyped();
            if (typed == null) return Finish(GetResult.Cancel);
            if (typed.Trim().Length == 0) return Finish(GetResult.NoResult);
            if (TryOption(typed)) return Finish(GetResult.Option);
            if (!RhinoApp.TryParsePoint(typed, out _point)) return Finish(GetResult.Cancel);
            return Finish(GetResult.Point);
        }

        public Point3d Point() => _point;
    }
}
