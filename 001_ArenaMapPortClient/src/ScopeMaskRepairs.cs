using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ArenaMapPort.Client;

/// <summary>
/// Port-owned sight-picture fix.
///
/// EFT's aiming depth-of-field leaves the image inside magnifying optics and collimators sharp.
/// It finds those optics through the _ScopeMask global texture, which EFT's ScopeMaskRenderer
/// component writes every frame. Vanilla maps carry that component on the TechnicalManagers object
/// in their Scripts scene. The ported scenes ship without it, so the sight picture went soft while
/// the aiming depth-of-field was engaged.
///
/// When a ported map's Scripts scene loads, this adds one host object carrying the component. It
/// skips the scene if a ScopeMaskRenderer is already present or if either required shader is
/// missing. The host is removed again when that scene unloads.
/// </summary>
internal static class ScopeMaskRepairs
{
    private const string Tag = "[ScopeMask]";

    private static ConfigEntry<bool> _enabled;
    private static GameObject _host;
    private static bool _installed;

    internal static void Install()
    {
        // Idempotent.
        if (_installed) return;
        // The flag is set before anything can fail, so a second call returns early and the scene
        // handlers are never subscribed twice.
        _installed = true;
        _enabled = Plugin.Instance.Settings.Bind(
            "Camera", "EnableScopeMaskFix", true,
            "Adds EFT's own ScopeMaskRenderer (the TechnicalManagers object every vanilla map's Scripts "
          + "scene carries, missing from the ported scenes) so the aiming depth-of-field and the other "
          + "screen effects leave the image inside magnifying optics and collimators sharp. Next raid.");

        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Only the Scripts scene of a ported map qualifies; every other scene load passes through
        // untouched.
        if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
        // The setting is read on each qualifying load, so a change applies from the next raid's
        // Scripts scene.
        if (_enabled == null || !_enabled.Value)
        {
            Plugin.Log.LogDebug($"{Tag} EnableScopeMaskFix is off; optics stay blurred under the aiming depth-of-field");
            return;
        }

        // One host at a time.
        if (_host != null) return;

        try
        {
            // The port adds the component only where the scene has none of its own.
            if (Object.FindObjectOfType<ScopeMaskRenderer>() != null)
            {
                Plugin.Log.LogDebug($"{Tag} ScopeMaskRenderer already present in '{scene.name}'; no changes made");
                return;
            }

            // Both shaders are checked before the host is created, so a missing shader leaves no
            // empty host object behind.
            var shader = ShadersFinder.Find("Hidden/ScopeMask");
            var collimator = ShadersFinder.Find("CW FX/Collimator");
            if (shader == null || collimator == null)
            {
                Plugin.Log.LogWarning($"{Tag} shader missing "
                    + $"(Hidden/ScopeMask: {(shader != null ? "ok" : "none")}, "
                    + $"CW FX/Collimator: {(collimator != null ? "ok" : "none")}); "
                    + "ScopeMaskRenderer not added, optics stay blurred under the aiming depth-of-field");
                return;
            }

            _host = new GameObject("ArenaMapPort ScopeMaskRenderer");
            // The host outlives scene changes, so it is removed only by OnSceneUnloaded below or
            // by the catch path.
            Object.DontDestroyOnLoad(_host);
            _host.AddComponent<ScopeMaskRenderer>();
            Plugin.Log.LogDebug($"{Tag} added ScopeMaskRenderer for '{scene.name}' (vanilla: TechnicalManagers/ScopeMaskRenderer); "
                + "_ScopeMask is written again, so the sight picture stays sharp under the aiming depth-of-field");
        }
        catch (System.Exception e) // never break a raid over a screen effect
        {
            Plugin.Log.LogWarning($"{Tag} could not add ScopeMaskRenderer for '{scene.name}': {e.GetType().Name}: {e.Message}; optics stay blurred under the aiming depth-of-field");
            // If AddComponent throws after the host exists, the host is dropped and the field
            // cleared so the next qualifying load can try again.
            if (_host != null) { Object.Destroy(_host); _host = null; }
        }
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;

        if (_host != null)
        {
            // Destroy takes effect at the end of the frame, but the field is cleared at once so a
            // following load can build a new host.
            Object.Destroy(_host);
            _host = null;
            Plugin.Log.LogDebug($"{Tag} removed ScopeMaskRenderer with '{scene.name}'");
        }
    }
}
