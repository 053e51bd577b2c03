/*
 * Manages the glazing list, the rig summary and rig previews, profile outlines and the check of
 * stored member data against the model, all working on the loaded project JSON and saving changes
 * through SaveProject. Glazing rows are filtered into a view list, and positions in that view are
 * mapped back to the JSON array by name. Rig dimensions are kept in metres in the project's rig
 * object, while Rhino works in model units, so each rig path scales by RhinoMath.UnitScale on the
 * way in or out. The mast position stored with the rig is shared by the summary, the editing nodes
 * and the preview conduit; all three read it as the base point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CyroNia
{
    public partial class ScantlingPanel : Panel
    {
        void RefreshGlzGrid()
        {
            // A null filter box counts as an empty filter, which shows every row.
            string f = (_glzFilter?.Text ?? "").Trim();
            // The match is a case-insensitive substring test on name, area and material joined by
            // single spaces, so a filter such as "deck glass" can match across the area and
            // material fields.
            _glzView = f.Length == 0
                ? _glzRows.ToList()
                : _glzRows.Where(r => (r.Name + " " + r.Area + " " + r.Material)
                      .IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (_glzGrid != null) _glzGrid.DataStore = _glzView;
        }

        /// <summary>The window/porthole selected in the table, or — failing that — in
        /// Rhino's viewport.</summary>
        JsonObject CurrentGlazing()
        {
            // The grid row indexes the filtered view, not the JSON array, so the name is looked up
            // again in the array.
            int gr = _glzGrid?.SelectedRow ?? -1;
            if (gr >= 0 && gr < _glzView.Count)
                return FindGlz(_glzView[gr].Name);
            // Falls back to the single object selected in Rhino, whose user string under UserKey
            // holds the window name.
            string s = CurrentSingleSelected()?.Attributes.GetUserString(UserKey);
            return s == null ? null : FindGlz(s);
        }

        /// <summary>Moves the selected window one place up or down in the glazing
        /// list and saves the project.</summary>
        void MoveGlz(int delta)
        {
            if (_glz == null || _glzView == null) return;
            int gr = _glzGrid?.SelectedRow ?? -1;
            if (gr < 0 || gr >= _glzView.Count) { RhinoApp.WriteLine("EvvoVo: select a window in the list first."); return; }
            // delta is the step in the filtered view; with a filter active, the neighbour in the
            // view may sit several places away in the JSON array.
            int gt = gr + delta;
            if (gt < 0 || gt >= _glzView.Count) return;      // already at the end — nothing to do

            string moved = _glzView[gr].Name;
            string other = _glzView[gt].Name;
            int i = IndexOfGlz(moved), j = IndexOfGlz(other);
            // Duplicate names resolve to the same first index, which would make the swap a no-op,
            // so the move stops here.
            if (i < 0 || j < 0 || i == j) return;

            // JsonArray nodes cannot be in two places at once, so round-trip through text.
            var texts = new System.Collections.Generic.List<string>();
            foreach (var n in _glz) texts.Add(n?.ToJsonString() ?? "null");
            (texts[i], texts[j]) = (texts[j], texts[i]);
            _glz.Clear();
            // Each node is reparsed from its text into a new, unattached node, so Add does not
            // fail on nodes that still belong to the old array.
            foreach (string t in texts) _glz.Add(JsonNode.Parse(t));

            RebuildGlzRows();
            RebuildRigSummary();
            // The rows are rebuilt, so the moved window is selected again by name rather than by
            // its old position.
            int k = _glzView.FindIndex(r => r.Name == moved);
            if (k >= 0 && _glzGrid != null) _glzGrid.SelectedRow = k;
            SaveProject();
        }

        void RebuildRigSummary()
        {
            if (_rigSummary == null) return;
            // Runs before the null check, so the rig tab follows the project's ship type on every
            // rebuild, including when no project is loaded.
            ApplyRigTabVisibility();
            var r = _proj?["rig"] as JsonObject;
            if (_proj == null) { _rigSummary.Text = "No project loaded."; return; }

            bool sail = Str(_proj["ship_type"]).IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
            // Missing keys read as 0, and the checks below treat 0 as not set.
            var I = GetD(r?["I_m"], 0); var J = GetD(r?["J_m"], 0); var P = GetD(r?["P_m"], 0);
            var E = GetD(r?["E_m"], 0); var bas = GetD(r?["B_AS_m"], 0); var hbi = GetD(r?["H_BI_m"], 0);
            var lbs = GetD(r?["L_BS_m"], 0); var lrbs = GetD(r?["L_RBS_m"], 0); var lash = GetD(r?["L_ASH_m"], 0);
            var bcp = GetD(r?["B_CP_m"], 0); var beta = GetD(r?["beta_m_deg"], 0);

            var sb = new System.Text.StringBuilder();
            if (!sail)
                sb.AppendLine("Type of service is not sailing, so EN ISO 12215-10 does not apply. "
                            + "The dimensions below are still shown if present.\n");

            sb.AppendLine("SAIL PLAN                 ATTACHMENT");
            sb.AppendLine($"  I  hounds   {F2(I)} m      H_BI deck    {F2(hbi)} m");
            sb.AppendLine($"  J  foretri  {F2(J)} m      B_AS boom    {F2(bas)} m");
            sb.AppendLine($"  P  hoist    {F2(P)} m      L_BS  stay   {F2(lbs)} m");
            sb.AppendLine($"  E  foot     {F2(E)} m      L_RBS runner {F2(lrbs)} m");
            sb.AppendLine($"  rake       {F2(beta)} °      L_ASH shroud {F2(lash)} m");
            sb.AppendLine($"                            B_CP  chnpl  {F2(bcp)} m");
            sb.AppendLine();
            // Each ratio is printed only when its numerator and denominator are positive, which
            // also avoids dividing by zero; for example J 4, I 10 and H_BI 1 give 4/11 = 0.36 and
            // atan of that is 20 deg.
            if (J > 0 && I + hbi > 0) sb.AppendLine($"  alpha_FS  = J/(I+H_BI)   = {F2(J / (I + hbi))}  ({Deg(J / (I + hbi))} deg)");
            if (lbs > 0 && P + bas > 0) sb.AppendLine($"  alpha_BS  = L_BS/(P+B_AS)  = {F2(lbs / (P + bas))}  ({Deg(lbs / (P + bas))} deg)");
            if (lrbs > 0 && P + bas > 0) sb.AppendLine($"  alpha_RBS = L_RBS/(P+B_AS) = {F2(lrbs / (P + bas))}  ({Deg(lrbs / (P + bas))} deg)");
            sb.AppendLine($"  mast top above H_BI = B_AS + P = {F2(bas + P)} m");

            // Where the rig is standing, if it is standing anywhere.
            var vx = GetD(r?["view_mast_x_m"], 0); var vy = GetD(r?["view_mast_y_m"], 0); var vz = GetD(r?["view_mast_z_m"], 0);
            sb.AppendLine();
            sb.AppendLine("MAST POSITION (viewing only — no check reads it)");
            // All three coordinates at zero mean no position, so a mast deliberately placed at the
            // world origin is reported as not set.
            sb.AppendLine((vx == 0 && vy == 0 && vz == 0)
                ? "  not set — the preview will ask, then remember it"
                : $"  X {F2(vx)}   Y {F2(vy)}   Z {F2(vz)} m   (Z = deck at mast front)");

            // Only these six dimensions are listed as missing; the stay, runner and shroud lengths
            // and the rake may stay at zero without a warning.
            var missing = new List<string>();
            if (P <= 0) missing.Add("P");
            if (E <= 0) missing.Add("E");
            if (I <= 0) missing.Add("I");
            if (J <= 0) missing.Add("J");
            if (bcp <= 0) missing.Add("B_CP");
            if (hbi <= 0) missing.Add("H_BI");
            sb.AppendLine();
            sb.AppendLine(missing.Count == 0
                ? "All dimensions the preview needs are set."
                : "Not set: " + string.Join(", ", missing) + ".  Those parts are left out of the preview rather than guessed.");

            _rigSummary.Text = sb.ToString().TrimEnd();
        }

        /// <summary>Creates draggable rig nodes in Rhino so the rig can be edited in
        /// the model; Apply from model reads the dimensions back.</summary>
        void StartRigEdit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("No active document."); return; }
            var r = _proj?["rig"] as JsonObject;
            if (r == null) { RhinoApp.WriteLine("EvvoVo: this project has no rig yet."); return; }

            // Place the rig at its stored base, or at the world origin if none is stored.
            double k0 = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            Point3d baseAt = HasStoredRigBase() ? StoredRigBase(k0) : Point3d.Origin;

            // The dimensions are passed in metres with the scale, and the base point in model
            // units; n is the node count reported below.
            int n = RigEdit.Create(doc, GetD(r["I_m"], 0), GetD(r["J_m"], 0), GetD(r["P_m"], 0),
                GetD(r["E_m"], 0), GetD(r["B_AS_m"], 0), GetD(r["L_BS_m"], 0),
                GetD(r["L_RBS_m"], 0), GetD(r["L_ASH_m"], 0), GetD(r["B_CP_m"], 0),
                GetD(r["beta_m_deg"], 0), baseAt, k0);
            // Stored so that a later preview redraw starts from the same base as the nodes.
            _rigBase = baseAt;
            DrawRigPreview(baseAt);
            RhinoApp.WriteLine("EvvoVo: " + n + " rig node(s) on layer \"Notilus rig\". "
                             + "Drag them, then press Apply from model. Moving the BASE node moves the whole rig.");
        }

        /// <summary>Reads the dragged rig back and stores the recovered dimensions
        /// and mast position.</summary>
        void ApplyRigFromModel()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var r = _proj?["rig"] as JsonObject;
            if (r == null) { RhinoApp.WriteLine("EvvoVo: this project has no rig yet."); return; }

            double k = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            // basePoint comes back in model units; msgs are printed even when no dimension is
            // recovered.
            var dims = RigEdit.ReadBack(doc, k, out Point3d basePoint, out var msgs);
            foreach (string m in msgs) RhinoApp.WriteLine("  " + m);
            // With nothing read back, the project is neither changed nor saved.
            if (dims.Count == 0) return;

            // Values are rounded to 4 decimals, which is 0.1 mm in metres.
            foreach (var kv in dims) r[kv.Key] = Math.Round(kv.Value, 4);
            // The base point is converted from model units to metres before storing, matching what
            // StoredRigBase divides back out.
            r["view_mast_x_m"] = Math.Round(basePoint.X * k, 4);
            r["view_mast_y_m"] = Math.Round(basePoint.Y * k, 4);
            r["view_mast_z_m"] = Math.Round(basePoint.Z * k, 4);
            SaveProject();
            RebuildRigSummary();
            _rigBase = basePoint;       // so the preview redraws from where the rig now is
            // The preview is redrawn only if it is already showing; this path never turns it on.
            if (_rigConduit != null && _rigConduit.Enabled) DrawRigPreview(basePoint);
            RhinoApp.WriteLine("EvvoVo: " + dims.Count + " rig dimension(s) updated from "
                             + "the model and saved.");
        }

        bool IsSailingProj() =>
            Str(_proj?["ship_type"]).IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>True when the vessel's hull type names a multihull.</summary>
        bool IsMultihullProj()
        {
            // A null hull type counts as an empty string, which matches none of the tests below.
            string h = (Str(_proj?["vessel"]?["hull_type"]) ?? "").Trim().ToLowerInvariant();
            // An exact match against the known multihull names comes first, then a substring test,
            // so "catamaran" or "trimaran" also count.
            foreach (string t in MultiHullTypes) if (h == t) return true;
            return h.Contains("cat") || h.Contains("tri") || h.Contains("multi");
        }

        /// <summary>Tab follows the vessel: present for sailing, absent otherwise.</summary>
        void ApplyRigTabVisibility()
        {
            if (_tabs == null || _rigTabPage == null) return;
            bool sailing = IsSailingProj();
            bool shown = _tabs.Pages.Contains(_rigTabPage);
            // Nothing changes when the tab already matches the ship type, so repeated calls are
            // cheap and do not reorder pages.
            if (sailing == shown) return;

            if (sailing)
            {
                // Added back at the end of the page list, not at its earlier position.
                _tabs.Pages.Add(_rigTabPage);
                return;
            }

            // Leave the rigging page and turn off its preview, which would otherwise
            // keep drawing for a page nobody can see.
            if (RiggingTab) _tabs.SelectedIndex = 0;
            _tabs.Pages.Remove(_rigTabPage);
            if (_rigConduit != null && _rigConduit.Enabled)
            {
                _rigConduit.Enabled = false;
                _rigConduit.Clear();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                // The button text is reset so the next click offers to show the preview again.
                if (_rigPreviewBtn != null) _rigPreviewBtn.Text = "Preview rigging";
            }
        }
        /// <summary>
        /// Up to two decimals with trailing zeros dropped and a dot separator whatever the locale,
        /// so 2.5 prints as "2.5" and 3 as "3".
        /// </summary>
        static string F2(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // angle of a ratio, in degrees to one place
        static string Deg(double ratio) => (Math.Atan(ratio) * 180.0 / Math.PI)
            .ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>Opens the rig dialog, then saves and refreshes the summary and
        /// the preview.</summary>
        void EditRig()
        {
            if (_proj == null) { RhinoApp.WriteLine("EvvoVo: load a project first."); return; }
            var r = _proj["rig"] as JsonObject;
            // A rig object is created and attached before the dialog opens, so the dialog fills
            // the project's own rig.
            if (r == null) { r = new JsonObject(); _proj["rig"] = r; }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Without a document the dialog works with a scale of 1, that is, model units taken as
            // metres.
            double k = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) : 1.0;
            var dlg = new RigDialog(r, k, IsMultihullProj(), IsSailingProj());
            // A cancelled dialog leaves the project unsaved and the preview unchanged.
            if (!dlg.ShowModal(this)) return;

            SaveProject();
            RebuildRigSummary();

            if (_rigConduit != null && _rigConduit.Enabled)
                DrawRigPreview(StoredRigBase(k));

            RhinoApp.WriteLine("EvvoVo: rig saved.");
        }

        /// <summary>The anchor the rig was last placed at, in model units, or the world
        /// origin if nothing is stored. Converting on read keeps a project saved in one
        /// unit system usable in another.</summary>
        Point3d StoredRigBase(double toM)
        {
            var r = _proj?["rig"] as JsonObject;
            if (r == null) return Point3d.Origin;
            // Metres are divided by metres per model unit; with millimetres toM is 0.001, so a
            // stored 2.5 m becomes 2500. A zero or negative scale falls back to 1.
            double f = toM <= 0 ? 1.0 : 1.0 / toM;

            return new Point3d(GetD(r["view_mast_x_m"], 0) * f,
                               GetD(r["view_mast_y_m"], 0) * f,
                               GetD(r["view_mast_z_m"], 0) * f);
        }

        /// <summary>True when a non-zero mast position is stored with the rig.</summary>
        bool HasStoredRigBase()
        {
            var r = _proj?["rig"] as JsonObject;
            // Any single non-zero coordinate counts as a stored position.
            return r != null && (GetD(r["view_mast_x_m"], 0) != 0
                              || GetD(r["view_mast_y_m"], 0) != 0
                              || GetD(r["view_mast_z_m"], 0) != 0);
        }

        void ToggleRigPreview()
        {
            // A second click on the button turns the preview off and clears its lines.
            if (_rigConduit != null && _rigConduit.Enabled)
            {
                _rigConduit.Enabled = false;
                _rigConduit.Clear();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                _rigPreviewBtn.Text = "Preview rigging";
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("No active document."); return; }

            double k = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

            // Where the rig actually stands is a position like any other — ask the
            // user where the mast stands once, remember it, and never silently park
            // a rig at the origin. Enter still accepts the origin as an answer.
            if (HasStoredRigBase())
            {
                // A stored position is used without prompting.
                _rigBase = StoredRigBase(k);
                DrawRigPreview(_rigBase);
                RhinoApp.WriteLine("Using the mast position stored with the project. Enter / edit rig… changes it.");
                return;
            }

            var gp = new Rhino.Input.Custom.GetPoint();
            gp.SetCommandPrompt("Mast base — the DECK at the mast front (H_BI level). Press Enter for the world origin");
            gp.AcceptNothing(true);
            var res = gp.Get();

            // Enter picks the origin; any other result, such as Escape, returns without storing or
            // drawing.
            if (res == Rhino.Input.GetResult.Point) _rigBase = gp.Point();
            else if (res == Rhino.Input.GetResult.Nothing) _rigBase = Point3d.Origin;
            else return;   // user escaped — do not guess a position

            var r = _proj?["rig"] as JsonObject;
            if (r != null)
            {
                // Stored in metres, without the 4-decimal rounding used when reading from the
                // model.
                r["view_mast_x_m"] = _rigBase.X * k;
                r["view_mast_y_m"] = _rigBase.Y * k;
                r["view_mast_z_m"] = _rigBase.Z * k;
                SaveProject();
                // Rebuilt after saving so the summary shows the new mast position.
                RebuildRigSummary();
            }
            // Drawn even when the project has no rig object, in which case DrawRigPreview only
            // prints its message.
            DrawRigPreview(_rigBase);
        }

        void DrawRigPreview(Point3d basePt)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var r = _proj?["rig"] as JsonObject;
            if (r == null)
            {
                RhinoApp.WriteLine("EvvoVo: this project has no rig. Enter the Table 8 dimensions in the desktop app first.");
                return;
            }

            double k = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);  // model units -> m
            // The conduit is created once and reused; Build replaces its lines on each call.
            if (_rigConduit == null) _rigConduit = new RigConduit();
            _rigConduit.Build(GetD(r["I_m"], 0), GetD(r["J_m"], 0), GetD(r["P_m"], 0),
                GetD(r["E_m"], 0), GetD(r["B_AS_m"], 0), GetD(r["H_BI_m"], 0),
                GetD(r["L_BS_m"], 0), GetD(r["L_RBS_m"], 0), GetD(r["L_ASH_m"], 0), GetD(r["B_CP_m"], 0),
                GetD(r["beta_m_deg"], 0), basePt, k);

            // With no lines the conduit stays disabled and the button text is left as it was, but
            // the conduit's notes are still printed.
            if (_rigConduit.Count == 0)
            {
                RhinoApp.WriteLine("EvvoVo: nothing to draw — P and B_AS are both zero, so there is no mast.");
                foreach (var note in _rigConduit.Notes) RhinoApp.WriteLine("  " + note);
                return;
            }

            // Enabling comes after Build so the first redraw shows the new lines.
            _rigConduit.Enabled = true;
            _rigPreviewBtn.Text = "Hide rig preview";
            doc.Views.Redraw();
            RhinoApp.WriteLine("EvvoVo: rig preview on — " + _rigConduit.Count + " "
                             + "line(s). Check it against the hull; the base point is the deck at "
                             + "the mast front, not the waterline.");
            foreach (var note in _rigConduit.Notes) RhinoApp.WriteLine("  " + note);
        }

        /// <summary>Index in the JSON glazing array of the named window, -1 if absent.</summary>
        int IndexOfGlz(string name)
        {
            if (_glz == null) return -1;
            // Returns the first entry whose name matches, so with duplicate names only the first
            // is ever found.
            for (int i = 0; i < _glz.Count; i++)
                if (Str(_glz[i]?["name"]) == name) return i;
            return -1;
        }

        JsonObject FindGlz(string name)
        {
            if (_glz == null) return null;
            // Like IndexOfGlz, the first entry with the name wins.
            foreach (var n in _glz)
                if (Str(n["name"]) == name) return n.AsObject();
            return null;
        }

        void RefreshProfilePreviewIfOn()
        {
            // Does nothing unless the checkbox is ticked and the conduit has been created, so
            // edits made before the first toggle trigger no drawing.
            if (!(_profPreviewChk.Checked ?? false) || _profConduit == null) return;
            try
            {
                RebuildProfilePreview();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
            catch (Exception ex) { FLog("RefreshProfilePreview EX: " + ex); }
        }

        void ToggleProfilePreview()
        {
            bool on = _profPreviewChk.Checked ?? false;
            // The conduit is created lazily on the first toggle.
            if (_profConduit == null) _profConduit = new ProfileConduit();
            // Outlines are rebuilt only when turning on; turning off just disables the conduit and
            // keeps its last outlines.
            if (on) RebuildProfilePreview();
            _profConduit.Enabled = on;
            RhinoDoc.ActiveDoc?.Views.Redraw();

            if (on && _profConduit.Count == 0)
            {
                RhinoApp.WriteLine("EvvoVo: nothing to preview — no linked member carries a web height and thickness. Assign a profile, or enter hw and tw.");
            }
        }

        /// <summary>Rebuilds the outlines from the linked members' stored scantling and pushes them to the conduit.</summary>
        void RebuildProfilePreview()
        {
            if (_profConduit == null) return;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var list = new List<ProfileGhost>();
            // An empty list with scale 1 clears the conduit when there is no element list or no
            // document.
            if (_els == null || doc == null) { _profConduit.Set(list, 1.0); return; }
            double k = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

            foreach (var n in _els)
            {
                var el = n?.AsObject();
                if (el == null) continue;
                string kind = Str(el["kind"]);
                // Only stiffeners and girders get outlines; plates and other kinds are skipped.
                if (kind != "stiffener" && kind != "girder") continue;

                Rhino.DocObjects.RhinoObject ro = FindLinked(doc, Str(el["name"]));
                // Members without a linked curve in the model have no axis to draw along and are
                // skipped.
                if (ro?.Geometry is not Curve axis) continue;

                double hw = GetD(el["web_hw_mm"], 0), tw = GetD(el["web_tw_mm"], 0);
                double bf = GetD(el["face_bf_mm"], 0), tf = GetD(el["face_tf_mm"], 0);
                // A member counts as a tee only when both flange width and thickness are positive;
                // otherwise it is a flat bar.
                string type = bf > 0 && tf > 0 ? "tee" : "flatbar";

                string pn = Str(el["profile"]);
                // A named profile in the project overrides the member's own sizes; keys missing
                // from the profile keep the member's values as defaults.
                if (pn.Length > 0 && _proj?["profiles"] is JsonArray profs)
                {
                    foreach (var pn0 in profs)
                    {
                        if (Str(pn0?["name"]) != pn) continue;
                        hw = GetD(pn0["hw"], hw); tw = GetD(pn0["tw"], tw);
                        bf = GetD(pn0["bf"], bf); tf = GetD(pn0["tf"], tf);
                        string t = Str(pn0["type"]);
                        // A non-empty profile type replaces the type guessed from the flange
                        // sizes.
                        if (t != null && t.Length > 0) type = t;
                        break;
                    }
                }

                if (hw <= 0 || tw <= 0) continue;   // nothing to draw without a web

                list.Add(new ProfileGhost
                {
                    Axis = axis,
                    HwMm = hw, TwMm = tw, BfMm = bf, TfMm = tf,
                    Type = type,
                    Label = Str(el["name"]),
                    Exceeded = RowStatusExceeded(Str(el["name"]))
                });
            }
            // k lets the conduit scale millimetre sizes into model units.
            _profConduit.Set(list, k);
        }

        bool RowStatusExceeded(string name)
        {
            foreach (Row r in _rows)
                if (r.Name == name) return (r.Status ?? "").IndexOf("EXCEED", StringComparison.OrdinalIgnoreCase) >= 0;
            return false;
        }

        bool ReconcileWithModel(Rhino.DocObjects.RhinoObject ro, JsonObject el)
        {
            // Returns true, meaning the caller may go on, when there is no linked object, when
            // geometry cannot be read, or after the differences are applied; it returns false only
            // when the dialog is cancelled or fails.
            if (ro == null) return true;
            // The model copy carries the member's kind, defaulting to plate, so ExtractGeom reads
            // the values that fit that kind.
            var model = new JsonObject { ["kind"] = el["kind"]?.ToString() ?? "plate" };
            if (!ExtractGeom(ro, model, _L, FrameSpacingM()))
            {
                // Geometry that cannot be read still has its member data stored on the object,
                // without any comparison.
                StoreNscant(ro, el);
                return true;
            }

            string kind = Str(el["kind"]);
            var diffs = new List<(string text, string key)>();
            void cmp(string key, string name, string unit, double tol)
            {
                // Values the model does not provide are not compared, so a missing key never
                // counts as a difference.
                if (model[key] == null) return;
                double mv = GetD(model[key], double.NaN);
                if (double.IsNaN(mv)) return;
                double stored = GetD(el[key], double.NaN);
                // A stored value that is missing or non-numeric always counts as a difference;
                // otherwise only a gap beyond the tolerance does, for example 0.50 against 0.515
                // with tolerance 0.01.
                if (double.IsNaN(stored) || Math.Abs(stored - mv) > tol)
                {
                    string ss = double.IsNaN(stored) ? "—" : stored.ToString("0.###");
                    diffs.Add(($"{name}: {ss} → {mv:0.###} {unit}".Trim(), key));
                }
            }
            cmp("xL", "x/L", "", 0.005);
            cmp("z0", "z0", "m", 0.01);
            bool plate = kind == "plate";
            // The same key is labelled as the plate's short side or as the stiffener spacing,
            // depending on the kind.
            cmp("spacing", plate ? "Short side b" : "Spacing s", "m", 0.01);
            cmp("span", plate ? "Long side l" : "Unsupported length l", "m", 0.01);
            cmp("curvature_h", "Curvature depth c", "m", 0.002);
            // Plates compare built thickness; other kinds compare web height and thickness
            // instead.
            if (plate) cmp("actual_t", "t built", "mm", 0.1);
            else { cmp("web_hw_mm", "Web height hw", "mm", 1.0); cmp("web_tw_mm", "Web thickness tw", "mm", 0.5); }

            if (diffs.Count > 0)
            {
                var dlg = new ReconcileDialog(diffs);
                bool ok;
                try { ok = dlg.ShowModal(this); }
                catch { ok = false; }
                if (!ok) return false;
                // Only the keys the user ticked are copied from the model.
                foreach (string k in dlg.ApplyKeys)
                {
                    el[k] = GetD(model[k], 0);
                    // For stiffeners and girders an accepted span also brings S from the model
                    // along with it.
                    if (!plate && k == "span" && model["S"] != null) el["S"] = GetD(model["S"], 0);
                }
            }
            // These derived values follow the model on every successful pass, whatever was ticked:
            // present ones are copied as clones, absent ones are removed from the member.
            foreach (string k in new[] { "zq", "z1", "alpha_deg", "f_bottom" })
                if (model[k] != null) el[k] = model[k].DeepClone();
                else el.Remove(k);
            // The object's stored data is refreshed from the reconciled member before returning.
            StoreNscant(ro, el);
            return true;
        }
    }
}
