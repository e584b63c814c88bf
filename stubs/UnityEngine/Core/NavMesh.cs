// Stand-in for the Unity engine's navigation mesh (UnityEngine.AI): NavMeshData as triangles, the
// set of added data, triangulation and nearest-point sampling against it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public partial class NavMeshData : Object
    {
        /// <summary>Triangle soup in the data's own space (three indices per triangle).</summary>
        public Vector3[] vertices = Array.Empty<Vector3>();
        /// <summary>
        /// Unlike Unity's NavMeshData, which is baked by NavMeshBuilder and exposes no mesh arrays,
        /// this stub's data is just the triangles placed in these public arrays. Areas holds one
        /// area index per triangle, and a triangle with no entry counts as area 0.
        /// </summary>
        public int[] indices = Array.Empty<int>();
        public int[] areas = Array.Empty<int>();

        public NavMeshData() { }

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public partial struct NavMeshDataInstance
    {
        internal int m_Handle;

        public bool valid => m_Handle != 0 && NavMesh.s_Instances.ContainsKey(m_Handle);

        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }

    public partial struct NavMeshHit
    {
        private Vector3 m_Position;
        private Vector3 m_Normal;
        private float m_Distance;
        private int m_Mask;
        private int m_Hit;

        public Vector3 position { get => m_Position; set => m_Position = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public int mask { get => m_Mask; set => m_Mask = value; }
        public bool hit { get => m_Hit != 0; set => m_Hit = value ? 1 : 0; }
    }

    public partial struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly Dictionary<int, NavMeshData> s_Instances = new Dictionary<int, NavMeshData>();
        private static int s_NextHandle = 1;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) throw new ArgumentNullException(nameof(navMeshData));
            int h = s_NextHandle++;
            s_Instances[h] = navMeshData;
            return new NavMeshDataInstance { m_Handle = h };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => s_Instances.Remove(handle.m_Handle);

        public static void RemoveAllNavMeshData() => s_Instances.Clear();

        private static IEnumerable<(Vector3 a, Vector3 b, Vector3 c, int area)> Triangles()
        {
            foreach (NavMeshData d in s_Instances.Values.ToList())
            {
                if (d == null) continue;
                Matrix4x4 m = Matrix4x4.TRS(d.position, d.rotation, Vector3.one);
                for (int i = 0; i + 2 < d.indices.Length; i += 3)
                {
                    int area = d.areas != null && d.areas.Length > i / 3 ? d.areas[i / 3] : 0;
                    yield return (m.MultiplyPoint3x4(d.vertices[d.indices[i]]), m.MultiplyPoint3x4(d.vertices[d.indices[i + 1]]),
                                  m.MultiplyPoint3x4(d.vertices[d.indices[i + 2]]), area);
                }
            }
        }

        public static NavMeshTriangulation CalculateTriangulation()
        {
            var verts = new List<Vector3>();
            var idx = new List<int>();
            var areas = new List<int>();
            foreach (var t in Triangles())
            {
                idx.Add(verts.Count); verts.Add(t.a);
                idx.Add(verts.Count); verts.Add(t.b);
                idx.Add(verts.Count); verts.Add(t.c);
                areas.Add(t.area);
            }
            return new NavMeshTriangulation { vertices = verts.ToArray(), indices = idx.ToArray(), areas = areas.ToArray() };
        }

        /// <summary>Nearest point on the added triangles within maxDistance of sourcePosition.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var t in Triangles())
            {
                if ((areaMask & (1 << t.area)) == 0) continue;
                Vector3 p = ClosestPointOnTriangle(sourcePosition, t.a, t.b, t.c);
                float d = (p - sourcePosition).magnitude;
                if (d <= maxDistance && d < best)
                {
                    best = d;
                    hit.position = p;
                    hit.distance = d;
                    hit.normal = Vector3.Cross(t.b - t.a, t.c - t.a).normalized;
                    hit.mask = 1 << t.area;
                    hit.hit = true;
                }
            }
            if (!hit.hit)
            {
                hit.position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                hit.distance = float.PositiveInfinity;
            }
            return hit.hit;
        }

        internal static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            float v = vb * denom, w = vc * denom;
            return a + ab * v + ac * w;
        }
    }
}
