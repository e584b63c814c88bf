// Stand-in for the Unity engine's GeometryUtility (frustum planes from a camera's perspective
// settings, plane/AABB test) and ColorUtility (HTML colour strings).
using System;
using System.Globalization;

namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near, far planes (normals point inside), from the camera's transform, fieldOfView, aspect and clip planes.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Transform t = camera.transform;
            Vector3 pos = t.position, fwd = t.forward, up = t.up, right = t.right;
            float halfV = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * camera.aspect);
            Vector3 nLeft = Quaternion.AngleAxis(-halfH * Mathf.Rad2Deg, up) * right;
            Vector3 nRight = Quaternion.AngleAxis(halfH * Mathf.Rad2Deg, up) * -right;
            Vector3 nBottom = Quaternion.AngleAxis(halfV * Mathf.Rad2Deg, right) * up;
            Vector3 nTop = Quaternion.AngleAxis(-halfV * Mathf.Rad2Deg, right) * -up;
            planes[0] = new Plane(nLeft, pos);
            planes[1] = new Plane(nRight, pos);
            planes[2] = new Plane(nBottom, pos);
            planes[3] = new Plane(nTop, pos);
            planes[4] = new Plane(fwd, pos + fwd * camera.nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * camera.farClipPlane);
        }

        /// <summary>False when the box lies wholly on the outer side of any plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (p.GetDistanceToPoint(c) + r < 0f) return false;
            }
            return true;
        }
    }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }
    }
}
