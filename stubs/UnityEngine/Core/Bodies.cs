// Stand-in for the Unity engine, for the raid-start classes (SpawnGates, PhysicsPropRepairs):
// Rigidbody as data (no simulation runs), Collision as data, and the nav
// mesh's obstacles and paths. CalculatePath walks the triangles of the added nav mesh data that
// share an edge; a triangle whose centre lies inside an enabled carving box obstacle is cut out.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A physics body: its velocities and sleep state are data; nothing integrates them.</summary>
    public partial class Rigidbody : Component
    {
        private bool m_Sleeping;
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;

        public bool isKinematic { get; set; }

        public Vector3 velocity
        {
            get => m_Velocity;
            set { m_Velocity = value; if (value != Vector3.zero) m_Sleeping = false; }
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set { m_AngularVelocity = value; if (value != Vector3.zero) m_Sleeping = false; }
        }

        public void Sleep() => m_Sleeping = true;

        public bool IsSleeping() => m_Sleeping;
    }

    /// <summary>The contact a collision message carries.</summary>
    public partial class Collision
    {
        public Vector3 relativeVelocity;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    /// <summary>An obstacle; with carving on, a box cuts the nav mesh under it.</summary>
    public partial class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }

        /// <summary>Whether a world point lies inside this box obstacle (rotation ignored: axis aligned).</summary>
        internal bool CarvesPoint(Vector3 p)
        {
            if (!carving || !isActiveAndEnabled || shape != NavMeshObstacleShape.Box) return false;
            Vector3 c = transform.position + center;
            Vector3 h = size * 0.5f;
            return Mathf.Abs(p.x - c.x) <= h.x && Mathf.Abs(p.y - c.y) <= h.y && Mathf.Abs(p.z - c.z) <= h.z;
        }
    }

    public partial class NavMeshPath
    {
        internal readonly List<Vector3> m_Corners = new List<Vector3>();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            m_Corners.Clear();
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static partial class NavMesh
    {
        /// <summary>
        /// Complete when both ends lie on triangles joined by shared edges around every carved
        /// triangle, partial when both lie on the mesh but apart, invalid when an end is off it.
        /// Returns false only for an invalid path.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            var obstacles = Object.FindObjectsOfType<NavMeshObstacle>();
            var tris = new List<(Vector3 a, Vector3 b, Vector3 c)>();
            foreach (var t in Triangles())
            {
                if ((areaMask & (1 << t.area)) == 0) continue;
                Vector3 centre = (t.a + t.b + t.c) / 3f;
                bool carved = false;
                foreach (var o in obstacles) if (o != null && o.CarvesPoint(centre)) { carved = true; break; }
                if (!carved) tris.Add((t.a, t.b, t.c));
            }
            int from = Nearest(tris, sourcePosition), to = Nearest(tris, targetPosition);
            if (from < 0 || to < 0) return false;

            // Breadth-first over triangles sharing two vertices.
            var seen = new bool[tris.Count];
            var queue = new Queue<int>();
            seen[from] = true;
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                if (i == to) break;
                for (int j = 0; j < tris.Count; j++)
                    if (!seen[j] && SharedVertices(tris[i], tris[j]) >= 2) { seen[j] = true; queue.Enqueue(j); }
            }
            path.m_Corners.Add(sourcePosition);
            if (seen[to])
            {
                path.m_Corners.Add(targetPosition);
                path.status = NavMeshPathStatus.PathComplete;
            }
            else
            {
                path.status = NavMeshPathStatus.PathPartial;
            }
            return true;
        }

        private static int Nearest(List<(Vector3 a, Vector3 b, Vector3 c)> tris, Vector3 p)
        {
            int best = -1;
            float bestDistance = 0.5f;
            for (int i = 0; i < tris.Count; i++)
            {
                float d = (ClosestPointOnTriangle(p, tris[i].a, tris[i].b, tris[i].c) - p).magnitude;
                if (d <= bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }

        private static int SharedVertices((Vector3 a, Vector3 b, Vector3 c) x, (Vector3 a, Vector3 b, Vector3 c) y)
        {
            int n = 0;
            foreach (Vector3 v in new[] { x.a, x.b, x.c })
                if ((v - y.a).sqrMagnitude < 1e-6f || (v - y.b).sqrMagnitude < 1e-6f || (v - y.c).sqrMagnitude < 1e-6f) n++;
            return n;
        }
    }
}
