/*
 * Gives a placeholder water material to renderers on the built-in 'Water' layer that have no
 * materials at all, or turns those renderers off when no placeholder can be built. Install binds
 * the config switch and hooks scene load and unload. Loading an owned scene creates a hidden,
 * persistent host whose coroutine runs one scan two seconds later. Unloading a scene that
 * MapForScriptsScene knows destroys that host, which stops any scan still waiting, and clears
 * LastResult so the next raid can start a fresh pass. The placeholder material is built once and
 * shared by every repaired renderer in later passes.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    // Renderers on the built-in 'Water' layer whose sharedMaterials array is empty (e.g. Bay5's
    // Sea/Plane) get a placeholder water material. If the placeholder shader can't be found, the
    // renderer is disabled instead.
    internal static class SeaPlaceholderRepairs
    {
        // Built-in Unity water shader. Shader.Find can still return null on a stripped build,
        // which is handled by disabling the renderer.
        const string PlaceholderShaderName = "FX/SimpleWater4";

        // The pass waits a little after the owned scene has loaded before it scans.
        const float PassDelaySeconds = 2f;

        static ConfigEntry<bool> _enabled;
        static bool _installed;
        static GameObject _host;
        static Material _placeholderMaterial;

        // The outcome of the last pass: null until a pass has run in an owned scene.
        internal static string LastResult { get; private set; }

        internal static bool Enabled => _enabled != null && _enabled.Value;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;

            _enabled = Plugin.Instance.Settings.Bind(
                "Sea", "EnableWaterPlaceholder", true,
                "Assigns a placeholder water material (FX/SimpleWater4) to any renderer with an empty sharedMaterials array on the built-in 'Water' layer (e.g. Bay5's Sea/Plane) — stands in as a fallback when native harbor water is disabled or unavailable. NativeHarborWater replaces it while enabled. Disables the empty renderer if the placeholder shader can't be found. Takes effect on the next raid.");

            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!ArenaMapRaid.IsOwnedScene(scene.name)) return;
            // A host that still exists means a pass is already scheduled or has run, so further
            // owned scenes loaded additively before an unload start no second pass.
            if (_host != null) return;
            LastResult = null;
            // HideAndDontSave and DontDestroyOnLoad keep the host out of the hierarchy and alive
            // across scene changes until OnSceneUnloaded destroys it.
            _host = new GameObject("ArenaMapPort_SeaPlaceholderSweep") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<Runner>().StartCoroutine(Runner.RunAfter(PassDelaySeconds));
        }

        static void OnSceneUnloaded(Scene scene)
        {
            if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
            if (_host != null) UnityEngine.Object.Destroy(_host);
            _host = null;
            LastResult = null;
        }

        // One scan pass: every loaded, owned scene's GameObjects, matching renderers on the
        // 'Water' layer that have no materials at all.
        static void RunPass()
        {
            // The switch is read when the pass runs, two seconds after load, not when the scene
            // loads.
            if (_enabled == null || !_enabled.Value)
            {
                LastResult = "disabled (config)";
                Plugin.Log.LogDebug("[Sea] EnableWaterPlaceholder=false — skipped");
                return;
            }

            int waterLayer = LayerMask.NameToLayer("Water");
            if (waterLayer < 0)
            {
                LastResult = "skipped (no 'Water' layer)";
                Plugin.Log.LogWarning("[Sea] LayerMask.NameToLayer(\"Water\") returned -1 — this build has no 'Water' layer, skipping (should not happen, it's one of Unity's built-in layers 0-7)");
                return;
            }

            int replaced = 0;
            // Every loaded scene is checked, but only owned ones are scanned, so renderers in
            // other scenes are left alone.
            for (int i = 0, n = SceneManager.sceneCount; i < n; i++)
            {
                var sc = SceneManager.GetSceneAt(i);
                if (!sc.isLoaded || !ArenaMapRaid.IsOwnedScene(sc.name)) continue;
                foreach (var root in sc.GetRootGameObjects())
                {
                    // Passing true includes inactive objects, so a sea plane that is switched on
                    // later is also repaired.
                    foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    {
                        // Only an array of length zero matches; a renderer with a slot that holds
                        // a null material is skipped.
                        if (r.gameObject.layer != waterLayer || r.sharedMaterials.Length != 0) continue;

                        Material placeholder;
                        // Once the material is cached, each later renderer reuses it; while the
                        // shader is missing, each renderer repeats the lookup and its warning.
                        if (TryGetPlaceholderMaterial(out placeholder))
                            r.sharedMaterials = new[] { placeholder };
                        else
                            r.enabled = false;
                        // The count covers both outcomes: renderers that were assigned and
                        // renderers that were disabled.
                        replaced++;
                        Plugin.Log.LogDebug($"[Sea] '{r.gameObject.name}' (scene='{sc.name}') — {(placeholder != null ? "assigned placeholder water material" : "no placeholder shader found, disabled renderer")}");
                    }
                }
            }

            // With 3 matches and a built material this gives "applied 3x"; with no shader it gives
            // "disabled 3x"; with no matches it gives "none found".
            LastResult = replaced > 0 ? $"{(_placeholderMaterial != null ? "applied" : "disabled")} {replaced}x" : "none found";
            Plugin.Log.LogDebug($"[Sea] pass complete — {replaced} empty-material 'Water'-layer renderer(s) handled — daytime-and-visuals F6");
        }

        static bool TryGetPlaceholderMaterial(out Material material)
        {
            if (_placeholderMaterial != null)
            {
                material = _placeholderMaterial;
                return true;
            }

            var shader = Shader.Find(PlaceholderShaderName);
            if (shader == null)
            {
                Plugin.Log.LogWarning($"[Sea] Shader.Find(\"{PlaceholderShaderName}\") returned null — falling back to disabling the renderer instead");
                material = null;
                return false;
            }

            // Stored in a static field, so the same material is reused across passes and raids.
            _placeholderMaterial = new Material(shader) { name = "ArenaMapPort_SeaPlaceholder" };
            material = _placeholderMaterial;
            return true;
        }

        sealed class Runner : MonoBehaviour
        {
            internal static IEnumerator RunAfter(float seconds)
            {
                yield return new WaitForSeconds(seconds);
                RunPass();
            }
        }
    }
}
