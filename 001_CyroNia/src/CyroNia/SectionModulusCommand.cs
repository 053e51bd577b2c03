using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CyroNia
{
    /// <summary>
    /// Interactive section-modulus check.
    ///
    /// Pick the closed curves of a section profile, press Enter, and read the results:
    /// area, second moment of area about the horizontal neutral axis, and the
    /// section modulus at each edge together with the governing (minimum) value.
    /// The neutral axis and the centroid are added to the document, with a text dot.
    ///
    /// The neutral axis is taken through the area centroid, horizontal in the
    /// section plane. The selected curves must close into one or more planar
    /// surfaces; an open curve is ignored.
    /// </summary>
    public class SectionModulusCommand : Command
    {
        public override string EnglishName => "nsctSectionModulus";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select closed planar curves for the section (outer boundary + holes)");
            go.GeometryFilter = ObjectType.Curve;
            go.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
            // At least one curve; zero as the maximum means no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var curves = new List<Curve>();
            foreach (ObjRef obj in go.Objects())
            {
                Curve c = obj.Curve();
                // A curve whose geometry cannot be read, or that is open, is dropped here.
                if (c != null && c.IsClosed) curves.Add(c);
            }
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine("No closed curves selected.");
                return Result.Nothing;
            }

            double tol = doc.ModelAbsoluteTolerance;
            Brep[] regions = Brep.CreatePlanarBreps(curves, tol);
            if (regions == null || regions.Length == 0)
            {
                RhinoApp.WriteLine("Could not build planar surfaces — are the curves planar and coplanar?");
                return Result.Failure;
            }

            // Total area, and the area-weighted centroid of the whole section.
            double area = 0.0;
            var moment = Vector3d.Zero;
            foreach (Brep region in regions)
            {
                AreaMassProperties amp = AreaMassProperties.Compute(region);
                // A region whose mass properties fail is skipped, so it adds nothing to area,
                // centroid or I.
                if (amp == null) continue;
                area += amp.Area;
                moment += (Vector3d)amp.Centroid * amp.Area;
            }
            // Guards the division below against a degenerate section.
            if (area <= 1.0e-12)
            {
                RhinoApp.WriteLine("Section area is zero.");
                return Result.Failure;
            }
            // Area-weighted mean: regions of area 2 at y = 0 and area 1 at y = 3 give a centroid
            // at y = 1.
            var centroid = new Point3d(moment.X / area, moment.Y / area, moment.Z / area);

            // Section plane is that of the first region. Neutral axis is the
            // horizontal line through the centroid in that plane.
            Plane plane = Plane.WorldXY;
            Vector3d normal = Vector3d.XAxis;
            if (regions[0].Faces.Count > 0 && regions[0].Faces[0].TryGetPlane(out plane))
                normal = plane.Normal;
            normal.Unitize();

            // In-plane horizontal direction = Z x normal (degenerate when the
            // section lies horizontal, so fall back to the plane's own X axis).
            Vector3d horiz = Vector3d.CrossProduct(Vector3d.ZAxis, normal);
            // A horizontal section makes Z × normal vanish.
            if (horiz.Length < 1.0e-9) horiz = plane.XAxis;
            horiz.Unitize();
            // normal × horiz completes a right-handed in-plane frame, so local Y is the in-plane
            // vertical.
            Vector3d vert = Vector3d.CrossProduct(normal, horiz);
            vert.Unitize();

            // Rotate/translate the section so the neutral axis lies along world
            // X through the origin, then compute second moments about world X.
            Transform toLocal = Transform.PlaneToPlane(
                new Plane(centroid, horiz, vert), Plane.WorldXY);

            double I_na = 0.0;
            var worldBox = BoundingBox.Empty;
            foreach (Brep region in regions)
            {
                // A duplicate is transformed so the document geometry is left where it is.
                Brep local = region.DuplicateBrep();
                local.Transform(toLocal);
                AreaMassProperties amp = AreaMassProperties.Compute(local);
                if (amp == null) continue;

                double aa = amp.Area;
                double y = amp.Centroid.Y;
                // Parallel-axis correction: I about the NA = I about the
                // region's own centroidal X axis + A·d².
                I_na += amp.CentroidCoordinatesMomentsOfInertia.X + aa * y * y;
                worldBox.Union(local.GetBoundingBox(true));
            }

            // Extreme-fibre distances from the NA in local coordinates. A box from y = −4 to 6
            // gives 6 and 4, so the top modulus is the smaller one.
            double yTop = Math.Max(worldBox.Max.Y, 0.0);
            double yBot = Math.Max(-worldBox.Min.Y, 0.0);   // distance to lowest edge
            double modulusTop = (yTop > 1.0e-9 ? I_na / yTop : 0.0);
            double modulusBot = (yBot > 1.0e-9 ? I_na / yBot : 0.0);
            double governing = Math.Min(modulusTop > 0 ? modulusTop : double.MaxValue,
                                        NonZeroOrMax(modulusBot));

            // Model units are converted to cm: with millimetres scale is 0.1, so 1 000 000 mm⁴
            // becomes 100 cm⁴.
            double scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters);
            double A_cm2   = area * scale * scale;                    // cm²
            double I_cm4   = I_na * scale * scale * scale * scale;     // cm⁴
            double W_top   = modulusTop * scale * scale * scale;       // cm³
            double W_bot   = modulusBot * scale * scale * scale;
            double W_gov   = governing * scale * scale * scale;

            // Draw the neutral axis for confirmation, coloured so it's obvious.
            Point3d naLo = centroid + horiz * worldBox.Min.X;
            Point3d naHi = centroid + horiz * worldBox.Max.X;
            var attr = new ObjectAttributes { ObjectColor = System.Drawing.Color.Red, ColorSource = ObjectColorSource.ColorFromObject };
            doc.Objects.AddLine(new Line(naLo, naHi), attr);
            doc.Objects.AddPoint(centroid);

            string summary =
                $"W = {W_gov:0} cm³\n"
              + $"I = {I_cm4:0} cm⁴\n"
              + $"NA @ centroid";
            // The dot carries only the governing modulus and I. The top and bottom values go to
            // the command line.
            doc.Objects.AddTextDot(new TextDot(summary, centroid));
            doc.Views.Redraw();

            RhinoApp.WriteLine(
                $"Section: A = {A_cm2:0.0} cm²   I_na = {I_cm4:0.0} cm⁴   "
              + $"W_top = {W_top:0.0} cm³   W_bot = {W_bot:0.0} cm³   (min {W_gov:0.0} cm³). "
              + "Neutral axis (red) is horizontal through the centroid.");
            return Result.Success;
        }

        // A zero-width lower edge yields a zero modulus; keep it out of the min().
        private static double NonZeroOrMax(double v) => v > 0 ? v : double.MaxValue;
    }
}
