// Stand-in for RhinoCommon (Rhino.Geometry): meshes of triangles and quads, their face normals and naked edges.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            FaceNormals = new MeshFaceNormalList(this);
        }

        public MeshVertexList Vertices { get; private set; }
        public MeshFaceList Faces { get; private set; }
        public MeshFaceNormalList FaceNormals { get; private set; }

        internal IEnumerable<(int A, int B)> FaceEdges(int[] f) => f.Select((v, i) => (v, f[(i + 1) % f.Length])).Where(e => e.Item1 != e.Item2);

        /// <summary>The edges used by one face only, chained into polylines (closed ones end where they start);
        /// null when there are none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var uses = new Dictionary<(int, int), int>();
            foreach (int[] f in Faces.L)
                foreach (var (a, b) in FaceEdges(f))
                    uses[(Math.Min(a, b), Math.Max(a, b))] = uses.GetValueOrDefault((Math.Min(a, b), Math.Max(a, b))) + 1;
            List<(int A, int B)> naked = Faces.L.SelectMany(FaceEdges).Where(e => uses[(Math.Min(e.A, e.B), Math.Max(e.A, e.B))] == 1).ToList();
            var used = new bool[naked.Count];
            var result = new List<Polyline>();
            for (int s = 0; s < naked.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var chain = new List<int> { naked[s].A, naked[s].B };
                while (chain[^1] != chain[0])
                {
                    int k = Enumerable.Range(0, naked.Count).FirstOrDefault(j => !used[j] && naked[j].A == chain[^1], -1);
                    if (k < 0) break;
                    used[k] = true;
                    chain.Add(naked[k].B);
                }
                result.Add(new Polyline(chain.Select(i => Vertices.L[i])));
            }
            return result.Count == 0 ? null : result.ToArray();
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.L);

        /// <summary>
        /// Stored face normals keep their old directions here. RhinoCommon transforms them along
        /// with the vertices.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.L.Count; i++) Vertices.L[i] = xform.Apply(Vertices.L[i]);
            return true;
        }

        /// <summary>
        /// The copy has no face normals until ComputeFaceNormals runs on it. A RhinoCommon
        /// duplicate keeps the normals the mesh already had.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            m.Vertices.L.AddRange(Vertices.L);
            m.Faces.L.AddRange(Faces.L.Select(f => (int[])f.Clone()));
            return m;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        internal readonly List<Point3d> L = new List<Point3d>();

        public int Count => L.Count;
    }

    public class MeshFaceList
    {
        internal readonly List<int[]> L = new List<int[]>();

        public int Count => L.Count;
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh _mesh;
        private readonly List<Vector3f> _normals = new List<Vector3f>();

        internal MeshFaceNormalList(Mesh mesh) => _mesh = mesh;

        public int Count => _normals.Count;
        public Vector3f this[int index] => _normals[index];

        public bool ComputeFaceNormals()
        {
            _normals.Clear();
            foreach (int[] f in _mesh.Faces.L)
            {
                Vector3d n = Shapes.Normal(f.Distinct().Select(i => _mesh.Vertices.L[i]).ToList()).Unit();
                _normals.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }
}
