// Stand-in for the Unity engine's physics queries: colliders as data (box, sphere, capsule and
// mesh-by-bounds) and real ray and capsule queries against the enabled colliders on active
// objects in loaded scenes. No simulation runs; Rigidbody is data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }

    public partial class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        /// <summary>World-space axis-aligned bounds.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        internal Bounds WorldBounds()
        {
            Bounds local = LocalBounds();
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 we = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, we * 2f);
        }

        /// <summary>Ray test in world space; distance along the (normalized) direction.</summary>
        internal virtual bool RaycastCore(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            return BoxRaycast(LocalBounds(), origin, dir, maxDistance, out hit);
        }

        /// <summary>Ray against an oriented box given in this collider's local space.</summary>
        internal bool BoxRaycast(Bounds local, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 lo = toLocal.MultiplyPoint3x4(origin);
            Vector3 ld = toLocal.MultiplyVector(dir);
            float scale = ld.magnitude;
            if (scale < 1E-12f) return false;
            Vector3 ldn = ld / scale;
            if (!local.IntersectRay(new Ray(lo, ldn), out float localDist)) return false;
            // When the ray starts inside the box, this reports a hit at distance zero. Unity's
            // raycasts do not detect a collider that contains the ray origin. The sphere and
            // capsule tests below also report such a hit at distance zero.
            if (local.Contains(lo)) localDist = 0f;
            float worldDist = localDist / scale;
            if (worldDist > maxDistance) return false;
            Vector3 lp = lo + ldn * localDist;
            Vector3 n = BoxNormal(local, lp);
            hit.m_Collider = this;
            hit.m_Distance = worldDist;
            hit.m_Point = origin + dir * worldDist;
            hit.m_Normal = transform.localToWorldMatrix.inverse.transpose.MultiplyVector(n).normalized;
            return true;
        }

        private static Vector3 BoxNormal(Bounds b, Vector3 p)
        {
            Vector3 d = p - b.center, e = b.extents;
            float bx = Mathf.Abs(Mathf.Abs(d.x) - e.x), by = Mathf.Abs(Mathf.Abs(d.y) - e.y), bz = Mathf.Abs(Mathf.Abs(d.z) - e.z);
            if (bx <= by && bx <= bz) return new Vector3(Mathf.Sign(d.x), 0, 0);
            if (by <= bz) return new Vector3(0, Mathf.Sign(d.y), 0);
            return new Vector3(0, 0, Mathf.Sign(d.z));
        }

        /// <summary>Closest point of the collider's volume to a world point.</summary>
        internal virtual Vector3 ClosestPointCore(Vector3 position)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 lp = toLocal.MultiplyPoint3x4(position);
            Bounds local = LocalBounds();
            return transform.localToWorldMatrix.MultiplyPoint3x4(local.ClosestPoint(lp));
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);

        internal override bool RaycastCore(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            if (!PhysicsMath.RaySphere(origin, dir, c, WorldRadius, out float t) || t > maxDistance) return false;
            hit.m_Collider = this;
            hit.m_Distance = t;
            hit.m_Point = origin + dir * t;
            Vector3 n = hit.m_Point - c;
            hit.m_Normal = n.sqrMagnitude > 1E-12f ? n.normalized : -dir;
            return true;
        }

        internal override Vector3 ClosestPointCore(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }

        internal void WorldSegment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Mathf.Abs(s[direction]);
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) other = Mathf.Max(other, Mathf.Abs(s[i]));
            r = radius * other;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 wAxis = transform.TransformDirection(axis).normalized;
            a = c - wAxis * half;
            b = c + wAxis * half;
        }

        internal override bool RaycastCore(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            if (!PhysicsMath.RayCapsule(origin, dir, a, b, r, out float t) || t > maxDistance) return false;
            hit.m_Collider = this;
            hit.m_Distance = t;
            hit.m_Point = origin + dir * t;
            Vector3 n = hit.m_Point - PhysicsMath.ClosestOnSegment(a, b, hit.m_Point);
            hit.m_Normal = n.sqrMagnitude > 1E-12f ? n.normalized : -dir;
            return true;
        }

        internal override Vector3 ClosestPointCore(Vector3 position)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = PhysicsMath.ClosestOnSegment(a, b, position);
            Vector3 d = position - s;
            return d.magnitude <= r ? position : s + d.normalized * r;
        }
    }

    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8 }

    /// <summary>Queried by its mesh's bounds (an oriented box), not per triangle.</summary>
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation
            | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices;
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// This is empty because every query reads each collider's transform when it is called. In
        /// Unity, this call pushes pending Transform changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// This does nothing because the stub has no broadphase: Candidates scans every loaded
        /// object on each query. Unity rebuilds its broadphase regions here.
        /// </summary>
        public static void RebuildBroadphaseRegions(Bounds worldBounds, int subdivisions) { }

        /// <summary>
        /// Unity answers from the project's layer collision matrix and from
        /// Physics.IgnoreLayerCollision, so there it can return true.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false; // no layer pair is ignored

        // ---- collider set ----

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (GameObject go in SceneRegistry.AllGameObjectsInLoadedScenes())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.m_Components)
                {
                    if (!(c is Collider col) || col.m_Destroyed || !col.enabled) continue;
                    if (col.isTrigger && !triggers) continue;
                    yield return col;
                }
            }
        }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Length == 0) { hitInfo = default; return false; }
            hitInfo = hits.OrderBy(h => h.distance).First();
            return true;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits.ToArray();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.RaycastCore(origin, dir, maxDistance, out RaycastHit h)) hits.Add(h);
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
            => RaycastNonAlloc(origin, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        // ---- overlaps ----

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => PhysicsMath.SegmentDistance(c, point0, point1) <= radius).ToArray();

        /// <summary>
        /// OverlapCapsule and this check rely on SegmentDistance. It samples the capsule axis about
        /// every 0.05 units and measures box and mesh colliders by their bounds. Results are
        /// therefore approximate near the surface, and a concave mesh counts as its whole box.
        /// Unity tests the exact shapes.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
    }

    internal static partial class PhysicsMath
    {
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc <= 0f) return true; // origin inside
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1E-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            // March along the ray to the first point within r of the segment, then refine by bisection.
            t = 0f;
            if ((ClosestOnSegment(a, b, o) - o).magnitude <= r) return true;
            bool found = false;
            float best = float.MaxValue;
            if (RaySphere(o, d, a, r, out float ta)) { found = true; best = Mathf.Min(best, ta); }
            if (RaySphere(o, d, b, r, out float tb)) { found = true; best = Mathf.Min(best, tb); }
            // Infinite cylinder around the axis.
            Vector3 ab = b - a;
            float abLen = ab.magnitude;
            if (abLen > 1E-6f)
            {
                Vector3 axis = ab / abLen;
                Vector3 ao = o - a;
                Vector3 dPerp = d - axis * Vector3.Dot(d, axis);
                Vector3 oPerp = ao - axis * Vector3.Dot(ao, axis);
                float A = Vector3.Dot(dPerp, dPerp), B = 2f * Vector3.Dot(dPerp, oPerp), C = Vector3.Dot(oPerp, oPerp) - r * r;
                float disc = B * B - 4f * A * C;
                if (A > 1E-12f && disc >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(disc)) / (2f * A);
                    if (tc >= 0f)
                    {
                        float along = Vector3.Dot(o + d * tc - a, axis);
                        if (along >= 0f && along <= abLen) { found = true; best = Mathf.Min(best, tc); }
                    }
                }
            }
            if (found) t = best;
            return found;
        }

        /// <summary>Distance from a collider's volume to a segment (sampled along the segment).</summary>
        internal static float SegmentDistance(Collider c, Vector3 p0, Vector3 p1)
        {
            float best = float.MaxValue;
            // A 1-unit segment gives 20 steps, so 21 samples. A zero-length segment still gives 2
            // steps and samples its one point three times.
            int steps = Mathf.Max(2, Mathf.CeilToInt((p1 - p0).magnitude / 0.05f));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(p0, p1, i / (float)steps);
                float d = (c.ClosestPointCore(p) - p).magnitude;
                if (d < best) best = d;
                if (best <= 0f) break;
            }
            return best;
        }
    }
}
