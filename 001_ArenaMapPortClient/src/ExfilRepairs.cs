using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using CommonAssets.Scripts.Game;
using Diz.Resources;
using HarmonyLib;
using JsonType;
using EFT;
using EFT.Interactive;
using UnityEngine;
using UnityEngine.AI;

namespace ArenaMapPort.Client
{
    // Runtime-authored exits for ported maps. `InitAllExfiltrationPoints` registers each
    // `backendExitTriggerSettings` name by matching a pre-placed point that has that
    // `Settings.Name`. The ported maps ship without exit boxes, so without these only the
    // session timer could end a raid.
    //
    // How: build a fresh `ExfiltrationPoint` in code from the map's exits
    // (`ArenaMapDescriptor.Exits`), add it to the container of the first loaded `LocationScene`,
    // and do so in a prefix to `InitAllExfiltrationPoints`, so the stock registration picks it
    // up as it would a hand-placed point.
    internal static class ExfilRepairs
    {
        /// <summary>
        /// Shared by every log line here so exit messages can be filtered together.
        /// </summary>
        private const string Tag = "[Exfil]";

        // Points authored this session; the Init postfix reports on them.
        private static readonly List<ExfiltrationPoint> _synthetic = new List<ExfiltrationPoint>();

        // LocationScene._typeToContainer is the Dictionary<Type, Array> the scene's typed
        // lookups read to find pre-placed points.
        private static readonly FieldInfo ContainerField = AccessTools.Field(typeof(LocationScene), "_typeToContainer");

        internal static void Install(Harmony harmony)
        {
            var init = AccessTools.Method(typeof(ExfiltrationController), "InitAllExfiltrationPoints");
            // Both the method and the container field are needed. Missing either one means no
            // exits are authored at all, rather than authoring points the stock lookup cannot see.
            if (init == null || ContainerField == null)
            {
                // No exits authored this session: the ported maps end raids by timer only.
                Plugin.Log.LogError($"{Tag} target missing (InitAllExfiltrationPoints={init != null} " +
                    $"LocationScene._typeToContainer={ContainerField != null}) — no exfiltration points on " +
                    "ported maps this session (raids end by timer only)");
                return;
            }

            // The prefix authors the points before the stock loop runs. The postfix reads the
            // result after it.
            harmony.Patch(init,
                new HarmonyMethod(AccessTools.Method(typeof(ExfilRepairs), nameof(InitPrefix))),
                new HarmonyMethod(AccessTools.Method(typeof(ExfilRepairs), nameof(InitPostfix))));
            Plugin.Log.LogDebug("[Harmony] patched ExfiltrationController.InitAllExfiltrationPoints (exfils-stage2: runtime-authored exits)");
        }

        // ---- the synthesis ----

        private static void InitPrefix(BackendExitTriggerSettings[] settings)
        {
            // Cleared before the map check, so a stock map doesn't report or reuse the last
            // session's points. The signal assets are fetched again each session.
            _synthetic.Clear();
            ExfilSignals.ResetCache();
            if (!ArenaMapRaid.IsLoaded()) return;
            var map = ArenaMapRaid.CurrentMap;
            if (map?.Exits == null || map.Exits.Length == 0) return;

            try
            {
                Build(map, settings);
            }
            catch (Exception e)
            {
                // Whatever happened here must not take out the stock call that follows.
                Plugin.Log.LogError($"{Tag} authoring exits for {map.Key} failed: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Builds one trigger box with an ExfiltrationPoint per map exit that the server knows by
        /// name, then adds them to the scene's container.
        /// </summary>
        private static void Build(ArenaMapDescriptor map, BackendExitTriggerSettings[] settings)
        {
            // Settings.Name is the match key in the stock registration loop. An exit the server
            // doesn't carry by name can never be registered.
            var serverNames = new HashSet<string>(StringComparer.Ordinal);
            if (settings != null)
                foreach (var b in settings)
                    if (!string.IsNullOrEmpty(b?.Name)) serverNames.Add(b.Name);

            // The scene that owns the raid-owned objects.
            var scene = LocationScene.LoadedScenes.FirstOrDefault(s => s != null);
            if (scene == null)
            {
                Plugin.Log.LogWarning($"{Tag} no LocationScene is loaded — exits cannot be registered " +
                    "(the map's Scripts scene should carry one)");
                return;
            }

            foreach (var exit in map.Exits)
            {
                // An empty server list disables the filter and every map exit is authored. A
                // non-empty list skips exits it doesn't name.
                if (serverNames.Count > 0 && !serverNames.Contains(exit.Name))
                {
                    Plugin.Log.LogWarning($"{Tag} the server's exits carry no '{exit.Name}' — skipped; regenerate " +
                        $"base.json from tools/maps/{map.Key.Replace("arena_", "")}.exits.json and restart the server");
                    continue;
                }

                var authored = new Vector3(exit.X, exit.Y, exit.Z);
                // Authored position is the intent; the NavMesh supplies the box floor when in reach.
                var floor = authored;
                // The default note, used when sampling finds no NavMesh position.
                var note = $"authored position kept — nothing on the NavMesh within {ExfilNavMeshSampling.FallbackRadius:0} m, the box may be unreachable";
                if (ExfilNavMeshSampling.TrySample<NavMeshHit>(
                        (float radius, out NavMeshHit result) => NavMesh.SamplePosition(authored, out result, radius, NavMesh.AllAreas),
                        out var hit, out var sampledRadius))
                {
                    floor = hit.position;
                    note = $"NavMesh-sampled within {sampledRadius:0} m, {Vector3.Distance(hit.position, authored):F1} m from authored";
                }

                // The box is raised so its bottom sits 0.5 m below the floor. For example, SizeY =
                // 4 puts the centre 1.5 m up, so the box spans from 0.5 m below the floor to 3.5 m
                // above it.
                var go = new GameObject(exit.Name)
                {
                    layer = LayerMask.NameToLayer("Triggers"),
                    // Only the yaw of the authored rotation is applied.
                    transform = { position = floor + Vector3.up * (exit.SizeY * 0.5f - 0.5f),
                                  rotation = Quaternion.Euler(0f, exit.RotationY, 0f) }
                };
                var box = go.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // The centre stays on the transform. The lift set above does the raising.
                box.center = Vector3.zero;
                box.size = new Vector3(exit.SizeX, exit.SizeY, exit.SizeZ);
                var point = go.AddComponent<ExfiltrationPoint>();
                // Must equal the exit name, because the stock loop matches on it.
                point.Settings.Name = exit.Name;
                _synthetic.Add(point);
                ExfilSignals.Attach(go, exit.Name, floor);
                Plugin.Log.LogDebug($"{Tag} authored exit '{exit.Name}': box {box.size} at floor {floor:F1} ({note})");
            }

            // These are the reverse mismatches: names the server sends that have no authored
            // position on the client.
            foreach (var name in serverNames)
                if (!map.Exits.Any(e => e.Name == name))
                    Plugin.Log.LogWarning($"{Tag} Exit '{name}' has no map position and is unavailable; check that client and server map data match.");

            // The scene container is touched only when at least one point was authored.
            if (_synthetic.Count > 0)
                RegisterWithScene(scene, _synthetic);
        }

        // Merges the authored points into the scene's ExfiltrationPoint container, so the stock
        // lookup finds them next to any pre-placed ones.
        private static void RegisterWithScene(LocationScene scene, List<ExfiltrationPoint> points)
        {
            // Null when the field holds some other type, in which case the authored points stay
            // out of the lookup.
            var cache = ContainerField.GetValue(scene) as Dictionary<Type, Array>;
            if (cache == null)
            {
                Plugin.Log.LogWarning($"{Tag} LocationScene._typeToContainer has an unexpected shape — exits authored but not discoverable");
                return;
            }

            cache.TryGetValue(typeof(ExfiltrationPoint), out var existing);
            // Destroyed pre-placed points are dropped and the authored ones appended. Distinct
            // keeps a repeated registration on the same scene from listing a point twice.
            var merged = ((existing as ExfiltrationPoint[]) ?? Array.Empty<ExfiltrationPoint>())
                .Where(p => p != null).Concat(points).Distinct().ToArray();
            // The array is replaced rather than grown, since arrays have a fixed length.
            cache[typeof(ExfiltrationPoint)] = merged;
            Plugin.Log.LogDebug($"{Tag} registered {points.Count} exit(s) with LocationScene '{scene.gameObject.scene.name}' " +
                $"({merged.Length} ExfiltrationPoint(s) in its container now)");
        }

        // ---- verdict in the log ----

        // Runs after the stock registration loop, so Status / EligibleEntryPoints are final.
        private static void InitPostfix()
        {
            // Stock maps and failed builds have nothing to report.
            if (_synthetic.Count == 0) return;
            foreach (var point in _synthetic)
            {
                // Unity's null check, so points destroyed since authoring are skipped.
                if (point == null) continue;
                var eligible = string.Join(",", point.EligibleEntryPoints ?? Array.Empty<string>());
                var verdict = $"{Tag} exit '{point.Settings?.Name}' after init: status={point.Status} " +
                    $"eligibleEntryPoints=[{eligible}] " +
                    $"chance={point.Settings?.Chance:0} time={point.Settings?.ExfiltrationTime:0}s";

                // A point that init left NotPresent is dead, so its signal is switched off.
                if (point.Status == EExfiltrationStatus.NotPresent)
                {
                    Plugin.Log.LogWarning(verdict + " — NotPresent: the name matched no server exit or its chance roll failed");
                    // The name matches the one Attach gives the child. With signals disabled there
                    // is no child and Find returns null.
                    var signal = point.transform.Find(point.Settings?.Name + ExfilSignals.SignalSuffix);
                    if (signal != null) signal.gameObject.SetActive(false);
                }
                else
                {
                    Plugin.Log.LogDebug(verdict);
                }
            }
        }
    }
}
