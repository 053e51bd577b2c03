/*
 * Keeps the panel's selection readout in step with Rhino's selection and links Rhino objects to
 * project elements by writing the element name into the object's user string under UserKey.
 * Selection events only re-arm a short UI timer. RefreshSelection then reads the single selected
 * object, looks its tag up in _els and _rows, and sets the info text and the enabled state of the
 * dropdown and the Link/Unlink buttons. The link, recheck, unlink, delete and clear actions change
 * user strings and commit the object, then rebuild rows, refresh the selection and often save the
 * project. Define/Edit opens ElementDialog for one or several objects and commits the elements on
 * its Saved event. DefineProfile samples a picked curve into x/z points stored under profiles_2d.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Eto.Forms;
using Eto.Drawing;
using EvvoVo.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;

namespace CyroNia
{
    public partial class ScantlingPanel : Panel
    {
        /// <summary>
        /// Subscribes to the RhinoDoc selection events only once, guarded by _eventsHooked. They
        /// are static events, so a second subscription would queue every refresh twice.
        /// </summary>
        private void HookSelectionEvents()
        {
            if (_eventsHooked) return;
            // Don't inspect the document synchronously inside its own Select/Deselect event —
            // that re-enters the document model and can crash RhinoCommon. Coalesce to an
            // idle beat: every event (swept rubber band fires one per object) just re-arms a
            // short timer, so the refresh runs once, after true idle.
            _selTimer = new UITimer { Interval = 0.12 };
            // Stops the timer before refreshing, so each burst of events produces one refresh
            // rather than one every 0.12 s.
            _selTimer.Elapsed += (s, e) => { _selTimer.Stop(); RefreshSelection(); };

            // Plain notify — activates nothing.
            RhinoDoc.SelectObjects += (s, e) => UiRefresh();
            // All three events take the same debounced path, so select, deselect and deselect-all
            // each end in a single RefreshSelection.
            RhinoDoc.DeselectObjects += (s, e) => UiRefresh();
            RhinoDoc.DeselectAllObjects += (s, e) => UiRefresh();
            _eventsHooked = true;
        }
        /// <summary>
        /// Stop then Start pushes the deadline back another 0.12 s on every event. If the timer
        /// throws, the catch refreshes at once instead. If hooking never ran, _selTimer is null and
        /// nothing happens.
        /// </summary>
        private void UiRefresh()
        {
            try { _selTimer?.Stop(); _selTimer?.Start(); }
            catch { RefreshSelection(); }
        }

        /// <summary>
        /// Returns the object only when exactly one is selected; no selection, several selected
        /// objects or a null doc all give null. The two false arguments leave lights and grips out
        /// of the selection.
        /// </summary>
        private RhinoObject SingleSelected(RhinoDoc doc)
        {
            if (doc == null) return null;
            var objs = doc.Objects.GetSelectedObjects(false, false).ToList();
            return objs.Count == 1 ? objs[0] : null;
        }

        /// <summary>
        /// Quiet overload used by the timer; verbose logging is only requested explicitly.
        /// </summary>
        private void RefreshSelection() => RefreshSelection(false);

        /// <summary>
        /// Recomputes _selId and the status UI in one of three states. With none or several objects
        /// selected, it shows a prompt and disables all three controls. With one object whose tag
        /// names an existing element, it shows the link summary, locks the dropdown on that element
        /// and enables only Unlink. With one untagged or stale-tagged object, it enables the
        /// dropdown, and enables Link only when the dropdown has items.
        /// </summary>
        private void RefreshSelection(bool verbose)
        {
            var objs = RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(false, false).ToList();
            int nsel = objs?.Count ?? 0;
            // nsel == 1 implies objs is non-null, so indexing is safe here.
            RhinoObject ro = nsel == 1 ? objs[0] : null;
            // Guid.Empty whenever the selection is not exactly one object.
            _selId = ro?.Id ?? Guid.Empty;
            if (verbose)
                FLog("RefreshSelection: project=" + (_proj != null) + ", elements in drop=" + _elemDrop.Items.Count +
                     ", selected objects=" + nsel);
            if (ro == null)
            {
                // For example, three selected objects give "3 objects selected — select just one."
                _selInfo.Text = (nsel > 1) ? string.Format("{0} objects selected — select just one.", nsel)
                                           : "Select one object in Rhino.";
                _elemDrop.Enabled = _linkSelBtn.Enabled = false; _unlinkSelBtn.Enabled = false;
                return;
            }
            string name = ro.Attributes.GetUserString(UserKey);
            // A tag naming an element that is no longer in _els falls through to the "not linked"
            // branch.
            var match = (name != null) ? FindEl(name) : null;
            if (match != null)
            {
                // Row results come from the last calculation; a missing row or an empty Required
                // value shows the "(press Calculate)" hint instead.
                var er = _rows.FirstOrDefault(x => x.Name == name);
                string req = (er != null && er.Required != "")
                    ? string.Format("  →  p {0}, req {1}, util {2} [{3}]", er.Pressure, er.Required, er.Util, er.Status)
                    : "  (press Calculate)";
                _selInfo.Text = string.Format("Linked to '{0}'  [{1} / {2}]   x/L {3}, z0 {4}{5}",
                    name, Str(match["kind"]), Str(match["area"]), Num(match["xL"]), Num(match["z0"]), req);
                // If the name is not found in the dropdown, its current selection is left as it
                // was.
                SelectDrop(name);
                _elemDrop.Enabled = false; _linkSelBtn.Enabled = false; _unlinkSelBtn.Enabled = true;
            }
            else
            {
                _selInfo.Text = "This object is not linked. Pick an element and click Link.";
                _elemDrop.Enabled = true; _linkSelBtn.Enabled = _elemDrop.Items.Count > 0; _unlinkSelBtn.Enabled = false;
            }
        }

        /// <summary>
        /// Linear scan by exact text; the first matching item wins.
        /// </summary>
        private void SelectDrop(string name)
        {
            for (int i = 0; i < _elemDrop.Items.Count; i++)
                if (_elemDrop.Items[i].Text == name) { _elemDrop.SelectedIndex = i; return; }
        }

        /// <summary>
        /// Compares each element's "name" through Str and returns the first match, so duplicate
        /// names resolve to the earliest element in _els.
        /// </summary>
        private JsonObject FindEl(string name)
        {
            foreach (var n in _els) if (Str(n["name"]) == name) return n.AsObject();
            return null;
        }

        /// <summary>
        /// Needs a single selected object and a dropdown choice. On the glazing tab it only moves
        /// the tag. For elements it may first reconcile the object with the model and save, then
        /// moves the tag so that each name sits on at most one object.
        /// </summary>
        private void LinkSelectedObjectToElement()
        {
            var doc = RhinoDoc.ActiveDoc;
            var ro = SingleSelected(doc);
            if (ro == null || _elemDrop.SelectedIndex < 0) return;
            string name = _elemDrop.Items[_elemDrop.SelectedIndex].Text;
            if (RiggingTab) return;                          // rigging rows aren't Rhino-linkable
            if (GlazingTab)
            {
                if (FindGlz(name) == null) return;
                var oldG = FindLinked(doc, name);
                // Clears the name from any other object first, so one glazing name never tags two
                // objects.
                if (oldG != null && oldG.Id != ro.Id) { oldG.Attributes.SetUserString(UserKey, null); oldG.CommitChanges(); }
                ro.Attributes.SetUserString(UserKey, name); ro.CommitChanges();
                RhinoApp.WriteLine("Linked glazing '" + name + "' ↔ " + ro.Id + ".");
                RebuildGlzRows(); RebuildRigSummary(); RefreshSelection();
                return;
            }
            var el = FindEl(name);
            FLog("Link: begin '" + name + "'");
            // Reconciliation runs only when the element exists and the object has no stored nscant
            // values. Objects that carry stored values are tagged directly. A false result from
            // ReconcileWithModel aborts before any tag is written.
            if (el != null && !HasNscant(ro))
            {
                FLog("Link: reconcile");
                if (!ReconcileWithModel(ro, el)) { RhinoApp.WriteLine("Link cancelled."); return; }
                FLog("Link: save");
                SaveProject();
            }
            FLog("Link: tag");
            var prev = FindLinked(doc, name);
            // Same one-to-one rule as for glazing: the previous holder of this name is untagged
            // and committed first.
            if (prev != null && prev.Id != ro.Id) { prev.Attributes.SetUserString(UserKey, null); prev.CommitChanges(); }
            ro.Attributes.SetUserString(UserKey, name); ro.CommitChanges();
            RhinoApp.WriteLine("Linked '" + name + "' ↔ " + ro.Id + ".");
            MarkLinkedRow(name, true);
            FLog("Link: RebuildRows");
            RebuildRows();
            RefreshSelection();
            FLog("Link: end");
        }

        /// <summary>
        /// Re-runs ReconcileWithModel on an already linked object and saves only when it returns
        /// true. Rows and the selection display are refreshed either way.
        /// </summary>
        private void RecheckSelected()
        {
            var doc = RhinoDoc.ActiveDoc;
            var ro = SingleSelected(doc);
            if (ro == null) { RhinoApp.WriteLine("Select one linked object."); return; }
            string name = ro.Attributes.GetUserString(UserKey);
            var el = (name != null) ? FindEl(name) : null;
            if (el == null) { RhinoApp.WriteLine("This object is not linked to an element."); return; }
            if (ReconcileWithModel(ro, el)) SaveProject();
            RebuildRows();
            RefreshSelection();
        }

        /// <summary>
        /// Removes only the UserKey tag; the element and any nscant values on the object are kept.
        /// The grid tick is cleared only if a tag was present.
        /// </summary>
        private void UnlinkSelectedObject()
        {
            var doc = RhinoDoc.ActiveDoc;
            var ro = SingleSelected(doc);
            if (ro == null) return;
            string old = ro.Attributes.GetUserString(UserKey);
            ro.Attributes.SetUserString(UserKey, null); ro.CommitChanges();
            if (old != null) MarkLinkedRow(old, false);
            RefreshSelection();
        }

        /// <summary>
        /// Sets the row's Linked column to "✓" or empty and repaints; an unknown name changes
        /// nothing.
        /// </summary>
        private void MarkLinkedRow(string name, bool linked)
        {
            var row = _rows.FirstOrDefault(x => x.Name == name);
            if (row != null) { row.Linked = linked ? "✓" : ""; RefreshGrid(); }
        }

        // ── define / edit ──
        private void OpenElementDialog()
        {
            // A call made while a dialog flow is already running returns immediately. The flag is
            // reset in finally, so an exception cannot leave Define permanently blocked; the
            // exception is logged and reported instead of propagated.
            if (_defining) return;
            _defining = true;
            try { OpenElementDialogCore(); }
            catch (Exception ex)
            { FLog("OpenElementDialog EX: " + ex); RhinoApp.WriteLine("EvvoVo: define failed — " + ex.Message); }
            finally { _defining = false; }
        }
        private void OpenElementDialogCore()
        {
            if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("No active document."); return; }
            if (RiggingTab) { RhinoApp.WriteLine("EvvoVo: rig dimensions are entered in the desktop app (Rigging → Rig & design moment). This tab previews them on the model."); return; }
            if (GlazingTab) { OpenGlazingDialog(doc); return; }

            // When several definable objects are selected, they go to the batch dialog; one or
            // none fall through to the interactive pick.
            var selObjs = doc.Objects.GetSelectedObjects(false, false).Where(IsDefinable).ToList();
            if (selObjs.Count > 1) { OpenElementDialogMulti(selObjs); return; }
            var ro = SingleSelected(doc);
            var r = Rhino.Input.RhinoGet.GetOneObject("Select object for the part  (Enter to skip / manual)", true,
                Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Extrusion,
                out Rhino.DocObjects.ObjRef objref);
            // Cancel aborts. Enter without a pick leaves ro null, which defines an element
            // manually with no geometry.
            if (r == Rhino.Commands.Result.Cancel) return;
            ro = (r == Rhino.Commands.Result.Success && objref != null) ? objref.Object() : null;

            string name = ro?.Attributes.GetUserString(UserKey);
            // An object already tagged with an existing element opens that element for editing;
            // anything else creates a new one.
            var el = (name != null) ? FindEl(name) : null;
            bool isNew = (el == null);

            // Clears any prediction left from an earlier dialog, so Saved only records a
            // suggestion made in this run.
            _havePred = false;
            if (isNew)
            {
                el = NewElement();
                if (ro != null)
                {
                    // use_insights defaults to true when the project lacks the key.
                    if (GetB(_proj?["use_insights"], true))
                    {
                        var sug = SuggestKindArea(ro);
                        string sk = sug.kind, sa = sug.area;
                        if (sk != null) el["kind"] = sk;
                        if (sa != null) el["area"] = sa;
                        double shw = 0;
                        // For stiffeners and girders, it measures the web height into a scratch
                        // object, so the suggestion records it. Otherwise shw stays 0.
                        if (sk == "stiffener" || sk == "girder")
                        { var sg = new JsonObject { ["kind"] = sk }; if (ExtractGeom(ro, sg, _L, 0)) shw = GetD(sg["web_hw_mm"], 0); }
                        // _havePred is true if either kind or area was suggested; Saved later logs
                        // this prediction against what the user kept.
                        _predKind = sk; _predArea = sa; _predHw = shw; _havePred = (sk != null || sa != null);
                    }
                }
            }
            bool measureDown = true;
            // Stored nscant values are loaded into the element and the dialog is told not to
            // measure from geometry; otherwise it measures.
            if (ro != null && HasNscant(ro)) { LoadNscant(ro, el); measureDown = false; }

            var dlg = new ElementDialog(el, _proj, _L, ro, measureDown);
            // Profile edits made inside the dialog are saved straight away; save failures are only
            // logged.
            dlg.ProfilesChanged += () => { try { SaveProject(); } catch (Exception ex) { FLog("SaveProject (profiles) EX: " + ex); } };
            dlg.Saved += () =>
            {
                try { CommitElement(el, isNew, ro); }
                catch (Exception ex) { FLog("CommitElement EX: " + ex); RhinoApp.WriteLine("EvvoVo: saving the element failed — " + ex.Message); }
                // Only new elements tied to an object and carrying a prediction are logged. The
                // database file name is passed only when the database path is known.
                if (isNew && _havePred && ro != null)
                    PredictionLog.Record("element", ro, _proj,
                        new JsonObject { ["kind"] = _predKind, ["area"] = _predArea },
                        new JsonObject { ["kind"] = Str(el["kind"]), ["area"] = Str(el["area"]) },
                        null, _db?.Path == null ? null : Path.GetFileName(_db.Path));
            };
            // Opens semi-modally over Rhino's main window, falling back to a modal dialog over
            // this panel if that throws.
            try { dlg.ShowSemiModal(RhinoDoc.ActiveDoc, RhinoEtoApp.MainWindow); } catch { dlg.ShowModal(this); }
        }

        /// <summary>
        /// The grid selection takes precedence: the row index is looked up in _view to get the
        /// name. Otherwise it uses the dropdown choice. An empty or unresolved name gives null.
        /// </summary>
        private JsonObject CurrentElement(out string name)
        {
            name = null;
            int rr = _grid?.SelectedRow ?? -1;
            if (rr >= 0 && rr < _view.Count) name = _view[rr].Name;
            else if (_elemDrop?.SelectedIndex >= 0) name = _elemDrop.Items[_elemDrop.SelectedIndex].Text;
            return string.IsNullOrEmpty(name) ? null : FindEl(name);
        }

        private void DeleteCurrentElement()
        {
            if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
            if (RiggingTab) return;                         // rig rows are edited in the desktop app
            if (GlazingTab) { DeleteCurrentGlazing(); return; }
            var el = CurrentElement(out string name);
            if (el == null) { RhinoApp.WriteLine("EvvoVo: select an element in the list (or pick it in the Element dropdown) before deleting."); return; }
            var doc = RhinoDoc.ActiveDoc;
            var linked = doc != null ? FindLinked(doc, name) : null;
            if (!Confirm(linked != null ? "Delete element '" + name + "' and unlink its object?" : "Delete element '" + name + "'?")) return;
            // The linked object loses both its tag and its nscant values before the element is
            // removed.
            if (linked != null) { linked.Attributes.SetUserString(UserKey, null); ClearNscant(linked); linked.CommitChanges(); }
            // Iterates backwards so RemoveAt does not skip entries. It removes the exact instance
            // and any other entry with the same name.
            for (int i = _els.Count - 1; i >= 0; i--) if (ReferenceEquals(_els[i], el) || Str(_els[i]?["name"]) == name) _els.RemoveAt(i);
            RebuildRows(); RefreshSelection(); SaveProject();
            RhinoApp.WriteLine("Deleted element '" + name + "'.");
        }

        /// <summary>
        /// Works on every selected definable object, not just one. Stored values and tags are
        /// counted separately, and the confirmation picks one of three wordings from the two
        /// counts.
        /// </summary>
        private void ClearStoredOnSelected()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("No active document."); return; }
            var sel = doc.Objects.GetSelectedObjects(false, false).Where(IsDefinable).ToList();
            if (sel.Count == 0) { RhinoApp.WriteLine("EvvoVo: select the object(s) whose stored values should be cleared."); return; }
            var linked = sel.Where(ro => !string.IsNullOrEmpty(ro.Attributes.GetUserString(UserKey))).ToList();
            int nStored = sel.Count(HasNscant);
            if (nStored == 0 && linked.Count == 0)
            { RhinoApp.WriteLine("EvvoVo: none of the selected objects carries Notilus data - Define will measure them from geometry already."); return; }
            if (!Confirm((nStored > 0 && linked.Count > 0
                ? $"Clear stored values on {nStored} object(s) AND unlink {linked.Count} from their element(s)?"
                : nStored > 0 ? $"Clear stored values on {nStored} object(s)?" : $"Unlink {linked.Count} object(s) from their element(s)?")
                + "\n\nThe elements themselves are kept; they become unlinked, and Link restores the association.")) return;
            int cleared = 0, unlinked = 0;
            foreach (var ro in sel)
            {
                bool touched = false;
                // Clearing and unlinking are independent, so one object can add to both counters.
                if (HasNscant(ro)) { ClearNscant(ro); cleared++; touched = true; }
                if (!string.IsNullOrEmpty(ro.Attributes.GetUserString(UserKey))) { ro.Attributes.SetUserString(UserKey, null); unlinked++; touched = true; }
                // Commits only objects that actually changed.
                if (touched) ro.CommitChanges();
            }
            RefreshSelection();
            RhinoApp.WriteLine($"Cleared stored scantling values on {cleared} object(s) and unlinked {unlinked}. Define / Edit will now re-measure from the geometry.");
        }

        /// <summary>
        /// Nulls the user string "nscant_" + ut for every field listed in _NSCANT.
        /// </summary>
        private static void ClearNscant(RhinoObject ro)
        {
            if (ro == null) return;
            foreach (var f in _NSCANT) ro.Attributes.SetUserString("nscant_" + f.ut, null);
        }

        /// <summary>
        /// True only when the user answers Yes; closing the box counts as No.
        /// </summary>
        private static bool Confirm(string question) =>
            MessageBox.Show(question, "EvvoVo", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) == DialogResult.Yes;

        /// <summary>
        /// Trims the hull type and turns underscores into spaces, so " semi_displacement " shows as
        /// "semi displacement". A missing or blank value shows "monohull".
        /// </summary>
        private string HullLabel()
        {
            string h = Str(_proj?["vessel"]?["hull_type"]) ?? "";
            h = h.Trim();
            return h.Length > 0 ? h.Replace('_', ' ') : "monohull";
        }

        /// <summary>
        /// Exact match against _MULTIHULLS after lowercasing, with no trimming.
        /// </summary>
        private bool IsMultihullProject()
        {
            string h = (Str(_proj?["vessel"]?["hull_type"]) ?? "").ToLowerInvariant();
            foreach (var x in _MULTIHULLS) if (h == x) return true;
            return false;
        }

        private void UpdateWetdeckButton() { }

        /// <summary>
        /// Wet deck uses the highest z per station, like a sheer.
        /// </summary>
        private void DefineWetDeckProfile() =>
            DefineProfile("wetdeck", "Wet deck profile", "Select the wet deck profile curve (underside of the bridgedeck)", false);

        // Monohull counterpart: a keel/canoe-body curve and its deck at side.
        private void DefineKeelProfile() =>
            DefineProfile("keel", "Keel / canoe body profile", "Select the canoe body bottom curve (keel line, no appendages)", true);

        /// <summary>
        /// Deck at side keeps the highest z per station.
        /// </summary>
        private void DefineDeckAtSideProfile() =>
            DefineProfile("deck_at_side", "Deck at side profile", "Select the deck at side curve (sheer line at the hull/deck joint)", false);

        /// <summary>
        /// Defines a section-profile curve — shared by the multihull wet deck and the
        /// monohull keel / deck-at-side rules, which are all 2-D profiles of the hull.
        /// keepLowest=true keeps the lowest offer per x (a keel curve can have its outboard
        /// end at a higher z than the keel point); otherwise the highest (a deck sheer).
        /// </summary>
        private void DefineProfile(string key, string label, string prompt, bool keepLowest)
        {
            if (_proj == null) { RhinoApp.WriteLine("Load a project first."); return; }
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("No active document."); return; }

            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            if (go.Get() != Rhino.Input.GetResult.Object) return;

            var crv = go.Object(0).Curve();
            if (crv == null) { RhinoApp.WriteLine("That is not a curve."); return; }

            // Scale factor from model units to metres; a millimetre model gives 0.001.
            double toM = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters);
            var pts = SampleProfile(crv, toM, _L, keepLowest);
            // Rejects curves that collapse to fewer than two distinct x stations, such as a
            // vertical line.
            if (pts.Count < 2) { RhinoApp.WriteLine("EvvoVo: the curve produced too few samples."); return; }

            var arr = new JsonArray();
            foreach (var (x, z) in pts) arr.Add(new JsonObject { ["x"] = Math.Round(x, 4), ["z"] = Math.Round(z, 4) });

            // Creates profiles_2d when missing. The new entry replaces any earlier profile under
            // the same key.
            var p2d = _proj["profiles_2d"] as JsonObject;
            if (p2d == null) { p2d = new JsonObject(); _proj.AsObject()["profiles_2d"] = p2d; }
            p2d[key] = new JsonObject { ["points"] = arr, ["source"] = $"Rhino curve, {pts.Count} samples, {DateTime.Now:yyyy-MM-dd HH:mm}" };
            SaveProject();

            // pts is ordered by ascending x, so First and Last give the x range.
            double zlo = pts.Min(p => p.z), zhi = pts.Max(p => p.z);
            RhinoApp.WriteLine($"EvvoVo: {label} stored — {pts.Count} samples, " +
                $"x {pts.First().x:0.##} to {pts.Last().x:0.##} m, z {zlo:0.###} to {zhi:0.###} m above baseline.");
        }

        /// <summary>
        /// Samples a curve into a profile: x = X − OriginX, z = Z − BaselineZ,
        /// converting the model to metres and dropping duplicate stations. For a multi-valued
        /// curve (a keel with its outboard end higher, a sheer) keepLowest keeps the LOW offer
        /// per x, otherwise the HIGH one.
        /// </summary>
        private static List<(double x, double z)> SampleProfile(Rhino.Geometry.Curve crv, double toM, double L, bool keepLowest = false)
        {
            // Defaults to 50 intervals when L is not positive.
            int n = 50;
            if (L > 0)
            {
                double lenM = crv.GetLength() * toM;                  // curve length ≈ run of the section
                // Aims for about one sample per 2 % of L (at least 5 cm). For example, L = 12 m
                // and a 15 m curve give 15 / 0.24 = 62.5, which Math.Round takes to 62.
                n = (int)Math.Round(Math.Max(lenM, L) / Math.Max(0.02 * L, 0.05));
            }
            // Clamped to 8..400 intervals whatever the curve length.
            n = Math.Max(8, Math.Min(400, n));

            var byX = new SortedDictionary<double, double>();
            void Add(Rhino.Geometry.Point3d p)
            {
                double x = p.X * toM - OriginX;
                double z = p.Z * toM - BaselineZ;
                // Rounding x to 0.1 mm merges near-identical stations; for each key the lower or
                // higher z is kept according to keepLowest.
                double key = Math.Round(x, 4);
                if (!byX.TryGetValue(key, out double prev) || (keepLowest ? z < prev : z > prev)) byX[key] = z;
            }
            var dom = crv.Domain;
            // n + 1 points evenly spaced in curve parameter, which is not necessarily even in arc
            // length.
            for (int i = 0; i <= n; i++)
                Add(crv.PointAt(dom.ParameterAt(i / (double)n)));
            // The endpoints are added explicitly; they match the first and last parameter samples
            // and merge through the rounded key.
            Add(crv.PointAtStart);
            Add(crv.PointAtEnd);

            // The SortedDictionary yields stations in ascending x.
            return byX.Select(kv => (kv.Key, kv.Value)).ToList();
        }

        /// <summary>
        /// Accepts only breps, surfaces, extrusions and curves; meshes and other types are excluded
        /// from Define and Clear.
        /// </summary>
        private static bool IsDefinable(Rhino.DocObjects.RhinoObject ro)
        {
            if (ro == null) return false;
            var ot = ro.ObjectType;
            return ot == Rhino.DocObjects.ObjectType.Brep || ot == Rhino.DocObjects.ObjectType.Surface ||
                   ot == Rhino.DocObjects.ObjectType.Extrusion || ot == Rhino.DocObjects.ObjectType.Curve;
        }

        /// <summary>
        /// Builds one element per object, all in the same order. measureDown becomes true if any
        /// object lacks stored nscant values.
        /// </summary>
        private void OpenElementDialogMulti(List<Rhino.DocObjects.RhinoObject> objs)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            var els = new List<JsonObject>();
            var isNewFlags = new List<bool>();
            bool measureDown = false;

            foreach (var ro in objs)
            {
                string name = ro.Attributes.GetUserString(UserKey);
                var el = (name != null) ? FindEl(name) : null;
                bool isNew = (el == null);
                if (isNew)
                {
                    el = NewElement();
                    if (GetB(_proj?["use_insights"], true))
                    {
                        var sug = SuggestKindArea(ro);
                        if (sug.kind != null) el["kind"] = sug.kind;
                        if (sug.area != null) el["area"] = sug.area;
                    }
                }
                if (HasNscant(ro)) LoadNscant(ro, el);
                else measureDown = true;
                els.Add(el);
                isNewFlags.Add(isNew);
            }

            // With a batch of objects there is no single prediction, so none is recorded.
            _havePred = false;   // batch of selections — no single prediction to compare
            var dlg = new ElementDialog(els, objs, _proj, _L, measureDown);
            dlg.ProfilesChanged += () => { try { SaveProject(); } catch (Exception ex) { FLog("SaveProject (profiles) EX: " + ex); } };
            dlg.Saved += () =>
            {
                try
                {
                    // The three lists share an index because they were filled in one loop. Commits
                    // are silent, followed by a single rebuild and save for the batch.
                    for (int i = 0; i < els.Count; i++) CommitElement(els[i], isNewFlags[i], objs[i], silent: true);
                    RebuildRows(); RefreshSelection(); SaveProject();
                    RhinoApp.WriteLine($"Saved {els.Count} elements and wrote the project.");
                }
                catch (Exception ex) { FLog("CommitElement (multi) EX: " + ex); RhinoApp.WriteLine("EvvoVo: saving the elements failed - " + ex.Message); }
            };
            // Same semi-modal-then-modal fallback as the single-object dialog.
            try { dlg.ShowSemiModal(Rhino.RhinoDoc.ActiveDoc, Rhino.UI.RhinoEtoApp.MainWindow); } catch { dlg.ShowModal(this); }
        }
    }
}
