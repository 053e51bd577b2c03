using System.Text.Json.Nodes;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;

namespace CyroNia;

/// <summary>
/// Enter / edit one assessed element. Edits a copy; OK writes it back, Cancel does not.
/// Pull re-reads the selected body's dimensions from the Rhino model; Calculate shows
/// the verdict immediately.
/// </summary>
public class ElementDialog : Dialog<bool>
{
    private static readonly string[] Kinds = { "plate", "stiffener", "girder" };
    // MELVENIX area names:
    private static readonly string[] MelvenixAreas = {
        "bottom", "bottom_aft", "side",
        "strength_deck_fwd", "strength_deck_aft",
        "inner_bottom", "car_deck", "accommodation_deck", "cargo_deck", "crossdeck",
        "tank_bulkhead", "watertight_bulkhead", "collision_bulkhead",
        "superstructure_front", "superstructure_side", "superstructure_deck",
    };
    // RINA area names:
    private static readonly string[] RinaAreas = {
        "bottom", "side",
        "strength_deck_fwd", "strength_deck_aft", "accommodation_deck",
        "watertight_bulkhead", "collision_bulkhead", "tank_bulkhead",
        "superstructure_front", "superstructure_side", "superstructure_deck",
    };
    // ISO 12215-5 area names:
    private static readonly string[] IsoAreas = {
        "bottom", "bottom_side", "side", "transom", "deck",
        "superstructure_front", "superstructure_side", "superstructure_aft", "superstructure_top",
        "watertight_bulkhead", "collision_bulkhead", "tank_bulkhead",
    };

    // Element JSON keys behind each shared editable control (KeyOf keys).
    private static readonly Dictionary<string, string[]> FieldKeys = new()
    {
        ["kind"] = new[] { "kind" },
        ["area"] = new[] { "area" },
        ["mat"] = new[] { "material" },
        ["prof"] = new[] { "profile" },
        ["curv"] = new[] { "curvature_h" },
        ["xL"] = new[] { "xL" },
        ["z0"] = new[] { "z0" },
        ["beta"] = new[] { "beta_x_deg" },
        ["s"] = new[] { "spacing" },
        ["l"] = new[] { "span", "S" },
        ["b"] = new[] { "b" },
        ["m"] = new[] { "m" },
        ["hw"] = new[] { "web_hw_mm" },
        ["tw"] = new[] { "web_tw_mm" },
        ["bf"] = new[] { "face_bf_mm" },
        ["tf"] = new[] { "face_tf_mm" },
        ["tp"] = new[] { "plate_tp_mm" },
        ["act"] = new[] { "actual_t", "actual_Z" },
        ["useframe"] = new[] { "use_frame_spacing" },
        ["useframeb"] = new[] { "use_frame_spacing_b" },
    };

    // Keys that the geometry extraction measures from the model.
    private static readonly HashSet<string> MeasuredKeys = new(StringComparer.Ordinal)
    {
        "xL", "z0", "span", "S", "actual_t", "web_hw_mm", "web_tw_mm", "curvature_h",
    };

    private readonly JsonObject _el;
    private readonly JsonNode _proj;
    private readonly double _L;
    private readonly RhinoObject _obj;
    private readonly bool _autoPull;
    private bool _built = false;  // true once Calculate can show anything
    private bool _suspend;        // guards programmatic widget sync (no recursion)
    private bool _settingUp;      // true while widgets are being constructed and LoadFrom
                                  // runs programmatically — must not behave as user input
    // ---- multi-selection editing (_els != null && _els.Count > 1) --------------------
    // Edit several elements at once. Fields that the selection shares a value for are
    // pre-filled by LoadFrom exactly like single editing; fields where they differ
    // are marked "<varies>". Once the user actually changes a control its marker
    // flips to "-> all" and that value is applied to every element on Save;
    // untouched varying fields keep each element's own value.
    private readonly List<JsonObject> _els;
    private readonly List<RhinoObject> _objs;
    private readonly HashSet<object> _touched = new();
    private readonly Dictionary<object, Label> _variesTag = new();
    private readonly HashSet<object> _variedFields = new();
    private string _baseName = "";

    /// <summary>
    /// A list of one element is edited in single mode.
    /// </summary>
    private bool Multi => _els != null && _els.Count > 1;

    public event Action ProfilesChanged;

    public event Action Saved;

    // controls
    private readonly TextBox _name = new();
    private readonly DropDown _kind = new();
    private readonly DropDown _area = new();
    private readonly DropDown _mat = new();
    private readonly CalcBox _xL = NS(0, 1, 3), _z0 = NS(-50, 100, 3), _beta = NS(0, 60, 1),
                            _s = NS(0, 50, 3), _l = NS(0, 100, 3), _b = NS(0, 100, 3), _m = NS(0, 500, 0),
                            _act = NS(0, 1e7, 1);   // t (plate) / Z (stiffener/girder)
    private readonly Label _actLbl = new() { Text = "t built [mm]:" };
    private readonly CalcBox _hw = NS(0, 5000, 1), _tw = NS(0, 200, 1), _bf = NS(0, 2000, 1),      // stiffener/girder
                            _tf = NS(0, 200, 1), _tp = NS(0, 200, 1), _curv = NS(0, 2000, 1);      // girder
                                  // _curv: curved-member depth c (mm)
    private readonly Label _lblCurv = new() { Text = "Curvature depth c [mm]:" };
    private Button _curvPickBtn; private StackLayout _curvRow;  // "Measure" — curvature of the member's curve
    private Button _faceBtn;                        // top-right, above the face controls
    private Button _sPickBtn, _lPickBtn;            // s and l pick buttons (PickDistance)
    private StackLayout _sRow, _lRow;
    private CheckBox _useFrame;                     // shared per-field lock: unchecked → manual is used
    private readonly Label _frameLbl = new() { VerticalAlignment = VerticalAlignment.Center };   // shows the frame spacing when locked
    private double _manualLen = 1.0;                // unlocked value of the l box (= ELEMENT property, adopted on OK)
    private double _manualShort = 0.5;              // unlocked value of the b/s box
    private bool _frameCurve;                       // curve found in the model (below) → l = arc length
    private CheckBox _useFrameS;                     // lock for s (plate `b`, default unchecked)
    // profile catalog (writes project.json profiles[] directly):
    private readonly Label _lblBeta = new() { Text = "Deadrise βx [°]:" };
    private readonly Label _lblS = new() { Text = "Spacing s [m]:" };
    private readonly Label _lblL = new() { Text = "Unsupported length l [m]:" };
    private readonly DropDown _prof = new();
    private readonly Label _lblProf = new() { Text = "Profile:" };
    private Button _profNewBtn;                     // "New…" — appends a profile, see NewProfile()
    private StackLayout _profRow;
    private readonly Label _lblB = new() { Text = "Load breadth b [m]:" };
    private readonly Label _lblM = new() { Text = "Bending factor m:" };
    private readonly Label _lblHw = new() { Text = "Web height hw [mm]:" };
    private readonly Label _lblTw = new() { Text = "Web thickness tw [mm]:" };
    private readonly Label _lblFace = new() { Text = "Face plate bf × tf [mm]:" };
    private readonly Label _lblTp = new() { Text = "Attached plate tp [mm]:" };
    private StackLayout _faceRow;
    private readonly Label _result = new() { Text = "Press Calculate to evaluate." };
    // Cache for the model-pull: a multi-selection that differs in geometry must
    // extract each element's RhinoObject once per kind,
    // not once per UI event.
    private JsonObject[] _geomCache;
    private string _profAssigned = "";   // project.json profile id for _el ; "" = manual

    /// <summary>
    /// Each box is clamped to [min, max] with dp decimals; the fixed width keeps rows aligned.
    /// </summary>
    private static CalcBox NS(double min, double max, int dp) =>
        new() { MinValue = min, MaxValue = max, DecimalPlaces = dp, Width = 90 };

    // ------------------------------------------------------------------
    public ElementDialog(List<JsonObject> els, List<RhinoObject> objs, JsonNode proj,
                         double L, bool autoPull = true)
        : this(els is { Count: > 0 } ? els[0] : new JsonObject(), proj, L,
               objs is { Count: > 0 } ? objs[0] : null, autoPull, els, objs)
    { }

    public ElementDialog(JsonObject el, JsonNode proj, double L, RhinoObject obj = null,
                         bool autoPull = true)
        : this(el, proj, L, obj, autoPull, null, null) { }

    private ElementDialog(JsonObject el, JsonNode proj, double L, RhinoObject obj,
                          bool autoPull, List<JsonObject> els, List<RhinoObject> objs)
    {
        _els = els;
        _objs = objs;
        _el = el; _proj = proj; _L = L; _obj = obj;
        // Pulling needs a model object. Without one, autoPull is ignored and the loaded JSON
        // values stand.
        _autoPull = autoPull && obj != null;
        Title = Multi ? $"Valvivel Scantling — {_els.Count} elements" : "Valvivel Scantling — element";
        if (LoadDialogIcon() is Icon icon) Icon = icon;
        MinimumSize = new Size(470, 0);
        Padding = 10;
        // set-up writes below are not user input:
        _settingUp = true;
        foreach (var k in Kinds) _kind.Items.Add(k);
        string ruleset = proj?["ruleset"]?.GetValue<string>() ?? "";
        bool rina = ruleset.StartsWith("RINA");
        List<string> areas = new(ruleset.StartsWith("ISO") ? IsoAreas
                                 : rina ? RinaAreas : MelvenixAreas);
        // Multi-hull vessels under ISO get the wet-deck areas; insert the two
        // right after "deck".
        string hullType = proj?["vessel"]?["hull_type"]?.GetValue<string>() ?? "";
        if ((hullType == "twin_hull" || hullType == "catamaran"
             || hullType == "wave_piercer" || hullType == "swath") && ruleset.StartsWith("ISO"))
        {
            // This branch runs only for ISO, whose area list contains "deck", so the two wet-deck
            // areas go right after it (positions 5 and 6).
            int di = areas.IndexOf("deck") + 1;
            areas.Insert(di, "wetdeck");
            areas.Insert(di + 1, "wetdeck_connection");
        }
        foreach (var a in areas) _area.Items.Add(a);
        string curArea = S(el["area"], "bottom");
        // An area stored on the element but missing from the ruleset's list is appended, so
        // SetDrop can select it instead of silently falling back to the first area.
        if (curArea != "" && !areas.Contains(curArea)) _area.Items.Add(curArea);
        // profile choices from project.json profiles[] (read only here);
        // WriteTo() writes the assigned profile on OK.
        _prof.Items.Add("(none)");
        if (_proj?["profiles"] is JsonArray pa)
            foreach (JsonNode pn in pa) { string pname = S(pn?["name"], ""); if (pname.Length > 0) _prof.Items.Add(pname); }
        // element already carrying a profile that no longer exists → keep showing it
        string elProf = S(el["profile"], "");
        // Same rule for profiles: an assigned profile no longer in the catalog stays visible and
        // selected.
        if (elProf.Length > 0 && !_prof.Items.Any(i => i.Text == elProf)) _prof.Items.Add(elProf);
        _prof.SelectedIndex = 0;
        for (int i = 0; i < _prof.Items.Count; i++) if (_prof.Items[i].Text == elProf) { _prof.SelectedIndex = i; break; }
        _profAssigned = elProf;
        _prof.SelectedIndexChanged += (s, e) => ApplyProfile();
        _mat.Items.Add("(default)");
        if (proj?["materials"] is JsonArray mats)
            foreach (JsonNode mn in mats) { string name = mn?["name"]?.GetValue<string>(); if (!string.IsNullOrEmpty(name)) _mat.Items.Add(name); }

        _kind.SelectedIndexChanged += (s, e) => { ResetGeomCache(); OnKindChanged(); if (Multi) RefreshVariesMarkers(); };
        var btnCalc = new Button { Text = "Calculate" }; btnCalc.Click += (s, e) => DoCalc();
        var btnOk = new Button { Text = "OK (save)" };
        // In single mode the edits go into the caller's object only here. RefreshDerived then
        // re-reads the model-derived values. Saved fires before the dialog closes.
        btnOk.Click += (s, e) => { if (Multi) SaveMulti(); else { WriteTo(_el); RefreshDerived(_el); } Saved?.Invoke(); Close(true); };
        var btnCancel = new Button { Text = "Cancel" }; btnCancel.Click += (s, e) => Close(false);
        DefaultButton = btnOk; AbortButton = btnCancel;
        // top-right: select the face plate in the model
        _faceBtn = new Button { Text = "Select face plate" };
        _faceBtn.Click += (s, e) => SelectFacePlate();

        // "Pick" buttons: pick two points in the model and use the distance as the
        // value.
        _sPickBtn = new Button { Text = "Pick" };
        _sPickBtn.Click += (s, e) => PickDistance(_s);
        _lPickBtn = new Button { Text = "Pick" };
        _lPickBtn.Click += (s, e) => PickDistance(_l);

        // Per-field frame-spacing lock: by default the field is used as-is (manual
        // entry). Checked → the project frame spacing (frame_spacing_m, fallback
        // default_spacing_m) is used and the box locks to that value.
        _useFrame = new CheckBox { Text = "Use frame spacing" };
        _useFrame.CheckedChanged += (s, e) => ApplyFrameSpacing();
        _useFrameS = new CheckBox { Text = "Use frame spacing" };
        _useFrameS.CheckedChanged += (s, e) => ApplyFrameSpacing();

        // Multi-selection: each editable control gets a "<varies>" marker label
        // stacked to its right. Controls stay in their own layout position so the
        // form never reflows mid-entry.
        Control W(Control c) => Multi
            ? new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items = { c, VariesTag(c) } }
            : c;

        _faceRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _bf, _tf, _faceBtn, VariesTag(_bf) } };
        _sRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _s, _sPickBtn, _useFrameS, VariesTag(_s) } };
        _lRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _l, _lPickBtn, _useFrame, _frameLbl, VariesTag(_l) } };

        var form = new DynamicLayout { Spacing = new Size(8, 4) };
        void Add(string lbl, Control c) => form.AddRow(new Label { Text = lbl }, c);
        Add(Multi ? "Base name:" : "Name:", W(_name));
        Add("Kind:", W(_kind));
        Add("Area:", W(_area));
        Add("Material:", W(_mat));
        Add("x / L:", W(_xL));
        Add("z0 [m] (above baseline):", W(_z0));
        form.AddRow(_lblBeta, W(_beta));     // label ref so UpdateVisibility can toggle
        form.AddRow(_lblS,    _sRow);
        form.AddRow(_lblL,    _lRow);
        form.AddRow(_lblB,    W(_b));
        form.AddRow(_lblM,    W(_m));

        // Profile catalog row: combo + "New…" (append a profile to project.json)
        _profNewBtn = new Button { Text = "New…" };
        _profNewBtn.Click += (s, e) => NewProfile();
        _profRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _prof, _profNewBtn, VariesTag(_prof) } };
        _curvPickBtn = new Button { Text = "Measure" };
        _curvPickBtn.Click += (s, e) => MeasureCurvature();
        _curvRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _curv, _curvPickBtn, VariesTag(_curv) } };

        form.AddRow(_lblCurv, _curvRow);
        form.AddRow(_lblProf, _profRow);
        form.AddRow(_lblHw,   W(_hw));
        form.AddRow(_lblTw,   W(_tw));
        form.AddRow(_lblFace, _faceRow);
        form.AddRow(_lblTp,   W(_tp));
        form.AddRow(_actLbl,  W(_act));   // label ref so OnKindChanged can swap content
        var buttons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
            Items = { btnCalc, null, btnOk, btnCancel } };
        var content = new DynamicLayout { Padding = 8, Spacing = new Size(8, 5) };
        content.Add(form);
        content.AddRow(new Label { Text = "Result:" });
        content.Add(_result);
        content.AddRow(buttons);
        Content = content;
        Resizable = true;

        // Values are loaded before the ValueChanged handlers below are attached, so loading
        // triggers no recalculation, DetachProfile or _manualLen update.
        LoadFrom(el);
        // Only labels and visibility change here: with _built false, OnKindChanged neither pulls
        // nor calculates.
        OnKindChanged();   // visibility only: _built is still false, so no DoPull().
        foreach (var c in new[] { _xL, _z0, _beta, _s, _l, _b, _m, _curv })
            c.ValueChanged += (s, e) => Recalc();
        // _manualLen follows only user edits made while l is unlocked. A locked box shows the
        // frame spacing, which must not replace the manual length.
        _l.ValueChanged += (s, e) => { if (_l.Enabled && !_suspend) _manualLen = _l.Value; };
        foreach (var c in new[] { _hw, _tw, _bf, _tf, _tp })
            c.ValueChanged += (s, e) => { DetachProfile(); RecalcZ(); Recalc(); };
        _act.ValueChanged += (s, e) => Recalc();
        _area.SelectedIndexChanged += (s, e) => { UpdateVisibility(); Recalc(); };
        _mat.SelectedIndexChanged += (s, e) => Recalc();
        _built = true;
        _baseName = _name.Text;
        if (Multi)
        {
            // Markers must exist before DoPull. Fill then sees IsVaries and stores the pulled
            // value behind the marker instead of replacing it.
            SetUpMultiMarkers();                       // BEFORE any pull
            // With _suspend set, the Track hooks ignore the pull's writes, so pulled geometry is
            // never mistaken for a "-> all" edit.
            _suspend = true;                           // pulls must never tag their own writes
            if (autoPull) DoPull();                    // varying geometry → marker, not a value
            _suspend = false;
            RecalcZ();
            DoCalc();
        }
        else
        {
            // Entering assessment normally reads the body dimensions straight off the model.
            // DoPull() ends in DoCalc() itself.
            if (autoPull) DoPull();
            else { RecalcZ(); DoCalc(); }              // first verdict; reads normalized values
        }
        // This runs after the first pull so the lock can show the frame spacing, or restore a
        // length the pull stored in _manualLen.
        ApplyFrameSpacing();
        // Only from here on do changes count as user input for the multi-selection markers,
        // DetachProfile and ApplyProfile.
        _settingUp = false;
        // Markers are refreshed again because the set-up writes above could otherwise leave stale
        // "<varies>" labels.
        if (Multi) RefreshVariesMarkers();
    }

    /// <summary>Project frame spacing [m] (frame_spacing_m, fallback
    /// default_spacing_m / 0.6).</summary>
    private double FrameSpacing()
    {
        double v = D(_proj?["frame_spacing_m"], 0);
        // A missing or non-positive frame_spacing_m falls back to default_spacing_m, and then to
        // 0.6 m.
        return v > 0 ? v : D(_proj?["default_spacing_m"], 0.6);
    }

    private void ApplyFrameSpacing()
    {
        double fs = FrameSpacing();
        _frameLbl.Text = _frameCurve ? $"= {fs:0.###} m   (frame curve: l = arc length, s = frame spacing)"
                                     : $"= {fs:0.###} m";
        Apply(_l, _lPickBtn, _useFrame.Checked == true, ref _manualLen, fs);
        bool plate = Sel(_kind, "plate") == "plate";
        // Only plates lock s (their short side b); for stiffeners s is always entered by hand.
        Apply(_s, _sPickBtn, plate && _useFrameS.Checked == true, ref _manualShort, fs);
        Recalc();

        // Locked: remember the manual entry, show the frame spacing and disable the box.
        // Unlocked: restore the manual entry.
        void Apply(CalcBox box, Button pick, bool locked, ref double manual, double value)
        {
            if (locked)
            {
                // The manual value is remembered only while the box is still editable. A second
                // locked call would otherwise store the frame spacing as the manual value.
                if (box.Enabled) manual = box.Value;
                _suspend = true; box.Value = value; _suspend = false;
                box.Enabled = false;
            }
            else
            {
                // The manual value is restored only when leaving the locked state. An already
                // unlocked box keeps what the user typed.
                if (!box.Enabled) { _suspend = true; box.Value = manual; _suspend = false; }
                box.Enabled = true;
            }
            if (pick != null) pick.Enabled = box.Enabled;
        }
    }

    private bool ProjBool(string key, bool def)
    {
        try { return _proj?[key]?.GetValue<bool>() ?? def; } catch { return def; }
    }

    /// <summary>Embedded panel icon (PanelIcon.ico manifest resource) as the dialog's
    /// own icon; null when it cannot be loaded.</summary>
    private static Icon LoadDialogIcon()
    {
        try
        {
            using var rs = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("CyroNia.PanelIcon.ico");
            return rs == null ? null : new Icon(rs);
        }
        catch { return null; }
    }

    private void Recalc() { if (_built && !_suspend) DoCalc(); }

    /// <summary>Section modulus [cm³] of a stiffener profile with attached plate —
    /// internal entry point to the Z computation.</summary>
    internal static double SectionModulusPublic(double bp, double tp,
                                                double tw, double hw,
                                                double bf, double tf)
        => SectionModulus_cm3(bp, tp, tw, hw, bf, tf);

    /// <summary>Section modulus [cm³] of a stiffener with attached plating: plate, web and
    /// face plate stacked, bending about the neutral axis, smallest modulus (largest
    /// fibre distance). Lengths [mm] in, [cm³] out. 0 if the profile is degenerate.</summary>
    private static double SectionModulus_cm3(double bp, double tp,
                                             double tw, double hw, double bf, double tf)
    {
        double Ap = bp * tp, yp = tp / 2.0;                          // plate
        double Aw = tw * hw, yw = tp + hw / 2.0;                     // web
        double Af = bf * tf, yf = tp + hw + tf / 2.0;                // face plate (flange)
        double A = Ap + Aw + Af;
        // Without a web there is no section to bend, so 0 is returned before dividing by A. A zero
        // face plate (bf or tf 0) is allowed and just drops that term.
        if (A <= 0 || hw <= 0 || tw <= 0) return 0;
        double ybar = (Ap * yp + Aw * yw + Af * yf) / A;             // neutral axis [mm]
        double I = bp * tp * tp * tp / 12.0 + Ap * (yp - ybar) * (yp - ybar)
                 + tw * hw * hw * hw / 12.0 + Aw * (yw - ybar) * (yw - ybar)
                 + bf * tf * tf * tf / 12.0 + Af * (yf - ybar) * (yf - ybar);
        double yMax = tp + hw + tf;
        // The fibre farther from the neutral axis gives the smaller modulus, which is the
        // governing one.
        double cMax = Math.Max(ybar, yMax - ybar);
        if (!(cMax > 0)) return 0;
        // I/c is in mm³; dividing by 1000 gives cm³.
        return I / cMax / 1000.0;
    }

    /// <summary>Z for stiffeners/girders: read-only value computed from the profile
    /// dimensions [mm] with the attached breadth (s, or b for girders) → cm³.</summary>
    private void RecalcZ()
    {
        string kind = Sel(_kind, "plate");
        if (kind == "plate") return;                             // plate: "t built" entered by hand
        if (_hw.Value <= 0 || _tw.Value <= 0) return;            // nothing entered yet
        // The attached plate width is b for girders and s otherwise, converted from m to mm (s=0.5
        // → 500 mm).
        double bp = (kind == "girder" ? _b.Value : _s.Value) * 1000.0;   // attached breadth
        double z = SectionModulus_cm3(bp, _tp.Value, _tw.Value, _hw.Value, _bf.Value, _tf.Value);
        // Fill rather than Value, so a "<varies>" Z box keeps its marker. _suspend keeps the write
        // from counting as a user edit.
        _suspend = true; Fill(_act, Math.Round(z, 1)); _suspend = false;
    }

    /// <summary>Top-right "Select face plate" — prompt for one surface, polysurface or
    /// extrusion in the model, then read the face-plate size off it. Applied to _bf/_tf.
    /// Thickness comes from ScantlingPanel.PlateThicknessM (fallback: the smallest
    /// bounding-box extent); width from ScantlingPanel.FaceProportionsM, otherwise the
    /// middle bounding-box extent.</summary>
    private void SelectFacePlate()
    {
        Result res;
        ObjRef picked = null;
        // The dialog is hidden while the user picks in the viewport, and the finally block
        // restores it even if the pick throws.
        bool wasVisible = Visible;
        try
        {
            Visible = false;
            res = RhinoGet.GetOneObject("Select the face-plate (flange) solid", false,
                Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep
                | Rhino.DocObjects.ObjectType.Extrusion, out picked);
        }
        finally { Visible = wasVisible; }
        if (res != Rhino.Commands.Result.Success || picked == null) return;
        var obj = picked.Object();
        if (obj == null) return;
        var bb = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
        if (!bb.IsValid) return;
        var doc = obj.Document ?? RhinoDoc.ActiveDoc;
        // UnitScale converts model units to metres (0.001 for a millimetre model). Without a
        // document, values are taken as metres.
        double s = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters) : 1.0;
        var dims = new double[] { bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z };
        // After sorting ascending, dims[0] is the thinnest extent (thickness fallback) and dims[1]
        // the middle one (width fallback).
        Array.Sort(dims);

        double ts = ScantlingPanel.PlateThicknessM(obj, s, dims[0] * s);
        double shortM; double normalZ;
        double bfM = ScantlingPanel.FaceProportionsM(obj, s, out double longM, out shortM, out normalZ)
            ? shortM : dims[1] * s;              // middle extent = fallback
        _suspend = true;
        // tf is overwritten only when a thickness was found; bf is always written.
        if (ts > 1e-6) _tf.Value = Math.Round(ts * 1000, 1);
        _bf.Value = Math.Round(bfM * 1000, 1);
        _suspend = false;
        RecalcZ();
        Recalc();
    }

    /// <summary>Pick two points in the model and use the distance between them (× UnitScale)
    /// as the value for <paramref name="target"/>.</summary>
    private void PickDistance(CalcBox target)
    {
        bool wasVisible = Visible;
        try
        {
            Visible = false;
            var gp1 = new Rhino.Input.Custom.GetPoint();
            gp1.SetCommandPrompt("First point (start of distance)");
            // A cancelled pick returns from inside the try, and the finally block still shows the
            // dialog again.
            if (gp1.Get() != Rhino.Input.GetResult.Point) return;
            var p1 = gp1.Point();
            var gp2 = new Rhino.Input.Custom.GetPoint();
            gp2.SetCommandPrompt("Second point");
            gp2.SetBasePoint(p1, true);
            gp2.DrawLineFromPoint(p1, true);
            if (gp2.Get() != Rhino.Input.GetResult.Point) return;
            var p2 = gp2.Point();
            var doc = RhinoDoc.ActiveDoc;
            double s = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters) : 1.0;
            double dist = p1.DistanceTo(p2) * s;
            // Two identical points give 0, which is ignored rather than written.
            if (dist <= 0) return;
            _suspend = true; target.Value = Math.Round(dist, 3); _suspend = false;
            RecalcZ();
            Recalc();
        }
        finally { Visible = wasVisible; }
    }

    /// <summary>Update labels + which widgets are visible when the element kind changes.</summary>
    private void OnKindChanged()
    {
        // SelectedKey is tried first; the item text is the fallback, then "plate".
        string kind = _kind.SelectedKey ?? (_kind.SelectedIndex >= 0 ? _kind.Items[_kind.SelectedIndex].Text : "plate");
        bool plate = kind == "plate", stiff = !plate;

        // Auto-name: when the name is still a default "New <kind>…" (i.e. the user hasn't
        // typed their own), follow the kind so plate → girder reads correctly.
        string nm = _name.Text.Trim();
        // Default names follow the kind and keep their number: "New plate 3" becomes "New girder
        // 3" on switching to girder. An empty name also gets "New <kind>".
        var mNew = System.Text.RegularExpressions.Regex.Match(nm,
            @"^New\s+(plate|stiffener|girder|element)(\s+\d+)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (mNew.Success || nm.Length == 0) _name.Text = "New " + kind + (mNew.Success ? mNew.Groups[2].Value : "");
        _actLbl.Text = plate ? "t built [mm]:" : "Z built [cm³]  (computed):";
        // For stiffeners and girders, Z comes from RecalcZ, so the box is read-only.
        _act.Enabled = plate;                        // Z is computed, not entered
        UpdateVisibility();
        if (stiff) RecalcZ();
        // With pulling on, a kind change re-reads everything from the model. DoPull ends in
        // DoCalc, hence the return.
        if (_autoPull && _built) { DoPull(); return; }
        if (_built)
        {
            // Without auto-pull, only empty web sizes and length are filled from the model, and
            // only when insights are on (default true).
            if (stiff && InsightsOn()) PullWebFromModel();
            DoCalc();
        }
    }

    private bool InsightsOn()
    {
        try { return _proj?["use_insights"]?.GetValue<bool>() ?? true; } catch { return true; }
    }

    /// <summary>Fill still-empty web height/thickness and length from the model object.</summary>
    private void PullWebFromModel()
    {
        var obj = _obj ?? ScantlingPanel.CurrentSingleSelected();
        if (obj == null) return;
        var g = new JsonObject { ["kind"] = Sel(_kind, "stiffener") };
        if (!ScantlingPanel.ExtractGeom(obj, g, _L, FrameSpacing())) return;
        _suspend = true;
        if (_hw.Value <= 0) _hw.Value = D(g["web_hw_mm"], _hw.Value);
        if (_tw.Value <= 0) _tw.Value = D(g["web_tw_mm"], _tw.Value);
        if (_l.Value <= 0) _l.Value = D(g["span"] ?? g["S"], _l.Value);
        _suspend = false;
        RecalcZ();
    }

    /// <summary>Labels and visible rows for the current kind, area and ruleset.</summary>
    private void UpdateVisibility()
    {
        void V(Control lbl, Control c, bool vis) { lbl.Visible = vis; c.Visible = vis; }

        string kind = Sel(_kind, "plate");
        bool plate = kind == "plate", girder = kind == "girder", stiff = !plate;
        string area = Sel(_area, "bottom");
        bool bottom = area == "bottom" || area == "bottom_aft" || area == "inner_bottom";
        string ruleset = S(_proj?["ruleset"], "");
        bool rina = ruleset.StartsWith("RINA");
        bool iso = ruleset.StartsWith("ISO");
        _lblS.Text = plate ? "Short side b [m]:" : "Spacing s [m]:";
        _lblL.Text = plate ? "Long side l [m]:" : "Unsupported length l [m]:";
        V(_lblBeta, _beta, bottom);                      // deadrise only for bottom areas
        _lblCurv.Text = plate ? "Curvature depth c [mm]  (over b):"
                              : "Curvature depth c [mm]  (over lu):";
        V(_lblCurv, _curvRow, true);
        V(_lblS, _sRow, !girder);                        // girder spacing moves to "Load breadth b"
        V(_lblB, _b, girder);
        // m is hidden for RINA and ISO rulesets, but WriteTo still stores its value.
        V(_lblM, _m, stiff && !rina && !iso);            // ISO 12215-5 and RINA have no m here
        V(_lblProf, _profRow, stiff);
        V(_lblHw, _hw, stiff);
        V(_lblTw, _tw, stiff);
        V(_lblFace, _faceRow, stiff);
        V(_lblTp, _tp, stiff);
        if (_useFrame != null) _useFrame.Visible = true;
        if (_useFrameS != null) _useFrameS.Visible = plate;       // plate: s vs b
        _frameLbl.Visible = true;
        // During construction this is skipped; the constructor calls ApplyFrameSpacing itself once
        // the pull is done.
        if (_built) ApplyFrameSpacing();
    }

    // ------------------------------------------------------------------
    // Multi-selection helpers (_els != null && _els.Count > 1)
    // ------------------------------------------------------------------

    /// <summary>FieldKeys key for each shared editable control; null for any
    /// other control.</summary>
    private string KeyOf(object control)
    {
        if (control == _kind) return "kind";
        if (control == _area) return "area";
        if (control == _mat) return "mat";
        if (control == _prof) return "prof";
        if (control == _curv) return "curv";
        if (control == _xL) return "xL";
        if (control == _z0) return "z0";
        if (control == _beta) return "beta";
        if (control == _s) return "s";
        if (control == _l) return "l";
        if (control == _b) return "b";
        if (control == _m) return "m";
        if (control == _hw) return "hw";
        if (control == _tw) return "tw";
        if (control == _bf) return "bf";
        if (control == _tf) return "tf";
        if (control == _tp) return "tp";
        if (control == _act) return "act";
        if (control == _useFrame) return "useframe";
        if (control == _useFrameS) return "useframeb";
        return null;
    }

    /// <summary>"<varies>" marker label next to a control (created lazily, shared instance).
    /// Only meaningful in a multi-selection; hidden otherwise via the Text.</summary>
    private Label VariesTag(object control)
    {
        if (_variesTag.TryGetValue(control, out var l)) return l;
        l = new Label { Text = "", TextColor = Colors.Orange, VerticalAlignment = VerticalAlignment.Center };
        _variesTag[control] = l;
        return l;
    }

    /// <summary>Geometry of element i measured from its own model object, cached
    /// until the kind changes.</summary>
    private JsonObject GeomOf(int i)
    {
        // The cache has one slot per model object and is built lazily. With no objects its length
        // is 0 and every index returns null.
        _geomCache ??= new JsonObject[_objs?.Count ?? 0];
        if (i < 0 || i >= _geomCache.Length) return null;
        if (_geomCache[i] == null)
        {
            // The measurement depends on the current kind and area, and stays cached until
            // ResetGeomCache is called.
            var g = new JsonObject { ["kind"] = Sel(_kind, "plate"), ["area"] = Sel(_area, "bottom") };
            if (_objs[i] != null) ScantlingPanel.ExtractGeom(_objs[i], g, _L, FrameSpacing());
            _geomCache[i] = g;
        }
        return _geomCache[i];
    }

    /// <summary>Drop cached per-element geometry (the kind changed).</summary>
    private void ResetGeomCache() => _geomCache = null;

    /// <summary>True when <paramref name="field"/> does NOT carry one common value
    /// across the multi-selection. Measured fields are compared on each element's
    /// model geometry when pulling is on, otherwise on the element JSON.</summary>
    private bool Varies(string field)
    {
        if (!Multi || !FieldKeys.TryGetValue(field, out var keys)) return false;
        // Measured fields are compared on the model only while pulling is on; otherwise on the
        // saved JSON.
        bool fromModel = _autoPull && _objs != null && keys.Any(MeasuredKeys.Contains);
        string first = null;
        for (int i = 0; i < _els.Count; i++)
        {
            var src = fromModel ? GeomOf(i) : _els[i];
            string val = "";
            foreach (string k in keys)
            {
                // A key missing from the measured geometry falls back to the element's own JSON.
                JsonNode n = src?[k] ?? _els[i][k];
                // Values are compared as JSON text. A key absent on every element gives ""
                // everywhere and does not count as varying.
                if (n != null) { val = n.ToJsonString(); break; }
            }
            if (first == null) first = val;
            else if (first != val) return true;
        }
        return false;
    }

    /// <summary>Refresh every "<varies>" marker of an untouched shared control.</summary>
    private void RefreshVariesMarkers()
    {
        foreach (var (ctl, lbl) in _variesTag)
        {
            string key = KeyOf(ctl);
            // A touched control keeps its "-> all" label; re-evaluating it would hide the user's
            // pending change.
            if (key == null || _touched.Contains(ctl)) continue;
            bool varies = Varies(key);
            if (varies) _variedFields.Add(ctl); else _variedFields.Remove(ctl);
            if (ctl is CalcBox box)
            {
                if (varies) box.SetVaries();
                // CalcBox draws its own "<varies>", so the side label stays empty for number
                // boxes.
                lbl.Text = "";   // CalcBox shows its own <varies>
            }
            else lbl.Text = varies ? "<varies>" : "";
        }
    }

    /// <summary>Hook Value/SelectedIndex/CheckedChanged on every shared editable
    /// control so the next save knows what the user changed (everything else
    /// keeps each element's own value).</summary>
    private void SetUpMultiMarkers()
    {
        void Track(object h, Action<Action> hook) => hook(() => {
            // Programmatic writes (set-up, pulls, profile fills) must not count as edits.
            // Otherwise untouched varying fields would be forced onto every element on Save.
            if (_suspend || _settingUp) return;
            _touched.Add(h);
            // "-> all" appears only on fields that actually varied. Common fields are written to
            // every element anyway.
            if (_variedFields.Contains(h) && _variesTag.TryGetValue(h, out Label l)) l.Text = "-> all";
        });
        // This runs before any hook is attached, so computing markers cannot mark a control as
        // touched.
        RefreshVariesMarkers();   // now safe to compare across the selection

        foreach (var c in new CalcBox[] { _xL, _z0, _beta, _s, _l, _b, _m,
                                           _hw, _tw, _bf, _tf, _tp, _act, _curv })
            Track(c, a => c.ValueChanged += (s, e) => a());
        foreach (var d in new DropDown[] { _kind, _area, _mat, _prof })
            Track(d, a => d.SelectedIndexChanged += (s, e) => a());
        Track(_useFrame, a => _useFrame.CheckedChanged += (s, e) => a());
        Track(_useFrameS, a => _useFrameS.CheckedChanged += (s, e) => a());
    }

    /// <summary>OK on a multi-selection: touched fields and fields the whole selection
    /// shares are written to every element; untouched varying fields keep each
    /// element's own value. Measured geometry comes from each element's own object.
    /// With a changed base name every element gets a unique "<base> <n>".</summary>
    private void SaveMulti()
    {
        // write values for the shared fields (the dialog's UI state)
        var src = new JsonObject(); WriteTo(src);
        var shared = new HashSet<string>(StringComparer.Ordinal);   // which fields this dialog owns
        foreach (var kv in FieldKeys)
        {
            // A field is written to every element when the user changed it or when all elements
            // already share its value. Otherwise each element keeps its own.
            bool touched = _touched.Any(c => KeyOf(c) == kv.Key);
            if (touched || !Varies(kv.Key))                          // untouched varying fields stay per-element
                foreach (string k in kv.Value) shared.Add(k);
        }
        // A changed kind carries the per-kind geometry along with it, so the
        // previous kind's values are cleared on every element.
        if (_touched.Any(c => c == _kind))
            foreach (string k in new[] { "actual_t", "actual_Z", "web_hw_mm", "web_tw_mm",
                                          "face_bf_mm", "face_tf_mm", "plate_tp_mm" })
                shared.Add(k);

        bool nameChanged = _name.Text != _baseName;
        // A blank name falls back to "Element". Surrounding spaces are trimmed only here; the
        // change test above uses the raw text.
        string baseName = string.IsNullOrWhiteSpace(_name.Text) ? "Element" : _name.Text.Trim();
        // Uniqueness must span the whole project, not just this selection.
        var used = ExistingElementNames();

        for (int i = 0; i < _els.Count; i++)
        {
            var el = _els[i];
            var obj = _objs != null && i < _objs.Count ? _objs[i] : null;
            var written = new HashSet<string>(StringComparer.Ordinal);
            // Re-measure each element's OWN geometry; touched geometry fields win.
            if (_autoPull && obj != null)
            {
                var g = new JsonObject { ["kind"] = shared.Contains("kind") ? Sel(_kind, "plate") : S(el["kind"], Sel(_kind, "plate")),
                                         ["area"] = shared.Contains("area") ? Sel(_area, "bottom") : S(el["area"], Sel(_area, "bottom")) };
                if (ScantlingPanel.ExtractGeom(obj, g, _L, FrameSpacing()))
                {
                    var geomKeys = new[] { "xL", "z0", "span", "S", "actual_t", "web_hw_mm", "web_tw_mm", "curvature_h" };
                    foreach (string f in geomKeys)
                        if (g[f] != null && !_touched.Any(c => KeyOf(c) != null && FieldKeys[KeyOf(c)].Contains(f)))
                        {
                            el[f] = g[f].DeepClone();
                            written.Add(f);
                        }
                    CopyDerived(g, el);
                }
            }
            foreach (string k in shared)
            {
                // Values just measured from this element's own object are not overwritten by the
                // dialog's single shared value.
                if (written.Contains(k)) continue;
                // A shared key that WriteTo did not produce is removed, so the element ends up
                // with exactly the dialog's set for that field.
                if (src[k] != null) el[k] = src[k].DeepClone(); else el.Remove(k);
            }
            // Names are rewritten only when the base name was edited or the element has none.
            // Otherwise each element keeps its own name.
            if (nameChanged || string.IsNullOrWhiteSpace(S(el["name"], "")))
            {
                string n = UniqueName(baseName, i + 1, used);
                // Adding each new name keeps later elements in this loop from reusing it.
                used.Add(n);
                el["name"] = n;
            }
        }
    }

    /// <summary>"{base} {i}", stepping past any taken name.</summary>
    private static string UniqueName(string baseName, int index, HashSet<string> used)
    {
        string candidate = $"{baseName} {index}";
        int k = index;
        while (used.Contains(candidate)) candidate = $"{baseName} {++k}";
        return candidate;
    }

    /// <summary>Every element name already in the project (case-insensitive).</summary>
    private HashSet<string> ExistingElementNames()
    {
        // Comparison ignores case, so "deck 1" blocks "Deck 1".
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_proj?["elements"] is JsonArray a)
            foreach (var n in a) { string nm = n?["name"]?.GetValue<string>(); if (!string.IsNullOrEmpty(nm)) set.Add(nm); }
        return set;
    }

    // ------------------------------------------------------------------
    /// <summary>Fill the controls from an element's JSON.</summary>
    private void LoadFrom(JsonObject el)
    {
        _name.Text = S(el["name"], "New element");
        SetDrop(_kind, S(el["kind"], "plate"));
        SetDrop(_area, S(el["area"], "bottom"));
        SetDrop(_mat, S(el["material"], "(default)"));
        _xL.Value = D(el["xL"], 0.5);
        _z0.Value = D(el["z0"], 0);
        _beta.Value = D(el["beta_x_deg"], 0);
        // spacing and b stand in for each other when only one is stored.
        _s.Value = D(el["spacing"] ?? el["b"], 0.5);
        _l.Value = D(el["span"] ?? el["S"], 1.0);
        // The loaded length seeds the unlocked value the lock restores.
        _manualLen = _l.Value;
        _b.Value = D(el["b"] ?? el["spacing"], 0.5);
        _m.Value = D(el["m"], 85);
        _hw.Value = D(el["web_hw_mm"], 0);
        _tw.Value = D(el["web_tw_mm"], 0);
        _bf.Value = D(el["face_bf_mm"], 0);
        _tf.Value = D(el["face_tf_mm"], 0);
        _tp.Value = D(el["plate_tp_mm"], 0);
        // Curvature is stored in metres and shown in millimetres: 0.025 m displays as 25 mm.
        _curv.Value = D(el["curvature_h"], 0) * 1000.0;        // stored in m, shown in mm
        _act.Value = D(el["actual_t"] ?? el["actual_Z"], 0);
        // The element's own flag wins. Otherwise the project's use_frame_spacing applies, and
        // otherwise the lock defaults to on.
        _useFrame.Checked = B(el["use_frame_spacing"]) ?? ProjBool("use_frame_spacing", true);
        _useFrameS.Checked = B(el["use_frame_spacing_b"]) ?? false;
        _manualShort = _s.Value;
    }

    /// <summary>Write the controls into an element's JSON (per-kind fields only).</summary>
    private void WriteTo(JsonObject el)
    {
        string kind = Sel(_kind, "plate");
        el["name"] = _name.Text;
        el["kind"] = kind;
        el["area"] = Sel(_area, "bottom");
        string mat = Sel(_mat, "(default)");
        if (mat == "(default)") el.Remove("material"); else el["material"] = mat;
        el["xL"] = Math.Round(_xL.Value, 4);
        el["z0"] = Math.Round(_z0.Value, 3);
        el["beta_x_deg"] = Math.Round(_beta.Value, 1);
        el["spacing"] = Math.Round(_s.Value, 3);
        el["span"] = Math.Round(_l.Value, 3);
        // span and S always receive the same value, so either key reads back l.
        el["S"] = Math.Round(_l.Value, 3);
        // For girders b is the load breadth; otherwise it mirrors the spacing s.
        el["b"] = Math.Round(kind == "girder" ? _b.Value : _s.Value, 3);
        el["m"] = Math.Round(_m.Value, 0);
        // Per-kind keys are cleared first, so a kind change leaves no stale sizes. Only the
        // current kind's positive values are written back.
        foreach (string k in new[] { "actual_t", "actual_Z", "web_hw_mm", "web_tw_mm", "face_bf_mm",
                                      "face_tf_mm", "plate_tp_mm", "use_frame_spacing", "use_frame_spacing_b", "profile" })
            el.Remove(k);
        // Only stiffeners and girders carry a profile id.
        if (kind != "plate" && _profAssigned.Length > 0) el["profile"] = _profAssigned;
        el.Remove("curvature_h");
        // 25 mm is stored as 0.025; a zero curvature leaves the key absent.
        if (_curv.Value > 0) el["curvature_h"] = Math.Round(_curv.Value / 1000.0, 4);
        if (kind == "plate")
        {
            if (_act.Value > 0) el["actual_t"] = Math.Round(_act.Value, 2);
            el["use_frame_spacing"] = _useFrame.Checked == true;
            el["use_frame_spacing_b"] = _useFrameS.Checked == true;
            // Plates stop here; web, face and Z keys stay removed.
            return;
        }
        if (_hw.Value > 0) el["web_hw_mm"] = Math.Round(_hw.Value, 1);
        if (_tw.Value > 0) el["web_tw_mm"] = Math.Round(_tw.Value, 1);
        if (_bf.Value > 0) el["face_bf_mm"] = Math.Round(_bf.Value, 1);
        if (_tf.Value > 0) el["face_tf_mm"] = Math.Round(_tf.Value, 1);
        if (_tp.Value > 0) el["plate_tp_mm"] = Math.Round(_tp.Value, 1);
        if (_act.Value > 0) el["actual_Z"] = Math.Round(_act.Value, 2);
        el["use_frame_spacing"] = _useFrame.Checked == true;
    }

    /// <summary>Copy the model-derived values (zq, z1, alpha_deg, f_bottom); absent ones are removed.</summary>
    private static void CopyDerived(JsonObject geom, JsonObject el)
    {
        foreach (string k in new[] { "zq", "z1", "alpha_deg", "f_bottom" })
        {
            if (geom[k] != null) el[k] = geom[k].DeepClone();
            else el.Remove(k);
        }
    }

    private void RefreshDerived(JsonObject el)
    {
        var obj = _obj ?? ScantlingPanel.CurrentSingleSelected();
        if (obj == null) return;
        var g = new JsonObject { ["kind"] = Sel(_kind, "plate"), ["area"] = Sel(_area, "bottom") };
        if (ScantlingPanel.ExtractGeom(obj, g, _L, FrameSpacing())) CopyDerived(g, el);
    }

    /// <summary>Selected catalog profile → web/face/plate boxes.</summary>
    private void ApplyProfile()
    {
        // Selections made in code (DetachProfile resetting to "(none)", NewProfile selecting the
        // new entry) must not re-apply a profile. Callers invoke ApplyProfile explicitly when
        // needed.
        if (_suspend || _settingUp) return;
        string name = Sel(_prof, "(none)");
        if (name == "(none)") { _profAssigned = ""; return; }
        var p = FindProfile(name);
        if (p == null) { _profAssigned = ""; return; }
        // Without _suspend, the web/face ValueChanged handlers would call DetachProfile and drop
        // the profile being applied.
        _suspend = true;
        _hw.Value = D(p["hw"], _hw.Value);
        _tw.Value = D(p["tw"], _tw.Value);
        _bf.Value = D(p["bf"], _bf.Value);
        _tf.Value = D(p["tf"], _tf.Value);
        double tp = D(p["tp"], 0);
        // tp is taken from the profile only when it is positive. Otherwise the attached plate
        // thickness entered by hand is kept.
        if (tp > 0) _tp.Value = tp;
        _suspend = false;
        _profAssigned = name;
        RecalcZ();
        DoCalc();
    }

    /// <summary>"New…": define a profile, append it to project.json profiles[] and select it.</summary>
    private void NewProfile()
    {
        if (_proj == null) return;
        var dlg = new ProfileDialog(_proj, _tp.Value);
        bool ok;
        // An exception from the profile dialog is treated like Cancel.
        try { ok = dlg.ShowModal(this); } catch { ok = false; }
        if (!ok || dlg.Profile == null) return;
        var profiles = _proj["profiles"] as JsonArray;
        if (profiles == null)
        {
            profiles = new JsonArray();
            // The first profile creates the profiles array in the project node itself. The new
            // profile is written there at once, not on OK.
            _proj.AsObject()["profiles"] = profiles;
        }
        profiles.Add(dlg.Profile);
        string name = dlg.Profile["name"]?.ToString() ?? "";
        _prof.Items.Add(name);
        // The selection change is suppressed so ApplyProfile runs once, below, after _suspend is
        // cleared.
        _suspend = true;
        _prof.SelectedIndex = _prof.Items.Count - 1;
        _suspend = false;
        ApplyProfile();
        // The suppressed selection was not seen by the Track hook, so the profile is marked
        // touched here to reach every element on Save.
        _touched.Add(_prof);
        ProfilesChanged?.Invoke();
    }

    /// <summary>"Measure": curvature depth of the element's curve (asks for one if the
    /// element's object is not a curve).</summary>
    private void MeasureCurvature()
    {
        var curve = (_obj ?? ScantlingPanel.CurrentSingleSelected())?.Geometry as Curve;
        if (curve == null)
        {
            bool wasVisible = Visible;
            try
            {
                Visible = false;
                if (RhinoGet.GetOneObject("Select the curved member's curve", false,
                        Rhino.DocObjects.ObjectType.Curve, out ObjRef picked) != Rhino.Commands.Result.Success)
                    return;
                curve = picked?.Curve();
            }
            finally { Visible = wasVisible; }
        }
        if (curve == null) return;
        var doc = RhinoDoc.ActiveDoc;
        double s = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters) : 1.0;
        double h = ScantlingPanel.CurvatureHeightM(curve, s);
        _curv.Value = Math.Round(h * 1000, 1);
        Recalc();
    }

    private JsonObject FindProfile(string name)
    {
        if (_proj?["profiles"] is not JsonArray profiles) return null;
        foreach (var p in profiles)
            if (S(p?["name"], "") == name) return p.AsObject();
        return null;
    }

    /// <summary>A hand edit of the profile dimensions drops the catalog assignment.</summary>
    private void DetachProfile()
    {
        // Profile dimensions written by code do not detach the profile; only a hand edit does.
        if (_suspend || _settingUp || _profAssigned.Length == 0) return;
        _profAssigned = "";
        // Resetting to "(none)" under _suspend keeps ApplyProfile and the touched-tracking from
        // reacting.
        _suspend = true;
        _prof.SelectedIndex = 0;
        _suspend = false;
    }

    /// <summary>Set a box's value; a "<varies>" box keeps its marker.</summary>
    private static void Fill(CalcBox box, double v)
    {
        if (box.IsVaries) { box.SetValueBehindVaries(v); return; }
        box.Value = v;
    }

    /// <summary>Read the element's dimensions off its model object, then calculate.</summary>
    private void DoPull()
    {
        var obj = _obj ?? ScantlingPanel.CurrentSingleSelected();
        if (obj == null) return;
        var g = new JsonObject { ["kind"] = Sel(_kind, "plate"), ["area"] = Sel(_area, "bottom") };
        if (!ScantlingPanel.ExtractGeom(obj, g, _L, FrameSpacing())) return;
        _suspend = true;
        Fill(_xL, D(g["xL"], _xL.Value));
        Fill(_z0, D(g["z0"], _z0.Value));
        double curveLen = D(g["curve_len_m"], 0);
        // Only the presence of is_frame matters, not its value.
        bool isFrame = g["is_frame"] != null;
        if (curveLen > 1e-6)
        {
            // The arc length becomes the manual l. When the frame lock is off, or is released
            // here, that length is what the l box shows.
            _manualLen = curveLen;
            _frameCurve = isFrame;
            if (isFrame && _useFrame.Checked == true)
            {
                _suspend = false;                      // unlocking restores the arc length
                _useFrame.Checked = false;
                _suspend = true;
            }
        }
        if (isFrame)
        {
            double sp = D(g["spacing"], 0);
            if (sp > 0) _s.Value = sp;
        }
        if (Sel(_kind, "plate") == "plate")
        {
            Fill(_s, D(g["spacing"], _s.Value));
            Fill(_l, D(g["span"], _l.Value));
            Fill(_act, D(g["actual_t"], _act.Value));
            // Plates keep b as the shorter side. For example, a pull giving s=2.4 and l=0.6 ends
            // as s=0.6, l=2.4.
            if (_s.Value > _l.Value && _l.Value > 0)   // keep b the short side
            {
                double tmp = _s.Value;
                Fill(_s, _l.Value);
                Fill(_l, tmp);
            }
        }
        else
        {
            Fill(_l, D(g["span"] ?? g["S"], _l.Value));
            Fill(_hw, D(g["web_hw_mm"], _hw.Value));
            Fill(_tw, D(g["web_tw_mm"], _tw.Value));
        }
        _suspend = false;
        RecalcZ();
        DoCalc();
    }

    /// <summary>Run the rule check on the current values and show the verdict.</summary>
    private void DoCalc()
    {
        try
        {
            if (Multi) { DoCalcMulti(); return; }
            // The check runs on a scratch object; _el changes only on OK.
            var el = new JsonObject();
            WriteTo(el);
            var (text, failed) = ScantlingPanel.EngineCheckOne(_proj, el);
            _result.Text = text;
            _result.TextColor = failed ? Colors.Red : Colors.Green;
        }
        catch (Exception ex)
        {
            _result.Text = "Engine error: " + ex.Message;
            _result.TextColor = Colors.Red;
        }
    }

    /// <summary>Check a preview of every selected element with the pending edits applied.</summary>
    private void DoCalcMulti()
    {
        var previews = new List<JsonObject>();
        foreach (var el in _els) previews.Add(el.DeepClone().AsObject());
        // If applying the edits fails, the preview is checked as loaded rather than aborting the
        // whole check.
        try { ApplyToPreview(previews); } catch { }   // preview stays as loaded
        int fail = 0, pass = 0;
        string first = null;
        foreach (var el in previews)
        {
            try
            {
                var (text, failed) = ScantlingPanel.EngineCheckOne(_proj, el);
                // Only the first failing element's text is shown, to keep the summary short.
                if (failed) { fail++; first ??= text; }
                else pass++;
            }
            catch { fail++; }
        }
        _result.Text = fail == 0
            ? $"{pass} of {previews.Count} element(s) pass."
            : $"{fail} of {previews.Count} element(s) exceed" + (first != null ? "  —  first: " + first : "");
        _result.TextColor = fail == 0 ? Colors.Green : Colors.Red;
    }

    /// <summary>Same field selection as SaveMulti, applied to copies (names untouched).</summary>
    private void ApplyToPreview(List<JsonObject> clones)
    {
        // Unlike SaveMulti, element names are left unchanged here.
        var src = new JsonObject(); WriteTo(src);
        var shared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kv in FieldKeys)
            if (_touched.Any(c => KeyOf(c) == kv.Key) || !Varies(kv.Key))
                foreach (string k in kv.Value) shared.Add(k);

        for (int i = 0; i < clones.Count; i++)
        {
            var el = clones[i];
            var obj = _objs != null && i < _objs.Count ? _objs[i] : null;
            var written = new HashSet<string>(StringComparer.Ordinal);
            if (_autoPull && obj != null)
            {
                var g = new JsonObject { ["kind"] = shared.Contains("kind") ? Sel(_kind, "plate") : S(el["kind"], Sel(_kind, "plate")),
                                         ["area"] = shared.Contains("area") ? Sel(_area, "bottom") : S(el["area"], Sel(_area, "bottom")) };
                if (ScantlingPanel.ExtractGeom(obj, g, _L, FrameSpacing()))
                {
                    foreach (string f in new[] { "xL", "z0", "span", "S", "actual_t", "web_hw_mm", "web_tw_mm", "curvature_h" })
                        if (g[f] != null && !_touched.Any(c => KeyOf(c) != null && FieldKeys[KeyOf(c)].Contains(f)))
                        {
                            el[f] = g[f].DeepClone();
                            written.Add(f);
                        }
                    CopyDerived(g, el);
                }
            }
            foreach (string k in shared)
            {
                if (written.Contains(k)) continue;
                if (src[k] != null) el[k] = src[k].DeepClone(); else el.Remove(k);
            }
        }
    }

    /// <summary>
    /// A non-string node gives the default, so a number never reads as text.
    /// </summary>
    private static string S(JsonNode n, string def)
    { try { return n?.GetValue<string>() ?? def; } catch { return def; } }
    /// <summary>
    /// A node that is not a number (for example a string) gives the default instead of throwing.
    /// </summary>
    private static double D(JsonNode n, double def)
    { try { return n == null ? def : n.GetValue<double>(); } catch { return def; } }
    /// <summary>Bool from a JSON value given as `true` or `"true"`. null = unset
    /// or present-but-unparseable.</summary>
    private static bool? B(JsonNode n)
    {
        if (n == null) return null;
        try { return n.GetValue<bool>(); } catch { }
        // A string "true" or "false" is accepted too; any other string gives null.
        try { return bool.TryParse(n.GetValue<string>(), out bool v) ? v : (bool?)null; }
        catch { return null; }
    }
    private static void SetDrop(DropDown d, string val)
    {
        for (int i = 0; i < d.Items.Count; i++) if (d.Items[i].Text == val) { d.SelectedIndex = i; return; }
        // An unmatched value selects the first item, e.g. "(default)" or "(none)".
        if (d.Items.Count > 0) d.SelectedIndex = 0;
    }
    private static string Sel(DropDown d, string def) =>
        d.SelectedIndex >= 0 ? d.Items[d.SelectedIndex].Text : def;
}
