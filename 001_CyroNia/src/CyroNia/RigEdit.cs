using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CyroNia;

/// <summary>
/// Rig nodes on the model. <see cref="Create"/> places one point per rig
/// dimension from the current values; <see cref="ReadBack"/> measures the
/// dimensions off wherever the author has dragged the points. Every node carries
/// <see cref="NodeKey"/>, so it can be found and cleared without touching the
/// author's own geometry.
/// </summary>
public static class RigEdit
{
	/// <summary>User-string key every rig node carries; its value is the node name.</summary>
	public const string NodeKey = "notilus_rig_node";
	private const string LayerName = "Notilus rig";

	public const string NBase = "base";
	public const string NHounds = "hounds";
	public const string NSailHead = "sailhead";
	public const string NBoomEnd = "boomend";
	public const string NForestay = "forestayfoot";
	public const string NBackstay = "backstayfoot";
	public const string NRunner = "runnerfoot";
	public const string NChainplate = "chainplate";

	private static int EnsureLayer(RhinoDoc doc)
	{
		// The layer is looked up by its full top-level path and only created the first time.
		int i = doc.Layers.FindByFullPath(LayerName, -1);
		if (i >= 0) return i;
		var l = new Layer { Name = LayerName, Color = System.Drawing.Color.OrangeRed };
		return doc.Layers.Add(l);
	}

	/// <summary>
	/// Replace the rig nodes with a fresh set built from the dimensions (metres)
	/// and the mast base point. A dimension that is not positive gets no node.
	/// Returns the number of nodes placed.
	/// </summary>
	public static int Create(
		RhinoDoc doc, double iM, double jM, double pM, double eM, double basM,
		double lbsM, double lrbsM, double lashM, double bcpM, double rakeDeg,
		Point3d basePt, double toM)
	{
		if (doc == null) return 0;
		// Clearing first means repeated calls never leave two nodes with one name. With
		// duplicates, Find would keep whichever it met last.
		Clear(doc);

		// Metres → model units.
		double s = toM <= 0 ? 1.0 : 1.0 / toM;
		double tanRake = Math.Tan(rakeDeg * Math.PI / 180.0);
		int layer = EnsureLayer(doc);
		int n = 0;

		// A point hM metres up the mast; aft rake moves it towards -X.
		Point3d OnMast(double hM) =>
			new Point3d(basePt.X - hM * tanRake * s, basePt.Y, basePt.Z + hM * s);

		void Node(string name, Point3d p)
		{
			var at = new ObjectAttributes { LayerIndex = layer, Name = "rig " + name };
			at.SetUserString(NodeKey, name);
			// Only points the document actually accepted are counted.
			if (doc.Objects.AddPoint(p, at) != Guid.Empty) n++;
		}

		// The base is always placed, even when every dimension is 0, because ReadBack measures
		// everything from it.
		Node(NBase, basePt);
		if (iM > 0) Node(NHounds, OnMast(iM));
		// P is measured from the boom, so the head sits basM + pM above the base.
		if (pM > 0 || basM > 0) Node(NSailHead, OnMast(basM + pM));
		if (eM > 0)
		{
			// The boom runs horizontally aft from the gooseneck on the raked mast. Rake does not
			// tilt it.
			var gooseneck = OnMast(basM);
			Node(NBoomEnd, new Point3d(gooseneck.X - eM * s, gooseneck.Y, gooseneck.Z));
		}
		if (jM > 0) Node(NForestay, new Point3d(basePt.X + jM * s, basePt.Y, basePt.Z));
		if (lbsM > 0) Node(NBackstay, new Point3d(basePt.X - lbsM * s, basePt.Y, basePt.Z));
		if (lrbsM > 0) Node(NRunner, new Point3d(basePt.X - lrbsM * s, basePt.Y, basePt.Z));
		if (bcpM > 0)
			Node(NChainplate, new Point3d(basePt.X - lashM * s, basePt.Y + 0.5 * bcpM * s, basePt.Z));

		doc.Views.Redraw();
		return n;
	}

	/// <summary>Rig node name → location, for every point object carrying <see cref="NodeKey"/>.</summary>
	public static Dictionary<string, Point3d> Find(RhinoDoc doc)
	{
		var found = new Dictionary<string, Point3d>(StringComparer.Ordinal);
		if (doc == null) return found;
		foreach (RhinoObject obj in doc.Objects)
		{
			string name = obj?.Attributes?.GetUserString(NodeKey);
			if (string.IsNullOrEmpty(name)) continue;
			// Objects that carry the key but are not points are ignored.
			if (obj.Geometry is Point pt) found[name] = pt.Location;
		}
		return found;
	}

	/// <summary>Delete every rig node. Returns how many were deleted.</summary>
	public static int Clear(RhinoDoc doc)
	{
		if (doc == null) return 0;
		var ids = new List<Guid>();
		// Ids are collected first so the object table is not changed while it is being enumerated.
		foreach (RhinoObject obj in doc.Objects)
		{
			if (!string.IsNullOrEmpty(obj?.Attributes?.GetUserString(NodeKey)))
				ids.Add(obj.Id);
		}
		foreach (var id in ids)
			doc.Objects.Delete(id, true);
		if (ids.Count > 0) doc.Views.Redraw();
		return ids.Count;
	}

	/// <summary>
	/// Measure the rig dimensions (metres, keyed like the rig node) off the
	/// current node positions. A node that is missing leaves its dimension out;
	/// a node in an impossible place leaves it out and adds a note saying why.
	/// </summary>
	public static Dictionary<string, double> ReadBack(RhinoDoc doc, double toM,
		out Point3d basePt, out List<string> notes)
	{
		var dims = new Dictionary<string, double>(StringComparer.Ordinal);
		notes = new List<string>();
		basePt = Point3d.Origin;

		var nodes = Find(doc);
		if (!nodes.TryGetValue(NBase, out var b))
		{
			notes.Add("No rig base node on the model — nothing to measure from. Press Edit on model first.");
			return dims;
		}
		basePt = b;
		double m = toM <= 0 ? 1.0 : toM;

		// Rake stays 0 when the hounds node is missing or not above the base. The mast front then
		// sits at base X for every height.
		double rakeDeg = 0;
		if (nodes.TryGetValue(NHounds, out var hounds))
		{
			double iM = (hounds.Z - b.Z) * m;
			if (iM > 0)
			{
				dims["I_m"] = iM;
				// This is the inverse of OnMast. A hounds node forward of the base gives a
				// negative rake.
				rakeDeg = Math.Atan2((b.X - hounds.X) * m, iM) * 180.0 / Math.PI;
				dims["beta_m_deg"] = rakeDeg;
			}
			else
			{
				notes.Add("The hounds node is not above the base — I not updated.");
			}
		}

		double tanRake = Math.Tan(rakeDeg * Math.PI / 180.0);
		// Model X of the mast front at a height given in metres.
		double MastXAt(double hMetres) => b.X - hMetres / m * tanRake;

		// Without a boom node, basM stays 0 and P becomes the full head height above the base.
		double basM = 0;
		if (nodes.TryGetValue(NBoomEnd, out var boomEnd))
		{
			// basM feeds MastXAt and P below even when it is not written as B_AS.
			basM = (boomEnd.Z - b.Z) * m;
			if (basM > 0) dims["B_AS_m"] = basM;
			// E is measured from the mast front at boom height, so rake does not add to it.
			double eM = (MastXAt(basM) - boomEnd.X) * m;
			if (eM > 0) dims["E_m"] = eM;
			else notes.Add("The boom end is not aft of the mast — E not updated.");
		}

		if (nodes.TryGetValue(NSailHead, out var sailHead))
		{
			double pM = (sailHead.Z - b.Z) * m - basM;
			if (pM > 0) dims["P_m"] = pM;
			else notes.Add("The sail head is not above the boom — P not updated.");
		}

		if (nodes.TryGetValue(NForestay, out var forestay))
		{
			double jM = (forestay.X - b.X) * m;
			if (jM > 0) dims["J_m"] = jM;
			else notes.Add("The forestay foot is not forward of the mast — J not updated.");
		}

		if (nodes.TryGetValue(NBackstay, out var backstay))
		{
			double lbsM = (b.X - backstay.X) * m;
			if (lbsM > 0) dims["L_BS_m"] = lbsM;
			else notes.Add("The backstay foot is not aft of the mast — L_BS not updated.");
		}

		if (nodes.TryGetValue(NRunner, out var runner))
		{
			double lrbsM = (b.X - runner.X) * m;
			if (lrbsM > 0) dims["L_RBS_m"] = lrbsM;
			else notes.Add("The runner foot is not aft of the mast — L_RBS not updated.");
		}

		if (nodes.TryGetValue(NChainplate, out var chainplate))
		{
			// Abs accepts a chainplate on either side, and doubling mirrors the 0.5 x B_CP used in
			// Create.
			double halfBeam = Math.Abs(chainplate.Y - b.Y) * m;
			if (halfBeam > 0) dims["B_CP_m"] = 2.0 * halfBeam;
			else notes.Add("The chainplate node is on the centreline — B_CP not updated.");

			double lashM = (b.X - chainplate.X) * m;
			// Unlike the other dimensions, 0 is accepted here, which means a shroud foot straight
			// athwartships.
			if (lashM >= 0) dims["L_ASH_m"] = lashM;
			else notes.Add("The chainplate node is forward of the mast — L_ASH not updated. L_ASH is the shroud's AFT foot.");
		}

		return dims;
	}
}
