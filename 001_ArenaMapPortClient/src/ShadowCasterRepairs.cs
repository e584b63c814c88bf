/*
 * Listens for scene loads and, for each scene belonging to the current map, repairs configured
 * shadow-caster roots. Each root is found by a "Root/child/..." path, and its LOD group's
 * renderers are checked. A renderer is re-activated only when it is a direct-child MeshRenderer
 * set to ShadowsOnly and still enabled, sits on an inactive GameObject, has a mesh, and uses only
 * materials with the "shadow" shader. If any renderer was restored, the distant shadow cache for
 * the map is invalidated once. Install subscribes a handler each time it is called.
 */
using System;
using System.Collections.Generic;
using ArenaMapPort.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// When a scene of the current map loads, re-activates the inactive
    /// shadow-only renderers registered in the LOD groups of the map's
    /// restored shadow-caster roots.
    /// </summary>
    internal static class ShadowCasterRepairs
    {
        internal static void Install()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var map = ArenaMapRaid.CurrentMap;
            // Scenes outside the current map, or maps without configured roots, are ignored.
            if (map == null || Array.IndexOf(map.AllSceneNames, scene.name) < 0 || map.RestoredShadowCasterRoots.Length == 0) return;
            int restored = 0;
            foreach (string path in map.RestoredShadowCasterRoots)
            {
                var root = Find(scene, path);
                if (root == null) continue;
                try
                {
                    var lod = root.GetComponent<LODGroup>();
                    // A root needs an active GameObject and an enabled LODGroup, otherwise it is
                    // logged and skipped.
                    if (!root.gameObject.activeInHierarchy || lod == null || !lod.enabled)
                    {
                        Plugin.Log.LogWarning($"[ShadowCaster] inactive/non-LOD target '{path}', skipped");
                        continue;
                    }
                    // A set, because one renderer can appear in several LOD levels; it is
                    // activated and counted once.
                    var restoredRenderers = new HashSet<Renderer>();
                    var lods = lod.GetLODs();
                    for (int li = 0; li < lods.Length; li++)
                    {
                        var renderers = lods[li].renderers;
                        for (int ri = 0; ri < renderers.Length; ri++)
                        {
                            var rend = renderers[ri];
                            if (!(rend is MeshRenderer) || rend.transform.parent != root) continue;
                            // The target state is an enabled renderer whose own GameObject is
                            // inactive (activeSelf false).
                            if (rend.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly || !rend.enabled || rend.gameObject.activeSelf) continue;
                            var mf = rend.GetComponent<MeshFilter>();
                            if (mf == null || mf.sharedMesh == null) continue;
                            var mats = rend.sharedMaterials;
                            // An empty material array is not shadow-only; the loop stops at the
                            // first material that fails.
                            bool shadowOnly = mats.Length > 0;
                            for (int mi = 0; mi < mats.Length && shadowOnly; mi++)
                                shadowOnly = mats[mi] != null && mats[mi].shader != null && mats[mi].shader.name == "shadow";
                            if (shadowOnly) restoredRenderers.Add(rend);
                        }
                    }
                    foreach (var rend in restoredRenderers)
                    {
                        rend.gameObject.SetActive(true);
                        restored++;
                        Plugin.Log.LogDebug($"[ShadowCaster] map={map.Key} restored '{path}/{rend.name}' " +
                                            $"casting={rend.shadowCastingMode} position={rend.transform.position:F2}");
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"[ShadowCaster] '{path}': {ex.GetType().Name}: {ex.Message}"); }
            }
            if (restored > 0) DistantShadowCache.Invalidate(map, "restored shadow proxies");
        }

        private static Transform Find(Scene scene, string path)
        {
            // Example: "Env/Rocks/LOD0" finds the first scene root named "Env" and then calls
            // Transform.Find("Rocks/LOD0"). A path with no slash or a leading slash returns null.
            int slash = path.IndexOf('/');
            if (slash < 1) return null;
            string rootName = path.Substring(0, slash);
            foreach (var root in scene.GetRootGameObjects())
                if (root.name == rootName) return root.transform.Find(path.Substring(slash + 1));
            return null;
        }
    }
}
