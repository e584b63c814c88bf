/*
 * Adds decorative coloured chemlight props, each with a small point light, to the Equator arena
 * while the night look is active. BindConfig binds one static strength setting, so it must run
 * before any Update. Each frame, Update does one of two things. If the night look is off or the
 * strength is zero or not finite, it releases everything. Otherwise it builds the objects on first
 * use, re-tints the cloned emissive materials only when the strength has changed, and sets each
 * point light from the strength and its distance to the camera. Build borrows the mesh and
 * material from the loaded lighting scene. Any exception releases the owned objects and latches a
 * failure until the accents are switched off again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client;

internal sealed class NeonAccentLights : IDisposable {
    private const string Tag = "[NightAccents]";
    /// <summary>
    /// Uniform scale for every replicated prop. It also sets the height, which is chosen so the
    /// mesh's lowest point lands at y = 0.03487. For example, with bounds.min.y = -0.01 the root
    /// sits at 0.03487 + 0.01886 = 0.05373.
    /// </summary>
    private const float Scale = 1.886f;
    /// <summary>
    /// Height basis for the point lights, which are placed 0.1 above it at y = 0.13087.
    /// </summary>
    private const float FloorY = 0.03087f;
    /// <summary>
    /// Default strength, and also the value the one-time migration writes.
    /// </summary>
    private const float DefaultStrength = 1.6f;
    /// <summary>
    /// Indexed both by (int)accent.Color and by material position. Build makes one material per
    /// entry in this order, so _materials[i] always carries Colors[i] and a colour index outside
    /// 0..3 throws.
    /// </summary>
    private static readonly Color[] Colors = { new(0.04f, 0.65f, 1f), new(1f, 0.025f, 0.3f),
        new(1f, 0.38f, 0.035f), new(0.3f, 1f, 0.06f) };
    /// <summary>
    /// Static and shared by all instances, and null until BindConfig has run.
    /// </summary>
    private static ConfigEntry<float> _strength;

    internal static void BindConfig(EventHandler changed) {
        _strength = Plugin.Instance.Settings.Bind("Night neon (arena_equator)",
            "AccentLightIntensity", DefaultStrength,
            new ConfigDescription(
                "Strength of nine additional colored chemlights and their small light pools. 0 removes these accents. Native models, decorative only; independent of the large neon strips. Live.",
                new AcceptableValueRange<float>(0f, 2f)));
        var revision = Plugin.Instance.Settings.Bind("Night neon (arena_equator)",
            "AccentDefaultsRevision", 0, new ConfigDescription(
                "Internal once-only migration of the original chemlight strength to the brighter wall layout. Custom values and disabled accents are retained.",
                null, new System.ComponentModel.BrowsableAttribute(false)));
        // Revision 0 means the migration has not run. Only a strength of exactly 1 is raised to
        // 1.6; any other value, including 0, is kept. The revision is then set to 1 so this never
        // runs again.
        if (revision.Value < 1) {
            if (_strength.Value == 1f) _strength.Value = DefaultStrength;
            revision.Value = 1;
        }
        // The handler is subscribed after the migration, so the migration's own write does not
        // raise it.
        _strength.SettingChanged += changed;
    }

    private readonly GameObject _parent;
    private readonly List<Material> _materials = new();
    private readonly List<Light> _lights = new();
    private GameObject _root;
    /// <summary>
    /// Latched after an exception so Build is not retried every frame. It is cleared only when
    /// Update sees the accents turned off.
    /// </summary>
    private bool _failed;
    private bool _disposed;
    /// <summary>
    /// -1 can never equal a valid strength, which is always above 0. Resetting to it forces a
    /// re-tint on the next Update.
    /// </summary>
    private float _lastStrength = -1f;

    internal NeonAccentLights(GameObject parent) { _parent = parent; }

    internal void Update(Camera camera) {
        if (_disposed) return;
        float strength = _strength.Value;
        // The NaN check is explicit because every comparison with NaN is false, so strength <= 0
        // would let NaN through.
        if (!EquatorNightNeon.IsActive || strength <= 0f || float.IsNaN(strength) ||
                float.IsInfinity(strength)) {
            Release(); _failed = false; return;
        }
        // The camera check comes after the release branch, so turning the accents off still cleans
        // up even without a camera.
        if (_failed || camera == null) return;
        try {
            if (_root == null) Build();
            // Material colours are written only when the strength changes, not on every frame.
            if (_lastStrength != strength) {
                // Equator's yellow neon strip uses 1.5: keep native hue and
                // brightness while scaling one replicated Chemlight at a time.
                for (int i = 0; i < _materials.Count; i++) {
                    // For example, strength 1.6 gives a factor of 2.4, so the first colour becomes
                    // (0.096, 1.56, 2.4).
                    var c = Colors[i] * (1.5f * strength);
                    c.a = 1f; // Bloom's native input had zero alpha; emission uses RGB.
                    _materials[i].SetColor("_EmissionColor", c);
                }
                _lastStrength = strength;
            }
            // Intensities are recomputed every frame because the camera distance changes. A light
            // whose fade reaches 0 is disabled outright.
            foreach (var light in _lights) {
                float distance = Vector3.Distance(camera.transform.position, light.transform.position);
                light.intensity = strength * ArenaNeonPolicy.AccentDistanceFade(distance);
                light.enabled = light.intensity > 0f;
            }
        } catch (Exception ex) {
            // Destroys whatever was partly built, so a failure leaves no owned objects behind.
            Release(); _failed = true;
            Plugin.Log.LogWarning(Tag + " disabled; set AccentLightIntensity to 0 then back to retry: " + ex);
        }
    }

    private void Build() {
        // Only the first root with the expected name is inspected. The loop breaks after it
        // whether or not the chemlight path resolves.
        Scene scene = SceneManager.GetSceneByName("Arena_Equator_Lighting");
        MeshFilter borrowed = null;
        if (scene.IsValid() && scene.isLoaded) {
            foreach (var root in scene.GetRootGameObjects()) {
                if (root.name != "SBG_Arena_Equator_Light") continue;
                var chemlight = root.transform.Find("OO/LIGHT/glowstick_yellow/chemlight_LOD0");
                borrowed = chemlight == null ? null : chemlight.GetComponent<MeshFilter>();
                break;
            }
        }
        var source = borrowed != null ? borrowed.GetComponent<MeshRenderer>()?.sharedMaterial : null;
        // Throwing here is caught in Update, which latches _failed.
        if (borrowed == null || borrowed.sharedMesh == null || source == null ||
                !source.HasProperty("_EmissionColor")) {
            throw new InvalidOperationException("Loaded Equator chemlight mesh/emission material not found");
        }
        var mesh = borrowed.sharedMesh;
        // One material per colour, not per accent. Accents that share a colour share a material,
        // so a single re-tint updates all of them.
        foreach (var color in Colors) {
            // Native mesh, UV and albedo; clone only the emissive material so
            // the native props cannot be recolored by this one.
            var material = new Material(source) { name = "ArenaMapPort_Accent_" + _materials.Count };
            _materials.Add(material);
            material.EnableKeyword("_EMISSION");
            // Turning off global illumination flags keeps the cloned emission out of global
            // illumination.
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }

        _root = new GameObject("ArenaMapPort_NightAccents");
        _root.transform.SetParent(_parent.transform, false);
        foreach (var accent in ArenaMapRegistry.Equator.NightAccents) {
            var root = new GameObject("ArenaMapPort_Chemlight_" + accent.Name);
            root.transform.SetParent(_root.transform, false);
            root.transform.position = new(accent.X,
                0.03487f - mesh.bounds.min.y * Scale, accent.Z);
            root.transform.rotation = Quaternion.Euler(0f, accent.Yaw, 0f);
            root.transform.localScale = Vector3.one * Scale;
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = root.AddComponent<MeshRenderer>();
            // A Color value beyond the number of materials throws here, and Update's catch handles
            // it.
            renderer.sharedMaterial = _materials[(int)accent.Color];
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var lightObject = new GameObject("ArenaMapPort_AccentLight_" + accent.Name);
            lightObject.transform.SetParent(_root.transform, false);
            // Host position is separate so the glowing prop can sink into its
            // supplied mounting point while this small light remains visible.
            lightObject.transform.position = new(accent.X, FloorY + 0.1f, accent.Z);
            Light light = lightObject.AddComponent<Light>();
            _lights.Add(light);
            light.type = LightType.Point;
            light.color = Colors[(int)accent.Color];
            // Range/shadows make the warm wall find the nearest cluster
            // instead of visibly blending between both sequencers.
            light.range = 3f;
            light.bounceIntensity = 0f;
            light.renderMode = LightRenderMode.ForcePixel;
            light.bakingOutput = new LightBakingOutput {
                lightmapBakeType = LightmapBakeType.Realtime, isBaked = false
            };
            light.shadows = LightShadows.Soft;
            light.shadowCustomResolution = 256;
            light.shadowNearPlane = 0.025f;
            light.shadowBias = 0.02f;
            light.shadowNormalBias = 0.05f;
            // Build runs inside Update, which sets the real intensity in the same call.
            light.intensity = 0f; // Apply correct night/flash strength before first user frame.
        }
        // Forces the tint loop in the calling Update to run right after Build.
        _lastStrength = -1f;
        Plugin.Log.LogDebug(Tag + " created " + _lights.Count + " chemlights/point lights, " +
            _materials.Count + " colors; " +
            "mesh=" + mesh.name + " vertices=" + mesh.vertexCount +
            " source=" + source.name +
            "; range=3m, shadows=256, no gameplay components");
    }

    /// <summary>
    /// Logs a diagnostic snapshot of the setting and the owned objects; it changes nothing.
    /// </summary>
    internal void Probe() {
        Plugin.Log.LogDebug(Tag + $" strength={_strength.Value:F2} " +
            $"roots={(_root != null ? 1 : 0)} chemlights={_lights.Count} " +
            $"lit={_lights.Count(l => l != null && l.enabled)} colors={_materials.Count}");
    }

    /// <summary>
    /// Destroys only what was created here. The borrowed mesh and source material stay untouched.
    /// </summary>
    private void Release() {
        bool existed = _root != null || _materials.Count > 0;
        // Destroy takes effect later, so deactivating first hides the props and lights at once.
        if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
        foreach (var material in _materials) if (material != null) UnityEngine.Object.Destroy(material);
        _root = null; _materials.Clear(); _lights.Clear(); _lastStrength = -1f;
        if (existed) Plugin.Log.LogDebug(Tag + " removed owned accents; borrowed mesh/textures retained");
    }

    /// <summary>
    /// Idempotent. After the first call, Update returns immediately.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; Release(); }
}
