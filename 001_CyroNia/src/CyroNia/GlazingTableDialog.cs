/*
 * Turns a project JSON node into a glazing schedule. BuildRows parses the node into the domain
 * model, runs the ISO glazing check once per pane and formats one string row each, and the dialog
 * shows those rows in a read-only grid. The rows can then be copied to the clipboard as
 * tab-separated text, or drawn into the active Rhino document as lines and text at a picked point,
 * on a layer that EnsureLayer creates when needed. DrawTable and AddText are static and take their
 * own row list, so they work without an open dialog. Heads, Props and ScheduleRow.Cells all share
 * one column order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using System.Text.Json.Nodes;
using EvvoVo.Core.Domain;
using EvvoVo.Core.Engine;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CyroNia;

/// <summary>
/// ShowModal returns true only after a table was inserted into the document; the Close button and
/// abort give false.
/// </summary>
public class GlazingTableDialog : Dialog<bool>
{
    /// <summary>
    /// One display line of the schedule; every value is already a formatted string, so the grid,
    /// the clipboard text and the drawn table all show identical text.
    /// </summary>
    public class ScheduleRow
    {
        public string No { get; set; } = "";
        public string Name { get; set; } = "";
        public string Dims { get; set; } = "";
        public string Opening { get; set; } = "";
        public string Area { get; set; } = "";
        public string Pressure { get; set; } = "";
        public string Material { get; set; } = "";
        public string Colour { get; set; } = "";
        public string TMono { get; set; } = "";
        public string TLam { get; set; } = "";
        public string BuildUp { get; set; } = "";
        public string Notes { get; set; } = "";

        /// <summary>
        /// Yields the values in the same order as Heads, which CopyTsv and DrawTable rely on to
        /// pair each value with its heading; a new array is built on every read.
        /// </summary>
        public string[] Cells => new[]
        {
            No, Name, Dims, Opening, Area, Pressure, Material, Colour, TMono, TLam, BuildUp, Notes
        };
    }

    private readonly List<ScheduleRow> _rows = new();

    // alongside the required thickness goes what the panel actually has, so the two
    // can be compared at a glance
    internal static readonly string[] Heads = {
        "ID", "Name", "Dimensions", "Max Clear Opening", "Area", "Pressure",
        "Material", "Color",
        "Required Monolithic Thickness (mm)",
        "Laminated Glass Thickness without PVB (mm)",
        "Actual Laminated Glass Thickness with PVB (mm)",
        "Notes"
    };
    /// <summary>
    /// Property names bound by TextBoxCell, indexed in step with Heads; the constructor reads
    /// Props[i] for every i below Heads.Length, so the two arrays must keep the same length and
    /// order.
    /// </summary>
    private static readonly string[] Props =
        { "No", "Name", "Dims", "Opening", "Area", "Pressure", "Material", "Colour", "TMono", "TLam", "BuildUp", "Notes" };

    public GlazingTableDialog(JsonNode proj)
    {
        Title = "Glazing schedule";
        Padding = 10;
        Resizable = true;
        MinimumSize = new Size(900, 420);

        // The grid's DataStore is this same list, so rows are built once here and the grid,
        // CopyTsv and Insert all read that one snapshot; later changes to the project node do not
        // show up.
        _rows.AddRange(BuildRows(proj));

        var grid = new GridView { DataStore = _rows, GridLines = GridLines.Both };
        for (int i = 0; i < Heads.Length; i++)
            grid.Columns.Add(new GridColumn
            {
                HeaderText = Heads[i],
                Editable = false,
                DataCell = new TextBoxCell(Props[i]),
            });

        var copy = new Button { Text = "Copy (TSV)", ToolTip = "Tab-separated — pastes into Excel or Word as a real table" };
        copy.Click += (s, e) => CopyTsv();
        var insert = new Button { Text = "Insert into document…" };
        // Close(true) only after a table was actually drawn; a cancelled point pick, no active
        // document or an empty schedule leaves the dialog open.
        insert.Click += (s, e) => { if (Insert()) Close(true); };
        var close = new Button { Text = "Close" };
        close.Click += (s, e) => Close(false);
        AbortButton = close;

        var layout = new DynamicLayout { Padding = 6, Spacing = new Size(8, 8) };
        layout.Add(grid, yscale: true);
        layout.AddRow(new Label
            {
                Text = $"{_rows.Count} pane(s). Required thicknesses are ISO 12216 §7; "
                     + "the build-up column is as specified, not calculated.",
                TextColor = Colors.Gray,
            });
        layout.AddRow(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items = { copy, insert, null, close }
            });
        Content = layout;
    }

    /// <summary>
    /// One line per <see cref="Glazing"/> with its required thickness(es) attached.
    /// </summary>
    /// <remarks>
    /// Laminated panes get <b>two</b> thickness columns: the monolithic equivalent from
    /// <c>detail["t_eq (monolithic) [mm]"]</c> and the engine's required value. If that
    /// key is missing for any reason the laminated number is just the engine's single
    /// required value.
    /// </remarks>
    internal static List<ScheduleRow> BuildRows(JsonNode proj)
    {
        var rows = new List<ScheduleRow>();
        Project m;
        // Any failure to parse the project yields an empty list rather than an exception, so the
        // dialog then simply shows zero panes.
        try { m = ProjectJson.FromJson(proj.ToJsonString()); }
        catch { return rows; }

        int no = 0;
        foreach (var g in m.Glazings)
        {
            no++;
            // Only the first result of the check is used; with none, both thickness cells stay
            // empty and Pressure is blank.
            var res = IsoGlazing.Check(m, g).FirstOrDefault();
            // A pane counts as laminated when Construction begins with "lam" in any case, so
            // "Laminated" and "LAM" both match, while a null Construction does not.
            bool lam = (g.Construction ?? "").StartsWith("lam", StringComparison.OrdinalIgnoreCase);

            string tMono = "", tLam = "";
            if (res != null)
            {
                if (lam && res.Detail.TryGetValue("t_eq (monolithic) [mm]", out var teq))
                {
                    // the engine's required thickness is the laminated *build* term;
                    // the equivalent monolithic is what gives the pane its strength
                    tMono = F(teq);
                    tLam = F(res.Required);
                }
                else
                {
                    // A monolithic pane, or a laminated one without the equivalent-thickness
                    // entry: the required value fills TMono, and TLam repeats it for laminated
                    // panes or shows "-" otherwise. For example, a monolithic pane requiring 6.5
                    // gives TMono "6.50" and TLam "-".
                    tMono = F(res.Required);
                    tLam = lam ? F(res.Required) : "-";
                }
            }

            rows.Add(new ScheduleRow
            {
                No     = no.ToString(CultureInfo.InvariantCulture),
                Name   = string.IsNullOrWhiteSpace(g.Name) ? "-" : g.Name,
                Dims   = Dim(g.OuterBMm, g.OuterAMm),
                Opening= Dim(g.BMm, g.AMm),
                Area   = AreaLabel(g.Area),
                Pressure = res?.Pressure?.ToString("0.#", CultureInfo.InvariantCulture) ?? "",
                Material = g.Material ?? "",
                Colour   = g.Colour ?? "",
                TMono  = tMono,
                TLam   = tLam,
                BuildUp= string.IsNullOrWhiteSpace(g.BuildUp) ? "-" : g.BuildUp,
                Notes  = string.IsNullOrWhiteSpace(g.Notes) ? "-" : g.Notes,
            });
        }
        return rows;
    }

    /// <summary>
    /// Detail values arrive as object; a boxed double gets the same two-decimal invariant format as
    /// the double overload, anything else its own ToString, and null an empty string.
    /// </summary>
    private static string F(object o) => o is double d
        ? d.ToString("0.00", CultureInfo.InvariantCulture)
        : o?.ToString() ?? "";

    private static string F(double d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Width then height, each to one decimal: 1200 and 800 give "1200x800". A height of zero or
    /// less marks a round pane, so 300 and 0 give "Ø 300", and both zero or less give "-".
    /// </summary>
    private static string Dim(double b, double a) =>
        b <= 0 && a <= 0 ? "-"
        : a <= 0 ? "Ø " + b.ToString("0.#", CultureInfo.InvariantCulture)
        : $"{b.ToString("0.#", CultureInfo.InvariantCulture)}x{a.ToString("0.#", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Matches zone keys ignoring case; unknown keys are shown unchanged in their original case,
    /// and null becomes an empty string.
    /// </summary>
    private static string AreaLabel(string key) => (key ?? "").ToLowerInvariant() switch
    {
        "area_1"  => "I",
        "area_2a" => "IIa",
        "area_2b" => "IIb",
        "area_3"  => "III",
        "area_4"  => "IV",
        _ => key ?? "",
    };

    /// <summary>
    /// Builds a header line from Heads, then one tab-joined line per row, and puts the text on the
    /// clipboard; a failure is reported on the Rhino command line instead of being thrown.
    /// </summary>
    private void CopyTsv()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join("\t", Heads));
        foreach (var r in _rows)
            sb.AppendLine(string.Join("\t", r.Cells));
        try
        {
            new Clipboard { Text = sb.ToString() };
            RhinoApp.WriteLine(
                $"Glazing schedule copied — {_rows.Count} row(s), tab separated.");
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Copy failed: " + ex.Message);
        }
    }

    private bool Insert()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || _rows.Count == 0) return false;

        // The dialog is hidden so the user can pick in the viewport, and the finally block shows
        // it again whether the pick succeeds, is cancelled or throws.
        Visible = false;
        Point3d origin;
        try
        {
            var gp = new Rhino.Input.Custom.GetPoint();
            gp.SetCommandPrompt("Top-left corner of the glazing schedule");
            if (gp.Get() != Rhino.Input.GetResult.Point) return false;
            origin = gp.Point();
        }
        finally { Visible = true; }

        // UnitScale gives metres per model unit, so dividing 0.010 by it yields 10 mm in model
        // units. In a millimetre model the factor is 0.001 and h becomes 10; in a metre model h
        // becomes 0.01.
        double ms = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters);
        double h = 0.010 / ms;                                // 10 mm text
        int layer = EnsureLayer(doc, "Valvivel::Glazing schedule");

        DrawTable(doc, origin, _rows, h, layer);
        doc.Views.Redraw();
        RhinoApp.WriteLine(
            $"Inserted glazing schedule — {_rows.Count} row(s) on layer \"Valvivel::Glazing schedule\".");
        return true;
    }

    /// <summary>
    /// Draws the table. Returns {width, height} in model units so the caller can lay
    /// things alongside it. When <paramref name="ids"/> is supplied every object
    /// created is recorded in it, so the table can be handled as one piece.
    /// </summary>
    internal static double[] DrawTable(RhinoDoc doc, Point3d origin, List<ScheduleRow> rows, double h, int layer,
        List<Guid> ids = null)
    {
        // Nothing is drawn for a missing document or an empty list, and the size returned is then
        // {0, 0}.
        if (doc == null || rows == null || rows.Count == 0) return new double[2];
        // Rows are 1.8 text heights tall and cells are padded by 0.6 heights on each side; with h
        // = 10 a row is 18 units and the padding is 6.
        double rowH = h * 1.8;
        double pad = h * 0.6;
        var style = doc.DimStyles.Current;
        var attr = new ObjectAttributes { LayerIndex = layer };

        void Keep(Guid id) { if (ids != null && id != Guid.Empty) ids.Add(id); }

        // text is measured with an unplaced scratch entity at the real height
        double TextW(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            try
            {
                var te = TextEntity.Create(s, Plane.WorldXY, style, false, 0, 0);
                te.TextHeight = h;
                var b = te.GetBoundingBox(true);
                if (b.IsValid && (b.Max.X - b.Min.X) > 0) return b.Max.X - b.Min.X;
            }
            catch { }
            // When measuring throws or gives no width, the width is estimated as three quarters of
            // the text height per character.
            return s.Length * h * 0.75;
        }

        // Text is placed at the vertical middle of row ri, with rows counting downward from
        // origin.Y and row 0 as the header, and inset by pad from the column's left edge.
        void Cell(int ri, int ci, double cx, string text) =>
            Keep(AddText(doc, text, new Point3d(cx + pad, origin.Y - (ri + 0.5) * rowH, origin.Z), h, attr, style));

        var colW = new double[Heads.Length];
        // Each column is as wide as its widest text, heading included, plus padding on both sides.
        for (int ci = 0; ci < Heads.Length; ci++)
        {
            double w = TextW(Heads[ci]);
            foreach (var r in rows)
            {
                var cs = r.Cells;
                if (ci < cs.Length)
                {
                    double iw = TextW(cs[ci]);
                    if (iw > w) w = iw;
                }
            }
            colW[ci] = w + 2 * pad;
        }
        double totalW = colW.Sum();
        // One extra row holds the headings: three panes give four rows, hence five horizontal
        // rules and, at h = 10, a height of 72.
        int rowsTotal = rows.Count + 1;

        // ruling lines go on the same layer as their text, because the host may
        // have hidden that layer — everything then comes and goes as one
        for (int i = 0; i <= rowsTotal; i++)
        {
            double y = origin.Y - i * rowH;
            Keep(doc.Objects.AddLine(
                new Line(new Point3d(origin.X, y, origin.Z), new Point3d(origin.X + totalW, y, origin.Z)), attr));
        }
        double x = origin.X;
        // Heads.Length + 1 vertical rules are drawn: one at the left edge and one after each
        // column.
        for (int i = 0; i <= Heads.Length; i++)
        {
            Keep(doc.Objects.AddLine(
                new Line(new Point3d(x, origin.Y, origin.Z), new Point3d(x, origin.Y - rowsTotal * rowH, origin.Z)), attr));
            if (i < Heads.Length) x += colW[i];
        }

        x = origin.X;
        for (int c = 0; c < Heads.Length; c++)
        {
            Cell(0, c, x, Heads[c]);
            for (int r = 0; r < rows.Count; r++)
            {
                var cs = rows[r].Cells;
                Cell(r + 1, c, x, c < cs.Length ? cs[c] : "");
            }
            x += colW[c];
        }

        // Width and height in model units; the table extends to the right of and downward from
        // origin.
        return new[] { totalW, rowsTotal * rowH };
    }

    /// <summary>
    /// Text through a scratch <see cref="TextEntity"/> so vertical alignment works; if
    /// that cannot be placed, plain text is added a little below the anchor instead.
    /// </summary>
    internal static Guid AddText(RhinoDoc doc, string s, Point3d at, double h, ObjectAttributes attr,
        DimensionStyle style, bool centre = false)
    {
        // Empty text creates nothing and returns Guid.Empty, which DrawTable's Keep skips.
        if (doc == null || string.IsNullOrEmpty(s)) return Guid.Empty;
        try
        {
            var te = TextEntity.Create(s, new Plane(at, Vector3d.ZAxis), style, false, 0, 0);
            if (te != null)
            {
                te.TextHeight = h;
                te.TextVerticalAlignment = TextVerticalAlignment.Middle;
                te.TextHorizontalAlignment = centre ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Left;
                var id = doc.Objects.AddText(te, attr);
                if (id != Guid.Empty) return id;
            }
        }
        catch { }
        // The fallback text uses a fixed Arial font and no alignment setting, and is lowered by
        // 0.35 of its height from the anchor.
        var plane = new Plane(new Point3d(at.X, at.Y - 0.35 * h, at.Z), Vector3d.ZAxis);
        return doc.Objects.AddText(s, plane, h, "Arial", false, false, attr);
    }

    /// <summary>
    /// Returns the index of the layer at a "::"-separated path, creating each missing level under
    /// the one before it. For "A::B" with neither present, A is added at top level and B as its
    /// child, and B's index is returned; an existing full path is returned at once.
    /// </summary>
    internal static int EnsureLayer(RhinoDoc doc, string path)
    {
        int idx = doc.Layers.FindByFullPath(path, -1);
        if (idx >= 0) return idx;
        var parts = path.Split(new[] { "::" }, StringSplitOptions.None);
        int parentId = -1;
        string acc = null;
        foreach (var p in parts)
        {
            acc = acc == null ? p : acc + "::" + p;
            int existing = doc.Layers.FindByFullPath(acc, -1);
            if (existing < 0)
            {
                var lay = new Layer { Name = p };
                // ParentLayerId needs the parent's Id, so the index kept from the previous level
                // is looked up in the layer table.
                if (parentId >= 0) lay.ParentLayerId = doc.Layers[parentId].Id;
                existing = doc.Layers.Add(lay);
            }
            parentId = existing;
        }
        return parentId;
    }
}
