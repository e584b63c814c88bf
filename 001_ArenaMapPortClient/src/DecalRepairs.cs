/*
 * Runs one delayed sweep per raid that hides decal renderers in owned map scenes when the
 * HideProjectorDecals option is on. Install binds the option and hooks scene events. An owned
 * scene load creates a persistent host whose coroutine waits four seconds and calls RunPass, which
 * scans every loaded owned scene. LastDisabledCount holds the latest result, with -1 meaning no
 * pass has completed, and it is reset when each sweep starts and when a map scene unloads.
 */
using System.Collections;
using BepInEx.Configuration;
using ArenaMapPort;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client;

/// <summary>
/// Decal projector renderers whose materials all use EFT's deferred-decal shaders are
/// hidden a few seconds after an owned map scene loads. Diagnostic option, off by default.
/// </summary>
internal static class DecalRepairs
{
    /// <summary>
    /// Seconds between the owned-scene load and the sweep.
    /// </summary>
    private const float PassDelaySeconds = 4f;
    private static ConfigEntry<bool>? _enabled;
    private static bool _installed;
    private static GameObject? _host;

    /// <summary>
    /// False until Install has bound the entry.
    /// </summary>
    internal static bool Enabled => _enabled != null && _enabled.Value;

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        _enabled = Plugin.Instance.Settings.Bind("Decals", "HideProjectorDecals", false,
            "Hides renderers whose materials are ALL deferred-decal projector shaders ('Decal/Water Deferred Decal', 'Decal/Ultra Deferred Decal Of God 3000'). Diagnostic option, off by default.");
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!ArenaMapRaid.IsOwnedScene(scene.name)) return;
        // Only start a sweep if one isn't already pending — a multi-scene/additive mode
        // firing this per-scene would otherwise stack overlapping sweeps without this guard.
        if (_host != null) return;
        // Cleared so that readers see "not run" until this sweep finishes.
        LastDisabledCount = -1;
        // The host is not cleared after the pass, so later owned-scene loads in the same raid
        // start no new sweep until a map scene unloads.
        _host = new GameObject("ArenaMapPort_DecalRepairSweep") { hideFlags = HideFlags.DontSave };
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _host.AddComponent<Runner>().StartCoroutine(Runner.RunAfter(PassDelaySeconds));
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
        // Destroying the host also cancels a sweep that is still waiting.
        if (_host != null) UnityEngine.Object.Destroy(_host);
        _host = null;
        LastDisabledCount = -1;
    }

    private static void RunPass()
    {
        // The option is read when the pass runs, not when it was scheduled; when it is off,
        // LastDisabledCount stays -1.
        if (_enabled == null || !_enabled.Value) return;
        var scanned = 0;
        var disabled = 0;
        for (var i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded || !ArenaMapRaid.IsOwnedScene(scene.name)) continue;
            // Includes inactive children, but renderers that are already disabled are skipped and
            // are not counted as scanned.
            foreach (var root in scene.GetRootGameObjects())
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (!renderer.enabled) continue;
                    scanned++;
                    if (!UsesUnsupportedDecalShader(renderer)) continue;
                    // Only the renderer is disabled; the GameObject and its materials stay as they
                    // are.
                    renderer.enabled = false;
                    disabled++;
                }
        }
        LastDisabledCount = disabled;
        Plugin.Log.LogDebug($"[Decals] pass complete — {disabled}/{scanned} renderer(s) disabled " +
                            "(unsupported deferred-decal shader) — daytime-and-visuals F4");
    }

    /// Requires at least one material (not vacuously true on an empty array) and every
    /// attached material's own shader matching.
    private static bool UsesUnsupportedDecalShader(Renderer renderer)
    {
        var materials = renderer.sharedMaterials;
        var found = 0;
        for (var i = 0; i < materials.Length; i++)
        {
            var material = materials[i];
            // A null material or shader counts as not matching, so one such slot keeps the whole
            // renderer visible; for example, a decal shader plus a Standard material returns false
            // at the second slot.
            if (material == null || material.shader == null || !IsUnsupportedDecalShaderName(material.shader.name)) return false;
            found++;
        }
        return found > 0;
    }

    private static bool IsUnsupportedDecalShaderName(string shaderName)
    {
        // Null or empty shader names never match.
        if (string.IsNullOrEmpty(shaderName)) return false;
        return shaderName == "Decal/Water Deferred Decal" ||
               shaderName == "Decal/Ultra Deferred Decal Of God 3000";
    }

    /// <summary>
    /// -1 until a pass completes; after that, the number of renderers the latest pass disabled.
    /// </summary>
    internal static int LastDisabledCount { get; private set; } = -1;

    private sealed class Runner : MonoBehaviour
    {
        internal static IEnumerator RunAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            RunPass();
        }
    }
}
