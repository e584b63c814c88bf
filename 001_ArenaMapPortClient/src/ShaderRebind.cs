using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client;

/// <summary>
/// Replaces every <c>Hidden/ArenaMapPort/&lt;original&gt;</c> stand-in material shader on owned-scene materials
/// with the real shader of that <i>exact</i> name, and restores the material's original renderQueue/shader
/// keywords from the <c>material-shaders.&lt;map&gt;.json</c> sidecar shipped beside the plugin.
///
/// Runs once on scene load and again in a delayed coroutine sweep, since objects that arrive after the first
/// pass would otherwise keep their stand-ins.
/// </summary>
internal static class ShaderRebind
{
    internal const string StandinPrefix = "Hidden/ArenaMapPort/";

    /// <summary>
    /// The delayed sweep runs this many seconds after the first owned scene of a raid loads. It
    /// then reports the raid summary.
    /// </summary>
    private const float SweepDelaySeconds = 3f;

    // Material key of Bay5's vertex-paint ground material (Custom/Vert Paint Shader Solid, _BlendStrength 5.0,
    // near-mirror smoothness). Matched by material key, not shader name alone.
    private const string Bay5GroundMaterialHash = "be005d9cd5d9384e";
    /// <summary>
    /// Used only to detect drift. A pre-fix value more than 0.01 away from this is logged once per
    /// raid, but the fix still applies.
    /// </summary>
    private const float Bay5GroundExpectedBlendStrengthBeforeFix = 5.0f;
    /// <summary>
    /// Written as an absolute value, unlike the smoothness properties, which are scaled.
    /// </summary>
    private const float Bay5GroundBlendStrengthTarget = 2.0f;

    /// <summary>
    /// Opt-in softening of the Bay5 ground material's vertex-paint blend and reflective smoothness. Takes
    /// effect on the next raid load; nothing here runs again within an already-loaded scene.
    /// </summary>
    internal static bool GroundMaterialWetnessFixEnabled =>
        _groundMaterialWetnessFixEnabled != null && _groundMaterialWetnessFixEnabled.Value;

    // Only consulted when GroundMaterialWetnessFixEnabled itself is on.
    private static ConfigEntry<bool> _groundMaterialWetnessFixEnabled;
    private static ConfigEntry<float> _groundSmoothnessMultiplier;

    // Opt-in switch for the Bay5 fallback table (see ShaderStandinPolicy.FallbacksActive).
    private static ConfigEntry<bool> _enableShaderFallbacks;

    /// <summary>
    /// Install binds config and subscribes to scene events, so a second call would subscribe the
    /// handlers twice.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Null until the first owned scene of a raid loads, and reset to null on unload. Shaders
    /// loaded after it is built are not indexed, and only Shader.Find can reach them.
    /// </summary>
    private static Dictionary<string, List<Shader>> _byName;
    /// <summary>
    /// Never cleared. Each map's sidecar is read at most once per process, even across raids.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, SidecarEntry>> _sidecarByMap = new();

    // Diagnostics — accumulated across every pass this raid, logged at sweep completion (ReportSummary).
    private static readonly Dictionary<string, int> _reboundCounts = new();
    /// <summary>
    /// Keyed by original shader name. A successful rebind removes the name again, so a name that
    /// fails in the first pass but resolves in the sweep drops out of the summary.
    /// </summary>
    private static readonly HashSet<string> _unresolved = new();

    // Logs a given reason at most once per raid, so per-renderer code paths never spam the BepInEx log.
    private static readonly HashSet<string> _warnedOnce = new();

    /// <summary>
    /// Non-null means this raid's sweep is already scheduled.
    /// </summary>
    private static GameObject _sweepHost;

    private static string PluginDir =>
        Path.GetDirectoryName(typeof(ShaderRebind).Assembly.Location) ?? ".";

    /// <summary>
    /// Sidecar file name beside the plugin: <c>material-shaders.&lt;mapKey&gt;.json</c>.
    /// </summary>
    internal static string SidecarFileName(ArenaMapDescriptor map) => "material-shaders." + map.Key + ".json";

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;

        _enableShaderFallbacks = Plugin.Instance.Settings.Bind(
            "MaterialFixes",
            "EnableShaderFallbacks",
            false,
            "Substitutes a real SPT shader for Arena shader names with no compiled SPT equivalent at all "
            + "(162 materials / 6,942 renderers port-wide, currently stuck on the magenta stand-in fragment). "
            + "Mappings are inferred/unverified (shader-compat-audit F2). OFF by default, and when ON this "
            + "pass, applies ONLY to arena_bay5 — several of the same shader names (Cloth/ClothShader, "
            + "Custom/Billboard_FogSheet_Simple) are also used on arena_equator, which was never evaluated with "
            + "these substitutes; widen the scope only after a dedicated per-map review.");

        _groundMaterialWetnessFixEnabled = Plugin.Instance.Settings.Bind(
            "MaterialFixes",
            "GroundMaterialWetnessFixEnabled",
            false,
            "Comparison switch for be005d9cd5d9384e (Bay5_Vertex_Paint_Ground): softens the vertex-paint layer "
            + "blend (_BlendStrength 5.0 -> 2.0) and scales its near-mirror smoothness (_Smoothness0-2/"
            + "_FresnelSpecular2, measured 0.85-0.98) by GroundSmoothnessMultiplier. Applies only to arena_bay5, "
            + "on the next raid load.");

        _groundSmoothnessMultiplier = Plugin.Instance.Settings.Bind(
            "MaterialFixes",
            "GroundSmoothnessMultiplier",
            0.6f,
            "Multiplier applied to _Smoothness0-2/_FresnelSpecular2 when GroundMaterialWetnessFixEnabled=true. "
            + "Requires a fresh raid load to change — this hook runs once per material, on scene load.");

        ShaderStandins.BindConfig();

        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    /// <summary>
    /// An owned scene can load several times per raid, but the index is built and the sweep
    /// scheduled only once.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!ArenaMapRaid.IsOwnedScene(scene.name)) return;

        ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
        if (map == null) return;

        // The sidecar and the shader index must both exist before RunPass, because Rebind reads
        // both.
        LoadSidecar(map);
        BuildShaderIndex();

        RunPass(scene, map);
        ScheduleSweep(map);
    }

    // Clears this raid's shader index, counters and warn-once state so they don't carry into the next raid.
    private static void OnSceneUnloaded(Scene scene)
    {
        // Per-raid state resets only when a scene that MapForScriptsScene maps to a map unloads.
        // Other scene unloads leave it intact.
        if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
        _byName = null;
        _reboundCounts.Clear();
        _unresolved.Clear();
        _warnedOnce.Clear();
        ShaderStandins.ResetRaid();
        // Destroying the host also stops its coroutine. A raid that unloads before the sweep delay
        // gets neither the sweep nor the summary.
        if (_sweepHost != null) UnityEngine.Object.Destroy(_sweepHost);
        _sweepHost = null;
    }

    /// <summary>
    /// Creates a dedicated hidden, persistent coroutine host for the delayed sweep, so the sweep is never tied
    /// to another object's lifetime.
    /// </summary>
    private static void ScheduleSweep(ArenaMapDescriptor map)
    {
        // Later owned-scene loads in the same raid rely on the sweep that is already pending.
        if (_sweepHost != null) return;
        // HideAndDontSave plus DontDestroyOnLoad keep the host alive through scene unloads. Only
        // OnSceneUnloaded destroys it.
        _sweepHost = new GameObject("ArenaMapPort_ShaderSweep") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(_sweepHost);
        // The map is captured now, so the sweep uses the map current at scheduling time.
        _sweepHost.AddComponent<Sweeper>().StartCoroutine(Sweeper.RunAfter(SweepDelaySeconds, map));
    }

    /// <summary>
    /// Re-runs the same per-scene pass over every currently-loaded owned scene — called once, after the
    /// sweep delay, by Sweeper.
    /// </summary>
    private static void RunPassOverAllOwnedScenes(ArenaMapDescriptor map)
    {
        int sceneCount = SceneManager.sceneCount;
        for (int i = 0; i < sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            // Scenes still loading are skipped.
            if (scene.isLoaded && ArenaMapRaid.IsOwnedScene(scene.name))
            {
                RunPass(scene, map);
            }
        }
    }

    private static void RunPass(Scene scene, ArenaMapDescriptor map)
    {
        // These counts are per pass and feed only the debug line. Raid-wide counts live in
        // _reboundCounts.
        int standinFound = 0, rebound = 0;

        GameObject[] roots = scene.GetRootGameObjects();
        foreach (GameObject root in roots)
        {
            // StaticDeferredDecal isn't a UnityEngine.Renderer and can't be reached via the sharedMaterials
            // sweep below, so its material gets a dedicated inner pass.
            StaticDeferredDecal[] decals = root.GetComponentsInChildren<StaticDeferredDecal>(true);
            foreach (StaticDeferredDecal decal in decals)
            {
                Material decalMaterial = decal._material;
                if (decalMaterial == null || decalMaterial.shader == null) continue;
                if (!decalMaterial.shader.name.StartsWith(StandinPrefix, StringComparison.Ordinal)) continue;
                standinFound++;
                if (Rebind(decalMaterial, map)) rebound++;
            }

            // Passing true includes inactive objects, so disabled renderers are rebound too.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                // A renderer whose fog sheet is hidden has none of its materials examined.
                if (ShaderStandins.TryHideFogSheet(renderer, map)) continue;

                // sharedMaterials edits the shared asset, not a per-renderer copy. Once rebound, a
                // material seen again through another renderer no longer has the prefix and takes
                // the branch below.
                Material[] mats = renderer.sharedMaterials;
                foreach (Material material in mats)
                {
                    if (material == null || material.shader == null) continue;
                    // Materials not on a stand-in only get the vertex-ground diffuse repair.
                    if (!material.shader.name.StartsWith(StandinPrefix, StringComparison.Ordinal))
                    {
                        // This runs again for every renderer and pass that meets the material,
                        // including materials rebound earlier.
                        VertexGroundDiffuseRepairs.CaptureAndApply(material, material.shader.name, map);
                        continue;
                    }
                    standinFound++;
                    if (Rebind(material, map)) rebound++;
                }
            }
        }

        Plugin.Log.LogDebug($"[RebindShaders] {scene.name}: pass complete — {rebound}/{standinFound} stand-in material(s) rebound this pass");
    }

    private static bool Rebind(Material material, ArenaMapDescriptor map)
    {
        if (material == null || material.shader == null) return false;

        string standinName = material.shader.name;
        // Already on the port's own terrain shader; nothing to rebind.
        if (standinName == "ArenaMapPort/Terrain") return false;
        if (!standinName.StartsWith(StandinPrefix, StringComparison.Ordinal)) return false;

        // Example: "Hidden/ArenaMapPort/Cloth/ClothShader" gives "Cloth/ClothShader".
        string realName = standinName.Substring(StandinPrefix.Length);
        // Prefer a loaded shader whose name is exactly the desired name; fall back to Shader.Find only if none
        // is loaded.
        Shader found = FindLoadedExact(realName) ?? Shader.Find(realName);
        // Fires when a real shader exists for a name the map's fallback table also covers, whether
        // or not fallbacks are switched on. It logs once per name per raid.
        if (found != null && ShaderStandinPolicy.TryGetFallback(map.Key, realName, out _) && _warnedOnce.Add("native-shader:" + realName))
            Plugin.Log.LogDebug($"[RebindShaders] '{realName}' resolved to EFT's own loaded shader; the stand-in substitute is not used (map={map.Key})");

        // No shader of the exact name: a per-map fallback substitute, only while that map's switch is on.
        ShaderStandins.Captured captured = null;
        if (found == null)
        {
            // A null config entry counts as off. Maps other than Bay5, AirPit and Bowl never get
            // fallbacks.
            if (ShaderStandinPolicy.FallbacksActive(map.Key, _enableShaderFallbacks != null && _enableShaderFallbacks.Value, ShaderStandins.AirPitStandinsEnabled, ShaderStandins.BowlStandinsEnabled) && ShaderStandinPolicy.TryGetFallback(map.Key, realName, out string fallbackName))
            {
                found = FindLoadedExact(fallbackName) ?? Shader.Find(fallbackName);
                if (found != null)
                {
                    if (ShaderStandinPolicy.UsesExtendedStandins(map.Key))
                        captured = ShaderStandins.Capture(material, realName, map);
                    Plugin.Log.LogDebug($"[RebindShaders] '{realName}' has no SPT shader — using fallback '{fallbackName}' (tentative, unverified visual correctness, map={map.Key})");
                }
            }
        }

        if (found == null || found.name.StartsWith(StandinPrefix, StringComparison.Ordinal))
        {
            _unresolved.Add(realName);
            return false;
        }

        material.shader = found;
        _unresolved.Remove(realName);

        _sidecarByMap.TryGetValue(map.Key, out Dictionary<string, SidecarEntry> sidecar);
        // The sidecar is keyed by material name with " (Instance)" stripped.
        if (sidecar != null && sidecar.TryGetValue(MaterialKey(material.name), out SidecarEntry entry))
        {
            if (!string.IsNullOrEmpty(entry.Shader) && entry.Shader != realName && _warnedOnce.Add("sidecar-mismatch:" + material.name))
                Plugin.Log.LogWarning($"[RebindShaders] '{material.name}': {SidecarFileName(map)} says shader '{entry.Shader}', but the stand-in shader on the material names '{realName}' — using '{realName}' (derived from the material itself); renderQueue/keywords still restored from the sidecar.");

            // -1 means the sidecar recorded no queue, so the material's current queue is kept.
            if (entry.RenderQueue >= 0)
            {
                // This may return -1, which puts the material on the new shader's own default
                // queue.
                int queue = ShaderStandinPolicy.EffectiveRenderQueue(
                    map.Key, entry.RenderQueue, found.renderQueue);
                material.renderQueue = queue;
                // The two differ only when EffectiveRenderQueue substituted -1.
                if (queue != entry.RenderQueue && _warnedOnce.Add("queue-default:" + realName))
                    Plugin.Log.LogDebug($"[RebindShaders] '{realName}': sidecar queue {entry.RenderQueue} is the stand-in default, shader default is {found.renderQueue}; using the shader default (map={map.Key})");
            }

            // This replaces the whole keyword set. An entry without "keywords" clears every
            // keyword, because the default is an empty array.
            material.shaderKeywords = entry.Keywords;
        }

        if (captured != null)
            ShaderStandins.ApplyAfterSwap(material, captured, realName, map);

        ApplyKnownValueFixes(material, realName, map);

        _reboundCounts[realName] = _reboundCounts.TryGetValue(realName, out int n) ? n + 1 : 1;
        return true;
    }

    /// <summary>
    /// Value-level fixes applied to a rebound material. Every SetFloat below writes to this one material
    /// instance only.
    /// </summary>
    private static void ApplyKnownValueFixes(Material material, string realShaderName, ArenaMapDescriptor map)
    {
        // Runs for every rebound material, independent of the wetness switch.
        VertexGroundDiffuseRepairs.CaptureAndApply(material, realShaderName, map);

        if (_groundMaterialWetnessFixEnabled == null || !_groundMaterialWetnessFixEnabled.Value) return;
        if (map.Key != ArenaMapRegistry.Bay5.Key || realShaderName != "Custom/Vert Paint Shader Solid") return;

        // Matched by material key, not just shader name — other bay5 materials may use
        // "Custom/Vert Paint Shader Solid", but only this one is the ground layer.
        if (MaterialKey(material.name) != Bay5GroundMaterialHash) return;

        float oldBlendStrength = material.GetFloat("_BlendStrength");
        if (Math.Abs(oldBlendStrength - Bay5GroundExpectedBlendStrengthBeforeFix) > 0.01f
            && _warnedOnce.Add("bay5-ground-blendstrength-drift"))
            Plugin.Log.LogWarning($"[MaterialFixes] material 'be005d9cd5d9384e' found (map={map.Key}, shader={realShaderName}) but its pre-fix _BlendStrength={oldBlendStrength:0.0}, not the expected {Bay5GroundExpectedBlendStrengthBeforeFix:0.0} captured when this hash was identified as Bay5_Vertex_Paint_Ground — a re-extraction may have reassigned the hash to a different material. The fix below still applies to whatever this material actually is; verify with the F10 inspector (SceneInspector.cs) before trusting it.");

        material.SetFloat("_BlendStrength", Bay5GroundBlendStrengthTarget);

        // Scale (not zero) the near-mirror smoothness.
        float multiplier = _groundSmoothnessMultiplier != null ? _groundSmoothnessMultiplier.Value : 0.6f;
        foreach (string prop in new[] { "_Smoothness0", "_Smoothness1", "_Smoothness2" })
        {
            material.SetFloat(prop, material.GetFloat(prop) * multiplier);
        }
        material.SetFloat("_FresnelSpecular2", material.GetFloat("_FresnelSpecular2") * multiplier);

        Plugin.Log.LogDebug($"[MaterialFixes] '{material.name}' (Bay5_Vertex_Paint_Ground): _BlendStrength {oldBlendStrength:0.0} -> {Bay5GroundBlendStrengthTarget:0.0}, _Smoothness0-2/_FresnelSpecular2 scaled by {multiplier:0.00}");
    }

    /// <summary>
    /// Exact-name lookup against already-LOADED shaders (indexed from Resources.FindObjectsOfTypeAll). Returns
    /// null (caller falls back to Shader.Find) if no loaded shader has this exact name other than a stand-in.
    /// </summary>
    private static Shader FindLoadedExact(string name)
    {
        // Returns null before the index is built and after unload.
        if (_byName != null && _byName.TryGetValue(name, out List<Shader> candidates))
        {
            // Never hand back the stand-in itself.
            for (int i = 0; i < candidates.Count; i++)
            {
                Shader c = candidates[i];
                if (c != null && !c.name.StartsWith(StandinPrefix, StringComparison.Ordinal)) return c;
            }
        }
        return null;
    }

    private static void BuildShaderIndex()
    {
        if (_byName != null) return;
        _byName = new Dictionary<string, List<Shader>>();
        // FindObjectsOfTypeAll also returns shaders not used by any scene. Several shaders can
        // share one name, hence a list per name.
        foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
        {
            if (shader == null || string.IsNullOrEmpty(shader.name)) continue;
            if (!_byName.TryGetValue(shader.name, out List<Shader> list))
            {
                _byName[shader.name] = list = new List<Shader>();
            }
            list.Add(shader);
        }
    }

    /// <summary>
    /// Strips Unity's " (Instance)" suffix so instanced materials match their sidecar keys.
    /// </summary>
    private static string MaterialKey(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        // Cuts at the first occurrence. Example: "Rock (Instance)" gives "Rock".
        int idx = name.IndexOf(" (Instance)", StringComparison.Ordinal);
        return idx < 0 ? name : name.Substring(0, idx);
    }

    private static void LoadSidecar(ArenaMapDescriptor map)
    {
        if (_sidecarByMap.ContainsKey(map.Key)) return;
        var entries = new Dictionary<string, SidecarEntry>();
        // The map is cached before the file is read, so a missing or unreadable sidecar is not
        // retried later.
        _sidecarByMap[map.Key] = entries;

        string basename = SidecarFileName(map);
        string path = Path.Combine(PluginDir, basename);
        if (!File.Exists(path))
        {
            Plugin.Log.LogWarning($"[RebindShaders] {basename} not found at '{path}'; shader identity rebind still runs, but per-material renderQueue/keywords cannot be restored.");
            return;
        }

        try
        {
            var json = JObject.Parse(File.ReadAllText(path));
            foreach (var prop in json.Properties())
            {
                if (prop.Value is not JObject obj) continue;
                var entry = new SidecarEntry
                {
                    Shader = obj.Value<string>("shader"),
                    RenderQueue = obj.Value<int?>("renderQueue") ?? -1,
                };
                if (obj["keywords"] is JArray arr)
                {
                    var keywords = new string[arr.Count];
                    for (int i = 0; i < arr.Count; i++) keywords[i] = (string)arr[i];
                    entry.Keywords = keywords;
                }
                entries[prop.Name] = entry;
            }
            Plugin.Log.LogDebug($"[RebindShaders] {basename}: {entries.Count} material entries");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[RebindShaders] {basename} could not be read: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs the per-shader rebound counts and every unresolved shader name accumulated this raid. Known gaps
    /// are logged at debug level and summarized in one line; anything else is logged as an error.
    /// </summary>
    private static void ReportSummary(ArenaMapDescriptor map)
    {
        foreach (var kvp in _reboundCounts)
        {
            Plugin.Log.LogDebug($"[RebindShaders] {kvp.Value}x {kvp.Key}");
        }

        var unresolved = new List<string>();
        foreach (string name in _unresolved)
        {
            // Known gaps go to debug plus a one-line info summary. Any other unresolved name is an
            // error.
            if (ShaderStandinPolicy.IsKnownGap(map.Key, name, ShaderStandins.AirPitStandinsEnabled))
            {
                unresolved.Add(name);
                Plugin.Log.LogDebug($"[RebindShaders] unresolved: '{name}' — no loaded shader of that exact name and Shader.Find found none; material(s) using it stay on the '{StandinPrefix}{name}' stand-in (magenta, AirPitShaderStandins=false).");
            }
            else
            {
                Plugin.Log.LogError($"[RebindShaders] unresolved: '{name}' — no loaded shader of that exact name and Shader.Find found none; material(s) using it stay on the '{StandinPrefix}{name}' stand-in (visible as a flat/incorrect surface, not necessarily magenta, since the stand-in itself is a real, compiling shader).");
            }
        }
        if (unresolved.Count > 0)
            Plugin.Log.LogInfo($"[RebindShaders] {ShaderStandinPolicy.FormatUnresolvedSummary(map.Key, unresolved)}");
        if (ShaderStandins.HiddenFogSheetRenderers > 0)
            Plugin.Log.LogDebug($"[RebindShaders] {map.Key}: AirPitFogSheets=Hidden, {ShaderStandins.HiddenFogSheetRenderers} fog-sheet renderer(s) disabled this raid (inactive hierarchies included)");
    }

    private sealed class SidecarEntry
    {
        internal string Shader;
        internal int RenderQueue = -1;
        internal string[] Keywords = Array.Empty<string>();
    }

    private sealed class Sweeper : MonoBehaviour
    {
        internal static IEnumerator RunAfter(float seconds, ArenaMapDescriptor map)
        {
            // The sweep runs before the report, so the summary reflects both passes.
            yield return new WaitForSeconds(seconds);
            RunPassOverAllOwnedScenes(map);
            ReportSummary(map);
        }
    }
}
