using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Eto.Forms;
using EvvoVo.Core.Domain;
using EvvoVo.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace CyroNia;

public partial class ScantlingPanel : Panel
{
    // ================================ glazing window dialog ================================

    /// <summary>
    /// Take the selected window(s) in the model, or pick one if none is selected, and open
    /// the window dialog.
    /// </summary>
    void OpenGlazingDialog(RhinoDoc doc)
    {
        // Only objects that can carry a glazing definition are taken from the selection.
        var selected = doc.Objects.GetSelectedObjects(false, false).Where(IsDefinable).ToList();
        // With several windows selected, one batch dialog handles them all.
        if (selected.Count > 1)
        {
            OpenGlazingDialogMulti(doc, selected);
            return;
        }
        RhinoObject ro = selected.Count == 1 ? selected[0] : null;
        // No window selected — ask for one. Enter skips the pick and opens a manual window
        // with no Rhino object.
        if (ro == null)
        {
            // Nothing is accepted, so Enter leaves ro null and opens a manual window. Escape
            // returns Cancel.
            var res = RhinoGet.GetOneObject("Select the window  (Enter to skip / manual)",
                true, ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter, out ObjRef oref);
            if (res == Rhino.Commands.Result.Cancel) return;
            if (res == Rhino.Commands.Result.Success) ro = oref?.Object();
        }
        string linked = ro?.Attributes.GetUserString(UserKey);
        // The object's user string holds the window's name, which links it to its JSON entry.
        JsonObject existing = linked != null ? FindGlz(linked) : null;
        bool isNew = existing == null;
        JsonObject g = existing ?? NewGlazing();
        // Insights only ever suggest an area for a brand-new window linked to an object.
        string predicted = null, why = null;
        // Insights are on unless the project turns them off.
        if (isNew && ro != null && GetB(_proj?["use_insights"], true))
        {
            predicted = SuggestGlazingArea(ro, out why);
        }
        var dlg = new GlazingDialog(new List<JsonObject> { g }, ro == null ? null : new List<RhinoObject> { ro }, _proj, predicted, why);
        dlg.Saved += () =>
        {
            try
            {
                // A new window joins the list only on save, so cancelling leaves the project
                // untouched.
                if (isNew) _glz.Add(g);
                // Log a NEW window's predicted area against what was saved.
                if (isNew && predicted != null && ro != null)
                    PredictionLog.Record("glazing", ro, _proj,
                        new JsonObject { ["area"] = predicted },
                        new JsonObject { ["area"] = Str(g["area"]), ["material"] = Str(g["material"]) },
                        why, _db?.Path == null ? null : Path.GetFileName(_db.Path));
                // Remember the material / shape / edge / construction for the next new window.
                SetPref(GlzMatKey, Str(g["material"]));
                SetPref(GlzShapeKey, Str(g["shape"]));
                SetPref(GlzEdgeKey, Str(g["edge"]));
                SetPref(GlzConstrKey, Str(g["construction"]));
                if (ro != null)
                {
                    // The object is linked by name, so renaming the window in the dialog relinks
                    // it here.
                    ro.Attributes.SetUserString(UserKey, Str(g["name"]));
                    ro.CommitChanges();
                }
                RebuildGlzRows();
                RebuildRigSummary();
                RefreshSelection();
                SaveProject();
                RhinoApp.WriteLine($"Saved glazing '{Str(g["name"])}'.");
            }
            catch (Exception ex)
            {
                FLog("Save glazing EX: " + ex);
                RhinoApp.WriteLine("EvvoVo: saving the window failed — " + ex.Message);
            }
        };
        // ShowSemiModal first; fall back to a plain modal dialog.
        try { dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow); }
        catch { dlg.ShowModal(this); }
    }

    /// <summary>
    /// One glazing dialog for several picked windows at once.
    /// </summary>
    void OpenGlazingDialogMulti(RhinoDoc doc, List<RhinoObject> objs)
    {
        // One JsonObject per window: a fresh NewGlazing() for ones not yet linked, the
        // linked one otherwise. At save, only those not yet in the list are added.
        var gs = new List<JsonObject>();
        foreach (RhinoObject ro in objs)
        {
            string linked = ro.Attributes.GetUserString(UserKey);
            JsonObject e = linked != null ? FindGlz(linked) : null;
            bool isNew = e == null;
            // Passing gs keeps the new names unique within the batch, since none of them are in
            // _glz yet.
            e ??= NewGlazing(gs);     // named apart from the batch's other new windows too
            if (isNew && GetB(_proj?["use_insights"], true))
            {
                string area = SuggestGlazingArea(ro, out _);
                if (area != null) e["area"] = area;
            }
            gs.Add(e);
        }
        // Empty only when no objects were passed.
        if (gs.Count == 0) return;
        var dlg = new GlazingDialog(gs, objs, _proj, null, null);
        dlg.Saved += () =>
        {
            try
            {
                for (int i = 0; i < gs.Count; i++)
                {
                    if (!_glz.Contains(gs[i])) _glz.Add(gs[i]);     // the dialog re-orders gs
                    objs[i].Attributes.SetUserString(UserKey, Str(gs[i]["name"]));
                    objs[i].CommitChanges();
                }
                // Use the first window as the source for the remembered defaults.
                SetPref(GlzMatKey, Str(gs[0]["material"]));
                SetPref(GlzShapeKey, Str(gs[0]["shape"]));
                SetPref(GlzEdgeKey, Str(gs[0]["edge"]));
                SetPref(GlzConstrKey, Str(gs[0]["construction"]));
                RebuildGlzRows();
                RebuildRigSummary();
                RefreshSelection();
                SaveProject();
                RhinoApp.WriteLine($"Saved {gs.Count} windows.");
            }
            catch (Exception ex)
            {
                FLog("Save glazing (multi) EX: " + ex);
                RhinoApp.WriteLine("EvvoVo: saving the windows failed — " + ex.Message);
            }
        };
        try { dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow); }
        catch { dlg.ShowModal(this); }
    }

    // ================= define the vessel axes from model geometry =================

    /// <summary>
    /// Point the agent at the hull. Pick the axis line (two for a multihull, one along each
    /// demihull):
    ///
    ///   • The smallest model X of the picked lines becomes the origin X.
    ///   • Their mean height less the draught T becomes the baseline Z.
    ///   • For a multihull, their transverse separation becomes B_CB.
    ///
    /// The values are written to the project's vessel block and saved.
    /// </summary>
    void DefineVesselAxes()
    {
        if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null) { RhinoApp.WriteLine("No active document."); return; }

        // A multihull needs two axis lines, one along each demihull; their separation
        // gives B_CB.
        bool multi = IsMultihullProject();

        double s = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

        var go = new GetObject();
        go.SetCommandPrompt(multi
            ? "Select TWO axis lines, one along each demihull centre, at the draught"
            : "Select the vessel axis line on the centreline, at the draught");
        go.GeometryFilter = ObjectType.Curve;
        go.SubObjectSelect = false;
        // Objects selected beforehand are not taken. The lines must be picked at the prompt.
        go.EnablePreSelect(false, true);
        int need = multi ? 2 : 1;
        // Exactly one line, or two for a multihull, must be picked.
        if (go.GetMultiple(need, need) != Rhino.Input.GetResult.Object)
        {
            RhinoApp.WriteLine("Vessel axes cancelled.");
            return;
        }
        var curves = new List<Curve>();
        for (int i = 0; i < go.ObjectCount; i++)
        {
            Curve c = go.Object(i).Curve();
            if (c != null) curves.Add(c);
        }
        // Picks that yield no curve make the count fall short, and nothing is written.
        if (curves.Count != need) { RhinoApp.WriteLine($"Expected {need} curve(s)."); return; }

        var bbs = curves.Select(c => c.GetBoundingBox(true)).ToList();
        if (bbs.Any(b => !b.IsValid)) { RhinoApp.WriteLine("One of the curves has no valid extent."); return; }

        // For example, lines whose mid-height is 1.8 m with T = 1.2 m put the baseline at 0.6 m.
        double xModel = bbs.Min(b => b.Min.X);
        double zMidModel = bbs.Average(b => 0.5 * (b.Min.Z + b.Max.Z));
        OriginX = xModel * s;        // in metres
        BaselineZ = zMidModel * s - GetD(_proj?["vessel"]?["T"], 0);   // the lines are at the draught; z is measured from the baseline

        var v = _proj["vessel"] as JsonObject;
        if (v == null) { RhinoApp.WriteLine("Project has no vessel block."); return; }
        v["origin_x_m"] = Math.Round(OriginX, 4);
        v["baseline_z_m"] = Math.Round(BaselineZ, 4);

        string what = $"Vessel axes set — origin X {OriginX:0.###} m, " +
                      $"baseline Z {BaselineZ:0.###} m.";
        if (multi)
        {
            // B_CB is the transverse distance between the centres of the two lines.
            double yA = 0.5 * (bbs[0].Min.Y + bbs[0].Max.Y);
            double yB = 0.5 * (bbs[1].Min.Y + bbs[1].Max.Y);
            double beamCb = Math.Abs(yB - yA) * s;
            // This aborts before anything is saved.
            if (beamCb <= 0) { RhinoApp.WriteLine("Both axes are at the same transverse position, so B_CB would be zero — pick one line per demihull."); return; }
            v["beam_cb_m"] = Math.Round(beamCb, 4);
            what += $"  B_CB {beamCb:0.###} m.";

            // A separation smaller than half the chainplate beam means the two lines probably
            // did not land on different hulls — say so.
            double bcp = GetD(_proj?["rig"]?["B_CP_m"], 0);
            // For example, a chainplate beam of 6 m warns when B_CB is below 3 m.
            if (bcp > 0 && beamCb < 0.5 * bcp)
                what += $"  ⚠ that is less than half the chainplate beam ({bcp:0.##} m) — " +
                        "check the two lines really are on separate demihulls.";
        }
        double draught = GetD(_proj?["vessel"]?["T"], 0);
        if (draught > 0)
        {
            // Report where the model puts the canoe body bottom for this draught.
            double keel = BaselineZ;
            what += $"  Canoe body bottom implied at model Z {keel / s:0.##}.";
        }

        // Saved only after every check has passed.
        SaveProject();
        RefreshSelection();
        RhinoApp.WriteLine(what);
    }

    /// <summary>
    /// Size every plate to the next stock thickness up its requirement.
    /// </summary>
    int ApplyStandardThickness(bool overwrite)
    {
        if (_proj == null || _els == null) return 0;
        double[] list = ScantlingSettings.Thicknesses;

        int changed = 0;
        var short_ = new List<string>();
        foreach (JsonNode n in _els)
        {
            if (n is not JsonObject o || Str(o["kind"]) != "plate") continue;
            // A plate with no positive requirement is skipped.
            double req = NumOrZero(o["req_t"]);
            if (req <= 0) continue;                       // nothing calculated yet
            double cur = NumOrZero(o["actual_t"]);
            if (cur > 0 && !overwrite) continue;          // leave hand-entered values alone

            // The check below treats a result of zero or less as a requirement beyond the largest
            // stock size.
            double t = ScantlingSettings.NextUp(req, list);
            if (t <= 0) { short_.Add($"{Str(o["name"])} needs {req:0.##} mm"); continue; }
            // An unchanged value is not counted, so the return value counts real changes only.
            if (Math.Abs(t - cur) < 1e-9) continue;
            o["actual_t"] = t;
            changed++;
        }
        if (short_.Count > 0)
            RhinoApp.WriteLine("EvvoVo: " + short_.Count.ToString() +
                " plate(s) need more than the largest stock thickness and were left unchanged — " +
                string.Join("; ", short_.Take(6)) + (short_.Count > 6 ? "; …" : "") + ".");
        return changed;
    }

    void ApplyStandardThicknessMenu()
    {
        if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
        if (!Confirm("Set every plate's built thickness to the next stock size above its " +
                     "requirement?\n\nThicknesses already entered WILL be replaced. List: " +
                     ScantlingSettings.Format(ScantlingSettings.Thicknesses) + " mm."))
            return;
        // Overwrite is forced here, which is why the prompt warns that entered thicknesses are
        // replaced.
        int n = ApplyStandardThickness(true);
        if (n > 0) { RebuildRows(); RefreshSelection(); SaveProject(); }
        RhinoApp.WriteLine($"Standard thickness written to {n} plate(s).");
    }

    static double NumOrZero(JsonNode n)
    {
        // A missing or non-numeric value counts as 0.
        try { return n == null ? 0 : n.GetValue<double>(); } catch { return 0; }
    }

    // ================================ schedules and drawings ================================

    /// <summary>
    /// The glazing schedule — every window with its check result, shown in a dialog.
    /// </summary>
    void OpenGlazingTable()
    {
        if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
        if (_glz == null || _glz.Count == 0)
        {
            RhinoApp.WriteLine("EvvoVo: no glazing defined — add windows on the Glazing tab first.");
            return;
        }
        var dlg = new GlazingTableDialog(_proj);
        try { dlg.ShowModal(this); }
        catch (Exception ex)
        {
            FLog("GlazingTable EX: " + ex);
            RhinoApp.WriteLine("Glazing schedule failed: " + ex.Message);
        }
    }

    /// <summary>
    /// 2-D glazing drawing of the project's windows.
    /// </summary>
    void GenerateGlazingDrawing()
    {
        if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
        try
        {
            GlazingDrawing.Generate(_proj, _glz);
        }
        catch (Exception ex)
        {
            FLog("GlazingDrawing EX: " + ex);
            RhinoApp.WriteLine("2-D glazing drawing failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Run the ISO 12216 glazing check on one glz JsonObject (without mutating the
    /// project). Returns the result string + fail flag.
    /// </summary>
    public static (string result, bool failed) GlazingCheckOne(JsonNode proj, JsonObject g)
    {
        // Clone + inject the single row into the project JSON so FromJson picks it up.
        var projClone = JsonNode.Parse(proj.ToJsonString()).AsObject();
        // The window is reparsed because a JsonNode can belong to only one parent.
        var glzArr = new JsonArray { JsonNode.Parse(g.ToJsonString()) };
        projClone["glazing"] = glzArr;
        var project = EvvoVo.Core.Domain.ProjectJson.FromJson(projClone.ToJsonString());
        var gl = project.Glazings.FirstOrDefault();
        if (gl == null) return ("no glazing to check", false);
        var r = EvvoVo.Core.Engine.IsoGlazing.Check(project, gl).FirstOrDefault();
        if (r == null) return ("no result", false);
        string gov = r.Detail.TryGetValue("governed by", out var go) ? go.ToString() : "";
        string result =
            $"p = {r.Pressure?.ToString("0.#") ?? "—"} kN/m²   " +
            $"t req = {r.Required:0.00}   " +
            $"t built = {r.Actual?.ToString("0.#") ?? "—"} mm" +
            $"   → {(r.Utilisation.HasValue ? $"{r.Utilisation.Value * 100:0}%" : "t built not entered")}   (governed by {gov})";
        // Only an explicit fail counts. A result with no built thickness has Passes null and is
        // not flagged.
        return (result, r.Passes == false);
    }

    // ================================ glazing tab ================================

    /// <summary>A fresh window with the remembered defaults.</summary>
    JsonObject NewGlazing(List<JsonObject> pending = null) => new JsonObject
    {
        ["name"] = UniqueGlzName("Window", pending),
        ["group"] = "hull", ["area"] = "area_2b",
        ["material"] = Pref(GlzMatKey, "PMMA"),
        ["shape"] = Pref(GlzShapeKey, "rectangular"),
        ["edge"] = Pref(GlzEdgeKey, "simply_supported"),
        ["construction"] = Pref(GlzConstrKey, "monolithic"),
        ["plies"] = 2, ["interlayer_mm"] = 0d, ["ply_diff_mm"] = 0d,
        ["b_mm"] = 400d, ["a_mm"] = 700d, ["held_sides"] = 4, ["t_mm"] = 0d
    };

    /// <summary>
    /// Names are compared without regard to case, and the first free number wins. For example, with
    /// Window 1 and Window 3 taken, the result is Window 2. The set is finite, so the loop ends.
    /// </summary>
    string UniqueGlzName(string baseName, List<JsonObject> pending = null)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_glz != null) foreach (JsonNode n in _glz) taken.Add(Str(n["name"]));
        if (pending != null) foreach (JsonObject n in pending) taken.Add(Str(n["name"]));
        for (int i = 1; ; i++)
        {
            string n = $"{baseName} {i}";
            if (!taken.Contains(n)) return n;
        }
    }

    /// <summary>
    /// Remove the current glazing item from the list (and unlink any Rhino object that
    /// pointed at it), after confirmation.
    /// </summary>
    void DeleteCurrentGlazing()
    {
        var g = CurrentGlazing();
        if (g == null)
        {
            RhinoApp.WriteLine("EvvoVo: select a glazing item in the list before deleting.");
            return;
        }
        string name = Str(g["name"]);
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        RhinoObject ro = doc != null ? FindLinked(doc, name) : null;
        if (!Confirm(ro != null
            ? $"Delete glazing '{name}' and unlink its object?"
            : $"Delete glazing '{name}'?"))
            return;

        if (ro != null)
        {
            // Clearing the user string removes the link even if the object itself stays.
            ro.Attributes.SetUserString(UserKey, null);
            ClearNscant(ro);
            ro.CommitChanges();
        }
        // Remove from the JSON list (match by reference and by name to be safe).
        for (int i = _glz.Count - 1; i >= 0; i--)
            if (ReferenceEquals(_glz[i], g) || Str(_glz[i]?["name"]) == name)
                _glz.RemoveAt(i);
        RebuildGlzRows();
        RebuildRigSummary();
        RefreshSelection();
        SaveProject();
        RhinoApp.WriteLine($"Deleted glazing '{name}'.");
    }

    /// <summary>Predicted ISO 12216 area for one window, without the explanation.</summary>
    public static string PredictGlazingArea(RhinoObject ro, JsonNode proj) =>
        SuggestGlazingArea(ro, proj, out _);

    /// <summary>
    /// Insight: predict the window's ISO 12216 AREA from where it is. A near-horizontal face
    /// → Area 2a; above the deck line → Area III; on the hull side → Area I up to the T + h_S
    /// band, Area 2b otherwise. Returns e.g. "area_1", or null when the object has no valid
    /// extent.
    /// </summary>
    string SuggestGlazingArea(RhinoObject ro, out string why)
    {
        return SuggestGlazingArea(ro, _proj, out why);
    }

    /// <summary>
    /// Project-free suggestion core — also called from <see cref="PredictGlazingArea"/>.
    /// </summary>
    public static string SuggestGlazingArea(RhinoObject ro, JsonNode proj, out string why)
    {
        why = "";
        var bb = ro?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
        // A null object or empty geometry also ends here.
        if (!bb.IsValid) return null;           // don't guess on a bad bounding box

        // Model units → metres; metres are assumed when there is no document.
        RhinoDoc doc = ro.Document ?? RhinoDoc.ActiveDoc;
        double scale = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) : 1.0;

        double T = GetD(proj?["vessel"]?["T"], 0);
        double L = GetD(proj?["vessel"]?["L"], 0);
        // With no length, 10 m is assumed so the bands still have a scale.
        if (L <= 0) L = 10.0; // only used for the h_S bands and x/L below
        string ctype = (Str(proj?["vessel"]?["hull_type"]) ?? "").ToLowerInvariant();
        bool sail = (Str(proj?["ship_type"]) ?? "").IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
        bool multihull = _MULTIHULLS.Contains(ctype);

        // h_S = L/12 for a sailing monohull, L/17 otherwise; raised forward of midships.
        double hS = sail && !multihull ? L / 12.0 : L / 17.0;
        double z = 0.5 * (bb.Min.Z + bb.Max.Z) * scale - BaselineZ;   // metres above the waterline datum
        double xNorm = L > 0 ? (0.5 * (bb.Min.X + bb.Max.X) * scale - OriginX) / L : 0.5;
        double upper = xNorm <= 0.5 ? hS : hS * (1.0 + 0.4 * (xNorm - 0.5));
        double areaICeiling = T + upper;

        // Only the face normal is used here.
        FaceProportionsM(ro, scale, out _, out _, out double nz);
        // 0.71 is close to cos 45°, so normals within about 45° of vertical count as horizontal.
        bool onHorizontal = Math.Abs(nz) >= 0.71;   // deck / coaming — normal mostly ±z
        double D = GetD(proj?["vessel"]?["D"], 0);
        // The 0.01 m tolerance keeps a window sitting on the deck line in the deck band.
        bool aboveDeck = D > 0 && z > D - 0.01;

        if (onHorizontal) { why = $"near-horizontal (|n·z| = {Math.Abs(nz):0.00}) — walking surface"; return "area_2a"; }
        if (aboveDeck) { why = $"above the deck line (z {z:0.###} m > D {D:0.###} m) — " +
            "superstructure, so Area III rather than a hull area"; return "area_3"; }
        if (z <= T + 0.01) { why = $"below the waterline (z {z:0.###} ≤ T {T:0.###} m) — OUTSIDE " +
            "the scope of ISO 12216"; return "area_2b"; }
        if (z <= areaICeiling) { string b = $"hull side, z {z:0.###} m ≤ Area I ceiling {areaICeiling:0.###} m " +
            $"(T + h_S, h_S = L_H/{(sail && !multihull ? 12 : 17)} = {hS:0.###} m";
            String biasNote = xNorm > 0.5 ? $", ×{1.0 + 0.4 * (xNorm - 0.5):0.00} at x/L {xNorm:0.##})" : ")";
            why = b + biasNote;
            return "area_1"; }
        why = $"hull side above the Area I ceiling {areaICeiling:0.###} m";
        return "area_2b";
    }

    #region Glazing — compute
    /// <summary>
    /// Glazing check (ISO 12216): runs
    /// <see cref="EvvoVo.Core.Engine.IsoGlazing.Check"/> on the project's glazing
    /// and writes the result into each window's grid row and colours the linked objects.
    /// </summary>
    void CalculateGlazing()
    {
        if (_glz == null || _glz.Count == 0) return;
        EvvoVo.Core.Domain.Project project;
        try { project = EvvoVo.Core.Domain.ProjectJson.FromJson(_proj.ToJsonString()); }
        catch (Exception ex) { FLog("CalculateGlazing parse EX: " + ex); return; }

        int checked_ = 0, failing = 0;
        foreach (var g in project.Glazings)
        {
            var r = EvvoVo.Core.Engine.IsoGlazing.Check(project, g).FirstOrDefault();
            if (r == null) continue;
            checked_++;
            // Rows are matched by name. If names repeat, only the first row is updated.
            var row = _glzRows.FirstOrDefault(x => x.Name == g.Name);
            if (row != null)
            {
                row.Pressure = r.Pressure?.ToString("0.#") ?? "";
                row.Required = r.Required.ToString("0.00");
                row.Util = r.Utilisation.HasValue
                    ? $"{r.Utilisation.Value * 100:0}%"
                    : "n/a";
                row.Status = r.Passes == null ? "-" : (r.Passes.Value ? "OK" : "EXCEEDED");
            }
            if (r.Passes == false) failing++;
            // Map the pass/fail outcome back onto the linked Rhino object so the 3-D view shows it.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoObject ro = FindLinked(doc, g.Name);
            // An object is recoloured only when there is a pass/fail verdict. Without a built
            // thickness its colour is left as it was.
            if (ro != null && r.Passes != null)
            {
                var attr = ro.Attributes.Duplicate();
                attr.ColorSource = ObjectColorSource.ColorFromObject;
                attr.ObjectColor = r.Passes.Value ? Color.LimeGreen : Color.Red;
                doc.Objects.ModifyAttributes(ro.Id, attr, true);
            }
        }
        RefreshGlzGrid();
        if (checked_ > 0)
            RhinoApp.WriteLine(failing == 0
                ? $"Glazing (ISO 12216): {checked_} item(s), all pass."
                : $"Glazing (ISO 12216): {checked_} item(s), {failing} exceed.");
    }

    /// <summary>Collect the glazing pane rows from the JSON list. Marks the linked items.</summary>
    void RebuildGlzRows()
    {
        _glzRows.Clear();
        if (_glz == null) { RefreshGlzGrid(); return; }
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        // On the glazing tab the element drop-down lists the windows.
        if (GlazingTab) _elemDrop.Items.Clear();
        foreach (JsonNode n in _glz)
        {
            var g = n?.AsObject();
            if (g == null) continue;
            string gname = Str(g["name"]);
            if (GlazingTab) _elemDrop.Items.Add(gname);
            _glzRows.Add(new GlzRow
            {
                Name = gname, Area = Str(g["area"]), Material = Str(g["material"]),
                Linked = FindLinked(doc, gname) != null ? "✓" : "",
                B = Num(g["b_mm"]), A = Num(g["a_mm"]), Actual = Num(g["t_mm"])
            });
        }
        RefreshGlzGrid();
    }
    #endregion
}
