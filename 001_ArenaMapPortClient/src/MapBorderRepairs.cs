using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Per-map TeamFight boundary control. The map's bundle carries its own play-area
    /// boundary cubes. They are collected per scene, their renderers are always hidden,
    /// and their colliders are disabled when RemoveTeamFightBorders is set.
    /// </summary>
    /// <remarks>
    /// <para>Object discovery is layer-based: every object on the project layer
    /// "LevelBorder" is a boundary object. When that layer does not exist, objects
    /// whose names start with "LevelBorder" are used instead.</para>
    /// <para>For Equator a legacy safety net also disables the "Cube" walls of the
    /// lighting scene, every "*_stencil" renderer and every "colider N" mesh and
    /// collider.</para>
    /// <para>A debug summary is logged once per raid, after all of the map's scenes
    /// have loaded.</para>
    /// </remarks>
    internal static class MapBorderRepairs
    {
        /// <summary>The project layer the shipped bundles place play-area boundary cubes on.</summary>
        private static readonly int LevelBorderLayer = LayerMask.NameToLayer("LevelBorder");
        /// <summary>
        /// Used only in the debug summary text. The layer lookup itself goes through
        /// LevelBorderLayer, which is -1 when the project defines no such layer.
        /// </summary>
        private const string LevelBorderLayerName = "LevelBorder";
        private const string LevelBorderNamePrefix = "LevelBorder";

        // ---- Equator safety net (legacy) ----
        // The Equator bundle carries its boundary walls as objects named "Cube",
        // plus a "_stencil" mesh and "colider N" colliders/meshes; all of them
        // are forced off and counted.
        private static readonly System.Text.RegularExpressions.Regex ColiderNamePattern =
            new System.Text.RegularExpressions.Regex(@"^colider \d+$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>Per-map border state, keyed by map key.</summary>
        private sealed class MapState
        {
            /// <summary>Bound in Install() for every map.</summary>
            internal ConfigEntry<bool> RemoveTeamFightBorders;
            /// <summary>
            /// Set once every scene of the map has loaded and the summary has been logged. It is
            /// cleared when the map's scene unloads, so the next raid logs again.
            /// </summary>
            internal bool LoggedThisRaid;
            internal readonly List<BorderEntry> Borders = new List<BorderEntry>();
        }

        /// <summary>
        /// At least one field is non-null, because ScanScene skips objects that have neither
        /// component. Either field on its own may still be null.
        /// </summary>
        private struct BorderEntry
        {
            internal Collider Collider;
            internal MeshRenderer Renderer;
        }

        /// <summary>
        /// Filled only by Install, one entry per registered map. Scene events for a map with no
        /// entry are ignored.
        /// </summary>
        private static readonly Dictionary<string, MapState> _states = new Dictionary<string, MapState>();
        /// <summary>
        /// Makes Install run once. A second pass would bind the settings again and subscribe the
        /// scene handlers twice.
        /// </summary>
        private static bool _installed;

        // safety-net tallies, reset when an Equator scene unloads
        private static int _safetyNetCubeCount;
        private static int _safetyNetStencilCount;
        private static int _safetyNetColiderCount;

        internal static void Install()
        {
            if (_installed)
            {
                return;
            }

            _installed = true;

            foreach (var map in ArenaMapRegistry.All)
            {
                var state = new MapState();
                // The borders are removed by default unless the map keeps them as
                // its only play-area bound.
                state.RemoveTeamFightBorders = Plugin.Instance.Settings.Bind(
                    $"Map ({map.Key})",
                    "RemoveTeamFightBorders",
                    !map.KeepLevelBorders,
                    $"Removes the invisible TeamFight play-area walls so the whole {map.Key} map is walkable. "
                    + $"false keeps Arena's TeamFight boundaries"
                    + (map.KeepLevelBorders ? " (the default here: this map's border cubes are its only play-area bound)." : "."));
                // flipping the setting mid-raid re-applies it to the loaded scene
                state.RemoveTeamFightBorders.SettingChanged += (_, __) => ReapplyIfLoaded(map, state);
                _states[map.Key] = state;
            }

            // Subscribed after every map state exists, so a scene load never finds a partly built
            // dictionary.
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        /// <summary>
        /// Scan, apply, then log, in that order. Apply works on the set the scan just built, and
        /// the summary reports counts from that scan.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!ArenaMapRaid.IsOwnedScene(scene.name))
            {
                return;
            }
            var map = ArenaMapRaid.CurrentMap;
            if (map == null || !_states.TryGetValue(map.Key, out var state))
            {
                return;
            }

            // Scans append to Borders, so each scene of the same map adds to one list until an
            // unload clears it.
            ScanScene(scene, state, map);
            ApplyBorders(state);
            MaybeLogSummary(map, state);
        }

        /// <summary>
        /// Resolved through MapForScriptsScene; any scene that maps to no map leaves all state
        /// untouched.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            var map = ArenaMapRaid.MapForScriptsScene(scene.name);
            if (map == null || !_states.TryGetValue(map.Key, out var state))
            {
                return;
            }

            // the border set belonged to a scene instance that is going away — the
            // next instance is scanned fresh, so never act on the stale set
            state.Borders.Clear();
            // Lets the summary log again the next time this map's scenes finish loading.
            state.LoggedThisRaid = false;
            // the legacy safety net only ever counts for Equator
            if (map == ArenaMapRegistry.Equator)
            {
                _safetyNetCubeCount = 0;
                _safetyNetStencilCount = 0;
                _safetyNetColiderCount = 0;
            }
        }

        private static void ReapplyIfLoaded(ArenaMapDescriptor map, MapState state)
        {
            // Only the current raid's map is touched. For any other map the new value takes effect
            // at its next scene load, through ApplyBorders.
            if (ArenaMapRaid.CurrentMap == map)
            {
                ApplyBorders(state);
            }
        }

        private static void ScanScene(Scene scene, MapState state, ArenaMapDescriptor map)
        {
            var roots = scene.GetRootGameObjects();
            var equator = map == ArenaMapRegistry.Equator;
            // the "Cube" wall set is only handled in Equator's lighting scene
            var cubeScope = equator && scene.name == "Arena_Equator_Lighting";

            foreach (var r in roots)
            {
                // Includes inactive objects, so boundary pieces under disabled parents are still
                // collected.
                foreach (var t in r.GetComponentsInChildren<Transform>(true))
                {
                    var go = t.gameObject;
                    var name = go.name;

                    // ---- Layer-based boundary detection (all maps) ----
                    if (IsLevelBorderObject(go))
                    {
                        var collider = go.GetComponent<Collider>();
                        var renderer = go.GetComponent<MeshRenderer>();
                        // An object with neither a collider nor a mesh renderer has nothing to
                        // toggle, so it is not recorded.
                        if (collider != null || renderer != null)
                        {
                            state.Borders.Add(new BorderEntry { Collider = collider, Renderer = renderer });
                        }
                    }

                    // ---- Equator-only legacy boundary safety net ----
                    // "Cube" is the outer boundary wall; "*_stencil" is a silhouette
                    // mesh; "colider N" are boundary wall colliders/meshes.
                    if (cubeScope && name == "Cube")
                    {
                        var col = go.GetComponent<Collider>();
                        var mr = go.GetComponent<MeshRenderer>();
                        if (col != null)
                        {
                            col.enabled = false;
                        }
                        if (mr != null)
                        {
                            mr.enabled = false;
                        }
                        if (col != null || mr != null)
                        {
                            _safetyNetCubeCount++;
                        }
                    }

                    // Non-Equator maps get only the layer-based handling above.
                    if (!equator)
                    {
                        continue;
                    }

                    // Only the all-lowercase and all-uppercase suffixes match; a mixed-case suffix
                    // such as "_Stencil" is left alone.
                    if (name.EndsWith("_stencil", StringComparison.Ordinal) || name.EndsWith("_STENCIL", StringComparison.Ordinal))
                    {
                        var mr = go.GetComponent<MeshRenderer>();
                        if (mr != null)
                        {
                            mr.enabled = false;
                            _safetyNetStencilCount++;
                        }
                    }
                    // Matches only "colider " followed by digits, e.g. "colider 12". "collider 1"
                    // and "colider 1a" do not match. Of the collider types, only a MeshCollider is
                    // disabled here.
                    if (ColiderNamePattern.IsMatch(name))
                    {
                        var mr = go.GetComponent<MeshRenderer>();
                        var mc = go.GetComponent<MeshCollider>();
                        if (mr != null)
                        {
                            mr.enabled = false;
                        }
                        if (mc != null)
                        {
                            mc.enabled = false;
                        }
                        if (mr != null || mc != null)
                        {
                            _safetyNetColiderCount++;
                        }
                    }
                }
            }
        }

        private static bool IsLevelBorderObject(GameObject go)
        {
            // NameToLayer returns -1 for an undefined layer, which switches detection to the name
            // prefix.
            if (LevelBorderLayer >= 0)
            {
                return go.layer == LevelBorderLayer;
            }

            // fallback when the project has no "LevelBorder" layer: match the
            // "LevelBorder" object names instead
            return go.name.StartsWith(LevelBorderNamePrefix, StringComparison.Ordinal);
        }

        private static void ApplyBorders(MapState state)
        {
            // Read once so every entry in the pass gets the same value, even if the setting
            // changes mid-loop.
            var removeTeamFightBorders = state.RemoveTeamFightBorders.Value;
            for (var i = 0; i < state.Borders.Count; i++)
            {
                var b = state.Borders[i];
                if (b.Collider != null)
                {
                    // Colliders follow the setting; renderers are forced off regardless.
                    b.Collider.enabled = !removeTeamFightBorders;
                }
                if (b.Renderer != null)
                {
                    b.Renderer.enabled = false; // hidden in every mode
                }
            }
        }

        private static void MaybeLogSummary(ArenaMapDescriptor map, MapState state)
        {
            // Earlier scene loads of the map return here without setting the flag, so the load
            // that completes the set is the one that logs.
            if (state.LoggedThisRaid || !AllOwnedScenesLoaded(map))
            {
                return;
            }
            state.LoggedThisRaid = true; // log once per raid, after all owned scenes are loaded

            // Sum of the three safety-net tallies, e.g. 2 Cube + 1 stencil + 4 colider = 7.
            var leftovers = _safetyNetCubeCount + _safetyNetStencilCount + _safetyNetColiderCount;
            var equator = map == ArenaMapRegistry.Equator;
            Plugin.Log.LogDebug($"[RaidFix] {map.Key} TeamFight borders: {state.Borders.Count} object(s) matched "
                + $"(layer '{LevelBorderLayerName}'={LevelBorderLayer}, name-prefix fallback " + (LevelBorderLayer < 0 ? "active" : "unused") + ") — "
                + $"RemoveTeamFightBorders={state.RemoveTeamFightBorders.Value} "
                + $"(colliders {(state.RemoveTeamFightBorders.Value ? "disabled" : "left enabled")}, renderers always disabled)."
                + (equator
                    ? $" Legacy safety net for the currently deployed bundle (no-op once rebuilt): {leftovers} object(s) forced off "
                        + $"(Cube={_safetyNetCubeCount}, *_stencil={_safetyNetStencilCount}, 'colider N'={_safetyNetColiderCount})."
                    : string.Empty));
        }

        private static bool AllOwnedScenesLoaded(ArenaMapDescriptor map)
        {
            foreach (var name in map.AllSceneNames)
            {
                var scene = SceneManager.GetSceneByName(name);
                // GetSceneByName gives an invalid scene for a name that is not loaded, so both
                // checks are needed.
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
