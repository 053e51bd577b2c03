/*
 * A modal Eto dialog that edits glazing nodes held as JsonObjects in the project JSON, each paired
 * by index with the Rhino object whose face gives the window's size. The constructor sorts the
 * windows aft to forward and loads the first node into the controls. With several windows it
 * measures every window into its node and marks fields whose values disagree. Recalc copies the
 * form into a JsonObject through WriteTo and checks it with ScantlingPanel.GlazingCheckOne, and
 * Save writes the form back on OK. The flags _settingUp and _suspend stop change events from
 * recalculating or marking fields as typed while the code itself is filling controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Eto.Drawing;
using Eto.Forms;

namespace CyroNia;

/// <summary>
/// Edits one glazing node, or — when several windows are selected — all of them
/// at once: every field shows its value, or "varies" with a mixed marker, and
/// typing one into any window puts it into the whole selection.
/// </summary>
public class GlazingDialog : Dialog<bool>
{
    // === state ===
    private readonly List<JsonObject> _gs;
    /// <summary>
    /// Paired with _gs by index: object i is the geometry of node i. Code that uses the pairing
    /// checks the index against the list's count, and this list may be null.
    /// </summary>
    private readonly List<Rhino.DocObjects.RhinoObject> _objs;
    private readonly JsonNode _proj;
    /// <summary>
    /// True only for two or more nodes. Every branch between single and multi editing keys on this.
    /// </summary>
    private bool Multi => _gs != null && _gs.Count > 1;
    private JsonObject First => _gs[0];
    /// <summary>
    /// Null when no objects were passed, so single-window measuring is skipped.
    /// </summary>
    private Rhino.DocObjects.RhinoObject FirstObj => _objs != null && _objs.Count > 0 ? _objs[0] : null;
    /// <summary>Fired after OK has saved the nodes.</summary>
    public event Action Saved;

    private readonly TextBox _name;
    private readonly DropDown _area, _mat, _shape, _edge;
    private readonly CheckBox _front;
    private readonly CalcBox _b, _a, _crown, _held, _t;
    private readonly Label _areaWhy, _result;
    private readonly Label _lblA, _lblT;
    private RadioButton _mono, _lam;
    private readonly CalcBox _plies, _inter, _plyDiff;
    private readonly Label _lblPlies, _lblInter, _lblPlyDiff;
    private readonly CheckBox _reduceFlange;
    private readonly CalcBox _flange;
    /// <summary>
    /// Zero means not measured. WriteTo then stores b or a as the outer size, and the single-window
    /// flange handler does nothing.
    /// </summary>
    private double _outerB, _outerA;          // last values Measure() read off the model
    private readonly TextBox _colour, _buildUp, _notes;
    /// <summary>
    /// Controls the user changed after set-up in multi mode. Their values go to every window on OK
    /// even where the windows disagreed.
    /// </summary>
    private readonly HashSet<object> _touched = new();
    /// <summary>
    /// One marker label per control, created on first request. RefreshVariesMarkers walks only the
    /// controls that have a label here.
    /// </summary>
    private readonly Dictionary<object, Label> _variesTag = new();
    /// <summary>
    /// Controls found to disagree at the last refresh. A later edit to one of them shows "-&gt;
    /// all" beside it.
    /// </summary>
    private readonly HashSet<object> _variedFields = new();

    /// <summary>
    /// Same order as AreaLabels: the dropdown index picks the key, so index 2 gives "area_2b".
    /// </summary>
    private static readonly string[] AreaKeys = { "area_1", "area_2a", "area_2b", "area_3", "area_4" };
    private static readonly string[] AreaLabels =
    {
        "Area I — hull side above WL, below h_S",
        "Area II a — walking surfaces",
        "Area II b — hull side above Area I",
        "Area III — superstructure, other",
        "Area IV — see Annex A",
    };
    /// <summary>
    /// Pick matches these names case-insensitively against stored strings. An unknown stored
    /// material falls back to the first entry.
    /// </summary>
    private static readonly string[] Mats = { "PMMA", "PC", "TG", "LG", "AMPW", "GRP M 30", "GRP MR 35", "AL5083", "MS" };
    private static readonly string[] Shapes = { "rectangular", "circular" };
    private static readonly string[] Edges = { "simply_supported", "semi_fixed" };

    /// <summary>Fields compared against each window's own geometry rather than the stored node.</summary>
    private static readonly HashSet<string> MeasuredKeys = new(StringComparer.Ordinal) { "b_mm", "a_mm", "area" };

    /// <summary>
    /// The lists passed in are reordered in place by SortAftToForward, so the caller's lists end up
    /// aft to forward too. predictedArea and predictWhy fill the area row on open.
    /// </summary>
    public GlazingDialog(
        List<JsonObject> gs,
        List<Rhino.DocObjects.RhinoObject> objs,
        JsonNode proj,
        string predictedArea = null,
        string predictWhy = null)
    {
        _gs = gs;
        _objs = objs;
        _proj = proj;
        // Sorting runs before LoadFrom so that "First" is the aftmost window. Save's numbering
        // also follows this order.
        SortAftToForward();
        Title = Multi ? $"Valvivel Scantling — {gs.Count} windows" : "Valvivel Scantling — glazing";
        Padding = 10;
        Resizable = true;

        _name = new TextBox();
        _area = new DropDown();
        foreach (var l in AreaLabels) _area.Items.Add(l);
        _front = new CheckBox { Text = "Front (Area III motor only)" };
        _mat = new DropDown(); foreach (var m in Mats) _mat.Items.Add(m);
        _shape = new DropDown(); foreach (var s in Shapes) _shape.Items.Add(s);
        _edge = new DropDown(); foreach (var e in Edges) _edge.Items.Add(e);
        _b = NS(0, 5000, 1); _a = NS(0, 10000, 1); _crown = NS(0, 1000, 1);
        _held = NS(2, 4, 0); _t = NS(0, 200, 1);
        _areaWhy = new Label { TextColor = Colors.Gray };
        _result = new Label();
        _lblA = new Label { Text = "Long side a [mm]:" };
        _lblT = new Label { Text = "t built [mm]:" };
        _plies = NS(2, 12, 0); _inter = NS(0, 10, 2); _plyDiff = NS(0, 50, 1);
        _lblPlies = new Label { Text = "Glass plies:" };
        _lblInter = new Label { Text = "Interlayer [mm]:" };
        _lblPlyDiff = new Label { Text = "Max ply difference [mm]:" };
        _reduceFlange = new CheckBox { Text = "Reduce flange" };
        _flange = NS(0, 500, 1);
        _colour = new TextBox { PlaceholderText = "Gray / Clear" };
        _buildUp = new TextBox { PlaceholderText = "6+1,5+6" };
        _notes = new TextBox();

        // Runs before any change handlers are attached, so setting the controls here fires nothing
        // of this class.
        LoadFrom(First);
        // In single mode a predicted area overrides the stored one. An unknown key leaves the
        // stored selection in place.
        if (!Multi && predictedArea != null) SelectArea(predictedArea);
        _areaWhy.Text = predictWhy ?? "";
        // Attached after LoadFrom, so the initial area selection does not go through
        // SyncFrontState; the constructor calls it explicitly later.
        _area.SelectedIndexChanged += (_, _) => SyncFrontState();

        _mono = new RadioButton { Text = "Monolithic" };
        _lam = new RadioButton(_mono) { Text = "Laminated (§7.9)" };
        // A stored construction beginning "lam" in any case, such as "Laminated", starts in
        // laminated mode. A missing value counts as monolithic.
        var lam = S(First["construction"], "monolithic").StartsWith("lam", StringComparison.OrdinalIgnoreCase);
        _mono.Checked = !lam; _lam.Checked = lam;
        _mono.CheckedChanged += (_, _) => { UpdateVisibility(); Recalc(); };
        _lam.CheckedChanged += (_, _) => { UpdateVisibility(); Recalc(); };

        // Flange reduction preference, persisted.
        _flange.Value = ScantlingPanel.FlangePrefMm();
        // The flange handlers below are attached after these two assignments. OnFlangeChanged also
        // returns early while _settingUp is true, so set-up neither saves the preference nor
        // re-measures.
        _reduceFlange.Checked = ScantlingPanel.FlangeOnPref();
        _reduceFlange.CheckedChanged += (_, _) => OnFlangeChanged();
        _flange.ValueChanged += (_, _) => OnFlangeChanged();
        // The flange amount box is shown only while the reduce checkbox is ticked.
        _flange.Visible = _reduceFlange.Checked == true;
        _flange.ToolTip = "Frame overlap on ONE edge. Each dimension is reduced by twice this, since the frame lands on both sides.";

        // With several windows each field carries its "varies" marker beside it.
        Control W(Control c) => Multi
            ? new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { c, VariesTag(c) },
            }
            : c;

        // W only wraps a control with its marker label when several windows are open. In single
        // mode the bare control is placed.
        var form = new DynamicLayout { Spacing = new Size(8, 4) };
        form.AddRow(Multi ? "Base name:" : "Name:", _name);
        var infoButton = new Button { Text = "ⓘ", ToolTip = "Show the ISO 12216 area diagram" };
        infoButton.Click += (_, _) => ShowAreaDiagram();
        var areaRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { new StackLayoutItem(_area, expand: true), infoButton },
        };
        // In single mode an empty Panel takes the slot the marker would use.
        areaRow.Items.Add(Multi ? VariesTag(_area) : (Control)new Panel());
        form.AddRow("Area:", areaRow);
        form.AddRow(new Label(), _areaWhy);
        // Sailing projects get no front row, so _front has no marker label and
        // RefreshVariesMarkers never looks at it.
        if (!IsSail) form.AddRow(new Label(), W(_front));
        form.AddRow("Material:", W(_mat));
        form.AddRow("Shape:", W(_shape));
        form.AddRow("Edge:", W(_edge));
        // The b row carries the flange controls. Its marker label is created in single mode too,
        // but it stays empty there because Varies returns false.
        form.AddRow("Short side b [mm]:", new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _b, _reduceFlange, _flange, VariesTag(_b) },
        });
        form.AddRow(_lblA, W(_a));
        form.AddRow("Crown c [mm]  (over b):", W(_crown));
        form.AddRow("Sides held (2/3/4):", W(_held));
        form.AddRow("Construction:", new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { _mono, _lam, VariesTag(_mono) },
        });
        form.AddRow(_lblPlies, W(_plies));
        form.AddRow(_lblInter, W(_inter));
        form.AddRow(_lblPlyDiff, W(_plyDiff));
        form.AddRow(_lblT, W(_t));
        form.AddRow("Colour:", W(_colour));
        form.AddRow("Build-up:", W(_buildUp));
        form.AddRow("Notes:", W(_notes));

        var btnSave = new Button { Text = "OK (save)" };
        // Order matters: the nodes are written before Saved fires, so listeners see the new
        // values. The dialog then closes with true.
        btnSave.Click += (_, _) => { Save(); Saved?.Invoke(); Close(true); };
        var btnCalc = new Button { Text = "Calculate" };
        btnCalc.Click += (_, _) => Recalc();
        var btnCancel = new Button { Text = "Cancel" };
        btnCancel.Click += (_, _) => Close(false);
        DefaultButton = btnSave;
        AbortButton = btnCancel;

        var root = new DynamicLayout { Padding = 6, Spacing = new Size(8, 6) };
        root.Add(form);
        root.AddRow(new Label { Text = "Result:" });
        root.Add(_result);
        root.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { btnCalc, null, btnSave, btnCancel },
        });
        Content = root;
        // With differing names the box starts empty. Because _baseName is taken from it just
        // below, typing any name counts as a rename of every window.
        if (Multi && NamesVary())
        {
            _name.Text = "";
            _name.PlaceholderText = "(varies) — type a base name to renumber every window";
        }
        // Save compares the name box against this text. Only a change renumbers all windows.
        _baseName = _name.Text;
        UpdateVisibility();
        SyncFrontState();
        if (Multi)
        {
            // Writes the measured sizes straight into the nodes before any user action. Then
            // SetUpMultiMarkers compares values and attaches the change hooks.
            MeasureAllIntoNodes();
            SetUpMultiMarkers();
        }
        else if (FirstObj != null) Measure();
        // Set-up ends here. Events from now on recalculate and, in multi mode, mark fields as
        // typed.
        _settingUp = false;
        if (Multi) RefreshVariesMarkers();
        Recalc();
    }

    // ---- layout / visibility ----
    private void UpdateVisibility()
    {
        void VisPair(Control l, Control c, bool vis) { l.Visible = vis; c.Visible = vis; }
        // The shape string starting "circ" hides the long side a, since a circle has only one size
        // b.
        var circ = Sel(_shape, "rectangular").StartsWith("circ");
        VisPair(_lblA, _a, !circ);
        // Null-safe in case the radio buttons do not exist yet.
        var lam = _lam?.Checked ?? false;
        VisPair(_lblPlies, _plies, lam);
        VisPair(_lblInter, _inter, lam);
        VisPair(_lblPlyDiff, _plyDiff, lam);
        // In laminated mode the thickness box holds the sum of the glass plies.
        _lblT.Text = lam ? "Σ glass plies [mm]:" : "t built [mm]:";
    }

    /// <summary>Separate ⓘ popup with the ISO 12216 area diagram, so the dialog
    /// stays clean; the image is embedded in the plugin assembly.</summary>
    private void ShowAreaDiagram()
    {
        // Any failure while reading the embedded PNG is swallowed and leaves bmp null, which leads
        // to the warning box below.
        Eto.Drawing.Bitmap bmp = null;
        try
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("CyroNia.WindowLocations.png");
            if (s != null) bmp = new Eto.Drawing.Bitmap(s);
        }
        catch { }
        if (bmp == null)
        {
            MessageBox.Show(this, "The area diagram is not available in this build.",
                "ISO 12216 areas", MessageBoxType.Warning);
            return;
        }
        var dlg = new Dialog { Title = "ISO 12216 — appliance location areas (Annex A)" };
        dlg.Padding = 8;
        dlg.Resizable = true;
        var close = new Button { Text = "Close" };
        close.Click += (_, _) => dlg.Close();
        dlg.AbortButton = close;
        var d = new DynamicLayout { Spacing = new Size(6, 6) };
        var scroll = new Scrollable { Content = new ImageView { Image = bmp } };
        scroll.ExpandContentWidth = false;   // keep the image at its natural size
        scroll.ExpandContentHeight = false;
        // Adds the scroll view as the row that takes the extra height when the dialog is resized.
        d.Add(scroll, null, true);   // takes the extra height when the dialog is resized
        d.AddRow(new Label
        {
            Text = "Area I — hull side above the waterline, up to h_S (L_H/12 sailing monohulls, L_H/17 motor and multihulls), rising to 1,2·h_S forward." +
                   "   II a — walking surfaces.   II b — hull side above Area I.   III — superstructure and everything else.",
            TextColor = Colors.Gray,
            Wrap = WrapMode.Word,
        });
        d.AddRow(new StackLayout      // button bottom-right, like the other dialogs
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { null, close },
        });
        dlg.Content = d;
        dlg.ShowModal(this);
    }

    /// <summary>
    /// An unknown key leaves the current selection unchanged.
    /// </summary>
    private void SelectArea(string key)
    {
        var i = Array.IndexOf(AreaKeys, key);
        if (i >= 0) _area.SelectedIndex = i;
    }

    /// <summary>
    /// Falls back to "area_2b" when nothing is selected, the same default LoadFrom uses for a
    /// missing area.
    /// </summary>
    private string AreaKey() =>
        _area.SelectedIndex >= 0 && _area.SelectedIndex < AreaKeys.Length
            ? AreaKeys[_area.SelectedIndex] : "area_2b";

    // ---- node fields ----
    private void LoadFrom(JsonObject g)
    {
        // Each field has its own default when the key is missing or of the wrong type, for example
        // 4 held sides and 2 plies.
        _name.Text = S(g["name"], "Window");
        SelectArea(S(g["area"], "area_2b"));
        _front.Checked = B(g["front"]) ?? false;
        Pick(_mat, S(g["material"], "PMMA"));
        Pick(_shape, S(g["shape"], "rectangular"));
        Pick(_edge, S(g["edge"], "simply_supported"));
        _b.Value = D(g["b_mm"], 0); _a.Value = D(g["a_mm"], 0);
        _crown.Value = D(g["crown_mm"], 0); _held.Value = D(g["held_sides"], 4);
        _t.Value = D(g["t_mm"], 0);
        _plies.Value = D(g["plies"], 2); _inter.Value = D(g["interlayer_mm"], 0);
        _plyDiff.Value = D(g["ply_diff_mm"], 0);
        _colour.Text = S(g["colour"], ""); _buildUp.Text = S(g["build_up"], "");
        _notes.Text = S(g["notes"], "");
        _outerB = D(g["outer_b_mm"], 0); _outerA = D(g["outer_a_mm"], 0);
    }

    private void WriteTo(JsonObject g)
    {
        // Writes every field, so the result is a complete node. Multi mode uses it as the source
        // of values to copy.
        g["name"] = _name.Text.Trim();
        g["area"] = AreaKey();
        g["front"] = _front.Checked ?? false;
        g["material"] = Sel(_mat, "PMMA");
        g["shape"] = Sel(_shape, "rectangular");
        g["edge"] = Sel(_edge, "simply_supported");
        g["b_mm"] = Math.Round(_b.Value, 1);
        g["a_mm"] = Math.Round(_a.Value, 1);
        g["crown_mm"] = Math.Round(_crown.Value, 1);
        // held_sides and plies are stored as ints. The other sizes are rounded to 0.1 mm, and the
        // interlayer to 0.01 mm.
        g["held_sides"] = (int)Math.Round(_held.Value);
        g["t_mm"] = Math.Round(_t.Value, 1);
        g["construction"] = (_lam?.Checked ?? false) ? "laminated" : "monolithic";
        g["plies"] = (int)Math.Round(_plies.Value);
        g["interlayer_mm"] = Math.Round(_inter.Value, 2);
        g["ply_diff_mm"] = Math.Round(_plyDiff.Value, 1);
        g["colour"] = _colour.Text.Trim();
        g["build_up"] = _buildUp.Text.Trim();
        g["notes"] = _notes.Text.Trim();
        // The unsupported size is derived; keep the measured outer frame alongside.
        g["outer_b_mm"] = Math.Round(_outerB > 0 ? _outerB : _b.Value, 1);
        g["outer_a_mm"] = Math.Round(_outerA > 0 ? _outerA : _a.Value, 1);
        // Assigns "hull" only when the node has no group or a null one. An existing group is kept.
        g["group"] ??= "hull";
    }

    private void Save()
    {
        // Done first so the CalcBoxes' values are current before WriteTo reads them.
        CommitPending();
        if (!Multi) { WriteTo(First); return; }

        // several windows: a field is applied where it was typed or where all
        // windows agree. Names number from 1 in the sorted order.
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        // A field goes to every window when it was typed, or when all windows already agree on it.
        // A field that varies and was not touched keeps each window's own value.
        foreach (var kv in FieldKeys)
            if (_touched.Contains(kv.Key) || !Varies(kv.Key))
                foreach (var k in kv.Value) wanted.Add(k);

        var desired = new JsonObject();
        WriteTo(desired);

        var renameAll = _name.Text != _baseName;
        var baseName = string.IsNullOrWhiteSpace(_name.Text) ? "Window" : _name.Text.Trim();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names of glazing nodes outside this selection are reserved, compared case-insensitively,
        // so numbering never reuses them.
        if (_proj?["glazing"] is JsonArray arr)
            foreach (var n in arr)
                if (n is not JsonObject o || !_gs.Contains(o))
                {
                    var nm = S(n?["name"], "");
                    if (nm.Length > 0) used.Add(nm);
                }

        for (var i = 0; i < _gs.Count; i++)
        {
            var g = _gs[i];
            var obj = _objs != null && i < _objs.Count ? _objs[i] : null;
            // Size and area come from each window's own geometry unless they were typed.
            var own = new HashSet<string>(StringComparer.Ordinal);
            if (obj != null)
            {
                // Size is re-measured per window unless either b or a was typed. A typed size then
                // goes to every window through wanted.
                if (!_touched.Contains(_b) && !_touched.Contains(_a)
                    && MeasureOne(obj, out var bm, out var am, out var ob, out var oa))
                {
                    g["b_mm"] = Math.Round(bm, 1);
                    g["a_mm"] = Math.Round(am, 1);
                    g["outer_b_mm"] = Math.Round(ob, 1);
                    g["outer_a_mm"] = Math.Round(oa, 1);
                    own.Add("b_mm"); own.Add("a_mm"); own.Add("outer_b_mm"); own.Add("outer_a_mm");
                }
                // Area is predicted per window unless the user picked one. When the prediction is
                // null, the form value may still apply through wanted.
                if (!_touched.Contains(_area))
                {
                    var area = ScantlingPanel.PredictGlazingArea(obj, _proj);
                    if (area != null) { g["area"] = area; own.Add("area"); }
                }
            }
            // Values this window measured or predicted for itself take priority over the form.
            foreach (var k in wanted)
                if (!own.Contains(k) && desired[k] != null)
                    g[k] = desired[k].DeepClone();
            // Renumbering applies to all windows when the name box changed, and to any window with
            // a blank name. Other windows keep their names, which are reserved.
            if (renameAll || string.IsNullOrWhiteSpace(S(g["name"], "")))
            {
                var nm = Unique(baseName, i + 1, used);
                used.Add(nm);
                g["name"] = nm;
            }
            else used.Add(S(g["name"], ""));
        }
    }

    /// <summary>
    /// Builds "b i" and counts upward past taken names. Example: base "Port" with "Port 2" taken,
    /// i=2 gives "Port 3". The caller then reserves it, so i=3 becomes "Port 4".
    /// </summary>
    private static string Unique(string b, int i, HashSet<string> used)
    {
        var nm = $"{b} {i}";
        var n = i;
        while (used.Contains(nm)) nm = $"{b} {++n}";
        return nm;
    }

    /// <summary>Measures the window's face in mm: the outer frame, and the unsupported
    /// size after the flange reduction when that is switched on.</summary>
    private bool MeasureOne(Rhino.DocObjects.RhinoObject ro, out double bMm, out double aMm, out double outerB, out double outerA)
    {
        // All outputs are zero when measuring fails.
        bMm = aMm = outerB = outerA = 0;
        var doc = ro.Document ?? Rhino.RhinoDoc.ActiveDoc;
        // Scale from the document's model units to metres, or 1 when there is no document. A model
        // in millimetres gives 0.001.
        var toMetres = doc != null ? Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters) : 1;
        if (!ScantlingPanel.FaceProportionsM(ro, toMetres, out var longM, out var shortM, out _)) return false;
        // The face's short side becomes b and its long side a, converted from metres to
        // millimetres.
        outerB = shortM * 1000;
        outerA = longM * 1000;
        bMm = outerB;
        aMm = outerA;
        // The flange lands on both edges, so each side loses 2·f and is held at 1 mm at least.
        // Example: 600 × 900 with f = 20 gives 560 × 860; a 30 mm side with f = 20 gives 1.
        if (_reduceFlange.Checked == true)
        {
            var f = _flange.Value;
            bMm = Math.Max(1, bMm - 2 * f);
            aMm = Math.Max(1, aMm - 2 * f);
        }
        return true;
    }

    private bool NamesVary()
    {
        // A missing or non-string name reads as "". Comparison is ordinal, so "Port" and "port"
        // differ.
        if (_gs.Count < 2) return false;
        var s0 = S(_gs[0]["name"], "");
        for (var i = 1; i < _gs.Count; i++)
            if (!string.Equals(S(_gs[i]["name"], ""), s0, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>Orders the windows aft to forward by the centre X of their bounding boxes.</summary>
    private void SortAftToForward()
    {
        // Skipped unless every node has an object and there are at least two. Otherwise the
        // pairing could not be kept.
        if (_objs == null || _objs.Count != _gs.Count || _gs.Count < 2) return;
        var order = Enumerable.Range(0, _gs.Count)
            .OrderBy(i =>
            {
                var bb = _objs[i]?.Geometry?.GetBoundingBox(true) ?? Rhino.Geometry.BoundingBox.Unset;
                // Objects with no valid bounding box sort last. OrderBy is stable, so ties keep
                // their incoming order.
                return bb.IsValid ? 0.5 * (bb.Min.X + bb.Max.X) : double.MaxValue;
            })
            .ToList();
        var g2 = order.Select(i => _gs[i]).ToList();
        var o2 = order.Select(i => _objs[i]).ToList();
        _gs.Clear(); _gs.AddRange(g2);
        _objs.Clear(); _objs.AddRange(o2);
    }

    private void CommitPending()
    {
        // Called by Save and Recalc before they read the box values.
        foreach (var box in new[] { _b, _a, _crown, _held, _t, _plies, _inter, _plyDiff, _flange })
            box?.Commit();
    }

    /// <summary>Re-measure every selected window from the model into its node,
    /// then show the first window's size in the form.</summary>
    private void MeasureAllIntoNodes()
    {
        if (_objs == null) return;
        // Saves and restores the previous flag so nested calls leave it as found. While set, the
        // change hooks do not mark b and a as typed.
        var saved = _suspend; _suspend = true;
        try
        {
            for (var i = 0; i < _gs.Count && i < _objs.Count; i++)
            {
                var ro = _objs[i];
                // A window that cannot be measured keeps the size stored in its node.
                if (ro == null || !MeasureOne(ro, out var b, out var a, out var ob, out var oa)) continue;
                _gs[i]["b_mm"] = Math.Round(b, 1);
                _gs[i]["a_mm"] = Math.Round(a, 1);
                _gs[i]["outer_b_mm"] = Math.Round(ob, 1);
                _gs[i]["outer_a_mm"] = Math.Round(oa, 1);
            }
            // The form shows the first window's size. When that node has no value, the current
            // value is kept.
            _b.Value = D(First["b_mm"], _b.Value);
            _a.Value = D(First["a_mm"], _a.Value);
            _outerB = D(First["outer_b_mm"], 0);
            _outerA = D(First["outer_a_mm"], 0);
        }
        finally { _suspend = saved; }
        // During the constructor the markers are refreshed later, by SetUpMultiMarkers.
        if (!_settingUp) RefreshVariesMarkers();
    }

    /// <summary>Reduce-flange checkbox or value changed.</summary>
    private void OnFlangeChanged()
    {
        // Visibility follows the checkbox even during set-up. Everything after this depends on
        // set-up having ended.
        _flange.Visible = _reduceFlange.Checked == true;
        if (_settingUp) return;
        ScantlingPanel.SaveFlangePref(_flange.Value, _reduceFlange.Checked == true);
        if (Multi) MeasureAllIntoNodes();
        else if (_outerB > 0)
        {
            // re-derive b × a from the measured outer frame
            var off = _reduceFlange.Checked == true ? 2 * _flange.Value : 0;
            var saved = _suspend; _suspend = true;
            try
            {
                Fill(_b, Math.Round(Math.Max(1, _outerB - off), 1));
                Fill(_a, Math.Round(Math.Max(1, _outerA - off), 1));
            }
            finally { _suspend = saved; }
        }
        Recalc();
    }

    private void Measure()
    {
        var ro = FirstObj ?? ScantlingPanel.CurrentSingleSelected();
        if (ro == null) { Rhino.RhinoApp.WriteLine("Select the window object first."); return; }
        // A box in the mixed state counts as empty, so no replacement is reported for it.
        var typedB = _b.IsVaries ? 0 : _b.Value;   // remember what was there…
        var typedA = _a.IsVaries ? 0 : _a.Value;   // …so a re-measure can be reported
        if (!MeasureOne(ro, out var bm, out var am, out var rawB, out var rawA))
        {
            Rhino.RhinoApp.WriteLine("Valvivel Scantling: could not measure that object — enter b and a by hand.");
            return;
        }
        _outerB = rawB; _outerA = rawA;
        if (_reduceFlange.Checked == true)
        {
            Rhino.RhinoApp.WriteLine($"Valvivel Scantling: measured {rawB:0.#} × {rawA:0.#} mm, " +
                $"less 2×{_flange.Value:0.#} mm flange → unsupported {bm:0.#} × {am:0.#} mm.");
            ScantlingPanel.SaveFlangePref(_flange.Value, true);
        }
        else ScantlingPanel.SaveFlangePref(_flange.Value, false);
        // Report when a re-measure replaces values already in the form.
        if (typedB > 0 && (Math.Abs(typedB - bm) > 1 || Math.Abs(typedA - am) > 1))
            Rhino.RhinoApp.WriteLine($"Valvivel Scantling: re-measured from the model — " +
                $"{typedB:0.#} × {typedA:0.#} mm replaced by {bm:0.#} × {am:0.#} mm. Cancel to keep the old values.");
        Fill(_b, Math.Round(bm, 1));
        Fill(_a, Math.Round(am, 1));
        Recalc();
    }

    /// <summary>
    /// A box in the mixed state keeps its marker and takes the value behind it. Any other box has
    /// its value set directly.
    /// </summary>
    private static void Fill(CalcBox box, double v)
    {
        if (box.IsVaries) box.SetValueBehindVaries(v);
        else box.Value = v;
    }

    /// <summary>
    /// Starts true and is cleared at the end of the constructor.
    /// </summary>
    private bool _settingUp = true;   // suppress Recalc churn while defaults are set
    private bool _suspend;     // suppress the single-window write-through
    private string _baseName = "";

    // =================================================================
    //  Multi-window editing.
    //
    //  Each field shows a "varies" marker when the selected windows disagree;
    //  a field typed into is applied to every window on OK. Measured fields
    //  (b, a, area) are re-read from each window's own geometry.
    // =================================================================

    /// <summary>Control → the node key(s) it writes. Built once, first use.</summary>
    private Dictionary<object, string[]> _fieldKeys;

    /// <summary>
    /// _mono stands for the construction choice made with either radio. _name is absent because
    /// Save handles names apart from the other fields.
    /// </summary>
    private Dictionary<object, string[]> FieldKeys => _fieldKeys ??= new Dictionary<object, string[]>
    {
        [_area] = new[] { "area" }, [_front] = new[] { "front" },
        [_mat] = new[] { "material" }, [_shape] = new[] { "shape" }, [_edge] = new[] { "edge" },
        [_b] = new[] { "b_mm" }, [_a] = new[] { "a_mm" }, [_crown] = new[] { "crown_mm" },
        [_held] = new[] { "held_sides" }, [_t] = new[] { "t_mm" }, [_mono] = new[] { "construction" },
        [_plies] = new[] { "plies" }, [_inter] = new[] { "interlayer_mm" }, [_plyDiff] = new[] { "ply_diff_mm" },
        [_colour] = new[] { "colour" }, [_buildUp] = new[] { "build_up" }, [_notes] = new[] { "notes" },
    };

    /// <summary>Mixed marker shown beside a control, created once per control.</summary>
    private Label VariesTag(object c)
    {
        // A second request for the same control returns the same label. The layout code depends on
        // this, since VariesTag is called while building rows.
        if (_variesTag.TryGetValue(c, out var t)) return t;
        return _variesTag[c] = new Label { Text = "", TextColor = Colors.Orange, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>True when the selected windows disagree on what this control writes.</summary>
    private bool Varies(object control)
    {
        // Single mode and controls without a field key never count as varying.
        if (!Multi || !FieldKeys.TryGetValue(control, out var keys)) return false;
        string first = null;
        for (var i = 0; i < _gs.Count; i++)
        {
            // Measured fields compare each window's own geometry; otherwise,
            // or when that fails, the stored node value is compared.
            var s = "";
            foreach (var k in keys)
            {
                var n = _gs[i][k];
                // For b, a and area, each window's live geometry is compared rather than the
                // stored value. If the prediction is null or measuring fails, the loop falls
                // through to the stored node value.
                if (MeasuredKeys.Contains(k) && _objs != null && i < _objs.Count && _objs[i] != null)
                {
                    if (k == "area")
                    {
                        var p = ScantlingPanel.PredictGlazingArea(_objs[i], _proj);
                        if (p != null) { s = p; break; }
                    }
                    else if (MeasureOne(_objs[i], out var b, out var a, out _, out _))
                    {
                        var v = k == "b_mm" ? b : a;
                        // Measured sizes are formatted with one decimal in the invariant culture,
                        // so 600 becomes "600.0" whatever the locale.
                        s = v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    }
                }
                if (n != null) { s = n.ToJsonString(); break; }
            }
            // Windows missing the key all read as "", so they agree with each other.
            if (first == null) first = s;
            else if (first != s) return true;
        }
        return false;
    }

    /// <summary>Refresh the mixed markers — but only the ones the user has not set.</summary>
    private void RefreshVariesMarkers()
    {
        foreach (var kv in _variesTag)
        {
            // Touched fields keep their "-> all" state and are not re-evaluated.
            if (_touched.Contains(kv.Key)) continue;
            var v = Varies(kv.Key);
            if (v) _variedFields.Add(kv.Key); else _variedFields.Remove(kv.Key);
            // CalcBoxes show the mixed state inside the box, so their outside label is cleared.
            // Other controls use the "<varies>" text.
            if (kv.Key is CalcBox cb)
            {
                if (v) cb.SetVaries();
                kv.Value.Text = "";
            }
            else kv.Value.Text = v ? "<varies>" : "";
        }
    }

    /// <summary>Mark/clear the mixed state on every varying control, and hook the
    /// setters so typing a value counts as "set for all windows".</summary>
    private void SetUpMultiMarkers()
    {
        // Each hook does nothing while the code is filling controls. Otherwise it records the
        // control as typed and, if it was mixed, shows "-> all".
        void Track(object k, Action<Action> hook) =>
            hook(() =>
            {
                if (_suspend || _settingUp) return;
                _touched.Add(k);
                if (_variedFields.Contains(k) && _variesTag.TryGetValue(k, out var tag))
                    tag.Text = "-> all";
            });
        // Markers are refreshed before the hooks are attached, so SetVaries on a box is not
        // counted as the user typing.
        RefreshVariesMarkers();
        foreach (var cb in new[] { _b, _a, _crown, _held, _t, _plies, _inter, _plyDiff })
            Track(cb, a => cb.ValueChanged += (_, _) => a());
        foreach (var dd in new[] { _area, _mat, _shape, _edge })
            Track(dd, a => dd.SelectedIndexChanged += (_, _) => a());
        foreach (var tb in new[] { _colour, _buildUp, _notes })
            Track(tb, a => tb.TextChanged += (_, _) => a());
        Track(_front, a => _front.CheckedChanged += (_, _) => a());
        // Either radio marks construction as typed, under the single _mono key.
        Track(_mono, a => { _mono.CheckedChanged += (_, _) => a(); _lam.CheckedChanged += (_, _) => a(); });
    }

    /// <summary>Result box: the check for the one open window, or — with several
    /// windows — a line per window with the shared fields applied; if ANY of them
    /// fails, the result is shown as a failure.</summary>
    private void Recalc()
    {
        // Guards both event-driven calls and the constructor's set-up.
        if (_settingUp) return;
        CommitPending();
        try
        {
            if (!Multi)
            {
                var single = new JsonObject();
                WriteTo(single);
                // A true second value means the check failed, which is shown in red.
                var (ls, sf) = ScantlingPanel.GlazingCheckOne(_proj, single);
                _result.Text = ls;
                _result.TextColor = sf ? Colors.Red : Colors.Green;
                return;
            }

            // which fields apply to every window: the ones the user typed plus
            // the shared reading where they all agree.
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in FieldKeys)
                if (_touched.Contains(kv.Key) || !Varies(kv.Key))
                    foreach (var k in kv.Value) wanted.Add(k);

            var desired = new JsonObject();
            WriteTo(desired);

            var lines = new List<string>();
            var anyFail = false;
            for (var i = 0; i < _gs.Count; i++)
            {
                // Works on clones so that checking never changes the stored nodes. The sizes in
                // them are the ones MeasureAllIntoNodes wrote.
                var g = _gs[i].DeepClone().AsObject();
                foreach (var k in wanted) if (desired[k] != null) g[k] = desired[k].DeepClone();
                var (line, fail) = ScantlingPanel.GlazingCheckOne(_proj, g);
                anyFail |= fail;
                var nm = S(_gs[i]["name"], "#" + (i + 1));
                // Failing windows are prefixed "! ". A window without a name is labelled by its
                // position, such as "#3".
                lines.Add((fail ? "! " : "  ") + nm + ":  " + line);
            }
            _result.Text = string.Join("\n", lines);
            _result.TextColor = anyFail ? Colors.Red : Colors.Green;
        }
        catch (Exception e) { _result.Text = "Engine error: " + e.Message; _result.TextColor = Colors.Red; }
    }

    // ---- helpers ----
    private static CalcBox NS(double lo, double hi, int dp) =>
        new() { MinValue = lo, MaxValue = hi, DecimalPlaces = dp, Width = 110 };

    /// <summary>
    /// A non-string node, such as a number, throws on GetValue&lt;string&gt;, and the default is
    /// returned.
    /// </summary>
    private static string S(JsonNode n, string def)
    {
        try { return (n != null ? n.GetValue<string>() : null) ?? def; }
        catch { return def; }
    }

    // any number, int-typed too: held_sides and plies are stored as ints
    private static double D(JsonNode n, double def) => ScantlingPanel.GetD(n, def);

    /// <summary>
    /// Null for a missing node or one that is not a JSON boolean. LoadFrom then treats it as false.
    /// </summary>
    private static bool? B(JsonNode n)
    {
        try { return n == null ? (bool?)null : n.GetValue<bool>(); }
        catch { return null; }
    }

    /// <summary>
    /// Returns the displayed item text, which is what WriteTo stores.
    /// </summary>
    private static string Sel(DropDown d, string def) =>
        d.SelectedIndex < 0 ? def : d.Items[d.SelectedIndex].Text;

    /// <summary>
    /// Case-insensitive match. With no match the first item is chosen, so the dropdown always has a
    /// selection when it has items.
    /// </summary>
    private static void Pick(DropDown d, string text)
    {
        for (var i = 0; i < d.Items.Count; i++)
            if (string.Equals(d.Items[i].Text, text, StringComparison.OrdinalIgnoreCase))
            {
                d.SelectedIndex = i;
                return;
            }
        if (d.Items.Count > 0) d.SelectedIndex = 0;
    }

    /// <summary>
    /// True when the project's ship type contains "sail" anywhere, in any case.
    /// </summary>
    private bool IsSail => S(_proj?["ship_type"], "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The front-window option applies only to Area III in design category
    /// A or B; sailing projects leave the checkbox as it is.</summary>
    private void SyncFrontState()
    {
        // For sailing projects the front checkbox is left as loaded, and its row is not shown.
        if (IsSail) return;
        // A missing category is treated as "B". The value is trimmed and upper-cased, so " a "
        // counts as category A.
        var cat = S(_proj?["iso_design_category"], "B").Trim().ToUpperInvariant();
        var isArea3 = AreaKey() == "area_3";
        // Enabled only for Area III in a category starting with A or B. Elsewhere the checkbox
        // stays checked or unchecked as it was but cannot be changed, and its text says why.
        var frontA = isArea3 && (cat.StartsWith("A") || cat.StartsWith("B"));
        _front.Enabled = frontA;
        _front.Text = frontA ? "Front window / windscreen"
            : isArea3 ? "Front — no effect in category " + cat + " (Table 4 gives one Area III pressure for any position)"
            : "Front — Area III only";
    }
}
