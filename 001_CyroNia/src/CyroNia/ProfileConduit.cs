using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace CyroNia;

/// <summary>What to draw for one stiffener: the axis curve (world coordinates) and its profile.</summary>
public class ProfileGhost
{
    public Curve Axis;
    public string Type = "flatbar";
    public double HwMm, TwMm, BfMm, TfMm;
    public bool Exceeded;
    public string Label = "";
}

/// <summary>Draws stiffener profiles as sections swept along their axes.</summary>
public class ProfileConduit : DisplayConduit
{
    private readonly List<ProfileGhost> _items = new();
    private double _toM = 1.0;          // document units -> metres
    private BoundingBox _bbox = BoundingBox.Empty;
    public bool ShowLabels { get; set; }

    public void Set(IEnumerable<ProfileGhost> items, double toM)
    {
        _items.Clear();
        // A non-positive factor falls back to 1.0, so the mm-to-document divisions below never
        // divide by zero or flip sign.
        _toM = toM <= 0 ? 1.0 : toM;
        _bbox = BoundingBox.Empty;
        foreach (var it in items)
        {
            // Skipped items are never drawn.
            if (it?.Axis == null || it.HwMm <= 0 || it.TwMm <= 0) continue;   // profile not sized yet
            _items.Add(it);
            var bb = it.Axis.GetBoundingBox(false);
            // Items with an invalid box are still drawn; they just don't widen the clipping box.
            if (!bb.IsValid) continue;
            // Converts mm to metres, then to document units: a 200 mm web with toM 0.001 pads by
            // 200 units.
            bb.Inflate(it.HwMm / 1000.0 / _toM);   // pad by the web height
            _bbox.Union(bb);
        }
    }

    public int Count => _items.Count;

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        base.CalculateBoundingBox(e);
        if (_bbox.IsValid) e.IncludeBoundingBox(_bbox);
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        foreach (var g in _items)
        {
            var col = System.Drawing.Color.FromArgb(60, 120, 200);
            if (g.Exceeded) col = System.Drawing.Color.OrangeRed;
            DrawMember(e, g, col);
        }
    }

    /// <summary>Sweep the section along the axis: a straight member is two rings, a curved one gets
    /// intermediate rings so the sweep follows the curve.</summary>
    private void DrawMember(DrawEventArgs e, ProfileGhost g, System.Drawing.Color col)
    {
        var dom = g.Axis.Domain;
        int segs = g.Axis.IsLinear(1e-6) ? 2 : 12;
        Point3d[][] rings = new Point3d[segs + 1][];
        for (int s = 0; s <= segs; s++)
        {
            double t = dom.ParameterAt(s / (double)segs);
            // If any frame fails, the whole member is skipped rather than drawn partly.
            if (!Frame(g.Axis, t, out var plane)) return;
            rings[s] = Section(plane, g);
        }
        // Outline ring + the sweep's longitudinal edges.
        foreach (var ring in rings)
            for (int i = 0; i < ring.Length; i++)
                e.Display.DrawLine(ring[i], ring[(i + 1) % ring.Length], col);
        for (int s = 0; s < segs; s++)
            for (int i = 0; i < rings[s].Length; i++)
                e.Display.DrawLine(rings[s][i], rings[s + 1][i], col);
        if (ShowLabels && g.Label.Length > 0)
            e.Display.Draw2dText(g.Label, col, g.Axis.PointAt(dom.ParameterAt(0.5)), false, 12);
    }

    /// <summary>Section plane at a curve parameter: its y axis is global Z (global Y for near-vertical
    /// members) with the tangent projected out, its x axis the tangent crossed with y.</summary>
    private static bool Frame(Curve c, double par, out Plane pl)
    {
        pl = Plane.Unset;
        var x = c.TangentAt(par);
        if (!x.Unitize()) return false;
        var up = Vector3d.ZAxis;
        // A tangent within about 11.5 degrees of Z leaves almost nothing after projecting it out
        // of Z, so Y is used instead.
        if (Math.Abs(x * up) > 0.98) up = Vector3d.YAxis;
        var y = up - x * (up * x);
        if (!y.Unitize()) return false;
        var z = Vector3d.CrossProduct(x, y);
        // The plane axes are perpendicular to the tangent, so the section lies across the member.
        pl = new Plane(c.PointAt(par), z, y);
        return true;
    }

    /// <summary>The cross-section outline (closed) on a frame plane: web on the axis with a flange
    /// spanning the full flange width.</summary>
    private Point3d[] Section(Plane pl, ProfileGhost g)
    {
        Point3d P(double x, double y) => pl.PointAt(x, y);
        double mmToM = 1.0 / 1000.0 / _toM;
        double hw = g.HwMm * mmToM, tw = g.TwMm * mmToM, bf = g.BfMm * mmToM, tf = g.TfMm * mmToM;
        bool hasFlange = bf > 0 && tf > 0 && g.Type != "flatbar";
        if (!hasFlange)
            return new[] { P(-tw/2, 0), P(tw/2, 0), P(tw/2, hw), P(-tw/2, hw) };
        // An angle's flange starts at the web's left face and runs one way; otherwise it is
        // centred. With bf 100 and tw 10, an angle spans -5 to 95.
        double x0 = g.Type == "angle" ? -tw/2 : -bf/2;
        double x1 = x0 + bf;
        return new[] { P(-tw/2, 0), P(tw/2, 0), P(tw/2, hw), P(x1, hw), P(x1, hw + tf), P(x0, hw + tf), P(x0, hw), P(-tw/2, hw) };
    }
}
