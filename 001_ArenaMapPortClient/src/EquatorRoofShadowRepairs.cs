/*
 * Switches Equator's shadow-only ceiling proxies to the game's two-sided shadow shader and wraps
 * each one in a single-level LODGroup. It then invalidates the native distant-shadow cache so the
 * cache picks them up. Scene loads apply the change to Equator scenes while the RoofDistantShadows
 * setting is on, and toggling the setting reapplies or removes it live. OwnedGroups and
 * OwnedMaterials record every added LODGroup and every set of material clones. Removal and scene
 * unload use these records to restore the original materials and destroy only what this class
 * created. Probe logs the proxies' state and the native cache contents for developers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Enables the native two-sided roof shadow for Equator's original ceiling proxies.
    /// The original atrium openings are retained; source meshes and original material
    /// instances are never mutated in place.
    /// </summary>
    internal static class EquatorRoofShadowRepairs
    {
        const string Tag = "[RoofShadow]";
        static ConfigEntry<bool> _enabled;
        /// <summary>
        /// The native shadow cache's private list of draw records. Only Probe reads it, and Probe
        /// reports "unavailable" when it cannot be read.
        /// </summary>
        static readonly FieldInfo RenderList = typeof(DistantShadow).GetField(
            "_renderList", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly List<LODGroup> OwnedGroups = new List<LODGroup>();
        static readonly List<MaterialState> OwnedMaterials = new List<MaterialState>();
        /// <summary>
        /// Pairs a renderer with the material array it had and the clones put in its place, index
        /// for index.
        /// </summary>
        sealed class MaterialState
        {
            internal MeshRenderer Renderer;
            internal Material[] Original;
            internal Material[] Replacement;
        }

        static string[] Paths => ArenaMapRegistry.Equator.DistantShadowCasterPaths;

        internal static void Install()
        {
            _enabled = Plugin.Instance.Settings.Bind("Lighting (" + ArenaMapRegistry.Equator.Key + ")",
                "RoofDistantShadows", true,
                "Make Equator's original solid ceiling shadows two-sided and include them in the " +
                "native sun-shadow cache. Retains the original atrium openings. Live toggle; the " +
                "native cache takes a few seconds to refresh.");
            // The setting toggles live. Turning it off removes everything owned; turning it on
            // applies to loaded Equator scenes.
            _enabled.SettingChanged += (_, __) => Reapply();
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                // Applies only while the current map is Equator, and only to scenes listed among
                // its scene names.
                if (IsEquator() && IsOwned(scene) && _enabled.Value) Apply(scene);
            };
            SceneManager.sceneUnloaded += scene =>
            {
                if (!IsOwned(scene)) return;
                // Groups that Unity has destroyed compare equal to null and are dropped from the
                // list.
                OwnedGroups.RemoveAll(group => group == null);
                // retiredOnly=true releases only the material sets whose renderer has been
                // destroyed, destroying their clones.
                ReleaseMaterials(true);
            };
        }

        static bool IsEquator() { return ArenaMapRaid.CurrentMap == ArenaMapRegistry.Equator; }
        static bool IsOwned(Scene scene) { return Array.IndexOf(ArenaMapRegistry.Equator.AllSceneNames, scene.name) >= 0; }

        static void Reapply()
        {
            if (!IsEquator()) return;
            if (!_enabled.Value)
            {
                // Counts only groups that are still alive. Destroying them removes the proxies'
                // registration.
                int removed = 0;
                foreach (var group in OwnedGroups)
                    if (group != null) { UnityEngine.Object.DestroyImmediate(group); removed++; }
                OwnedGroups.Clear();
                // Passing false restores the originals on live renderers too, before the clones
                // are destroyed.
                ReleaseMaterials(false);
                // The cache is invalidated here only for removed groups. ReleaseMaterials
                // invalidates on its own whenever it frees anything.
                if (removed > 0)
                {
                    DistantShadowCache.Invalidate(ArenaMapRegistry.Equator,
                        "roof shadow registrations removed");
                    Plugin.Log.LogDebug($"{Tag} disabled; removed owned LOD groups={removed}");
                }
                return;
            }
            // Proxies already registered sit under an owned LODGroup and are skipped by Apply, so
            // reapplying does not register them twice.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (scene.isLoaded && IsOwned(scene)) Apply(scene);
            }
        }

        static void Apply(Scene scene)
        {
            int registered = 0;
            foreach (var path in Paths)
            {
                var transform = Find(scene, path);
                if (transform == null) continue;
                var renderer = transform.GetComponent<MeshRenderer>();
                var filter = transform.GetComponent<MeshFilter>();
                // Only active, enabled, shadows-only renderers with a mesh qualify, and only if no
                // LODGroup is on the object or a parent. That LODGroup check also skips proxies
                // this class has already wrapped.
                if (transform.gameObject.activeInHierarchy == false || renderer == null ||
                    renderer.enabled == false || renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly ||
                    filter == null || filter.sharedMesh == null ||
                    transform.GetComponentInParent<LODGroup>(true) != null) continue;
                var materials = renderer.sharedMaterials;
                // Requires one material per submesh, each on the native "shadow" shader, before
                // swapping. Anything else is logged and left alone.
                bool layoutMatches = materials.Length == filter.sharedMesh.subMeshCount;
                foreach (var material in materials)
                    layoutMatches &= material != null && material.shader != null &&
                        material.shader.name == "shadow";
                if (!layoutMatches)
                {
                    Plugin.Log.LogWarning($"{Tag} unexpected proxy material layout: '{path}'; skipped");
                    continue;
                }
                // The two-sided shader is resolved for each proxy. If it is missing or
                // unsupported, the proxy keeps its original materials.
                var twoSidedShader = Shader.Find("shadow_2sided");
                if (twoSidedShader == null || twoSidedShader.isSupported == false)
                {
                    Plugin.Log.LogWarning($"{Tag} native shadow_2sided unavailable; '{path}' unchanged");
                    continue;
                }
                var replacements = new Material[materials.Length];
                LODGroup group = null;
                try
                {
                    for (int i = 0; i < materials.Length; i++)
                    {
                        // Clones each material rather than editing the shared instance, keeping
                        // its properties but changing the shader. The new name marks the clone.
                        replacements[i] = new Material(materials[i])
                        {
                            name = materials[i].name + " [ArenaMapPort two-sided roof]",
                            shader = twoSidedShader
                        };
                        // Any clone without exactly four passes, one of them ShadowCaster, aborts
                        // this proxy through the catch.
                        if (replacements[i].passCount != 4 || replacements[i].FindPass("ShadowCaster") < 0)
                            throw new InvalidOperationException("Unexpected native shadow_2sided pass layout");
                    }
                    // Builds a single LOD at transition 0 that holds just this renderer, with
                    // fading off. Bounds are then recomputed from the renderer.
                    group = transform.gameObject.AddComponent<LODGroup>();
                    group.fadeMode = LODFadeMode.None;
                    group.SetLODs(new[] { new LOD(0, new Renderer[] { renderer }) });
                    group.RecalculateBounds();
                    // Materials are swapped only after the group is built. The recorded state
                    // keeps both arrays so that release can restore them slot by slot.
                    renderer.sharedMaterials = replacements;
                    OwnedGroups.Add(group);
                    OwnedMaterials.Add(new MaterialState
                    {
                        Renderer = renderer,
                        Original = materials,
                        Replacement = replacements
                    });
                }
                catch (Exception ex)
                {
                    // Rollback destroys the new group, restores the original array, invalidates
                    // the cache and destroys any clones made so far. It then moves on to the next
                    // path.
                    if (group != null) UnityEngine.Object.DestroyImmediate(group);
                    renderer.sharedMaterials = materials;
                    DistantShadowCache.Invalidate(ArenaMapRegistry.Equator,
                        "roof shadow registration rolled back");
                    foreach (var replacement in replacements)
                        if (replacement != null) UnityEngine.Object.DestroyImmediate(replacement);
                    Plugin.Log.LogWarning($"{Tag} '{path}': {ex.GetType().Name}: {ex.Message}");
                    continue;
                }
                registered++;
                Plugin.Log.LogDebug($"{Tag} registered '{path}' mesh=" + filter.sharedMesh.name +
                    " " + $"shader=shadow_2sided bounds={renderer.bounds.center:F2}/{renderer.bounds.size:F2}");
            }
            // One invalidation covers all proxies registered in this pass.
            if (registered > 0)
                DistantShadowCache.Invalidate(ArenaMapRegistry.Equator,
                    "original ceiling proxies registered");
        }

        static void ReleaseMaterials(bool retiredOnly)
        {
            var released = new List<MaterialState>();
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = OwnedMaterials.Count - 1; i >= 0; i--)
            {
                var state = OwnedMaterials[i];
                // With retiredOnly, states whose renderer still exists are kept.
                if (retiredOnly && state.Renderer != null) continue;
                if (state.Renderer != null)
                {
                    var active = state.Renderer.sharedMaterials;
                    bool changed = false;
                    // Only slots that still hold this class's clone are restored, so a material
                    // put in by other code is left alone. For example, if slot 1 was replaced
                    // elsewhere, only slot 0 reverts.
                    for (int j = 0; j < active.Length && j < state.Replacement.Length; j++)
                        if (active[j] == state.Replacement[j])
                        {
                            active[j] = state.Original[j];
                            changed = true;
                        }
                    if (changed) state.Renderer.sharedMaterials = active;
                }
                released.Add(state);
                OwnedMaterials.RemoveAt(i);
            }
            // If nothing was released, there is no cache invalidation and nothing is destroyed.
            if (released.Count == 0) return;
            DistantShadowCache.Invalidate(ArenaMapRegistry.Equator,
                "two-sided ceiling materials released");
            // Clones are destroyed only after the originals are back in place and the cache has
            // been invalidated.
            int cloneCount = 0;
            foreach (var state in released)
                foreach (var material in state.Replacement)
                    if (material != null)
                    {
                        UnityEngine.Object.DestroyImmediate(material);
                        cloneCount++;
                    }
            Plugin.Log.LogDebug($"{Tag} released material clones={cloneCount}; remaining={OwnedMaterials.Count}");
        }

        internal static void Probe()
        {
            // Runs only with developer options on during an Equator raid. Any exception is logged
            // as a warning instead of propagating.
            if (!DeveloperOptions.Enabled || !IsEquator()) return;
            try
            {
                var renderers = new List<MeshRenderer>();
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    var scene = SceneManager.GetSceneAt(i);
                    if (!scene.isLoaded || !IsOwned(scene)) continue;
                    foreach (var path in Paths)
                    {
                        var renderer = Find(scene, path)?.GetComponent<MeshRenderer>();
                        if (renderer != null) renderers.Add(renderer);
                    }
                }
                Plugin.Log.LogDebug($"{Tag} enabled={_enabled.Value} targets={renderers.Count} " +
                    $"ownedGroups={OwnedGroups.FindAll(g => g != null).Count} materialSets={OwnedMaterials.Count}");
                // Includes inactive DistantShadow objects, but skips any outside a loaded scene.
                foreach (var shadow in UnityEngine.Object.FindObjectsOfType<DistantShadow>(true))
                {
                    if (shadow == null || !shadow.gameObject.scene.IsValid() ||
                        !shadow.gameObject.scene.isLoaded) continue;
                    var renderList = RenderList?.GetValue(shadow) as List<DistantShadow.DrawRecord>;
                    Plugin.Log.LogDebug($"{Tag} native camera=" + (shadow.MasterCamera?.name ?? "none") + " " +
                        $"active={shadow.isActiveAndEnabled} blend={shadow.EnableShadowsBlend} " +
                        $"keyword={shadow.EnableDistantShadowKeyword} dirty={shadow.InvalidateRenderersOnNextUpdate} " +
                        "cached=" + (renderList != null ? renderList.Count.ToString() : "unavailable"));
                    foreach (var renderer in renderers)
                    {
                        var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                        // Counts cached draw records that use this proxy's mesh at its exact
                        // current world matrix. A value of -1 means the private list could not be
                        // read.
                        int cached = renderList == null ? -1 : renderList.FindAll(record =>
                            record.mesh == mesh &&
                            record.drawTransform == renderer.transform.localToWorldMatrix).Count;
                        Plugin.Log.LogDebug($"{Tag} proxy={renderer.name} active={renderer.gameObject.activeInHierarchy} " +
                            $"casting={renderer.shadowCastingMode} shader={renderer.sharedMaterial?.shader?.name ?? "none"} " +
                            $"nativeCachedDraws={cached}");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} probe: {ex.GetType().Name}: {ex.Message}");
            }
        }

        static Transform Find(Scene scene, string path)
        {
            // The first path segment names a root object, and the rest is searched under it. For
            // example, "Root/A/B" looks for "A/B" below the root named "Root".
            var slash = path.IndexOf('/');
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root.name != path.Substring(0, slash)) continue;
                // Returns from the first root with a matching name, even if the child is not found
                // there.
                return root.transform.Find(path.Substring(slash + 1));
            }
            return null;
        }
    }
}
