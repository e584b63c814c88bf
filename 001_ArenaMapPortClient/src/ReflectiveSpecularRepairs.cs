/*
 * Dims over-bright specular colour on an arena map by rebinding each matching renderer to material
 * clones. The original materials are never edited. Loading a map scene creates a fresh State and a
 * hidden host object. The host's coroutine waits for the game to start, marks the state ready and
 * calls Refresh. Refresh first undoes any earlier clones through Restore and then, if the cap is
 * below 1, scans the map's scenes. Cap changes, Suspend scopes and scene unloads all act only on
 * the single static _state. Every delayed path checks that its captured State is still current, so
 * work from an earlier raid stops.
 */
using System.Collections;
using System.Collections.Generic;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ArenaMapPort.Client;

/// <summary>
/// Caps the RGB brightness of <c>_SpecColor * _Specularness</c> on matching map materials by
/// swapping in per-renderer material clones; the per-map reflection entry supplies the cap, and
/// a cap of 1 restores the original materials.
/// </summary>
internal static class ReflectiveSpecularRepairs
{
    /// <summary>
    /// Cached property ids used for the Get/Set calls; HasProperty still looks properties up by
    /// name.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_SpecColor");
    private static readonly int StrengthId = Shader.PropertyToID("_Specularness");
    /// <summary>
    /// Identity of the current raid; coroutines, scopes and callbacks holding an older State
    /// compare against it and stop.
    /// </summary>
    private static State _state;
    private static GameObject _host;
    private static bool _installed;

    internal static void Install()
    {
        if (_installed)
            return;
        _installed = true;
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        foreach (ArenaMapDescriptor map in ArenaMapRegistry.All) {
            ConfigEntry<float> maximumOutput = WeatherRig.ReflectiveSpecularCapEntry(map);
            if (maximumOutput != null) {
                // The callback only acts when the live state belongs to the map whose cap changed;
                // Refresh then checks readiness and suspension.
                EquatorProfiles.Subscribe(maximumOutput, (_, _) => {
                    if (_state?.Map == map)
                        Refresh(_state);
                });
            }
        }
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
        if (map == null)
            return;

        // Clears any earlier state first, which restores its renderers and destroys the old host,
        // and that also stops its coroutine.
        Clear();
        State state = new State { Map = map };
        _state = state;
        // Hidden and kept across scene loads, so the coroutine survives later additive loads until
        // Clear destroys the host.
        _host = new GameObject("ArenaMapPort_ReflectiveSpecularScan") {
            hideFlags = HideFlags.HideAndDontSave
        };
        Object.DontDestroyOnLoad(_host);
        _host.AddComponent<Runner>().StartCoroutine(RunAfterStart(state));
    }

    private static IEnumerator RunAfterStart(State state)
    {
        bool started = false;
        // Polls once a second for up to 240 tries and stops early if a newer scene load has
        // replaced the state.
        for (int seconds = 0; seconds < 240 && _state == state; seconds++) {
            AbstractGame game = Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance : null;
            if (game != null && game.Status == GameStatus.Started) {
                started = true;
                break;
            }
            yield return new WaitForSeconds(1f);
        }
        // If the game never reaches Started in that window, nothing is applied and Ready stays
        // false.
        if (!started || _state != state)
            yield break;

        yield return new WaitForSeconds(3.5f);
        // After the extra 3.5 s the raid's current map must still be this state's map.
        if (_state != state || ArenaMapRaid.CurrentMap != state.Map)
            yield break;

        // Ready must be set first, because Refresh returns early while it is false.
        state.Ready = true;
        Refresh(state);
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        // Only unloading a scene that maps to the current state's map clears it; unrelated scenes
        // are ignored.
        if (_state != null && ArenaMapRaid.MapForScriptsScene(scene.name) == _state.Map)
            Clear();
    }

    internal static void Clear()
    {
        if (_state != null)
            Restore(_state);
        _state = null;
        if (_host != null)
            Object.Destroy(_host);
        _host = null;
    }

    /// <summary>
    /// Returns a no-op scope for a non-matching map. Nested scopes share one counter: only the
    /// first restores the originals, and the last Dispose re-applies the cap.
    /// </summary>
    internal static System.IDisposable Suspend(ArenaMapDescriptor map)
    {
        State state = _state;
        if (state == null || state.Map != map)
            return new Scope(null);
        if (state.Suspensions++ == 0)
            Restore(state);
        return new Scope(state);
    }

    private static void Restore(State state)
    {
        // Taken before the loop because Entries is cleared below, and used to decide the
        // shadow-cache invalidation.
        bool restored = state.Entries.Count != 0;
        foreach (Entry entry in state.Entries) {
            if (entry.Renderer != null) {
                Material[] current = entry.Renderer.sharedMaterials;
                bool changed = false;
                // Puts back only slots this code swapped that still hold its clone; a slot
                // replaced since by other code is left alone. The index is bounded by both array
                // lengths.
                for (int i = 0; i < current.Length && i < entry.Outputs.Length; i++) {
                    if (entry.Outputs[i] != entry.Inputs[i] &&
                        current[i] == entry.Outputs[i]) {
                        current[i] = entry.Inputs[i];
                        changed = true;
                    }
                }
                if (changed)
                    entry.Renderer.sharedMaterials = current;
            }
            // Clones are destroyed even when the renderer itself is gone.
            foreach (Material material in entry.Owned)
                if (material != null)
                    Object.Destroy(material);
        }
        state.Entries.Clear();
        state.Candidates = state.Changed = state.Decals = 0;
        if (restored)
            DistantShadowCache.Invalidate(state.Map, "reflective restore");
    }

    private static void Refresh(State state)
    {
        // Does nothing for a stale, not-ready or suspended state, or when the raid is not showing
        // this state's map.
        if (_state != state || !state.Ready || state.Suspensions != 0 ||
            !ArenaMapRaid.IsLoaded() || ArenaMapRaid.CurrentMap != state.Map)
            return;

        // Restoring first means clones are always made from the original materials, so a new cap
        // never stacks on an earlier one.
        Restore(state);
        // A missing cap entry reads as 1, so Refresh only restores.
        float cap = WeatherRig.ReflectiveSpecularCapEntry(state.Map)?.Value ?? 1f;
        if (cap < 1f) {
            try {
                for (int i = 0; i < SceneManager.sceneCount; i++) {
                    Scene scene = SceneManager.GetSceneAt(i);
                    // Limits the scan to loaded scenes listed in the map's AllSceneNames.
                    if (!scene.isLoaded || System.Array.IndexOf(state.Map.AllSceneNames, scene.name) < 0)
                        continue;
                    // Includes inactive objects and skips any renderer under a Player.
                    foreach (GameObject root in scene.GetRootGameObjects())
                        foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                            if (renderer != null && renderer.GetComponentInParent<Player>() == null)
                                ApplyRenderer(state, renderer, cap);
                }
            } catch (System.Exception ex) {
                Restore(state);
                Plugin.Log.LogError($"[SpecularCap] map={state.Map.Key} reverted after scan failure: {ex}");
                return;
            }
        }
        if (state.Entries.Count != 0)
            DistantShadowCache.Invalidate(state.Map, "reflective apply");
        Plugin.Log.LogDebug(
            $"[SpecularCap] map={state.Map.Key} cap={cap:0.00} " +
            $"candidates={state.Candidates} capped={state.Changed} meshDecals={state.Decals} " +
            $"renderers={state.Entries.Count}; RGB-only ceiling on _SpecColor * _Specularness; cap=1 restores inputs.");
    }

    /// <summary>
    /// Records an Entry only when at least one slot is capped, and rebinds the renderer once after
    /// all slots are checked.
    /// </summary>
    private static void ApplyRenderer(State state, MeshRenderer renderer, float cap)
    {
        // The source material stays untouched; only this renderer is rebound to clones.
        Material[] inputs = renderer.sharedMaterials;
        Entry entry = null;
        try {
            for (int index = 0; index < inputs.Length; index++) {
                Material input = inputs[index];
                // Skips null slots, shaders the policy does not match, and shaders whose
                // _SpecColor is not a Color property.
                if (input == null ||
                    !SpecularCapPolicy.MatchesShader(input.shader?.name) ||
                    !HasProperty(input.shader, "_SpecColor", false))
                    continue;
                // _Specularness is optional; when it exists it must be a Float or Range property,
                // otherwise the material is skipped. When it is absent, the strength counts as 1.
                int strengthIndex = input.shader.FindPropertyIndex("_Specularness");
                if (strengthIndex >= 0 && !HasProperty(input.shader, "_Specularness", true))
                    continue;

                state.Candidates++;
                Color color = input.GetColor(ColorId);
                float strength = strengthIndex < 0 ? 1f : input.GetFloat(StrengthId);
                float scale = SpecularCapPolicy.ColorScale(color.r, color.g, color.b, strength, cap);
                // A scale of 1 or more means this material is already within the cap, so no clone
                // is made.
                if (scale >= 1f)
                    continue;

                if (entry == null) {
                    entry = new Entry {
                        Renderer = renderer,
                        Inputs = inputs,
                        Outputs = (Material[])inputs.Clone()
                    };
                }
                Material clone = new(input) {
                    name = input.name + " (ArenaMapPort SpecularCap clone)"
                };
                entry.Owned.Add(clone);
                // Only RGB is scaled; alpha keeps its original value.
                clone.SetColor(ColorId, new Color(color.r * scale, color.g * scale, color.b * scale, color.a));
                entry.Outputs[index] = clone;
                state.Changed++;
                if (input.shader.name.IndexOf("Decal", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    state.Decals++;
            }
            if (entry != null) {
                state.Entries.Add(entry);
                renderer.sharedMaterials = entry.Outputs;
            }
        } catch {
            // Clones not yet registered in state are invisible to Restore, so they are destroyed
            // here. The rethrow then lets Refresh restore the renderers already done.
            if (entry != null && !state.Entries.Contains(entry)) {
                foreach (Material material in entry.Owned)
                    if (material != null)
                        Object.Destroy(material);
            }
            throw;
        }
    }

    /// <summary>
    /// With scalar false a Color property is required; with scalar true a Float or Range property
    /// is required.
    /// </summary>
    private static bool HasProperty(Shader shader, string property, bool scalar)
    {
        int index = shader.FindPropertyIndex(property);
        if (index < 0)
            return false;
        ShaderPropertyType type = shader.GetPropertyType(index);
        if (!scalar)
            return type == ShaderPropertyType.Color;
        return type == ShaderPropertyType.Float || type == ShaderPropertyType.Range;
    }

    internal static string SnapshotLine()
    {
        if (_state != null) {
            // The cap prints blank when the map has no cap entry, because the null nullable float
            // formats as empty.
            return $"SpecularCap: map={_state.Map.Key} cap={WeatherRig.ReflectiveSpecularCapEntry(_state.Map)?.Value:0.00} " +
                   $"ready={_state.Ready} candidates={_state.Candidates} capped={_state.Changed} meshDecals={_state.Decals} " +
                   $"renderers={_state.Entries.Count}; effective max RGB, indoor result retained when already below cap";
        }
        return "SpecularCap: no owned raid state";
    }

    /// <summary>
    /// Per-renderer record: the original array, the array that was bound, and the clones this code
    /// must destroy.
    /// </summary>
    private sealed class Entry
    {
        internal MeshRenderer Renderer;
        internal Material[] Inputs;
        internal Material[] Outputs;
        internal readonly List<Material> Owned = new();
    }

    private sealed class State
    {
        internal ArenaMapDescriptor Map;
        internal bool Ready;
        /// <summary>
        /// Count of open Suspend scopes; Refresh does nothing while it is above zero.
        /// </summary>
        internal int Suspensions;
        internal int Candidates;
        internal int Changed;
        internal int Decals;
        internal readonly List<Entry> Entries = new();
    }

    /// <summary>
    /// Empty component that exists only to host the coroutine.
    /// </summary>
    private sealed class Runner : MonoBehaviour { }

    private sealed class Scope : System.IDisposable
    {
        private State _captured;
        internal Scope(State state) => _captured = state;
        public void Dispose()
        {
            State state = _captured;
            _captured = null;
            // Dispose is idempotent because the captured state is nulled first. It refreshes only
            // if the state is still current.
            if (state != null && --state.Suspensions == 0 && _state == state)
                Refresh(state);
        }
    }
}
