using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Fills the empty ring-lamp cells of the passport-hall ceiling with copies of the authored lamp template.
    /// The copies go to the descriptor's grid positions under the template's parent once a scene of the current
    /// map has loaded. Each map has its own config switch.
    /// </summary>
    internal static class LampFillRepairs
    {
        private const string Tag = "[LampFill]";
        internal const string ConfigKey = "PassportHallLampFill";
        private static readonly Dictionary<string, ConfigEntry<bool>> _enabled = new Dictionary<string, ConfigEntry<bool>>();

        internal static void BindConfig()
        {
            foreach (var map in ArenaMapRegistry.All)
            {
                var fill = map.LampFill;
                if (fill == null)
                {
                    continue;
                }
                // Only maps with a lamp-fill descriptor get a switch, and it defaults to on. The
                // description reports that map's cell count.
                _enabled[map.Key] = Plugin.Instance.Settings.Bind("Map (" + map.Key + ")", ConfigKey, true,
                    "Fills the " + fill.Count + " empty ring-lamp cells over the passport hall with dark copies of the authored " +
                    "off-lamp (Arena 0.6.0 ships only 45 of the lattice; the older build the user remembers had the full ceiling). Takes effect at the next raid.");
            }
        }

        internal static void Install()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Runs for every loaded scene that belongs to the current map. Errors are logged as warnings and are
        /// not thrown.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var map = ArenaMapRaid.CurrentMap;
            var fill = map?.LampFill;
            // sceneLoaded fires for every scene, including additive ones. This runs only when a
            // current map has a lamp fill and the scene is one of that map's scenes, so it can run
            // once per scene of the map.
            if (fill == null || Array.IndexOf(map.AllSceneNames, scene.name) < 0)
            {
                return;
            }
            // Exceptions are caught here so they do not escape into Unity's sceneLoaded callback.
            try
            {
                Apply(map, fill, scene);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[LampFill] map={map.Key} '{fill.TemplatePath}': {e.GetType().Name}: {e.Message}");
            }
        }

        private static void Apply(ArenaMapDescriptor map, ArenaLampFillDescriptor fill, Scene loaded)
        {
            var template = FindTemplate(fill.TemplatePath, loaded);
            if (template == null)
            {
                // The template may live in a scene that has not loaded yet. Until the last of the
                // map's scenes arrives, a miss returns quietly, so the warning appears at most
                // once per load.
                if (AllScenesLoaded(map, loaded))
                {
                    Plugin.Log.LogWarning($"[LampFill] map={map.Key} template '{fill.TemplatePath}' not found in the loaded scenes — the passport-hall lamp fill is skipped (scene changed? path typo?)");
                }
                return;
            }
            // A map with no bound entry counts as enabled. Because this check comes after the
            // template lookup, the "skipped" log appears only when the template exists.
            if (_enabled.TryGetValue(map.Key, out var entry) && !entry.Value)
            {
                Plugin.Log.LogDebug($"{Tag} map={map.Key} lamp fill: {fill.Count} cell(s) skipped (Map ({map.Key})/{ConfigKey} = false)");
                return;
            }
            var parent = template.parent;
            // The clones are placed under the template's parent, and the duplicate check below
            // looks there, so a rootless template cannot be filled.
            if (parent == null || !template.gameObject.activeInHierarchy)
            {
                Plugin.Log.LogWarning($"[LampFill] map={map.Key} template '{fill.TemplatePath}' {(parent == null ? "has no parent" : "is inactive")} — the passport-hall lamp fill is skipped");
                return;
            }
            var parentPath = PathOf(parent);
            // If an earlier pass already copied, the clones exist and we finish quietly.
            if (parent.Find(ArenaLampFillDescriptor.CloneName(template.name, 0)) != null)
            {
                Plugin.Log.LogDebug($"[LampFill] map={map.Key} lamp fill: template '{fill.TemplatePath}' under '{parentPath}', " +
                    $"0 copied, {fill.Count} skipped (already filled)");
                return;
            }
            // World position from the descriptor's grid, rotation = the template's world rotation,
            // scale = the template's local scale; each copy is activated after naming and scaling.
            var rotation = template.rotation;
            // The copies share the template's parent, so copying its local scale gives them the
            // template's size.
            var scale = template.localScale;
            var copied = 0;
            for (int i = 0; i < fill.Count; i++)
            {
                // With this overload, position and rotation are in world space, so the grid
                // coordinates are world coordinates.
                var copy = UnityEngine.Object.Instantiate(template.gameObject,
                    new Vector3(fill.CellX(i), fill.Y, fill.CellZ(i)), rotation, parent);
                copy.name = ArenaLampFillDescriptor.CloneName(template.name, i);
                copy.transform.localScale = scale;
                copy.SetActive(true);
                copied++;
            }
            Plugin.Log.LogDebug($"[LampFill] map={map.Key} lamp fill: template '{fill.TemplatePath}' under '{parentPath}', " +
                $"{copied} copied, {fill.Count - copied} skipped, y={fill.Y:F2}, " +
                $"scene={template.gameObject.scene.name}, rotation={rotation.eulerAngles:F1}, scale={scale:F2}");
        }

        /// <summary>
        /// Looks for the template in the loaded scene first; the BoothDoorRepairs global index is the fallback.
        /// </summary>
        private static Transform FindTemplate(string path, Scene loaded)
        {
            var inLoaded = FindInScene(loaded, path);
            if (inLoaded != null)
            {
                return inLoaded;
            }
            var all = BoothDoorRepairs.FindByPath(path);
            // If the global index has several matches, the first one is used.
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// The path's first segment names a root GameObject of the scene; the remainder is looked up under it.
        /// </summary>
        private static Transform FindInScene(Scene scene, string path)
        {
            var cut = path.IndexOf('/');
            // A missing or leading '/' (cut < 1) or a trailing '/' cannot split into a root and a
            // rest. For example, "Hall/Lamps/Lamp" gives root "Hall" and rest "Lamps/Lamp".
            if (cut < 1 || cut == path.Length - 1)
            {
                return null;
            }
            var root = path.Substring(0, cut);
            var rest = path.Substring(cut + 1);
            try
            {
                // Several roots may share a name, so each one is tried until the rest of the path
                // resolves.
                foreach (var candidate in scene.GetRootGameObjects())
                {
                    if (candidate.name != root)
                    {
                        continue;
                    }
                    var hit = candidate.transform.Find(rest);
                    if (hit != null)
                    {
                        return hit;
                    }
                }
            }
            catch (ArgumentException e)
            {
                Plugin.Log.LogDebug($"[LampFill] scene '{scene.name}' root list unavailable in sceneLoaded: {e.Message}");
            }
            return null;
        }

        private static bool AllScenesLoaded(ArenaMapDescriptor map, Scene loaded)
        {
            foreach (var name in map.AllSceneNames)
            {
                // The scene being loaded counts as loaded.
                if (name == loaded.name)
                {
                    continue;
                }
                var s = SceneManager.GetSceneByName(name);
                // GetSceneByName returns an invalid Scene for a name that is not currently loaded.
                if (!s.IsValid() || !s.isLoaded)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a root-first path of names, for example "Hall/Ceiling".
        /// </summary>
        private static string PathOf(Transform t)
        {
            var segments = new List<string>();
            for (; t != null; t = t.parent)
            {
                segments.Add(t.name);
            }
            segments.Reverse();
            return string.Join("/", segments);
        }
    }
}
