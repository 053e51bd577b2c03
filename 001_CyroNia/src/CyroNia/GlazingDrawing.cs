using System.Drawing;
using System.Text.Json.Nodes;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace CyroNia;

/// <summary>
/// Draws the project's windows in the model as a <b>window plan</b>.
///
/// Every Glazing row whose link turns up in this model is projected into the view it faces —
/// starboard side, port side, forward view, aft view or deck plan — and tagged with its row number,
/// so the number on the drawing is the number in the table. A window whose link does not turn up is
/// left out and named. Hull / superstructure geometry picked by the user is drawn behind the windows
/// on a grey layer, and the draught waterline is drawn across the elevations.
///
/// The views are laid out in rows below the project's glazing table (the sides, then the end views
/// side by side, then the plan). The whole drawing is framed by an A4 sheet, portrait or landscape,
/// whichever needs the smaller standard 1:N scale, with a title block giving the project, the date,
/// the standard and the scale.
/// </summary>
internal static class GlazingDrawing
{
    public static void Generate(JsonNode proj, JsonArray glz)
    {
        const string LayerPath = "Valvivel::Glazing plan";
        const string GroupName = "Glazing plan";
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is null)
            return;
        if (glz is null || glz.Count == 0)
        {
            RhinoApp.WriteLine("Valvivel Scantling: no glazing defined — add windows on the Glazing tab first.");
            return;
        }
        double toM = RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters);
        double L = GetD(proj?["vessel"]?["L"], 0), T = GetD(proj?["vessel"]?["T"], 0);
        // toM is metres per model unit, so metres divided by toM give model units. With L = 12 m,
        // OriginX = 0 and a millimetre model, midX = 6 / 0.001 = 6000.
        double midX = toM > 0 ? (0.5 * L + ScantlingPanel.OriginX) / toM : 0; // centre-line, model units

        // ---- windows: the linked object's extent and where the object is
        var wins = new List<Win>();
        var missing = new List<string>();
        for (int idx = 0; idx < glz.Count; idx++)
        {
            string name = Str(glz[idx]?["name"]);
            RhinoObject? obj = FindLinked(doc, name);
            // A row with no name is reported by its 1-based row number.
            if (obj is null) { missing.Add(string.IsNullOrEmpty(name) ? "#" + (idx + 1) : name); continue; }
            var outline = Outline(obj.Geometry);
            if (outline.Count == 0) { missing.Add(name); continue; }
            BoundingBox bb = BBox(outline);
            // The number stays the 1-based table row even when earlier rows are missing, so
            // drawing and table agree.
            var w = new Win { No = idx + 1, Name = name, World = outline };
            w.View = Classify(AxisWeights(obj.Geometry, bb), bb.Center, midX);
            wins.Add(w);
        }
        if (wins.Count == 0)
        {
            RhinoApp.WriteLine("Valvivel Scantling: none of the windows is linked to an object in this model, "
                + "so there is nothing to project. Link them on the Glazing tab (Select linked object) first.");
            return;
        }

        // ---- optional backdrop: the hull (and superstructure) the windows sit on
        var backdrop = new List<GeometryBase>();
        var pick = new GetObject();
        pick.SetCommandPrompt("Select hull / superstructure geometry for the views (Enter for windows only)");
        pick.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion | ObjectType.Mesh;
        pick.SubObjectSelect = false; pick.AcceptNothing(true); pick.EnablePreSelect(false, true);
        // Any count is accepted. Enter returns Nothing, which gives windows only. Cancel stops
        // here, before anything has been added to the document.
        GetResult pr = pick.GetMultiple(0, 0);
        if (pr == GetResult.Cancel) { RhinoApp.WriteLine("Window plan cancelled."); return; }
        if (pr == GetResult.Object)
            for (int i = 0; i < pick.ObjectCount; i++)
            {
                GeometryBase? g = pick.Object(i).Geometry();
                if (g is not null) backdrop.Add(g);
            }

        // ---- one drawing per view, in the order a yard reads them: the sides first, then the bow and
        // the stern, then the plan. A view with no window is skipped; each window is drawn in the one
        // view it faces.
        var views = new[] { ViewKind.Stbd, ViewKind.Port, ViewKind.Fwd, ViewKind.Aft, ViewKind.Plan };
        var sheets = new List<Sheet>();
        foreach (ViewKind v in views)
        {
            List<Win> mine = wins.Where(q => q.View == v).ToList();
            if (mine.Count == 0) continue;
            Plane pl = PlaneOf(v);
            // The right-hand factor is applied first. The curve is flattened onto the view plane,
            // then the plane is mapped onto WorldXY, so every projected curve lies at z = 0 with
            // the view's horizontal along X.
            Transform fix = Transform.PlaneToPlane(pl, Plane.WorldXY) * Transform.PlanarProjection(pl);
            var sh = new Sheet { Kind = v };
            foreach (Win w in mine)
            {
                var curves = new List<Curve>();
                foreach (Curve wc in w.World)
                {
                    // The curve is duplicated because Transform changes it in place, and the
                    // window's world curves must stay untouched.
                    Curve? c = wc.DuplicateCurve();
                    if (c is not null && c.Transform(fix)) curves.Add(c);
                }
                if (curves.Count == 0) continue;
                sh.Windows.AddRange(curves);
                BoundingBox bb = BBox(curves);
                // the tag is sized from the pane's shorter side
                sh.Tags.Add(new Tag { No = w.No, Name = w.Name, At = bb.Center,
                    HalfMin = 0.5 * Math.Min(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) });
            }
            foreach (GeometryBase g in backdrop)
                foreach (Curve b in VisibleOutline(g, -pl.Normal))   // the viewer looks against the plane's normal
                    if (b.Transform(fix)) sh.Back.Add(b);
            // A view whose windows all failed to project is skipped even when it has backdrop
            // curves.
            if (sh.Windows.Count == 0) continue;
            sh.Box = BBox(sh.Windows.Concat(sh.Back).ToList());
            // the waterline across a vertical-plane view, so the yard can see how much of each pane is
            // above the water: draught + BaselineZ, in model units, with a label; its extent lands in Box.
            if (sh.Kind != ViewKind.Plan && T > 0 && sh.Box.IsValid)
            {
                // Projected elevations carry world Z as their Y. With T = 1.2 m, BaselineZ = 0 and
                // millimetres, the line sits at y = 1200.
                double wy = (T + ScantlingPanel.BaselineZ) / toM;
                double over = 0.03 * (sh.Box.Max.X - sh.Box.Min.X);
                var wl = new Line(new Point3d(sh.Box.Min.X - over, wy, 0), new Point3d(sh.Box.Max.X + over, wy, 0));
                NurbsCurve? wlc = wl.ToNurbsCurve();
                if (wlc is not null)
                {
                    sh.Marks.Add(wlc);
                    sh.Notes.Add(new KeyValuePair<Point3d, string>(new Point3d(sh.Box.Min.X - over, wy, 0),
                        "Waterline @ draft  T = " + T.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m"));
                    // The box is widened by the waterline so that the row layout makes room for
                    // it. The label's text is not part of the box.
                    sh.Box = BBox(sh.Windows.Concat(sh.Back).Concat(sh.Marks).ToList());
                }
            }
            sheets.Add(sh);
        }
        if (sheets.Count == 0) { RhinoApp.WriteLine("Nothing projected."); return; }

        // ---- the views in rows: starboard, port, the end views side by side, the plan. The widest
        // row sets the text height and the gaps.
        double longest = 0;
        var rows = new List<List<Sheet>>();
        void Row(params ViewKind[] kinds)
        {
            var row = sheets.Where(s => kinds.Contains(s.Kind)).ToList();
            if (row.Count > 0) rows.Add(row);
        }
        Row(ViewKind.Stbd);                    // vertical sides
        Row(ViewKind.Port);
        Row(ViewKind.Fwd, ViewKind.Aft);       // end views below the vertical sides
        Row(ViewKind.Plan);                    // plan, on its own below
        foreach (List<Sheet> row in rows)
        {
            double wide = row.Sum(q => q.Box.Max.X - q.Box.Min.X);
            // This allows for the 0.1·longest gap placed between views in a row. For example,
            // views 4000 and 3000 wide count as 7700.
            if (row.Count > 1) wide *= 1 + 0.10 * (row.Count - 1);
            if (wide > longest) longest = wide;
        }
        if (longest <= 0) { RhinoApp.WriteLine("Projected geometry is degenerate."); return; }
        // For example, longest = 13000 gives h = 100 and gap = max(780, 800) = 800.
        double h = longest / 130.0;                // text height ≈ 1/130 of the view
        double gap = Math.Max(0.06 * longest, 8 * h);

        var pt = new GetPoint();
        pt.SetCommandPrompt("Top-left corner of the window plan");
        if (pt.Get() != GetResult.Point) { RhinoApp.WriteLine("Window plan cancelled."); return; }
        Point3d org = pt.Point();

        int lw = LayerFor(doc, LayerPath + "::Windows", Color.FromArgb(0, 90, 180));
        int lbk = LayerFor(doc, LayerPath + "::Background", Color.FromArgb(150, 150, 150));
        int lan = LayerFor(doc, LayerPath + "::Annotation", Color.FromArgb(30, 30, 30));
        int lsk = LayerFor(doc, LayerPath + "::Waterline", Color.FromArgb(0, 150, 200));
        var aWin = new ObjectAttributes { LayerIndex = lw };
        var aBk = new ObjectAttributes { LayerIndex = lbk };
        var aText = new ObjectAttributes { LayerIndex = lan };
        var aSk = new ObjectAttributes { LayerIndex = lsk };
        double z = org.Z;
        var added = new List<Guid>();
        DimensionStyle style = doc.DimStyles.Current;

        // ---- the project's glazing table, the same rows as the Glazing tab's table, above the views
        var rowsT = GlazingTableDialog.BuildRows(proj);
        double dy = org.Y;
        if (rowsT.Count > 0)
        {
            double[] sz = GlazingTableDialog.DrawTable(doc,
                new Point3d(org.X, dy, z), rowsT, h, lan, added);
            // sz[1] is taken as the table's drawn height. The views start one gap below it.
            dy -= sz[1] + gap;
        }

        // ---- one row of views at a time, each beneath the last, its views side by side; every
        // primitive of a view is moved into place by one translation.
        double colLeft = org.X;
        foreach (List<Sheet> row in rows)
        {
            double rowH = row.Max(q => q.Box.Max.Y - q.Box.Min.Y);
            double rowTop = dy;
            double left = colLeft;
            foreach (Sheet sh in row)
            {
                // the view's top-left corner, taken to the row's top-left
                var shift = Transform.Translation(left - sh.Box.Min.X,
                                                  rowTop - sh.Box.Max.Y, z);

                foreach (Curve c in sh.Back)
                    if (c.Transform(shift)) { Guid g = doc.Objects.AddCurve(c, aBk); if (g != Guid.Empty) added.Add(g); }
                foreach (Curve c in sh.Marks)
                    if (c.Transform(shift)) { Guid g = doc.Objects.AddCurve(c, aSk); if (g != Guid.Empty) added.Add(g); }
                foreach (Curve c in sh.Windows)
                    if (c.Transform(shift)) { Guid g = doc.Objects.AddCurve(c, aWin); if (g != Guid.Empty) added.Add(g); }
                foreach (var na in sh.Notes)
                {
                    // The note's text sits 0.9h above the left end of the waterline.
                    Point3d p = na.Key; p.Transform(shift);
                    AddText(na.Value, p.X, p.Y + 0.9 * h, h);
                }
                double viewW = sh.Box.Max.X - sh.Box.Min.X;
                // each tag is a disc centred on its pane, shrunk to fit a small pane, with the number inside
                foreach (Tag tg in sh.Tags)
                {
                    Point3d ct = tg.At; ct.Transform(shift);
                    // With h = 100 and a 300 x 800 pane, HalfMin = 150, so the radius is 120 and
                    // the number height is 100. A 40-wide pane gets radius 18 and has no disc,
                    // since 18 < 35, but it still gets a 25.2-high number.
                    double mark = Math.Min(1.2 * h, 0.9 * tg.HalfMin);  // disc radius
                    double gapno = Math.Min(h, 1.4 * mark);             // number height
                    if (mark > 0.35 * h)
                    {
                        var disc = new Circle(new Plane(ct, Vector3d.ZAxis), mark);
                        Guid gm = doc.Objects.AddCircle(disc, aText);
                        if (gm != Guid.Empty) added.Add(gm);
                    }
                    AddText(tg.No.ToString(System.Globalization.CultureInfo.InvariantCulture), ct.X, ct.Y, gapno, true);
                }
                AddText(TitleOf(sh.Kind), left, rowTop - rowH - 2.2 * h, 1.5 * h);   // view title
                left += viewW + 0.1 * longest;
            }
            // This drops by the row's height, plus the title at 2.2h below it with its 1.5h text,
            // plus the gap.
            dy = rowTop - rowH - 3 * h - gap;                  // next row below this one's titles
        }

        // ---- title block: scale bar + scale + date + standard, all at the sheet's scale
        BoundingBox ext = BoundingBox.Unset;
        bool any = false;
        foreach (Guid g in added)
        {
            // The extent covers everything added so far, including the glazing table. The title
            // block and frame come later.
            BoundingBox eb = doc.Objects.Find(g)?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
            if (!eb.IsValid) continue;
            if (!any) { ext = eb; any = true; } else ext.Union(eb);
        }
        // If nothing added has a valid box, a flat strip as wide as the widest row from the picked
        // corner stands in.
        if (!any) ext = new BoundingBox(org, new Point3d(org.X + longest, org.Y, z));

        // the drawing is fitted to the printable area of A4 (277 x 190 mm) both ways round; the
        // orientation that needs the smaller N wins, and N is rounded up to a standard 1:N.
        double extW = ext.Max.X - ext.Min.X;
        double extH = ext.Max.Y - ext.Min.Y;
        // Paper metres divided by toM give model units per A4 printable side at 1:1. In a
        // millimetre model with a 20000 x 9000 drawing, NL = max(72.2, 47.4) = 72.2 and NS =
        // max(105.3, 32.5) = 105.3, so landscape at 1:100 wins.
        double landW = 0.277 / toM, landH = 0.190 / toM;       // landscape, model units per paper metre
        double portW = 0.190 / toM, portH = 0.277 / toM;       // portrait
        double NL = Math.Max(extW / landW, extH / landH);      // N that fits A4 landscape
        double NS = Math.Max(extW / portW, extH / portH);      // N that fits A4 portrait
        // On a tie, portrait is chosen.
        bool portrait = NS <= NL;
        // The fit uses the 277 x 190 printable area, but the frame drawn is the full 210 x 297
        // sheet, so the drawing sits inside with a margin.
        double hh = (portrait ? 0.210 : 0.297) / toM;          // A4 width
        double ss = (portrait ? 0.297 : 0.210) / toM;          // A4 height
        double sc = StandardScale(portrait ? NS : NL);         // the clean 1:N
        double hw = hh * sc, hs = ss * sc;                     // A4 sheet size, model units
        // the sheet frame, centred on the drawing
        var dc = ext.Center;
        double x0 = dc.X - 0.5 * hw, x1 = dc.X + 0.5 * hw;
        double y0 = dc.Y - 0.5 * hs, y1 = dc.Y + 0.5 * hs;
        int lsh = LayerFor(doc, LayerPath + "::Sheet", Color.FromArgb(0, 0, 0));
        var aSh = new ObjectAttributes { LayerIndex = lsh };
        PolylineCurve? frame = new Polyline(new[] { new Point3d(x0, y0, z), new Point3d(x1, y0, z),
            new Point3d(x1, y1, z), new Point3d(x0, y1, z), new Point3d(x0, y0, z) }).ToPolylineCurve();
        if (frame is not null)
        {
            Guid gf = doc.Objects.AddCurve(frame, aSh);
            if (gf != Guid.Empty) added.Add(gf);
        }

        string project = Str(proj?["vessel"]?["name"]);
        if (string.IsNullOrWhiteSpace(project)) project = Str(proj?["report_project_no"]);
        if (string.IsNullOrWhiteSpace(project)) project = "PROJECT";
        // The block is never wider than 55% of the sheet.
        double t1 = 2.2 * h, barL = Math.Min(42 * h, 0.55 * hw);
        // For example, in a millimetre model at 1:100, 8 paper mm is 800 model units.
        double margin = Paper(8);                       // title-block margin in paper mm
        // The title block is four rows of height t1, inset by the margin from the frame's
        // lower-right corner. by1 is its top line.
        double bx = x1 - margin - barL, by1 = y0 + margin + 4 * t1;
        for (int i = 0; i <= 4; i++)                                    // four rows, hairline box
        {
            Guid gb = doc.Objects.AddLine(new Line(new Point3d(bx, by1 - i * t1, z),
                                                   new Point3d(bx + barL, by1 - i * t1, z)), aText);
            if (gb != Guid.Empty) added.Add(gb);
        }
        foreach (double x in new[] { bx, bx + barL })
        {
            Guid gv = doc.Objects.AddLine(new Line(new Point3d(x, by1, z),
                                                   new Point3d(x, by1 - 4 * t1, z)), aText);
            if (gv != Guid.Empty) added.Add(gv);
        }
        double tx = 0.6 * h;
        AddText(project.ToUpperInvariant(), bx + tx, by1 - 0.5 * t1, 1.25 * h);
        AddText("WINDOW PLAN", bx + tx, by1 - 1.5 * t1, 1.25 * h);
        DateTime now = DateTime.Now;
        AddText(now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + "     ISO 12216",
            bx + tx, by1 - 2.5 * t1, 0.95 * h);
        AddText(ScaleLabel(sc) + (portrait ? "     A4 210 x 297" : "     A4 297 x 210"),
            bx + tx, by1 - 3.5 * t1, 0.95 * h);

        if (added.Count > 0)
        {
            // A minute-resolution stamp keeps successive runs' groups apart.
            int gi = doc.Groups.Add(GroupName + " " + DateTime.Now.ToString("yyyyMMdd-HHmm"));
            if (gi >= 0) foreach (Guid g in added) doc.Groups.AddToGroup(gi, g);
        }
        doc.Views.Redraw();
        RhinoApp.WriteLine($"Window plan drawn — {wins.Count} window(s) in {sheets.Count} " +
            $"view(s) ({string.Join(", ", sheets.Select(k => TitleOf(k.Kind).ToLowerInvariant()))}) " +
            $"on A4 {(portrait ? "portrait" : "landscape")}, {ScaleLabel(sc).ToLowerInvariant()}, " +
            "layer \"" + LayerPath + "\".");
        if (missing.Count > 0)
            RhinoApp.WriteLine("  not drawn (no linked object in this model): " + string.Join(", ", missing));

        // Every text's id goes into added, so the text joins the group and, before the extent is
        // taken, counts towards it.
        void AddText(string s, double x, double y, double th, bool centre = false)
        {
            Guid b = GlazingTableDialog.AddText(doc, s, new Point3d(x, y, z), th, aText, style, centre);
            if (b != Guid.Empty) added.Add(b);
        }

        // paper millimetres on the sheet, in model units at the sheet's scale
        double Paper(double paperMm) => paperMm * 0.001 / toM * sc;
    }

    private enum ViewKind { Stbd, Port, Fwd, Aft, Plan }

    private class Tag
    {
        public int No;
        public string Name = "";
        public Point3d At;
        public double HalfMin;
    }

    private class Win
    {
        public int No;
        public string Name = "";
        public ViewKind View;
        public List<Curve> World = new();
    }

    private class Sheet
    {
        public ViewKind Kind;
        public BoundingBox Box;
        public List<Curve> Windows = new();
        public List<Curve> Back = new();
        public List<Curve> Marks = new();
        public List<Tag> Tags = new();
        public List<KeyValuePair<Point3d, string>> Notes = new();
    }

    private static string TitleOf(ViewKind v) => v switch
    {
        ViewKind.Stbd => "STARBOARD SIDE",       // starboard side
        ViewKind.Port => "PORT SIDE",            // port side
        ViewKind.Fwd => "FORWARD VIEW",          // front elevation
        ViewKind.Aft => "AFT VIEW",              // aft elevation
        _ => "DECK PLAN",                        // plan from above
    };

    // World -> the view plane: the side views look along Y, the end views along X, the plan along Z.
    private static Plane PlaneOf(ViewKind v) => v switch
    {
        ViewKind.Stbd => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis),    // side elevation
        ViewKind.Port => new Plane(Point3d.Origin, -Vector3d.XAxis, Vector3d.ZAxis), // other side
        ViewKind.Fwd => new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis),  // forward view
        ViewKind.Aft => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis),  // aft view
        _ => Plane.WorldXY,                                                  // plan view
    };

    // --- geometry --------------------------------------------------------------

    private static List<Curve> Outline(GeometryBase g)
    {
        var list = new List<Curve>();
        if (g is null) return list;
        switch (g)
        {
            case Curve c:
                { Curve? d = c.DuplicateCurve(); if (d is not null) list.Add(d); break; }
            case Brep b:
                {
                    // Only outer naked edges are taken. A closed brep has none, so all its edges
                    // are used instead.
                    Curve[] naked = b.DuplicateNakedEdgeCurves(true, false);
                    if (naked is not null && naked.Length > 0) list.AddRange(naked);
                    else foreach (BrepEdge ed in b.Edges) { Curve? d = ed.DuplicateCurve(); if (d is not null) list.Add(d); }
                    break;
                }
            case Extrusion e:
                {
                    Brep? b = e.ToBrep();
                    if (b is not null) list.AddRange(Outline(b));
                    break;
                }
            case Surface s:
                {
                    Brep? b = s.ToBrep();
                    if (b is not null) list.AddRange(Outline(b));
                    break;
                }
            case Mesh m:
                {
                    Polyline[]? naked = m.GetNakedEdges();
                    if (naked is not null) foreach (Polyline pl in naked)
                        { PolylineCurve? d = pl.ToPolylineCurve(); if (d is not null) list.Add(d); }
                    break;
                }
        }
        return list;
    }

    // Visible outline: a hull is mostly full-span surfaces whose naked edges alone give little in a
    // pure side or end view. An edge is kept where its faces turn from facing the view to facing away
    // (the silhouette), where it is a crease between two visible faces, or where it borders an open
    // sheet on its visible side. Anything that is not a Brep, Extrusion or Surface falls back to Outline.
    private static List<Curve> VisibleOutline(GeometryBase g, Vector3d view)
    {
        if (g is null) return new List<Curve>();
        Brep? b = g as Brep;
        if (b is null && g is Extrusion e) b = e.ToBrep();
        if (b is null && g is Surface s) b = s.ToBrep();
        if (b is null) return Outline(g);
        view.Unitize();
        var list = new List<Curve>();
        foreach (BrepEdge edge in b.Edges)
        {
            int[] fi = edge.AdjacentFaces();
            if (fi is null || fi.Length == 0) continue;
            Point3d m;
            // This falls back to the start point if the length evaluation throws.
            try { m = edge.PointAtNormalizedLength(0.5); } catch { m = edge.PointAtStart; }
            var normals = new List<Vector3d>();
            foreach (int fidx in fi)
            {
                if (fidx < 0 || fidx >= b.Faces.Count) continue;
                BrepFace face = b.Faces[fidx];
                Vector3d n; double u, v;
                if (face.ClosestPoint(m, out u, out v)) n = face.NormalAt(u, v);
                else n = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                // The normal is flipped so that it follows the face's orientation within the brep
                // rather than the underlying surface's.
                if (face.OrientationIsReversed) n.Reverse();
                n.Unitize();
                if (n.IsValid) normals.Add(n);
            }
            if (normals.Count == 0) continue;
            bool front = false, back = false;
            foreach (Vector3d n in normals)
            {
                // The view vector points away from the viewer, so a face turned towards the viewer
                // has a negative dot product. Faces within ±0.1 of edge-on count as both front and
                // back, so a single grazing face makes its edge a silhouette.
                double d = n * view;
                if (d < 0.1) front = true;
                if (d > -0.1) back = true;
            }
            bool vis;
            if (normals.Count == 1) vis = front;            // open sheet: its visible face
            else if (front && back) vis = true;             // silhouette
            else if (front) vis = normals[0] * normals[1] < 0.94;   // a crease between two visible faces
            else vis = false;
            if (vis)
            {
                Curve? c = edge.DuplicateCurve();
                if (c is not null) list.Add(c);
            }
        }
        return list;
    }

    private static BoundingBox BBox(List<Curve> cs)
    {
        var bb = BoundingBox.Unset; bool any = false;
        foreach (Curve? c in cs)
        {
            if (c is null) continue;
            BoundingBox b = c.GetBoundingBox(true);
            if (!b.IsValid) continue;
            if (!any) { bb = b; any = true; } else bb.Union(b);
        }
        return bb;
    }

    // The direction a window faces, as the summed absolute normals of its faces, a brep's each weighted
    // by its area: a pane's broad faces lie across one axis, so that axis dominates.
    private static Vector3d AxisWeights(GeometryBase g, BoundingBox bb)
    {
        var w = Vector3d.Zero;
        switch (g)
        {
            case Brep b:
                foreach (BrepFace f in b.Faces)
                {
                    Vector3d n = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid);
                    // Absolute normals keep opposite faces from cancelling. For a 1000 x 800 x 10
                    // pane in XZ, the two 0.8 m² faces give Y about 1.6, against a few hundredths
                    // from the thin edges.
                    w += Abs(n) * (AreaMassProperties.Compute(f.DuplicateFace(false))?.Area ?? 0);
                }
                break;
            case Extrusion e:
                {
                    Brep? b = e.ToBrep();
                    if (b is not null) foreach (BrepFace f in b.Faces)
                            { Vector3d n = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid); w += Abs(n) * (AreaMassProperties.Compute(f.DuplicateFace(false))?.Area ?? 0); }
                    break;
                }
            case Surface s:
                { Vector3d n = s.NormalAt(s.Domain(0).Mid, s.Domain(1).Mid); w = Abs(n); break; }
            case Curve c:
                {
                    // The 0.01 planarity tolerance is in model units.
                    if (c.TryGetPlane(out Plane pl, 0.01)) w = Abs(pl.Normal);
                    break;
                }
            case Mesh m:
                {
                    m.FaceNormals.ComputeFaceNormals();
                    // Mesh faces are not area-weighted, so each face counts once.
                    for (int i = 0; i < m.FaceNormals.Count; i++) w += Abs(new Vector3d(m.FaceNormals[i]));
                    break;
                }
        }
        if (w.Length > 1e-9) return w;
        // otherwise the bounding box decides: the axis the pane is thinnest in is its normal
        if (!bb.IsValid) return new Vector3d(0, 1, 0);
        double wx = bb.Max.X - bb.Min.X, wy = bb.Max.Y - bb.Min.Y, wz = bb.Max.Z - bb.Min.Z;
        // On equal thickness, end view wins over side view, and side view over plan.
        if (wx <= wy && wx <= wz) return new Vector3d(1, 0, 0);    // end view
        if (wy <= wx && wy <= wz) return new Vector3d(0, 1, 0);    // side view
        return new Vector3d(0, 0, 1);                           // plan: lying flat
    }

    // The smallest standard N (1, 2, 2.5 or 5 times a power of ten) that is not below the one needed.
    private static double StandardScale(double need)
    {
        // A need of zero, a negative need or NaN gives 1:1. Needs beyond 5·10^5 come back
        // unrounded. For example, 72.2 gives 100, and 0.3 gives 0.5, which is labelled "SCALE
        // 2:1".
        if (!(need > 0)) return 1;
        double[] steps = { 1, 2, 2.5, 5 };
        for (int p = -3; p <= 5; p++)
            foreach (double s in steps)
            {
                double n = s * Math.Pow(10, p);
                if (n >= need) return n;
            }
        return need;
    }

    private static string ScaleLabel(double sc)
    {
        static string N(double d) => d.ToString(Math.Abs(d % 1) < 1e-9 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture);
        return sc >= 1 ? "SCALE 1:" + N(sc) : "SCALE " + N(1 / sc) + ":1";
    }

    private static Vector3d Abs(Vector3d v) => new(Math.Abs(v.X), Math.Abs(v.Y), Math.Abs(v.Z));

    private static ViewKind Classify(Vector3d w, Point3d c, double midX)
    {
        double x = Math.Abs(w.X), y = Math.Abs(w.Y), z = Math.Abs(w.Z);
        // A plan needs Z strictly largest. A tie between X and Y goes to a side view. A centre
        // exactly on Y = 0 counts as starboard, and one exactly at midX counts as forward.
        if (z > x && z > y) return ViewKind.Plan;                 // mainly a roof panel
        if (y >= x) return c.Y >= 0 ? ViewKind.Stbd : ViewKind.Port;   // a side
        return c.X >= midX ? ViewKind.Fwd : ViewKind.Aft;         // an end
    }

    // --- model -----------------------------------------------------------------

    private static RhinoObject? FindLinked(RhinoDoc doc, string name)
    {
        if (doc is null || string.IsNullOrEmpty(name)) return null;
        foreach (RhinoObject o in doc.Objects)
            if (o.Attributes.GetUserString(ScantlingPanel.UserKey) == name) return o;
        return null;
    }

    private static int LayerFor(RhinoDoc doc, string path, Color colour)
    {
        int i = GlazingTableDialog.EnsureLayer(doc, path);
        try
        {
            Layer? l = doc.Layers[i];
            // Any failure to recolour is ignored, and the layer index is still returned.
            if (l is not null) { l.Color = colour; doc.Layers.Modify(l, i, true); }
        }
        catch { }
        return i;
    }

    /// <summary>
    /// A non-string value yields its JSON text, and null yields "".
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v &&
        v.TryGetValue<string>(out string? s) ? (s ?? "") : (n?.ToString() ?? "");

    private static double GetD(JsonNode? n, double dflt)
    {
        if (n is null) return dflt;
        // String-held numbers throw here and are parsed with the invariant culture instead.
        // Unparseable text gives dflt.
        try { return n.GetValue<double>(); }
        catch { return double.TryParse(n.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : dflt; }
    }
}
