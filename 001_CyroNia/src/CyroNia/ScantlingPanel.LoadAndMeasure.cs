/*
 * Loads a scantling project from a database record or a JSON file into a mutable JSON tree, makes
 * sure its element and glazing arrays exist, reads the vessel's reference values and rebuilds the
 * panel's grid rows from the elements. Elements are linked to Rhino objects by a user string. The
 * measurement helpers read a linked object's bounding box, curve or largest Brep face and write
 * position, span, spacing, thickness, web size, inclination and below-draught fraction back into
 * the element in metres. The static helpers read OriginX, BaselineZ and DraughtM, so a load must
 * set them before PullGeometry runs. Override keys travel between the element JSON and object
 * UserText under an "nscant_" prefix.
 */
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using EvvoVo.Core.Domain;

namespace CyroNia
{
    public partial class ScantlingPanel : Panel
    {
        // Loads the project selected in the library (source = database) and remembers its stamp.
        private void LoadDbProject()
        {
            FLog("LoadDbProject: LoadJson #" + _dbId.ToString());
            // The stamp is read straight after the JSON, from the same record id, so it is kept
            // alongside the text that was loaded.
            string json = _db.LoadJson(_dbId);
            _dbStamp = _db.LoadStamp(_dbId);
            FLog("LoadDbProject: json read, " + (json?.Length ?? -1).ToString() + " chars; FromJson");
            Project project = json == null ? null : ProjectJson.FromJson(json);
            // A missing record or a failed parse returns early, and the previously loaded project
            // and rows stay in place.
            if (project == null)
            {
                RhinoApp.WriteLine("Project not found in database.");
                return;
            }
            FLog("LoadDbProject: domain parsed; ToJson/Parse");
            // The domain object is serialized again and parsed, so the editable tree holds the
            // normalized output of ProjectJson rather than the raw stored text.
            _proj = JsonNode.Parse(ProjectJson.ToJson(project));
            // A missing or non-array "elements" value is replaced by an empty array that is stored
            // back into the tree, so later additions are saved with the project.
            _els = _proj["elements"] as JsonArray;
            if (_els == null)
            {
                _els = new JsonArray();
                _proj["elements"] = _els;
            }
            _glz = _proj["glazing"] as JsonArray;
            if (_glz == null)
            {
                _glz = new JsonArray();
                _proj["glazing"] = _glz;
            }
            // A missing length falls back to 1, which makes xL in ExtractGeom equal to metres from
            // the origin rather than a fraction of the length.
            _L = GetD(_proj?["vessel"]?["L"], 1d);
            DraughtM = GetD(_proj?["vessel"]?["T"], 0d);
            OriginX = GetD(_proj?["vessel"]?["origin_x_m"], 0d);
            BaselineZ = GetD(_proj?["vessel"]?["baseline_z_m"], 0d);
            string ruleset = _proj?["ruleset"]?.GetValue<string>() ?? "MELVENIX-RU-HSLC";
            // RebuildRows appends the element count to this prefix, so it must be set before that
            // call.
            _hdrPrefix = $"{ruleset}  ·  {HullLabel()}  ·  L {_L:0.##} m" + $"  ·  {project.Vessel.Name} (DB #{_dbId})";
            FLog("LoadDbProject: RebuildRows");
            RebuildRows();
            FLog("LoadDbProject: done");
        }

        // Loads a project JSON file from disk; the library link is dropped.
        private void LoadProject(string path)
        {
            try
            {
                _proj = JsonNode.Parse(System.IO.File.ReadAllText(path));
                _els = _proj["elements"] as JsonArray;
                if (_els == null)
                {
                    _els = new JsonArray();
                    _proj["elements"] = _els;
                }
                _glz = _proj["glazing"] as JsonArray;
                if (_glz == null)
                {
                    _glz = new JsonArray();
                    _proj["glazing"] = _glz;
                }
                // Loading from a file detaches the panel from the database: the handle is cleared,
                // the id becomes -1, and the project picker is emptied.
                _projPath = path;
                _db = null;
                _dbId = -1L;
                // The flag is raised only around the programmatic clear, so code that checks it
                // can tell this change apart from a user selection.
                _suspendProj = true;
                _projDrop.Items.Clear();
                _suspendProj = false;
                SaveLastProjectPath(path);
                _L = GetD(_proj?["vessel"]?["L"], 1d);
                DraughtM = GetD(_proj?["vessel"]?["T"], 0d);
                OriginX = GetD(_proj?["vessel"]?["origin_x_m"], 0d);
                BaselineZ = GetD(_proj?["vessel"]?["baseline_z_m"], 0d);
                string ruleset = _proj?["ruleset"]?.GetValue<string>() ?? "MELVENIX-RU-HSLC";
                // The header names the file instead of a database id.
                _hdrPrefix = $"{ruleset}  ·  {HullLabel()}  ·  L {_L:0.##} m" + $"  ·  {System.IO.Path.GetFileName(path)}";
                RebuildRows();
            }
            catch (Exception e)
            {
                // Read, parse and assignment errors are only reported on the command line.
                RhinoApp.WriteLine("ScantlingPanel: cannot load project — " + e.Message);
            }
        }

        /// <summary>
        /// Rows are built in element order, so row i always describes _els[i]; SyncRow and
        /// PullGeometry depend on that alignment.
        /// </summary>
        private void RebuildRows()
        {
            FLog("RebuildRows: begin, elements=" + _els.Count.ToString());
            UpdateWetdeckButton();
            RefreshProfilePreviewIfOn();
            _rows.Clear();
            // The element picker is refilled only when neither the glazing tab nor the rigging tab
            // is active.
            bool fillPicker = !GlazingTab && !RiggingTab;
            if (fillPicker)
                _elemDrop.Items.Clear();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            foreach (JsonNode node in _els)
            {
                JsonObject el = node.AsObject();
                string name = Str(el["name"]);
                if (fillPicker)
                    _elemDrop.Items.Add(name);
                // Each row runs FindLinked over the whole document, so the cost grows as elements
                // times objects. Spacing falls back to "b" and span to "S" when the primary keys
                // are absent.
                _rows.Add(new Row
                {
                    Name = name,
                    Kind = Str(el["kind"]),
                    Area = Str(el["area"]),
                    Linked = FindLinked(doc, name) != null ? "✓" : "",
                    XL = Num(el["xL"]),
                    Z0 = Num(el["z0"]),
                    S = Num(el["spacing"] ?? el["b"]),
                    Span = Num(el["span"] ?? el["S"])
                });
            }
            FLog("RebuildRows: rows built, RefreshGrid");
            // Glazing rows and the rigging summary are rebuilt before the single grid refresh. The
            // header and selection are updated after it.
            RebuildGlzRows();
            RebuildRigSummary();
            RefreshGrid();
            FLog("RebuildRows: grid refreshed, header");
            _hdr.Text = $"{_hdrPrefix}  ·  {_els.Count} elements";
            FLog("RebuildRows: RefreshSelection");
            RefreshSelection();
            FLog("RebuildRows: end");
        }

        // The document object tagged with this element name, or null.
        private static RhinoObject FindLinked(RhinoDoc doc, string name)
        {
            // The first object whose tag matches wins. A second object tagged with the same name
            // is never returned.
            if (doc == null || string.IsNullOrEmpty(name))
                return null;
            foreach (RhinoObject ro in doc.Objects)
            {
                if (ro.Attributes.GetUserString(UserKey) == name)
                    return ro;
            }
            return null;
        }

        /// <summary>
        /// Only elements with a linked object are measured. After each success, SyncRow copies just
        /// the four numeric columns into the row. The Linked column is not recomputed, and the grid
        /// is refreshed once at the end.
        /// </summary>
        private void PullGeometry()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            int pulled = 0;
            for (int i = 0; i < _els.Count; i++)
            {
                JsonObject el = _els[i].AsObject();
                RhinoObject ro = FindLinked(doc, Str(el["name"]));
                if (ro != null && ExtractGeom(ro, el, _L, FrameSpacingM()))
                {
                    pulled++;
                    SyncRow(i, el);
                }
            }
            RhinoApp.WriteLine($"Pulled geometry for {pulled} linked element(s).");
            RefreshGrid();
        }

        // Writes position, span, spacing and thickness of the linked object into the element (metres).
        public static bool ExtractGeom(RhinoObject ro, JsonObject el, double L, double frameSpacingM = 0d)
        {
            // A null object, null geometry or invalid box returns false before the element is
            // touched.
            BoundingBox box = ro?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
            if (!box.IsValid)
                return false;
            RhinoDoc doc = ro.Document ?? RhinoDoc.ActiveDoc;
            // toM converts model units to metres. Without any document, the model units are taken
            // as metres.
            double toM = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) : 1d;
            double dx = (box.Max.X - box.Min.X) * toM;
            double dy = (box.Max.Y - box.Min.Y) * toM;
            double dz = (box.Max.Z - box.Min.Z) * toM;
            double[] dims = new double[] { dx, dy, dz };
            // After sorting, dims[0] is the thinnest extent and dims[2] the longest; these are the
            // fallbacks for thickness, spacing and span. For example, a 2.0 × 0.01 × 0.8 m box
            // gives {0.01, 0.8, 2.0}.
            Array.Sort(dims);
            double xMax = box.Max.X * toM;
            double zMin = box.Min.Z * toM;
            double zMid = 0.5 * (box.Min.Z + box.Max.Z) * toM;
            string kind = Str(el["kind"]);
            // xL uses the maximum X of the box. For example, xMax 12.5, OriginX 0.5 and L 24 give
            // (12.5 − 0.5)/24 = 0.5. When L is zero or negative, xL is set to 0.5.
            el["xL"] = Math.Round(L > 0d ? (xMax - OriginX) / L : 0.5, 4);
            // Plates take z0 from the bottom of the box and other kinds from mid-height. zq is
            // always mid-height and z1 is the top, all relative to BaselineZ.
            el["z0"] = Math.Round((kind == "plate" ? zMin : zMid) - BaselineZ, 3);
            el["zq"] = Math.Round(zMid - BaselineZ, 3);
            el["z1"] = Math.Round(box.Max.Z * toM - BaselineZ, 3);

            // Curves are handled completely in this branch and always return true. The face-based
            // measurements below never run for them.
            Curve crv = ro.Geometry as Curve;
            if (crv != null)
            {
                double len = crv.GetLength() * toM;
                if (len > 1e-06)
                {
                    el["span"] = Math.Round(len, 3);
                    if (kind != "plate")
                        el["S"] = Math.Round(len, 3);
                    el["curve_len_m"] = Math.Round(len, 3);
                }
                // A curvature height at or below 1e-5 m removes the key, so a value from an
                // earlier pull does not remain on a now-straight element.
                double curvature = CurvatureHeightM(crv, toM);
                if (curvature > 1e-05)
                    el["curvature_h"] = Math.Round(curvature, 4);
                else
                    el.Remove("curvature_h");
                // A transverse curve is marked as a frame. The spacing is replaced only when a
                // positive frame spacing is known, and girders also get "b". Nothing here resets
                // is_frame to false.
                if (IsTransverseCurve(crv))
                {
                    el["is_frame"] = true;
                    if (frameSpacingM > 0d)
                    {
                        el["spacing"] = Math.Round(frameSpacingM, 3);
                        if (kind == "girder")
                            el["b"] = Math.Round(frameSpacingM, 3);
                    }
                }
                return true;
            }

            // When this returns false, the out values are zero and the bounding-box dims are used
            // instead.
            bool hasFace = FaceProportionsM(ro, toM, out double longM, out double shortM, out double normalZ);
            if (kind == "plate")
            {
                if (hasFace)
                {
                    // The inclination is the angle between the face normal and Z: |nZ| = 1 gives
                    // 0° (flat) and |nZ| = 0 gives 90° (vertical). The Min clamp keeps a rounding
                    // overshoot above 1 from making Acos return NaN.
                    double cosZ = Math.Min(1d, Math.Abs(normalZ));
                    el["alpha_deg"] = Math.Round(Math.Acos(cosZ) * 180d / Math.PI, 1);
                }
                el["spacing"] = Math.Round(hasFace ? shortM : dims[1], 3);
                el["span"] = Math.Round(hasFace ? longM : dims[2], 3);
                // Thickness is stored in millimetres. A single surface yields 0, which leaves any
                // existing actual_t unchanged.
                double thickness = PlateThicknessM(ro, toM, dims[0]);
                if (thickness > 1e-06)
                    el["actual_t"] = Math.Round(thickness * 1000d, 1);
                // The area check is a case-insensitive substring match and needs a positive
                // draught. In every other case f_bottom is removed, so it never survives from an
                // earlier measurement.
                if (Str(el["area"]).ToLowerInvariant().Contains("bottom_side") && DraughtM > 0d)
                {
                    double fraction = BottomAreaFraction(ro, toM, DraughtM);
                    if (fraction >= 0d)
                        el["f_bottom"] = Math.Round(fraction, 4);
                    else
                        el.Remove("f_bottom");
                }
                else
                {
                    el.Remove("f_bottom");
                }
            }
            else
            {
                // For stiffeners and girders the same span goes into both "span" and "S".
                double span = hasFace ? longM : dims[2];
                el["span"] = Math.Round(span, 3);
                el["S"] = Math.Round(span, 3);
                double webThickness = PlateThicknessM(ro, toM, dims[0]);
                if (webThickness > 1e-06)
                    el["web_tw_mm"] = Math.Round(webThickness * 1000d, 1);
                // Without face proportions, the middle box extent is the fallback web height.
                double webHeight = WebHeightPerpM(ro, toM, hasFace ? shortM : dims[1]);
                el["web_hw_mm"] = Math.Round(webHeight * 1000d, 1);
            }
            return true;
        }

        // Largest distance of the curve from its chord, in metres.
        internal static double CurvatureHeightM(Curve crv, double toM)
        {
            // Any geometry exception yields 0, which ExtractGeom treats as no curvature.
            try
            {
                if (crv == null)
                    return 0d;
                Point3d start = crv.PointAtStart;
                Point3d end = crv.PointAtEnd;
                Line chord = new Line(start, end);
                // A closed curve has no chord, so it reports zero curvature.
                if (chord.Length < 1e-09)
                    return 0d;
                int samples = 100;
                double maxDist = 0d;
                Interval domain = crv.Domain;
                // The 101 samples are spaced evenly in parameter, not in arc length. Distances are
                // measured to the chord segment, and the result is converted from model units. For
                // example, a semicircle of radius 1 m gives about 1.
                for (int i = 0; i <= samples; i++)
                {
                    Point3d pt = crv.PointAt(domain.ParameterAt((double)i / samples));
                    double dist = pt.DistanceTo(chord.ClosestPoint(pt, true));
                    if (dist > maxDist)
                        maxDist = dist;
                }
                return maxDist * toM;
            }
            catch
            {
                return 0d;
            }
        }

        // True when the curve lies in a plane across the hull (normal along X).
        internal static bool IsTransverseCurve(Curve crv)
        {
            if (crv == null)
                return false;
            try
            {
                BoundingBox box = crv.GetBoundingBox(true);
                if (!box.IsValid)
                    return false;
                double dx = box.Max.X - box.Min.X;
                double dy = box.Max.Y - box.Min.Y;
                double dz = box.Max.Z - box.Min.Z;
                // Only the Y and Z extents define the curve's size in the cross-section plane, so
                // a curve lying along X has a near-zero size here.
                double size = Math.Max(dy, dz);
                if (size <= 2.3283064365386963e-10)
                    return false;
                // A curve whose X extent is within 2% of its size is accepted without a plane fit.
                // For example, a 3 m tall curve with 0.05 m of X extent passes, since 0.05 ≤ 0.06.
                if (dx <= 0.02 * size)
                    return true;
                if (!crv.TryGetPlane(out Plane plane, 0.01 * size))
                    return false;
                // Otherwise the curve must be planar within 1% of its size, and its normal must be
                // within about 11.5° of X (cos⁻¹ 0.98).
                return Math.Abs(plane.Normal.X) > 0.98 * plane.Normal.Length;
            }
            catch
            {
                return false;
            }
        }

        private double FrameSpacingM()
        {
            // The spacing is taken from frame_spacing_m when positive, else from
            // default_spacing_m, else 0.6. A default_spacing_m stored as 0 returns 0, and
            // ExtractGeom then leaves the spacing alone.
            double spacing = GetD(_proj?["frame_spacing_m"], 0d);
            if (spacing <= 0d)
                spacing = GetD(_proj?["default_spacing_m"], 0.6);
            return spacing;
        }

        // Distance between the two largest faces of a solid; 0 for a single surface.
        internal static double PlateThicknessM(RhinoObject ro, double toM, double fallbackM)
        {
            try
            {
                Brep brep = ro?.Geometry as Brep;
                if (brep == null)
                {
                    Extrusion extrusion = ro?.Geometry as Extrusion;
                    if (extrusion != null)
                        brep = extrusion.ToBrep();
                }
                if (brep != null && brep.Faces.Count >= 2)
                {
                    BrepFace largest = null;
                    BrepFace second = null;
                    double largestArea = 0d;
                    double secondArea = 0d;
                    // A single pass keeps the two largest faces; the previous largest moves down
                    // to second when a bigger face appears. For a plate solid, these are normally
                    // its two skins.
                    foreach (BrepFace face in brep.Faces)
                    {
                        double area = AreaMassProperties.Compute(face.DuplicateFace(false))?.Area ?? 0d;
                        if (area > largestArea)
                        {
                            secondArea = largestArea;
                            second = largest;
                            largestArea = area;
                            largest = face;
                        }
                        else if (area > secondArea)
                        {
                            secondArea = area;
                            second = face;
                        }
                    }
                    if (largest != null && second != null)
                    {
                        // The centroid of the largest face is pulled back onto that face, and its
                        // closest point on the second face gives the gap. If the centroid cannot
                        // be computed, the face's parameter midpoint is used.
                        AreaMassProperties amp = AreaMassProperties.Compute(largest.DuplicateFace(false));
                        Point3d pt = amp != null ? amp.Centroid : largest.PointAt(largest.Domain(0).Mid, largest.Domain(1).Mid);
                        if (largest.ClosestPoint(pt, out double u, out double v))
                            pt = largest.PointAt(u, v);
                        if (second.ClosestPoint(pt, out double u2, out double v2))
                        {
                            double dist = pt.DistanceTo(second.PointAt(u2, v2));
                            if (dist > 1e-09)
                                return dist * toM;
                        }
                    }
                    // If the gap is zero, volume divided by the largest area estimates the
                    // thickness. For example, 0.004 m³ / 0.8 m² gives 0.005 m.
                    VolumeMassProperties vmp = VolumeMassProperties.Compute(brep);
                    if (vmp != null && vmp.Volume > 1e-12 && largestArea > 0d)
                        return vmp.Volume / largestArea * toM;
                }
                // A one-face Brep or a plain surface returns 0, meaning "no thickness". Other
                // failures and exceptions return the caller's fallback instead.
                if (brep != null && brep.Faces.Count == 1)
                    return 0d;
                if (ro?.Geometry is Surface)
                    return 0d;
            }
            catch
            {
            }
            return fallbackM;
        }

        // Long/short extent of the largest face and the |Z| of its normal.
        internal static bool FaceProportionsM(RhinoObject ro, double toM, out double longM, out double shortM, out double normalZ)
        {
            longM = shortM = 0d;
            normalZ = 0d;
            try
            {
                Brep brep = ro?.Geometry as Brep;
                if (brep == null)
                {
                    Extrusion extrusion = ro?.Geometry as Extrusion;
                    if (extrusion != null)
                        brep = extrusion.ToBrep();
                }
                if (brep == null)
                {
                    Surface srf = ro?.Geometry as Surface;
                    if (srf != null)
                        brep = srf.ToBrep();
                }
                if (brep == null || brep.Faces.Count == 0)
                    return false;

                BrepFace largest = null;
                double largestArea = 0d;
                foreach (BrepFace face in brep.Faces)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(face.DuplicateFace(false));
                    if (amp != null && amp.Area > largestArea)
                    {
                        largestArea = amp.Area;
                        largest = face;
                    }
                }
                if (largest == null)
                    return false;

                Interval du = largest.Domain(0);
                Interval dv = largest.Domain(1);
                // The normal is taken at the face's parameter midpoint. It is set even when the
                // method later returns false, but ExtractGeom ignores it in that case.
                Vector3d normal = largest.NormalAt(du.Mid, dv.Mid);
                if (normal.Unitize())
                    normalZ = Math.Abs(normal.Z);

                // Four-sided faces use the averaged opposite edges. Any other face is measured in
                // a frame aligned with its longest edge.
                if (EdgePairLengths(largest, out double edgeLong, out double edgeShort))
                {
                    longM = edgeLong * toM;
                    shortM = edgeShort * toM;
                    return true;
                }

                Curve longestEdge = null;
                double longestLen = 0d;
                foreach (int edgeIndex in largest.AdjacentEdges())
                {
                    Curve edge = brep.Edges[edgeIndex].DuplicateCurve();
                    if (edge != null)
                    {
                        double len = edge.GetLength();
                        if (len > longestLen)
                        {
                            longestLen = len;
                            longestEdge = edge;
                        }
                    }
                }
                if (longestEdge == null || longestLen <= 1e-09 || !longestEdge.LengthParameter(longestLen * 0.5, out double t))
                    return false;

                Vector3d dir = longestEdge.TangentAt(t);
                // The edge tangent is projected into the face plane by removing its component
                // along the normal, so the plane's X axis runs along the edge within the face.
                dir -= normal * (dir * normal);
                if (!dir.Unitize())
                    return false;
                Plane plane = new Plane(longestEdge.PointAt(t), dir, Vector3d.CrossProduct(normal, dir));
                GeometryBase faceCopy = largest.DuplicateFace(false);
                // Mapping a copy of the face into world XY turns its long and short extents into
                // the X and Y sizes of an axis-aligned box.
                faceCopy.Transform(Transform.PlaneToPlane(plane, Plane.WorldXY));
                BoundingBox box = faceCopy.GetBoundingBox(true);
                double sizeX = box.Max.X - box.Min.X;
                double sizeY = box.Max.Y - box.Min.Y;
                double longSide = Math.Max(sizeX, sizeY);
                double shortSide = Math.Min(sizeX, sizeY);
                if (longSide <= 1e-09 || shortSide <= 1e-09)
                    return false;
                longM = longSide * toM;
                shortM = shortSide * toM;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Fraction of the largest face below the draught; -1 when it cannot be computed.
        internal static double BottomAreaFraction(RhinoObject ro, double toM, double tM)
        {
            try
            {
                Brep brep = ro?.Geometry as Brep;
                if (brep == null)
                {
                    Extrusion extrusion = ro?.Geometry as Extrusion;
                    if (extrusion != null)
                        brep = extrusion.ToBrep();
                }
                if (brep == null)
                {
                    Surface srf = ro?.Geometry as Surface;
                    if (srf != null)
                        brep = srf.ToBrep();
                }
                if (brep == null || brep.Faces.Count == 0)
                    return -1d;

                BrepFace largest = null;
                double largestArea = 0d;
                foreach (BrepFace face in brep.Faces)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(face.DuplicateFace(false));
                    if (amp != null && amp.Area > largestArea)
                    {
                        largestArea = amp.Area;
                        largest = face;
                    }
                }
                if (largest == null || largestArea <= 1e-12)
                    return -1d;

                double scale = toM <= 0d ? 1d : toM;
                // The draught is converted back to model units. For example, T 1.2 m, BaselineZ
                // 0.3 m and millimetre units (toM 0.001) give a cut at Z 1500.
                double zCut = (tM + BaselineZ) / scale;
                RhinoDoc doc = ro.Document ?? RhinoDoc.ActiveDoc;
                double tolerance = doc == null ? 0.001 : doc.ModelAbsoluteTolerance;
                Brep faceBrep = largest.DuplicateFace(false);
                Plane cutter = new Plane(new Point3d(0d, 0d, zCut), Vector3d.ZAxis);
                // Brep.Trim keeps the part on the side opposite the cutter's normal, so a +Z
                // normal keeps the part below the waterline.
                Brep[] below = faceBrep.Trim(cutter, tolerance);
                if (below == null || below.Length == 0)
                    return -1d;

                double belowArea = 0d;
                foreach (Brep part in below)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(part);
                    if (amp != null)
                        belowArea += amp.Area;
                }
                double fraction = belowArea / largestArea;
                // A ratio clearly outside 0–1 is rejected as -1. A tiny overshoot is clamped into
                // range.
                if (fraction < -1e-06 || fraction > 1.000001)
                    return -1d;
                return Math.Min(1d, Math.Max(0d, fraction));
            }
            catch
            {
                return -1d;
            }
        }

        // For a four-sided face: mean lengths of opposite edge pairs.
        private static bool EdgePairLengths(BrepFace face, out double longM, out double shortM)
        {
            longM = shortM = 0d;
            BrepLoop loop = face?.OuterLoop;
            if (loop == null)
                return false;
            List<double> lengths = new List<double>();
            foreach (BrepTrim trim in loop.Trims)
            {
                if (trim == null)
                    continue;
                // Seam and singular trims reject the face, as on a cylinder side or a cone apex.
                // Null trims are skipped, and a fifth trim stops the loop early.
                if (trim.TrimType == BrepTrimType.Seam || trim.TrimType == BrepTrimType.Singular)
                    return false;
                BrepEdge edge = trim.Edge;
                if (edge == null)
                    return false;
                double len = edge.GetLength();
                if (len <= 1e-09)
                    return false;
                lengths.Add(len);
                if (lengths.Count > 4)
                    return false;
            }
            if (lengths.Count != 4)
                return false;
            // Trims 0 and 2, and trims 1 and 3, are taken as opposite pairs in loop order. For
            // example, 2.0, 0.6, 2.1, 0.6 gives 2.05 and 0.6. The lengths are in model units, and
            // FaceProportionsM scales them by toM.
            double pairA = 0.5 * (lengths[0] + lengths[2]);
            double pairB = 0.5 * (lengths[1] + lengths[3]);
            if (pairA <= 1e-09 || pairB <= 1e-09)
                return false;
            longM = Math.Max(pairA, pairB);
            shortM = Math.Min(pairA, pairB);
            return true;
        }

        // Web height measured perpendicular to the longest edge of the largest face.
        private static double WebHeightPerpM(RhinoObject ro, double toM, double fallbackM)
        {
            try
            {
                Brep brep = ro?.Geometry as Brep;
                if (brep == null)
                {
                    Extrusion extrusion = ro?.Geometry as Extrusion;
                    if (extrusion != null)
                        brep = extrusion.ToBrep();
                }
                if (brep == null)
                {
                    Surface srf = ro?.Geometry as Surface;
                    if (srf != null)
                        brep = srf.ToBrep();
                }
                if (brep == null || brep.Faces.Count == 0)
                    return fallbackM;

                BrepFace largest = null;
                double largestArea = 0d;
                foreach (BrepFace face in brep.Faces)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(face.DuplicateFace(false));
                    if (amp != null && amp.Area > largestArea)
                    {
                        largestArea = amp.Area;
                        largest = face;
                    }
                }
                if (largest == null)
                    return fallbackM;

                List<Curve> edges = new List<Curve>();
                foreach (int edgeIndex in largest.AdjacentEdges())
                {
                    Curve edge = brep.Edges[edgeIndex].DuplicateCurve();
                    if (edge != null)
                        edges.Add(edge);
                }
                if (edges.Count < 2)
                    return fallbackM;
                // Edges are sorted longest first, so edges[0] is the reference edge and the loop
                // below skips it.
                edges.Sort((x, y) => y.GetLength().CompareTo(x.GetLength()));

                Curve longest = edges[0];
                double len = longest.GetLength();
                if (len <= 1e-09 || !longest.LengthParameter(len * 0.5, out double t))
                    return fallbackM;
                Point3d mid = longest.PointAt(t);
                // The section plane's normal is the edge tangent, so the plane cuts across the
                // face at the middle of that edge. For a 3.0 × 0.25 rectangular web, it meets the
                // opposite long edge 0.25 away. The short end edges lie 1.5 away, parallel to the
                // plane.
                Plane section = new Plane(mid, longest.TangentAt(t));
                double tolerance = ro.Document?.ModelAbsoluteTolerance ?? 1e-06;
                if (tolerance <= 0d)
                    tolerance = 1e-06;

                double height = double.MaxValue;
                for (int i = 1; i < edges.Count; i++)
                {
                    CurveIntersections hits = Intersection.CurvePlane(edges[i], section, tolerance);
                    if (hits == null)
                        continue;
                    foreach (IntersectionEvent hit in hits)
                    {
                        double dist = mid.DistanceTo(hit.PointA);
                        if (dist > 1e-09 && dist < height)
                            height = dist;
                    }
                }
                // When no edge crosses the section, the distance to the second-longest edge is
                // used instead.
                if (height == double.MaxValue && edges[1].ClosestPoint(mid, out double tc))
                    height = mid.DistanceTo(edges[1].PointAt(tc));
                return height > 1e-09 && height != double.MaxValue ? height * toM : fallbackM;
            }
            catch
            {
                return fallbackM;
            }
        }

        public static RhinoObject CurrentSingleSelected()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return null;
            // Lights and grips are excluded. Zero or several selected objects give null.
            List<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false).ToList();
            if (selected.Count != 1)
                return null;
            return selected[0];
        }

        /// <summary>
        /// Only the four numeric columns of row i are refreshed, with the same key fallbacks as
        /// RebuildRows. The index must match the element's position in _els.
        /// </summary>
        private void SyncRow(int i, JsonObject el)
        {
            Row row = _rows[i];
            row.XL = Num(el["xL"]);
            row.Z0 = Num(el["z0"]);
            row.S = Num(el["spacing"] ?? el["b"]);
            row.Span = Num(el["span"] ?? el["S"]);
        }

        private static bool HasNscant(RhinoObject ro)
        {
            // An object counts as carrying overrides when its nscant_kind user string is
            // non-empty.
            return ro != null && !string.IsNullOrEmpty(ro.Attributes.GetUserString("nscant_kind"));
        }

        // Copies the override keys of the element into the object's UserText.
        private static void StoreNscant(RhinoObject ro, JsonObject el)
        {
            if (ro == null)
                return;
            // Only keys present on the element are written, so absent keys leave existing UserText
            // untouched. Non-string values are written as JSON number text, which the invariant
            // parse in LoadNscant reads back.
            foreach (var (json, ut, _) in _NSCANT)
            {
                JsonNode value = el[json];
                if (value != null)
                    ro.Attributes.SetUserString("nscant_" + ut, value.ToString());
            }
            // The attribute changes are committed back into the document's object.
            ro.CommitChanges();
        }

        // Reads the override keys back from UserText; numbers are parsed in the invariant format.
        private static void LoadNscant(RhinoObject ro, JsonObject el)
        {
            if (ro == null)
                return;
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (var (json, ut, num) in _NSCANT)
            {
                string text = ro.Attributes.GetUserString("nscant_" + ut);
                if (string.IsNullOrEmpty(text))
                    continue;
                // A numeric key whose text does not parse leaves the element's value unchanged.
                // Non-numeric keys are copied as plain strings.
                if (num && double.TryParse(text, NumberStyles.Any, inv, out double value))
                    el[json] = value;
                else if (!num)
                    el[json] = text;
            }
        }
    }
}
