using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The spawn gates of a ported map, loaded by mode plugins as ArenaMapPort.Client.SpawnGates.
    /// At raid start the gates the map holds (its HeldGates), and with the developer test hold
    /// every start gate too, stay closed and carve the nav mesh, so bots path around them; the
    /// rest open with the booth doors. Besides the descriptor's gates, every
    /// Door_Sliding_Respawn gate without pose rows is a gate here, its _L/_R leaves sliding
    /// 1.38 m apart along the gate's X. <see cref="Release"/> (a mode plugin's round start,
    /// the auto-release, or switching the test hold off) slides them open over their scaled
    /// seconds with Arena's gate sounds, then lifts the carve. Once the nav mesh is there, a
    /// probe checks that the held gates seal their doorways and the released ones do not.
    /// Rules: SpawnGateModel; the drive: BoothDoorRepairs.
    /// </summary>
    public static class SpawnGates
    {
        private const string Tag = "[SpawnGates]";
        private const string Section = "Spawns";
        /// <summary>A leaf without a pose row slides in the booth doors' authored time and ease.</summary>
        private const float LeafSeconds = 5f;
        /// <summary>How long the seal probe waits for the nav mesh before it gives up.</summary>
        private const float ProbeWaitSeconds = 120f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _carve;
        private static ConfigEntry<float> _driveScale;
        private static ConfigEntry<float> _holdSeconds;
        private static ConfigEntry<bool> _testHold;
        private static bool _installed;
        private static Raid _raid;

        /// <summary>The gates of one raid; dropped when its scripts scene unloads.</summary>
        private sealed class Raid
        {
            internal ArenaMapDescriptor Map;
            internal List<BoothDoorRepairs.Barrier> Gates = new List<BoothDoorRepairs.Barrier>();
            internal List<BoothDoorRepairs.Barrier> Held = new List<BoothDoorRepairs.Barrier>();
            internal List<BoothDoorRepairs.Barrier> Released = new List<BoothDoorRepairs.Barrier>();
            internal List<BoothDoorRepairs.Barrier> Lamps = new List<BoothDoorRepairs.Barrier>();
            internal readonly List<GameObject> Carvers = new List<GameObject>();
            internal bool OpenedThisRaid;
            internal bool Opening;
            internal float OpeningSeconds;
            internal float ReleasedAt;
            /// <summary>Time.time of the raid's start or of the latest hold, whichever is later.</summary>
            internal float HoldSince = -1f;
            internal Coroutine Watch, Driving;
            internal bool Ended;
        }

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            ConfigFile file = Plugin.Instance.Settings;
            _enabled = file.Bind(Section, "SpawnGates", true,
                "Keep the map's held gates (Air Pit's passport control) closed at raid start until a mode plugin "
                + "releases them (SpawnGates.Release); the other spawn gates open with the booth doors. "
                + "Off = every gate opens at raid start. Takes effect on the next raid.");
            _carve = file.Bind(Section, "SpawnGateCarve", true,
                "Carve a held gate out of the nav mesh so bots path around it instead of into it. Off = no carve, and "
                + "then no gate is held either (a closed gate the bots cannot see would trap them). Next raid.");
            _driveScale = file.Bind(Section, "SpawnGateDriveScale", DoorPoseModel.DefaultDriveScale,
                new ConfigDescription("How long a released gate takes to open, as a share of Arena's authored motion "
                + "(1 = as authored, 0.5 = twice as fast). The gate sounds are fitted to it. Next release.",
                    new AcceptableValueRange<float>(DoorPoseModel.MinDriveScale, DoorPoseModel.MaxDriveScale)));
            _holdSeconds = file.Bind(Section, "SpawnGateAutoReleaseSeconds", 0f,
                new ConfigDescription("Release the held gates by themselves this many seconds after the raid started "
                + "(or after the last hold); 0 = never, a mode plugin releases them. Live.",
                    new AcceptableValueRange<float>(0f, 3600f)));
            _testHold = file.Bind(Section, "SpawnGateTestHold", false,
                "Developer test: hold every start gate too, as a mode plugin's round would; switching it off releases "
                + "them, switching it on closes them again. Live. Ignored outside DeveloperMode.");
            if (DeveloperOptions.Enabled)
            {
                _testHold.SettingChanged += (_, _) =>
                {
                    try
                    {
                        if (_testHold.Value) Hold("test hold on");
                        else Release("test hold off");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"{Tag} test hold switch failed ({ex.GetType().Name}: {ex.Message})");
                    }
                };
            }
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        /// <summary>
        /// Opens the held spawn gates: the call a mode plugin makes when its round starts. Safe to
        /// call at any time; with nothing held it does nothing.
        /// </summary>
        public static void Release()
        {
            try
            {
                Release("mode plugin");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} release failed ({ex.GetType().Name}: {ex.Message}); the gates stay as they are");
            }
        }

        private static bool TestHold => DeveloperOptions.Enabled && _testHold != null && _testHold.Value;
        private static bool Enabled => _enabled == null || _enabled.Value;
        private static bool CarveEnabled => _carve == null || _carve.Value;
        private static float DriveScale => GateSoundModel.ClampScale(_driveScale != null ? _driveScale.Value : DoorPoseModel.DefaultDriveScale);

        /// <summary>Whether a gate of this role is held now; a plain barrier never is.</summary>
        private static bool Holds(ArenaGateRole role, bool openedThisRaid)
        {
            if (role == ArenaGateRole.Plain) return false;
            return SpawnGateModel.ShouldHold(Enabled, role == ArenaGateRole.Held, TestHold)
                && SpawnGateModel.HeldGateStaysClosed(Enabled, CarveEnabled, openedThisRaid);
        }

        /// <summary>
        /// Raid start (BoothDoorRepairs.OpenAll): takes the map's gates, adds the leaf gates of the
        /// scene, holds what is to be held and returns what opens now.
        /// </summary>
        internal static List<BoothDoorRepairs.Barrier> Begin(ArenaMapDescriptor map,
            List<BoothDoorRepairs.Barrier> barriers, List<BoothDoorRepairs.Barrier> lamps)
        {
            var open = new List<BoothDoorRepairs.Barrier>();
            Raid raid = _raid;
            // A repeated raid start within one raid keeps what the raid has opened.
            if (raid == null || raid.Ended || raid.Map != map)
            {
                Drop(raid);
                raid = _raid = new Raid { Map = map };
            }
            else
            {
                RemoveCarvers(raid);
            }
            raid.Gates = new List<BoothDoorRepairs.Barrier>();
            raid.Held = new List<BoothDoorRepairs.Barrier>();
            raid.Lamps = lamps ?? new List<BoothDoorRepairs.Barrier>();

            var gates = new List<BoothDoorRepairs.Barrier>(barriers);
            gates.AddRange(LeafGates(map, barriers));
            foreach (BoothDoorRepairs.Barrier b in gates)
            {
                if (b.Role == ArenaGateRole.Plain) { open.Add(b); continue; }
                raid.Gates.Add(b);
                if (Holds(b.Role, raid.OpenedThisRaid)) raid.Held.Add(b);
                else open.Add(b);
            }

            int carved = 0;
            foreach (BoothDoorRepairs.Barrier b in raid.Held)
            {
                BoothDoorRepairs.Snap(b, false);
                carved += Carve(raid, b);
            }
            foreach (BoothDoorRepairs.Barrier lamp in raid.Lamps)
            {
                // The lamps light with the gates: off while anything is held.
                if (raid.Held.Count > 0) BoothDoorRepairs.Snap(lamp, false);
                else open.Add(lamp);
            }

            if (raid.Held.Count > 0)
            {
                raid.HoldSince = -1f;
                GateSounds.Prepare();
            }
            if (raid.Watch == null) raid.Watch = Plugin.Instance.StartCoroutine(Watch(raid));
            Plugin.Log.LogDebug($"{Tag} {map.Key}: {raid.Gates.Count} gate placement(s), holding {raid.Held.Count}"
                + (raid.Held.Count > 0 ? $" ({Names(raid.Held)}; {carved} carver(s), auto-release "
                    + (_holdSeconds != null && _holdSeconds.Value > 0f ? $"after {_holdSeconds.Value:F0} s" : "off") + ")" : "")
                + (TestHold ? ", developer test hold on" : "")
                + (!Enabled ? " (Spawns/SpawnGates = false)" : !CarveEnabled ? " (Spawns/SpawnGateCarve = false: nothing is held)" : ""));
            return open;
        }

        /// <summary>
        /// The Door_Sliding_Respawn gates of the raid's scenes that no descriptor row covers: both
        /// leaves slide SlideDistance along the gate's X, left leaf +, right leaf -.
        /// </summary>
        private static List<BoothDoorRepairs.Barrier> LeafGates(ArenaMapDescriptor map, List<BoothDoorRepairs.Barrier> known)
        {
            var covered = new HashSet<Transform>();
            foreach (BoothDoorRepairs.Barrier b in known) covered.Add(b.Node);
            var found = new List<BoothDoorRepairs.Barrier>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || !ArenaMapRaid.IsOwnedScene(scene.name)) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                    foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    {
                        if (!t.name.StartsWith(SpawnGateModel.DoorPrefix, StringComparison.Ordinal) || covered.Contains(t)) continue;
                        if (SpawnGateModel.SlideDirection(t.name) != 0) continue; // a leaf, not a gate
                        BoothDoorRepairs.Barrier gate = LeafGate(map, t);
                        if (gate != null) { found.Add(gate); covered.Add(t); }
                    }
            }
            return found;
        }

        private static BoothDoorRepairs.Barrier LeafGate(ArenaMapDescriptor map, Transform node)
        {
            string path = BoothDoorRepairs.PathOf(node);
            Vector3 at = node.position;
            var gate = new BoothDoorRepairs.Barrier
            {
                Path = path, Role = map.GateRoleOf(path), Node = node, At = new[] { at.x, at.y, at.z },
            };
            for (int i = 0; i < node.childCount; i++)
            {
                Transform leaf = node.GetChild(i);
                int direction = SpawnGateModel.SlideDirection(leaf.name);
                if (direction == 0) continue;
                Vector3 closed = leaf.localPosition;
                Vector3 euler = leaf.localEulerAngles;
                float[] closedEuler = { euler.x, euler.y, euler.z };
                gate.Drives.Add(new BoothDoorRepairs.Drive
                {
                    Node = leaf,
                    ClosedPosition = new[] { closed.x, closed.y, closed.z },
                    OpenPosition = new[] { closed.x + direction * SpawnGateModel.SlideDistance, closed.y, closed.z },
                    ClosedEuler = closedEuler, OpenEuler = closedEuler,
                    Seconds = LeafSeconds, Ease = ArenaDoorPose.EaseInOutQuint,
                    Slerp = true, Rotates = false,
                });
                gate.Parts.Add(new BoothDoorRepairs.Part { Name = leaf.name, Root = leaf, ClosedLocal = closed });
            }
            return gate.Drives.Count > 0 ? gate : null;
        }

        private static void Release(string why)
        {
            Raid raid = _raid;
            if (raid == null || raid.Ended || raid.Held.Count == 0)
            {
                Plugin.Log.LogDebug($"{Tag} release ({why}): no gate is held");
                return;
            }
            List<BoothDoorRepairs.Barrier> released = raid.Held;
            raid.Held = new List<BoothDoorRepairs.Barrier>();
            raid.Released = released;
            raid.OpenedThisRaid = true;
            float scale = DriveScale;

            var keys = new List<GateSoundModel.PartKey>();
            foreach (BoothDoorRepairs.Barrier b in released)
                foreach (BoothDoorRepairs.Part part in b.Parts)
                    keys.Add(GateSoundModel.KeyOf(b.Path, part.Name, b.At, part.ClosedLocal.x, part.ClosedLocal.y, part.ClosedLocal.z));
            GateSounds.OnRelease(keys.ToArray(), scale);

            var driven = new List<BoothDoorRepairs.Barrier>(released);
            driven.AddRange(raid.Lamps);
            if (raid.Driving != null) Plugin.Instance.StopCoroutine(raid.Driving);
            raid.Opening = true;
            raid.OpeningSeconds = BoothDoorRepairs.LongestSeconds(driven, scale);
            raid.ReleasedAt = Time.time;
            raid.Driving = Plugin.Instance.StartCoroutine(BoothDoorRepairs.Open(driven, scale));
            Plugin.Log.LogDebug($"{Tag} released {released.Count} gate(s) ({why}): {Names(released)}; {keys.Count} part(s) "
                + $"open in {raid.OpeningSeconds:F2} s (drive scale {scale:F2})");
        }

        /// <summary>Closes the raid's gates that are to be held again and carves them (the test hold).</summary>
        private static void Hold(string why)
        {
            Raid raid = _raid;
            if (raid == null || raid.Ended) return;
            if (raid.Driving != null) { Plugin.Instance.StopCoroutine(raid.Driving); raid.Driving = null; }
            raid.Opening = false;
            RemoveCarvers(raid);
            int added = 0;
            foreach (BoothDoorRepairs.Barrier b in raid.Gates)
            {
                // An explicit hold closes what the raid opened.
                if (!Holds(b.Role, false)) continue;
                if (!raid.Held.Contains(b)) { raid.Held.Add(b); added++; }
            }
            foreach (BoothDoorRepairs.Barrier b in raid.Held)
            {
                BoothDoorRepairs.Snap(b, false);
                Carve(raid, b);
            }
            if (raid.Held.Count > 0)
                foreach (BoothDoorRepairs.Barrier lamp in raid.Lamps) BoothDoorRepairs.Snap(lamp, false);
            raid.HoldSince = Time.time;
            GateSounds.OnHold();
            Plugin.Log.LogDebug($"{Tag} hold ({why}): {raid.Held.Count} gate(s) closed and carved ({added} newly held)");
        }

        /// <summary>
        /// One carver per moved part: a box NavMeshObstacle over the part's solid colliders,
        /// widened by the carve margins. Returns the carvers made.
        /// </summary>
        private static int Carve(Raid raid, BoothDoorRepairs.Barrier b)
        {
            if (!CarveEnabled) return 0;
            int made = 0;
            foreach (Bounds bounds in SolidBounds(b))
            {
                SpawnGateModel.CarverBox(bounds.min.x, bounds.min.y, bounds.min.z, bounds.max.x, bounds.max.y, bounds.max.z,
                    out float cx, out float cy, out float cz, out float sx, out float sy, out float sz);
                var go = new GameObject("ArenaMapPort_SpawnGateCarver " + b.Path);
                go.transform.position = new Vector3(cx, cy, cz);
                var obstacle = go.AddComponent<NavMeshObstacle>();
                obstacle.shape = NavMeshObstacleShape.Box;
                obstacle.center = Vector3.zero;
                obstacle.size = new Vector3(sx, sy, sz);
                obstacle.carving = true;
                // In the gate's scene, so it unloads with the map.
                if (b.Node != null && b.Node.gameObject.scene.IsValid()) SceneManager.MoveGameObjectToScene(go, b.Node.gameObject.scene);
                raid.Carvers.Add(go);
                made++;
            }
            return made;
        }

        /// <summary>The world bounds of each part's enabled, solid colliders (a blocker counts as one part).</summary>
        private static List<Bounds> SolidBounds(BoothDoorRepairs.Barrier b)
        {
            var result = new List<Bounds>();
            var roots = new List<Transform>();
            if (b.Blocker) roots.Add(b.Node);
            foreach (BoothDoorRepairs.Part p in b.Parts) if (p.Root != null) roots.Add(p.Root);
            foreach (Transform root in roots)
            {
                bool any = false;
                Bounds union = default;
                foreach (Collider c in root.GetComponentsInChildren<Collider>(false))
                {
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    if (!any) { union = c.bounds; any = true; }
                    else union.Encapsulate(c.bounds);
                }
                if (any) result.Add(union);
            }
            return result;
        }

        private static void RemoveCarvers(Raid raid)
        {
            if (raid == null) return;
            foreach (GameObject go in raid.Carvers)
                if (go != null) UnityEngine.Object.Destroy(go);
            raid.Carvers.Clear();
        }

        /// <summary>
        /// Per raid: the seal probe of the held gates once the nav mesh is there, the auto-release,
        /// and the end of an opening (the carve lifts, the released gates are probed open).
        /// </summary>
        private static IEnumerator Watch(Raid raid)
        {
            float giveUp = Time.realtimeSinceStartup + ProbeWaitSeconds;
            bool heldProbed = false;
            while (!raid.Ended)
            {
                if (raid.HoldSince < 0f && GameStarted()) raid.HoldSince = Time.time;

                if (!heldProbed && raid.Held.Count > 0 && (NavMeshReady(raid) || Time.realtimeSinceStartup > giveUp))
                {
                    heldProbed = true;
                    // One frame more, so the carve has cut the mesh.
                    yield return null;
                    if (raid.Ended) yield break;
                    Probe(raid, raid.Held, true);
                }

                if (raid.Held.Count > 0 && raid.HoldSince >= 0f && _holdSeconds != null
                    && SpawnGateModel.AutoReleaseDue(Time.time - raid.HoldSince, _holdSeconds.Value))
                {
                    Release($"auto-release after {_holdSeconds.Value:F0} s");
                }

                if (raid.Opening && SpawnGateModel.OpeningSecondsRemaining(raid.OpeningSeconds, Time.time - raid.ReleasedAt) <= 0f)
                {
                    raid.Opening = false;
                    RemoveCarvers(raid);
                    // One frame more, so the lifted carve has healed the mesh.
                    yield return null;
                    if (raid.Ended) yield break;
                    bool open = SpawnGateModel.GatesOpen(true, NavMeshReady(raid), CountParts(raid.Released), raid.Held.Count > 0, raid.Opening);
                    if (open) Probe(raid, raid.Released, false);
                    else Plugin.Log.LogDebug($"{Tag} released gates not probed (nav mesh ready={NavMeshReady(raid)}, held={raid.Held.Count})");
                }
                yield return null;
            }
        }

        private static int CountParts(List<BoothDoorRepairs.Barrier> gates)
        {
            int n = 0;
            foreach (BoothDoorRepairs.Barrier b in gates) n += b.Parts.Count + (b.Blocker ? 1 : 0);
            return n;
        }

        private static bool GameStarted()
        {
            return Comfort.Common.Singleton<EFT.AbstractGame>.Instantiated
                && Comfort.Common.Singleton<EFT.AbstractGame>.Instance.Status == EFT.GameStatus.Started;
        }

        /// <summary>Whether the nav mesh holds a point beside any of the raid's gates.</summary>
        private static bool NavMeshReady(Raid raid)
        {
            foreach (BoothDoorRepairs.Barrier b in raid.Gates)
                foreach (Bounds bounds in SolidBounds(b))
                    if (NavMesh.SamplePosition(bounds.center, out _, SpawnGateModel.ProbeSampleRadius + bounds.extents.y, NavMesh.AllAreas))
                        return true;
            return false;
        }

        /// <summary>
        /// Asks the nav mesh for a path through each gate's doorway, across its thin axis, and
        /// warns when the answers contradict what the gates should do.
        /// </summary>
        private static void Probe(Raid raid, List<BoothDoorRepairs.Barrier> gates, bool expectSealed)
        {
            int probed = 0, sealedCount = 0;
            var detail = new StringBuilder();
            foreach (BoothDoorRepairs.Barrier b in gates)
            {
                List<Bounds> parts = SolidBounds(b);
                if (parts.Count == 0) continue;
                Bounds doorway = parts[0];
                for (int i = 1; i < parts.Count; i++) doorway.Encapsulate(parts[i]);
                SpawnGateModel.CarverBox(doorway.min.x, doorway.min.y, doorway.min.z, doorway.max.x, doorway.max.y, doorway.max.z,
                    out float cx, out _, out float cz, out float sx, out _, out float sz);
                Vector3 across = SpawnGateModel.ThinAxis(sx, sz) == 0 ? Vector3.right : Vector3.forward;
                float reach = (SpawnGateModel.ThinAxis(sx, sz) == 0 ? sx : sz) * 0.5f + SpawnGateModel.ProbeReach;
                var centre = new Vector3(cx, doorway.min.y, cz);
                if (!NavMesh.SamplePosition(centre - across * reach, out NavMeshHit from, SpawnGateModel.ProbeSampleRadius, NavMesh.AllAreas)
                    || !NavMesh.SamplePosition(centre + across * reach, out NavMeshHit to, SpawnGateModel.ProbeSampleRadius, NavMesh.AllAreas))
                    continue;
                var path = new NavMeshPath();
                NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, path);
                bool isSealed = SpawnGateModel.Sealed((int)path.status);
                probed++;
                if (isSealed) sealedCount++;
                detail.Append($"\n    {b.Path} at ({b.At[0]:F1}, {b.At[1]:F1}, {b.At[2]:F1}): {(isSealed ? "sealed" : "open")} ({path.status})");
            }
            string line = $"{Tag} {raid.Map.Key}: probe of {gates.Count} {(expectSealed ? "held" : "released")} gate(s): "
                + $"{probed} doorway(s) probed, {sealedCount} sealed{detail}";
            if (SpawnGateModel.EnclosureContradicts(expectSealed, probed, sealedCount))
                Plugin.Log.LogWarning(line + (expectSealed
                    ? "\n    no held doorway is sealed: bots can path through the closed gates"
                    : "\n    a released doorway is still sealed: bots cannot path through the open gate"));
            else
                Plugin.Log.LogDebug(line);
        }

        private static string Names(List<BoothDoorRepairs.Barrier> gates)
        {
            var names = new List<string>();
            foreach (BoothDoorRepairs.Barrier b in gates) if (!names.Contains(b.Path)) names.Add(b.Path);
            return string.Join(", ", names.ToArray());
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
            try
            {
                Drop(_raid);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} releasing the raid's gates failed ({ex.GetType().Name}: {ex.Message})");
            }
            _raid = null;
        }

        private static void Drop(Raid raid)
        {
            if (raid == null || raid.Ended) return;
            raid.Ended = true;
            if (raid.Watch != null) Plugin.Instance.StopCoroutine(raid.Watch);
            if (raid.Driving != null) Plugin.Instance.StopCoroutine(raid.Driving);
            RemoveCarvers(raid);
        }
    }
}
