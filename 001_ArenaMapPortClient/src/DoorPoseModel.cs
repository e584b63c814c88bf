using System;
using System.Collections.Generic;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    // The door-motion tuning, separated from the Unity transforms, animator
    // state and colliders, so every constant and piece of arithmetic can be
    // pinned down on its own.
    internal static class DoorPoseModel
    {
        /// <summary>
        /// In metres. A body's top must clear the floor by more than this to count as standing.
        /// </summary>
        internal const float ParkedBodyMinHeight = 0.3f;
        // How close the scene's pose may sit to the map's before a drive is
        // NOT started, so a map or client that did not change costs nothing.
        internal const float PoseMatchPosition = 0.05f;
        /// <summary>
        /// In degrees. This pairs with PoseMatchPosition in PoseMatchesScene.
        /// </summary>
        internal const float PoseMatchAngle = 2f;
        /// <summary>
        /// In metres above the floor; the band OccupiesWalkingBand tests against.
        /// </summary>
        internal const float WalkingBandHeight = 1.8f;
        // Floored and capped so a bad setting cannot invert or stretch a door
        // beyond what was authored.
        internal const float DefaultDriveScale = 0.5f;
        /// <summary>
        /// ScaledSeconds clamps the scale into [MinDriveScale, MaxDriveScale]. A 2 s clip at scale
        /// 0.05 plays in 0.2 s, and at scale 3 it plays in 2 s.
        /// </summary>
        internal const float MinDriveScale = 0.1f;
        internal const float MaxDriveScale = 1f;

        // What a clip's authored duration becomes. A bad scale cannot make a
        // door race or hang.
        internal static float ScaledSeconds(float authoredSeconds, float scale)
        {
            // The negated comparison also catches NaN, so zero, negative or NaN durations all take
            // no time.
            if (!(authoredSeconds > 0f)) return 0f;
            // NaN fails both range checks below and would pass straight through, so it is replaced
            // first. A 2 s clip with a NaN scale plays in 1 s.
            if (float.IsNaN(scale)) scale = DefaultDriveScale;
            if (scale < MinDriveScale) scale = MinDriveScale;
            else if (scale > MaxDriveScale) scale = MaxDriveScale;
            return authoredSeconds * scale;
        }

        // How far through the clip, clamped to [0, 1].
        internal static float Progress(float elapsedSeconds, float clipSeconds)
        {
            // A zero, negative or NaN clip length counts as already complete.
            if (!(clipSeconds > 0f)) return 1f;
            float k = elapsedSeconds / clipSeconds;
            // A NaN ratio lands on 0. For example, 0.75 s into a 1.5 s clip gives 0.5.
            return !(k > 0f) ? 0f : (k > 1f ? 1f : k);
        }

        // Whether the clip has played out. A zero-length -- or reversed -- clip
        // is finished on its first advance.
        internal static bool Finished(float elapsedSeconds, float clipSeconds)
        {
            // A NaN elapsed time against a positive clip length is never finished.
            return !(clipSeconds > 0f) || elapsedSeconds >= clipSeconds;
        }

        // Smooth at both ends; Unity's animation curves are Hermite for the same
        // reason a straight lerp reads as mechanical.
        internal static float Ease(float k)
        {
            if (!(k > 0f)) return 0f;
            if (k >= 1f) return 1f;
            // Smoothstep, 3k² − 2k³. For example, k = 0.25 gives 0.15625.
            return k * k * (3f - 2f * k);
        }

        // Quintic ease-in-out, zero first and second derivatives at both ends.
        // Stronger than Ease at the endpoints.
        internal static float InOutQuint(float k)
        {
            if (!(k > 0f)) return 0f;
            if (k >= 1f) return 1f;
            // The first half eases in on u = 2k and the second half mirrors it. k = 0.25 gives
            // 0.015625, and k = 0.75 gives 0.984375.
            float u = k * 2f;
            if (u < 1f) return 0.5f * u * u * u * u * u;
            u -= 2f;
            return 0.5f * (u * u * u * u * u + 2f);
        }

        // A Unity animation-curve segment between two keys, as
        // UnityEngine.AnimationCurve.Evaluate defines it: key i is
        // (time, value, inTangent, outTangent), four floats, and a segment's
        // rate at its ends is its own outTangent and the next key's inTangent.
        internal static float Hermite(float[] keys, float k)
        {
            // Eight floats make two keys; a length that is not a multiple of four cannot be split
            // into keys.
            if (keys == null || keys.Length < 8 || keys.Length % 4 != 0)
                throw new ArgumentException("a curve is at least two keys of four floats");
            int n = keys.Length / 4;
            // Before the first key the first value holds, and from the last key on the last value
            // holds. There is no extrapolation, and a NaN k returns the first value.
            if (!(k > keys[0])) return keys[1];
            if (k >= keys[(n - 1) * 4]) return keys[(n - 1) * 4 + 1];
            int i = 0;
            while (i < n - 2 && k >= keys[(i + 1) * 4]) i++;
            float t0 = keys[i * 4], v0 = keys[i * 4 + 1], m0 = keys[i * 4 + 3];
            float t1 = keys[(i + 1) * 4], v1 = keys[(i + 1) * 4 + 1], m1 = keys[(i + 1) * 4 + 2];
            float h = t1 - t0;
            // Two keys at the same time return the later value instead of dividing by zero.
            if (!(h > 0f)) return v1;
            float u = (k - t0) / h, u2 = u * u, u3 = u2 * u;
            // The tangents are per unit of time while u is normalised to the segment, so they are
            // scaled by the segment's width h.
            return (2f * u3 - 3f * u2 + 1f) * v0 + (u3 - 2f * u2 + u) * h * m0
                + (-2f * u3 + 3f * u2) * v1 + (u3 - u2) * h * m1;
        }

        // The progress curves a prefab may carry, consulted once at load so a
        // bad value cannot reach a frame of the drive. "curve" needs the
        // curve's keys; the others are built in and take none.
        internal static bool EaseIsUsable(string ease, float[] curve, out string why)
        {
            why = null;
            switch (ease)
            {
                case "smoothstep": case "linear": case "inOutQuint": return true;
                case "curve": break;
                // A null ease also lands here.
                default: why = "unknown ease '" + ease + "'"; return false;
            }
            if (curve == null || curve.Length < 8 || curve.Length % 4 != 0)
            { why = "a curve ease needs at least two keys of four floats"; return false; }
            for (int i = 0; i < curve.Length; i++)
                if (float.IsNaN(curve[i]) || float.IsInfinity(curve[i]))
                { why = "the curve holds a number that is not finite"; return false; }
            // With strictly ascending times, every segment of a validated curve has h > 0.
            for (int i = 1; i < curve.Length / 4; i++)
                if (!(curve[i * 4] > curve[(i - 1) * 4]))
                { why = "the curve's key times do not ascend"; return false; }
            return true;
        }

        // The eased progress: 0 at Closed, 1 at Open. Anything unrecognised
        // is a throw, since EaseIsUsable has already checked the table at load.
        internal static float EaseOf(string ease, float[] curve, float k)
        {
            // The clamp runs before dispatch, so every ease gives exactly 0 and 1 at the ends. A
            // curve is consulted only strictly inside (0, 1), and its own end values are not used.
            if (!(k > 0f)) return 0f;
            if (k >= 1f) return 1f;
            switch (ease)
            {
                case "smoothstep": return Ease(k);
                case "linear": return k;
                case "inOutQuint": return InOutQuint(k);
                case "curve": return Hermite(curve, k);
                default: throw new ArgumentException("unknown ease '" + ease + "'");
            }
        }

        // Whether any axis of the rotation moves past the rounding noise.
        internal static bool RotationMoves(float[] closedEuler, float[] openEuler)
        {
            if (closedEuler == null || openEuler == null
                || closedEuler.Length != 3 || openEuler.Length != 3)
                throw new ArgumentException("a pose is three floats");
            for (int i = 0; i < 3; i++)
                if (Math.Abs(closedEuler[i] - openEuler[i]) > 1e-4f) return true;
            return false;
        }

        // Whether a pose's rotation is to be slerped rather than lerped
        // componentwise: every source but "clip" slerps.
        internal static bool UsesSlerp(string source)
        {
            // A null source also slerps.
            return source != "clip";
        }

        // Componentwise linear in progress; k == 0 is the start exactly so a
        // door can idle on its bundled Closed without a frame of drift.
        internal static float Lerp(float a, float b, float k)
        {
            // A NaN progress holds the start value.
            if (!(k > 0f)) return a;
            if (k >= 1f) return b;
            return a + (b - a) * k;
        }

        // The two endpoints as (x, y, z) rows, lerped componentwise.
        internal static void Lerp3(float[] closed, float[] open, float k, out float x, out float y, out float z)
        {
            if (closed == null || open == null || closed.Length != 3 || open.Length != 3)
                throw new ArgumentException("a pose is three floats");
            x = Lerp(closed[0], open[0], k);
            y = Lerp(closed[1], open[1], k);
            z = Lerp(closed[2], open[2], k);
        }

        // Whether a collider's path is one a transition named, given the paths
        // CollectTransitions returned for a player. An empty entry means the
        // whole map.
        internal static bool IsMoved(string colliderPath, string[] nodePaths)
        {
            if (colliderPath == null || nodePaths == null) return false;
            for (int i = 0; i < nodePaths.Length; i++)
            {
                string n = nodePaths[i];
                // An empty or null entry matches every collider.
                if (string.IsNullOrEmpty(n)) return true;
                if (colliderPath == n) return true;
                // The prefix must be followed by '/', so "Door/A" matches "Door/A/Hinge" but not
                // "Door/AB".
                if (colliderPath.Length > n.Length && colliderPath[n.Length] == '/'
                    && colliderPath.StartsWith(n, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        // A body whose top is this far above the floor is standing.
        internal static bool ParkedBodyStands(float colliderMaxY, float floorY)
        {
            // With the floor at 0, a top at 0.31 stands but a top at 0.3 does not.
            return colliderMaxY > floorY + ParkedBodyMinHeight;
        }

        // A standing body whose bottom lies below the top of the walking band.
        internal static bool OccupiesWalkingBand(float colliderMinY, float colliderMaxY, float floorY)
        {
            // With the floor at 0, a body spanning 1.9 to 2.5 stands but lies wholly above the
            // band.
            return ParkedBodyStands(colliderMaxY, floorY)
                && colliderMinY < floorY + WalkingBandHeight;
        }

        /// <summary>
        /// This is false only when the part is expected to be sealed and is also parked or driving.
        /// Every other case is judged by the probe.
        /// </summary>
        internal static bool ProbeJudgesPart(bool expectSealed, bool parkedOrDriving)
        {
            return !(expectSealed && parkedOrDriving);
        }

        // Whether the horizontal segment from (ax, az) to (bx, bz) touches the
        // box, by clipping the segment against each side.
        internal static bool SegmentTouchesBox(float ax, float az, float bx, float bz,
            float minX, float minZ, float maxX, float maxZ)
        {
            // The segment is clipped to each side in turn, narrowing [t0, t1]. A segment that only
            // touches an edge or corner still counts.
            if (maxX < minX || maxZ < minZ) throw new ArgumentException("inverted box");
            float t0 = 0f, t1 = 1f;
            float dx = bx - ax, dz = bz - az;
            return Clip(-dx, ax - minX, ref t0, ref t1) && Clip(dx, maxX - ax, ref t0, ref t1)
                && Clip(-dz, az - minZ, ref t0, ref t1) && Clip(dz, maxZ - az, ref t0, ref t1);
        }

        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // A segment parallel to this side touches only if its start lies on the inner side or
            // on the edge.
            if (p == 0f) return q >= 0f;
            float t = q / p;
            // An entering side raises t0 and a leaving side lowers t1. Once they cross, the
            // segment misses the box.
            if (p < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }

        // Whether the scene's doors already rest where this map puts them, so no
        // drive is performed and the client stays a no-op against a current map.
        // Either one past its bound drives.
        internal static bool PoseMatchesScene(float positionErrorMetres, float angleErrorDegrees)
        {
            // Both bounds are inclusive, so an error of exactly 0.05 m and 2° still counts as a
            // match.
            return positionErrorMetres <= PoseMatchPosition && angleErrorDegrees <= PoseMatchAngle;
        }

        // The rows whose closed position lies within the match tolerance of the
        // part's live position. A single row is kept as it is; when no row is
        // that close, none is returned.
        internal static ArenaDoorPose[] SelectRowsForNode(ArenaDoorPose[] rows, float x, float y, float z)
        {
            if (rows == null || rows.Length == 0) return new ArenaDoorPose[0];
            // A lone row is returned without checking its position, as the same array.
            if (rows.Length == 1) return rows;
            // The squared 0.05 m is compared with the squared distance, so no square root is
            // needed.
            const float tolerance = ArenaDoorPose.ClosedPositionTolerance * ArenaDoorPose.ClosedPositionTolerance;
            var near = new List<ArenaDoorPose>();
            foreach (ArenaDoorPose r in rows)
            {
                float[] c = r.ClosedPosition;
                // Rows without a three-float closed position are dropped.
                if (c == null || c.Length != 3) continue;
                float dx = c[0] - x, dy = c[1] - y, dz = c[2] - z;
                if (dx * dx + dy * dy + dz * dz <= tolerance) near.Add(r);
            }
            return near.ToArray();
        }

        // Groups the rows by node; where a node has more than one row, keeps only
        // those whose closed position matches the node's live local position.
        // The original row order is preserved.
        internal static ArenaDoorPose[] SelectRowsForPart(ArenaDoorPose[] rows, Func<string, float[]> localPositionOfNode)
        {
            if (rows == null || rows.Length == 0) return new ArenaDoorPose[0];
            // Without a way to measure positions, every row is kept.
            if (rows.Length == 1 || localPositionOfNode == null) return rows;

            var byNode = new Dictionary<string, List<ArenaDoorPose>>(StringComparer.Ordinal);
            var nodes = new List<string>();
            foreach (ArenaDoorPose r in rows)
            {
                // A null node is grouped with "".
                string node = r.Node ?? "";
                List<ArenaDoorPose> group;
                if (!byNode.TryGetValue(node, out group))
                {
                    byNode[node] = group = new List<ArenaDoorPose>();
                    nodes.Add(node);
                }
                group.Add(r);
            }

            // The selection is gathered per node and then re-read in input order below, so the
            // result keeps the original row order.
            var selected = new HashSet<ArenaDoorPose>();
            foreach (string node in nodes)
            {
                List<ArenaDoorPose> group = byNode[node];
                // Only nodes with more than one row are measured.
                float[] local = group.Count > 1 ? localPositionOfNode(node) : null;
                if (local == null || local.Length != 3)
                {
                    // No group to disambiguate, or the live node was not measured.
                    // Preserve that node's whole former group rather than mixing
                    // position-selected and all-rows behaviour across a live part.
                    foreach (ArenaDoorPose r in group) selected.Add(r);
                    continue;
                }
                // A group none of whose rows lie within the tolerance contributes nothing.
                foreach (ArenaDoorPose r in SelectRowsForNode(group.ToArray(), local[0], local[1], local[2]))
                    selected.Add(r);
            }

            var kept = new List<ArenaDoorPose>();
            foreach (ArenaDoorPose r in rows) if (selected.Contains(r)) kept.Add(r);
            return kept.ToArray();
        }

        // Whether a switch leaf shows at progress k: its closed state at the
        // start, its open state at the end, and null in between.
        internal static bool? SwitchStateAt(float k, bool closedActive, bool openActive)
        {
            // Null means the leaf is mid-swap. A NaN progress counts as the start.
            if (!(k > 0f)) return closedActive;
            if (k >= 1f) return openActive;
            return null;
        }

        // How long a switch part waits out the other parts' swaps: the longest
        // of their drives.
        internal static float SwitchPartDriveSeconds(IEnumerable<float> otherDriveSeconds)
        {
            float result = 0f;
            if (otherDriveSeconds == null) return result;
            foreach (float d in otherDriveSeconds)
            {
                // Negative and NaN drives never win, so an empty or null sequence gives 0.
                if (d > result) result = d;
            }
            return result;
        }

        // The barriers all of whose rows are switches and which have not been
        // opened, in the order first seen.
        internal static List<string> LampBarriers(IEnumerable<ArenaDoorPose> rows, IEnumerable<string> openedBarriers)
        {
            HashSet<string> opened = new HashSet<string>(
                openedBarriers ?? new string[0], StringComparer.Ordinal);
            var result = new List<string>();
            var allSwitch = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (rows == null) return result;
            foreach (ArenaDoorPose r in rows)
            {
                if (r == null || string.IsNullOrEmpty(r.Barrier)) continue;
                bool allSwitchSoFar;
                // The first sighting fixes the order, and that row's IsSwitch alone sets the flag.
                // After that, any non-switch row clears it for good.
                if (!allSwitch.TryGetValue(r.Barrier, out allSwitchSoFar)) { result.Add(r.Barrier); allSwitchSoFar = true; }
                allSwitch[r.Barrier] = allSwitchSoFar && r.IsSwitch;
            }
            // The filter runs after the loop, so a later non-switch row can still disqualify a
            // barrier listed early.
            result.RemoveAll(barrier => !allSwitch[barrier] || opened.Contains(barrier));
            return result;
        }

        // Resolves a '/'-separated hierarchy path one level per element, from any
        // of a set of roots.
        internal static List<T> ResolveAll<T>(IEnumerable<T> roots, string path,
            Func<T, string> nameOf, Func<T, IEnumerable<T>> childrenOf)
        {
            if (roots == null || string.IsNullOrEmpty(path)) return new List<T>();
            string[] parts = path.Split('/');
            var found = new List<T>();
            // Every node with a matching name is followed, so one path may resolve to several
            // nodes. A level with no match ends with an empty list.
            foreach (T r in roots) if (nameOf(r) == parts[0]) found.Add(r);
            for (int i = 1; i < parts.Length && found.Count > 0; i++)
            {
                var next = new List<T>();
                foreach (T t in found)
                    foreach (T c in childrenOf(t)) if (nameOf(c) == parts[i]) next.Add(c);
                found = next;
            }
            return found;
        }
    }
}
