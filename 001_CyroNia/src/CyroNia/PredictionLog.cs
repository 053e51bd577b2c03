using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyroNia;

/// <summary>Local prediction trail.
/// Append-only JSONL per machine: the user's accept / edit-to-choice of a name_pattern value, or a
/// free-form "Add stiffener" placement, keyed by geometry features + project context + chosen value.
/// No network, no shared store, no PII.</summary>
public static class PredictionLog
{
    /// <summary>
    /// The cap on the live file before it is rotated to .1.
    /// </summary>
    private const long MaxBytes = 20L * 1024 * 1024;   // 20 MB cap
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valvivel", "Scantling");
    public static string FilePath => Path.Combine(Dir, "predictions.jsonl");

    /// <summary>decision: "accept" = a name_pattern value that was shown and used as-is;
    /// "edit" = a different value the user picked (suggested vs chosen = one correction);
    /// "add" = a free-form "+" placement (chosen only - the long tail plain rules can't cover).</summary>
    public static void Record(string decision, Rhino.DocObjects.RhinoObject ro,
        JsonNode proj, JsonObject suggested, JsonObject chosen, string why = null, string dbName = null)
    {
        try
        {
            var o = new JsonObject {
                ["ts"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["decision"] = decision,
                ["schema"] = 1,
            };
            if (!string.IsNullOrEmpty(dbName)) o["db"] = dbName;

            var vessel = proj?["vessel"];
            // L is read on its own as well, because Features needs it to compute xL.
            double L = Dbl(vessel?["L"]);
            o["context"] = new JsonObject {
                ["ruleset"] = Str(proj?["ruleset"]),
                ["ship_type"] = Str(proj?["ship_type"]),
                ["hull_type"] = Str(vessel?["hull_type"]),
                ["category"] = Str(proj?["iso_design_category"]),
                ["L"] = Dbl(vessel?["L"]), ["B"] = Dbl(vessel?["B"]),
                ["T"] = Dbl(vessel?["T"]), ["D"] = Dbl(vessel?["D"]),
            };
            o["features"] = Features(ro, L);
            // The nodes are deep-cloned because a JsonNode can only have one parent. Attaching the
            // caller's object directly would throw, and later edits to it would leak into the
            // record.
            if (suggested != null) o["suggested"] = suggested.DeepClone();
            if (chosen != null) o["chosen"] = chosen.DeepClone();
            if (!string.IsNullOrEmpty(why)) o["why"] = why;
            // Only keys present in both objects are compared, on their string forms and without
            // regard to case. A key missing from chosen gets no agree entry.
            if (suggested != null && chosen != null)
            {
                // Per-key agree[] lets the trainer count exactly the edits that disagreed.
                var agree = new JsonObject();
                foreach (var kv in suggested)
                {
                    var cv = chosen[kv.Key];
                    if (cv != null) agree[kv.Key] = string.Equals(kv.Value?.ToString(), cv.ToString(), StringComparison.OrdinalIgnoreCase);
                }
                o["agree"] = agree;
            }

            Append(o.ToJsonString());
        }
        catch { /* learning is strictly best-effort - never break panel mode's suggestion or the "+" placement */ }
    }

    /// <summary>What the trainer needs about the picked object and where it sits. Every value
    /// is best-effort - a brep, a curve, a mesh all simply record less or more.</summary>
    private static JsonObject Features(Rhino.DocObjects.RhinoObject ro, double lengthM)
    {
        var f = new JsonObject();
        if (ro == null) return f;
        try
        {
            var doc = ro.Document ?? Rhino.RhinoDoc.ActiveDoc;
            // With no document, model units are taken as metres.
            double s = doc == null ? 1 : Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters);
            // The range check avoids an exception on a stale or unset layer index.
            if (doc != null && ro.Attributes.LayerIndex >= 0 && ro.Attributes.LayerIndex < doc.Layers.Count)
                f["layer"] = doc.Layers[ro.Attributes.LayerIndex].FullPath;
            f["obj_name"] = ro.Attributes.Name ?? "";
            f["obj_type"] = ro.ObjectType.ToString();

            var g = ro.Geometry;
            var bb = g?.GetBoundingBox(true) ?? Rhino.Geometry.BoundingBox.Unset;
            if (bb.IsValid)
            {
                double dx = (bb.Max.X - bb.Min.X) * s, dy = (bb.Max.Y - bb.Min.Y) * s, dz = (bb.Max.Z - bb.Min.Z) * s;
                f["dx"] = R(dx); f["dy"] = R(dy); f["dz"] = R(dz);
                // Centre coords too (not derivable from the extents) - the spatial model needs them.
                f["cx"] = R(0.5 * (bb.Min.X + bb.Max.X) * s);
                f["cy"] = R(0.5 * (bb.Min.Y + bb.Max.Y) * s);
                f["cz"] = R(0.5 * (bb.Min.Z + bb.Max.Z) * s);
                f["z_min"] = R(bb.Min.Z * s); f["z_max"] = R(bb.Max.Z * s);
                // xL is the forward extent measured from the vessel origin, as a fraction of L.
                // For example, Max.X 9 m with OriginX 0 and L 12 gives 0.75.
                if (lengthM > 0) f["xL"] = R((bb.Max.X * s - ScantlingPanel.OriginX) / lengthM, 4);
                var ex = new[] { dx, dy, dz };
                Array.Sort(ex);
                // Extents are sorted, so aspect is middle over largest and thin is smallest over
                // largest. For example, 2 x 0.5 x 0.01 m gives 0.25 and 0.005. A point-like box
                // records neither.
                if (ex[2] > 1e-9) { f["aspect"] = R(ex[1] / ex[2], 4); f["thin"] = R(ex[0] / ex[2], 4); }
            }
            if (g is Rhino.Geometry.Brep b)
            {
                f["faces"] = b.Faces.Count;
                f["solid"] = b.IsSolid;
                var amp = Rhino.Geometry.AreaMassProperties.Compute(b);
                // Area scales with the square of the unit factor.
                if (amp != null) f["area_m2"] = R(amp.Area * s * s, 4);
                if (b.Faces.Count == 1)
                {
                    var face = b.Faces[0];
                    f["planar"] = face.IsPlanar(1e-6);
                    var n = face.NormalAt(face.Domain(0).Mid,
                                          face.Domain(1).Mid);
                    // The normal is flipped when the face is reversed, so it follows the face's
                    // own orientation.
                    if (face.OrientationIsReversed) n.Reverse();
                    n.Unitize();
                    f["nx"] = R(n.X, 4); f["ny"] = R(n.Y, 4); f["nz"] = R(n.Z, 4);
                    // A flipped plate and a transverse one are different decisions even with identical bboxes.
                    double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
                    // Ties go to z, then y.
                    f["n_axis"] = az >= ax && az >= ay ? "z" : ay >= ax ? "y" : "x";
                }
            }
            else if (g is Rhino.Geometry.Curve c)
            {
                f["curve_len_m"] = R(c.GetLength() * s, 4);
                f["closed"] = c.IsClosed;
                f["linear"] = c.IsLinear(1e-6);
            }
        }
        catch { /* malformed geometry - the record just has fewer features */ }
        return f;
    }

    private static void Append(string line)
    {
        // This does nothing when the folder already exists.
        Directory.CreateDirectory(Dir);
        var p = FilePath;
        // Retention: at the cap, the next write starts a fresh file - the previous one is
        // kept once as .1, so at most two files exist.
        try
        {
            var fi = new FileInfo(p);
            // Rotation happens only after the file has passed the cap, so a file may run slightly
            // over 20 MB.
            if (fi.Exists && fi.Length > MaxBytes)
            {
                var old = p + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(p, old);
            }
        }
        catch { }
        // A failure here propagates to Record's catch, so the record is lost and nothing else is
        // affected.
        File.AppendAllText(p, line + Environment.NewLine, System.Text.Encoding.UTF8);
    }
    /// <summary>
    /// String values come out unquoted, other nodes through ToString, and null as an empty string.
    /// </summary>
    private static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? (s ?? "") : (n?.ToString() ?? "");
    /// <summary>
    /// A missing or non-numeric value counts as 0.
    /// </summary>
    private static double Dbl(JsonNode n) { try { return n == null ? 0 : n.GetValue<double>(); } catch { return 0; } }
    private static double R(double v, int dp = 3) => Math.Round(v, dp);
}
