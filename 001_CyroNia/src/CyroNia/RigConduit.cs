using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace CyroNia
{
    /// <summary>
    /// The rig drawn on the model from its ISO 12215-10 Table 8 dimensions (metres): mast, boom and
    /// mainsail, forestay, backstay, runners, shrouds and the H_BI drop to the waterline. The base
    /// point is the deck at the mast front; X points forward and the rake leans the mast aft, as
    /// the rig nodes of <see cref="RigEdit"/> do. A part whose dimensions are not set is left out,
    /// and <see cref="Notes"/> says so.
    /// </summary>
    public class RigConduit : DisplayConduit
    {
        private readonly List<Line> _lines = new List<Line>();
        private readonly List<string> _notes = new List<string>();
        private BoundingBox _bbox = BoundingBox.Empty;

        public int Count => _lines.Count;

        public IEnumerable<string> Notes => _notes;

        public void Clear()
        {
            _lines.Clear();
            _notes.Clear();
            _bbox = BoundingBox.Empty;
        }

        public void Build(double iM, double jM, double pM, double eM, double basM, double hbiM, double lbsM,
                          double lrbsM, double lashM, double bcpM, double rakeDeg, Point3d basePt, double toM)
        {
            Clear();
            double s = toM <= 0 ? 1.0 : 1.0 / toM;                    // metres → model units
            double tanRake = Math.Tan(rakeDeg * Math.PI / 180.0);
            Point3d OnMast(double hM) => new Point3d(basePt.X - hM * tanRake * s, basePt.Y, basePt.Z + hM * s);
            Point3d OnDeck(double xM, double yM) => new Point3d(basePt.X + xM * s, basePt.Y + yM * s, basePt.Z);
            void Add(Point3d a, Point3d b) { _lines.Add(new Line(a, b)); _bbox.Union(a); _bbox.Union(b); }

            if (pM + basM <= 0) { _notes.Add("P and B_AS not set — no mast."); return; }
            Point3d head = OnMast(basM + pM), gooseneck = OnMast(basM), hounds = OnMast(iM);
            Add(basePt, head);                                        // mast, up to the mainsail head
            if (eM > 0)
            {
                Point3d clew = new Point3d(gooseneck.X - eM * s, gooseneck.Y, gooseneck.Z);
                Add(gooseneck, clew);                                 // boom
                Add(clew, head);                                      // mainsail leech
            }
            else _notes.Add("E not set — no boom or mainsail.");

            if (iM <= 0) _notes.Add("I not set — no forestay, runners or shrouds.");
            else
            {
                if (jM > 0) Add(hounds, OnDeck(jM, 0)); else _notes.Add("J not set — no forestay.");
                if (lrbsM > 0) Add(hounds, OnDeck(-lrbsM, 0));
                if (bcpM > 0)
                {
                    Add(hounds, OnDeck(-lashM, 0.5 * bcpM));
                    Add(hounds, OnDeck(-lashM, -0.5 * bcpM));
                }
                else _notes.Add("B_CP not set — no shrouds.");
            }
            if (lbsM > 0) Add(head, OnDeck(-lbsM, 0));
            if (hbiM > 0) Add(basePt, new Point3d(basePt.X, basePt.Y, basePt.Z - hbiM * s));   // deck down to the waterline
            else _notes.Add("H_BI not set — the waterline is not marked.");
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            if (_bbox.IsValid) e.IncludeBoundingBox(_bbox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var l in _lines)
                e.Display.DrawLine(l.From, l.To, System.Drawing.Color.OrangeRed);
        }
    }
}
