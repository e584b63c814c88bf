using System;
using System.Collections;
using System.Collections.Generic;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using EFT.Game.Spawning;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Opens the map's booth doors and barriers at raid start, the way Arena leaves them for a
    /// round: every barrier the descriptor opens (OpenedBarriers) and every start or held gate
    /// its door poses name. A barrier with pose rows is put to each row's open pose (position,
    /// rotation, or a switch's open state); a barrier in OpenedBarriers with no rows at all is a
    /// plain blocker and is switched off. The switch-only barriers nobody opens (the exit lamps)
    /// follow the gates: lit when they open. SpawnGates decides which gates are held closed
    /// instead; the drive it releases them with lives here, on DoorPoseModel's rules.
    /// Doors already resting at their pose are left alone, so a map that needs nothing costs
    /// nothing. FindByPath / FindAllByPath resolve a hierarchy path over every loaded scene.
    /// </summary>
    internal static class BoothDoorRepairs
    {
        private const string Tag = "[BoothDoors]";

        private static ConfigEntry<bool> _enabled;
        /// <summary>Maps whose unusable rows were already reported this session.</summary>
        private static readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);

        internal static void BindConfig()
        {
            _enabled = Plugin.Instance.Settings.Bind("Spawns", "BoothDoors", true,
                "Open the map's booth doors, gates and barriers at raid start as Arena leaves them for a round "
                + "(the map descriptor's door poses and opened barriers); held gates stay closed until released "
                + "(see SpawnGates). Off = every door stays as the scene ships it. Takes effect on the next raid.");
        }

        /// <summary>One moving or switching node of a barrier, with both of its poses.</summary>
        internal sealed class Drive
        {
            internal Transform Node;
            internal float[] ClosedPosition, OpenPosition, ClosedEuler, OpenEuler;
            internal float Seconds;
            internal string Ease;
            internal float[] Curve;
            internal bool Slerp, Rotates;
            internal bool IsSwitch, ClosedActive, OpenActive;
        }

        /// <summary>A part a barrier moves: the sound key's name and closed local position.</summary>
        internal sealed class Part
        {
            internal string Name;
            internal Transform Root;
            internal Vector3 ClosedLocal;
        }

        /// <summary>One placement of a barrier path, with what opens it.</summary>
        internal sealed class Barrier
        {
            internal string Path;
            internal ArenaGateRole Role;
            internal Transform Node;
            internal float[] At;
            /// <summary>In OpenedBarriers with no pose row: opening switches the object off.</summary>
            internal bool Blocker;
            internal readonly List<Drive> Drives = new List<Drive>();
            internal readonly List<Part> Parts = new List<Part>();
        }

        internal static void OpenAll(SpawnPointsCollection spawnPoints)
        {
            ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
            if (map == null || spawnPoints == null) return;
            if (_enabled != null && !_enabled.Value)
            {
                Plugin.Log.LogDebug($"{Tag} {map.Key}: doors left as the scene ships them (Spawns/BoothDoors = false)");
                return;
            }

            var bad = new List<string>();
            var missing = new List<string>();
            List<string> lampPaths = DoorPoseModel.LampBarriers(map.DoorPoses, map.OpenedBarriers);
            var barriers = new List<Barrier>();
            foreach (string path in BarrierPaths(map, lampPaths))
                Collect(map, path, map.GateRoleOf(path), barriers, missing, bad);
            var lamps = new List<Barrier>();
            foreach (string path in lampPaths)
                Collect(map, path, ArenaGateRole.Plain, lamps, missing, bad);

            // SpawnGates keeps what it holds and hands back what opens now.
            List<Barrier> open = SpawnGates.Begin(map, barriers, lamps);
            int moved = 0, resting = 0, switchedOff = 0;
            foreach (Barrier b in open)
            {
                if (b.Blocker)
                {
                    if (b.Node.gameObject.activeSelf) { b.Node.gameObject.SetActive(false); switchedOff++; }
                    continue;
                }
                int m = Snap(b, true);
                moved += m;
                resting += b.Drives.Count - m;
            }

            if (bad.Count > 0 && _reported.Add(map.Key))
                Plugin.Log.LogWarning($"{Tag} {map.Key}: {bad.Count} door pose row(s) unusable and skipped: " + string.Join("; ", bad.ToArray()));
            Plugin.Log.LogDebug($"{Tag} {map.Key}: opened {open.Count} barrier placement(s): {moved} node(s) moved to their open pose, "
                + $"{resting} already there, {switchedOff} blocker(s) switched off"
                + (missing.Count > 0 ? "; not in the scene: " + string.Join(", ", missing.ToArray()) : ""));
        }

        /// <summary>
        /// The barriers to open, in the descriptor's order: OpenedBarriers, then every other
        /// barrier of the door poses that is a start or held gate, lamps excepted.
        /// </summary>
        private static List<string> BarrierPaths(ArenaMapDescriptor map, List<string> lamps)
        {
            var paths = new List<string>();
            foreach (string p in map.OpenedBarriers)
                if (!string.IsNullOrEmpty(p) && !paths.Contains(p)) paths.Add(p);
            foreach (ArenaDoorPose row in map.DoorPoses)
            {
                if (row == null || string.IsNullOrEmpty(row.Barrier) || paths.Contains(row.Barrier) || lamps.Contains(row.Barrier)) continue;
                if (map.GateRoleOf(row.Barrier) != ArenaGateRole.Plain) paths.Add(row.Barrier);
            }
            return paths;
        }

        private static void Collect(ArenaMapDescriptor map, string path, ArenaGateRole role,
            List<Barrier> into, List<string> missing, List<string> bad)
        {
            List<Transform> nodes = FindByPath(path);
            if (nodes.Count == 0) { missing.Add(path); return; }
            bool hasRows = HasRows(map, path);
            foreach (Transform node in nodes)
            {
                Vector3 at = node.position;
                var b = new Barrier { Path = path, Role = role, Node = node, At = new[] { at.x, at.y, at.z } };
                if (!hasRows)
                {
                    // Only a barrier the map opens without rows is a blocker; a gate named by rows
                    // that apply elsewhere is not switched off here.
                    if (Array.IndexOf(map.OpenedBarriers, path) < 0) continue;
                    b.Blocker = true;
                    into.Add(b);
                    continue;
                }
                AddDrives(b, map.DoorPosesOfBarrier(path, at.x, at.y, at.z), bad);
                if (b.Drives.Count > 0) into.Add(b);
            }
        }

        private static bool HasRows(ArenaMapDescriptor map, string path)
        {
            foreach (ArenaDoorPose row in map.DoorPoses)
                if (row != null && row.Barrier == path) return true;
            return false;
        }

        /// <summary>
        /// Resolves the rows onto the barrier's parts and nodes. Where several same-named parts
        /// or rows compete, the row whose closed position matches the live node wins.
        /// </summary>
        private static void AddDrives(Barrier b, ArenaDoorPose[] rows, List<string> bad)
        {
            var partNames = new List<string>();
            foreach (ArenaDoorPose r in rows)
                if (!partNames.Contains(r.Part ?? "")) partNames.Add(r.Part ?? "");
            foreach (string partName in partNames)
            {
                var partRows = new List<ArenaDoorPose>();
                foreach (ArenaDoorPose r in rows) if ((r.Part ?? "") == partName) partRows.Add(r);
                List<Transform> roots = partName.Length == 0
                    ? new List<Transform> { b.Node }
                    : DoorPoseModel.ResolveAll(Children(b.Node), partName, NameOf, Children);
                foreach (Transform root in roots)
                {
                    ArenaDoorPose[] selected = DoorPoseModel.SelectRowsForPart(partRows.ToArray(), node => LocalPositionOf(root, node));
                    var used = new HashSet<Transform>();
                    foreach (ArenaDoorPose row in selected)
                    {
                        if (!Usable(row, out string why)) { bad.Add($"{row.Barrier}/{row.Part}/{row.Node}: {why}"); continue; }
                        Transform target = null;
                        foreach (Transform t in NodesOf(root, row.Node))
                            if (used.Add(t)) { target = t; break; }
                        if (target == null) continue;
                        b.Drives.Add(DriveOf(row, target));
                    }
                    if (used.Count > 0)
                        b.Parts.Add(new Part { Name = partName, Root = root, ClosedLocal = root.localPosition });
                }
            }
        }

        private static bool Usable(ArenaDoorPose row, out string why)
        {
            if (!DoorPoseModel.EaseIsUsable(row.Ease, row.Curve, out why)) return false;
            if (!Three(row.ClosedPosition) || !Three(row.OpenPosition) || !Three(row.ClosedEuler) || !Three(row.OpenEuler))
            { why = "a pose is not three floats"; return false; }
            if (row.IsSwitch && row.OpenActive == null) { why = "a switch without an open state"; return false; }
            return true;
        }

        private static bool Three(float[] v) => v != null && v.Length == 3;

        private static Drive DriveOf(ArenaDoorPose row, Transform node)
        {
            return new Drive
            {
                Node = node,
                ClosedPosition = row.ClosedPosition, OpenPosition = row.OpenPosition,
                ClosedEuler = row.ClosedEuler, OpenEuler = row.OpenEuler,
                Seconds = row.Seconds, Ease = row.Ease, Curve = row.Curve,
                Slerp = DoorPoseModel.UsesSlerp(row.Source),
                Rotates = DoorPoseModel.RotationMoves(row.ClosedEuler, row.OpenEuler),
                IsSwitch = row.IsSwitch,
                ClosedActive = row.ClosedActive ?? false,
                OpenActive = row.OpenActive ?? false,
            };
        }

        private static List<Transform> NodesOf(Transform root, string node)
        {
            return string.IsNullOrEmpty(node)
                ? new List<Transform> { root }
                : DoorPoseModel.ResolveAll(Children(root), node, NameOf, Children);
        }

        /// <summary>The live local position of a part's node; null when the node is missing or ambiguous.</summary>
        private static float[] LocalPositionOf(Transform root, string node)
        {
            List<Transform> found = NodesOf(root, node);
            if (found.Count != 1) return null;
            Vector3 p = found[0].localPosition;
            return new[] { p.x, p.y, p.z };
        }

        // --- poses ---

        /// <summary>Puts a node at progress k of its drive: 0 closed, 1 open.</summary>
        internal static void Apply(Drive d, float k)
        {
            if (d.Node == null) return;
            if (d.IsSwitch)
            {
                bool? state = DoorPoseModel.SwitchStateAt(k, d.ClosedActive, d.OpenActive);
                if (state.HasValue && d.Node.gameObject.activeSelf != state.Value) d.Node.gameObject.SetActive(state.Value);
                return;
            }
            float e = DoorPoseModel.EaseOf(d.Ease, d.Curve, k);
            DoorPoseModel.Lerp3(d.ClosedPosition, d.OpenPosition, e, out float x, out float y, out float z);
            d.Node.localPosition = new Vector3(x, y, z);
            if (!d.Rotates) return;
            if (d.Slerp)
            {
                d.Node.localRotation = Quaternion.Slerp(Euler(d.ClosedEuler), Euler(d.OpenEuler), e);
            }
            else
            {
                // Componentwise, so a clip's wheel turning past 360° keeps its turns.
                DoorPoseModel.Lerp3(d.ClosedEuler, d.OpenEuler, e, out float ex, out float ey, out float ez);
                d.Node.localEulerAngles = new Vector3(ex, ey, ez);
            }
        }

        /// <summary>Whether the node already rests at its open (or closed) pose.</summary>
        internal static bool Rests(Drive d, bool open)
        {
            if (d.Node == null) return true;
            if (d.IsSwitch) return d.Node.gameObject.activeSelf == (open ? d.OpenActive : d.ClosedActive);
            float[] p = open ? d.OpenPosition : d.ClosedPosition;
            float positionError = Vector3.Distance(d.Node.localPosition, new Vector3(p[0], p[1], p[2]));
            float angleError = d.Rotates ? Quaternion.Angle(d.Node.localRotation, Euler(open ? d.OpenEuler : d.ClosedEuler)) : 0f;
            return DoorPoseModel.PoseMatchesScene(positionError, angleError);
        }

        /// <summary>Puts every node of the barrier at its open or closed pose at once; returns the nodes moved.</summary>
        internal static int Snap(Barrier b, bool open)
        {
            if (b.Blocker)
            {
                if (b.Node != null && b.Node.gameObject.activeSelf == open) { b.Node.gameObject.SetActive(!open); return 1; }
                return 0;
            }
            int moved = 0;
            foreach (Drive d in b.Drives)
            {
                if (Rests(d, open)) continue;
                Apply(d, open ? 1f : 0f);
                moved++;
            }
            return moved;
        }

        /// <summary>The scaled length of each drive; a switch waits out its barrier's other parts.</summary>
        internal static float SecondsOf(Barrier b, Drive d, float scale)
        {
            if (!d.IsSwitch) return DoorPoseModel.ScaledSeconds(d.Seconds, scale);
            var others = new List<float>();
            foreach (Drive o in b.Drives) if (!o.IsSwitch) others.Add(DoorPoseModel.ScaledSeconds(o.Seconds, scale));
            return DoorPoseModel.SwitchPartDriveSeconds(others);
        }

        /// <summary>Drives the barriers from closed to open over their scaled seconds, one step per frame.</summary>
        internal static IEnumerator Open(List<Barrier> barriers, float scale)
        {
            var drives = new List<KeyValuePair<Drive, float>>();
            foreach (Barrier b in barriers)
            {
                // A blocker has no motion: it goes the moment the gate is released.
                if (b.Blocker) { Snap(b, true); continue; }
                foreach (Drive d in b.Drives)
                    if (!Rests(d, true)) drives.Add(new KeyValuePair<Drive, float>(d, SecondsOf(b, d, scale)));
            }
            float elapsed = 0f;
            while (true)
            {
                bool done = true;
                foreach (var entry in drives)
                {
                    Apply(entry.Key, DoorPoseModel.Progress(elapsed, entry.Value));
                    if (!DoorPoseModel.Finished(elapsed, entry.Value)) done = false;
                }
                if (done) yield break;
                yield return null;
                elapsed += Time.deltaTime;
            }
        }

        /// <summary>The longest scaled drive of the barriers, in seconds.</summary>
        internal static float LongestSeconds(List<Barrier> barriers, float scale)
        {
            float longest = 0f;
            foreach (Barrier b in barriers)
                foreach (Drive d in b.Drives)
                    longest = Math.Max(longest, SecondsOf(b, d, scale));
            return longest;
        }

        private static Quaternion Euler(float[] e) => Quaternion.Euler(e[0], e[1], e[2]);

        // --- the path index ---

        /// <summary>Every transform at a '/'-separated hierarchy path, over all loaded scenes.</summary>
        internal static List<Transform> FindByPath(string path)
        {
            return DoorPoseModel.ResolveAll(LoadedRoots(), path, NameOf, Children);
        }

        internal static IEnumerable<Transform> FindAllByPath(string path)
        {
            return FindByPath(path);
        }

        /// <summary>The hierarchy path of a transform, from its scene root.</summary>
        internal static string PathOf(Transform t)
        {
            var parts = new List<string>();
            for (Transform cur = t; cur != null; cur = cur.parent) parts.Add(cur.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        private static List<Transform> LoadedRoots()
        {
            var roots = new List<Transform>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                foreach (GameObject go in scene.GetRootGameObjects())
                    if (go != null) roots.Add(go.transform);
            }
            return roots;
        }

        private static string NameOf(Transform t) => t.name;

        private static IEnumerable<Transform> Children(Transform t)
        {
            var children = new List<Transform>(t.childCount);
            for (int i = 0; i < t.childCount; i++) children.Add(t.GetChild(i));
            return children;
        }
    }
}
