/*
 * Replaces the Bay5 harbor water mesh with the game's native screen-space water renderer, built
 * from a JSON package and hashed raw textures stored beside the plugin assembly. Install binds a
 * live config toggle and, once the scripts scene loads, spawns a Runner that polls every half
 * second. While every Bay5 scene is loaded, the Runner starts or stops the water to follow the
 * toggle. StartWater validates the whole package before it changes the scene, then hides the
 * original renderer and configures WaterForSSRv3 and WaterRendererv3 on an inactive child. Stop
 * undoes each step and releases the captured command buffers and the created textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using WaterSSR;
#pragma warning disable CS0436

namespace ArenaMapPort.Client;

internal static class NativeWaterRepairs
{
    private const string Tag = "[Water]";
    /// <summary>
    /// These are private members of WaterRendererv3 reached by reflection; StartWater refuses to
    /// start if any of the three lookups returned null.
    /// </summary>
    private static readonly System.Reflection.FieldInfo BuffersField =
        typeof(WaterRendererv3).GetField("commandBufferManager", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly System.Reflection.FieldInfo SnowDisabledField =
        typeof(WaterRendererv3).GetField("bool_0", BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly System.Reflection.FieldInfo TargetsField =
        typeof(WaterRendererv3).GetField("renderTargetIdentifier_0", BindingFlags.NonPublic | BindingFlags.Static);
    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// This holds the single live Runner. The sceneLoaded handler checks it so that a second Runner
    /// is never created, and Runner.OnDestroy clears it.
    /// </summary>
    private static Runner _runner;
    internal static void Install()
    {
        _enabled = Plugin.Instance.Settings.Bind("Water (arena_bay5)", "NativeHarborWater", true,
            "Use original harbor waves, foam and depth settings with EFT's native water renderer. Responds to world lighting at day and night. Live toggle; off restores the old placeholder.");
        SceneManager.sceneLoaded += (scene, _) =>
        {
            // Only the Bay5 scripts scene triggers setup, and only while no Runner exists.
            if (scene.name != ArenaMapRegistry.Bay5.ScriptsSceneName || _runner != null) { return; }
            var owner = new GameObject("ArenaMapPort Native Water");
            // Moving the owner into the loaded scene means Unity destroys it, and with it the
            // Runner, when that scene unloads.
            SceneManager.MoveGameObjectToScene(owner, scene);
            _runner = owner.AddComponent<Runner>();
            _runner.StartCoroutine(_runner.Run());
        };
        SceneManager.sceneUnloaded += scene =>
        {
            // Unloading any Bay5 scene destroys the Runner, not just the scripts scene.
            // DestroyImmediate runs OnDisable, which calls Stop and restores the original water,
            // and then OnDestroy, which clears _runner so a later load can build a new one.
            if (_runner != null && Array.IndexOf(ArenaMapRegistry.Bay5.AllSceneNames, scene.name) >= 0)
            {
                UnityEngine.Object.DestroyImmediate(_runner.gameObject);
            }
        };
    }
    internal static void Probe()
    {
        // Probe only logs in developer mode, and it does nothing before a Runner exists.
        if (!DeveloperOptions.Enabled) { return; }
        if (_runner != null) { _runner.Probe(); }
    }
    private sealed class Runner : MonoBehaviour
    {
        private WaterRendererv3 _renderer;
        private WaterForSSRv3 _water;
        private GameObject _owner;
        private MeshRenderer _target;
        /// <summary>
        /// These hold the target's materials and forceRenderingOff value from before the takeover;
        /// Stop writes them back.
        /// </summary>
        private Material[] _oldMaterials;
        private bool _oldForceOff;
        /// <summary>
        /// Both collections own resources that Stop releases: the textures created by ReadTexture
        /// and every command buffer seen in the renderer's manager.
        /// </summary>
        private readonly List<Texture2D> _textures = new();
        private readonly HashSet<CommandBuffer> _buffers = new();
        /// <summary>
        /// This is set after a failed start so the loop never retries while this Runner lives;
        /// turning the toggle off and on does not clear it.
        /// </summary>
        private bool _failed;
        private bool _oldSnowDisabled;
        /// <summary>
        /// This marks that the static snow flag was changed by this Runner and must be restored in
        /// Stop.
        /// </summary>
        private bool _ownsSnowMode;

        internal System.Collections.IEnumerator Run()
        {
            // Real-time waits are used so the polling keeps running regardless of Time.timeScale.
            yield return new WaitForSecondsRealtime(4f);
            while (true)
            {
                // Nothing happens until every Bay5 scene is loaded, because the target mesh may
                // live in any of them.
                if (ArenaMapRegistry.Bay5.AllSceneNames.All(name => SceneManager.GetSceneByName(name).isLoaded))
                {
                    if (!_enabled.Value && _owner != null) { Stop(); }
                    if (_enabled.Value && _owner == null && !_failed)
                    {
                        try { StartWater(); }
                        catch (Exception e)
                        {
                            _failed = true;
                            // Stop after a partial start releases whatever was already made; for
                            // example, textures created before a later texture fails its hash
                            // check are destroyed.
                            Stop();
                            Plugin.Log.LogError($"{Tag} initialization failed; preserving placeholder: {e}");
                        }
                    }
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        private void StartWater()
        {
            if (BuffersField == null || SnowDisabledField == null || TargetsField == null)
            { throw new MissingFieldException("Native water renderer contract changed"); }
            // An existing WaterRendererv3 means water is already managed, so a second manager is
            // not added.
            if (FindObjectOfType<WaterRendererv3>() != null)
            { throw new InvalidOperationException("Another native water renderer exists; refusing a second manager"); }
            var directory = Path.Combine(Path.GetDirectoryName(typeof(NativeWaterRepairs).Assembly.Location), "water", "arena_bay5");
            var package = JObject.Parse(File.ReadAllText(Path.Combine(directory, "water.json")));
            // Only schema version 1 for the Bay5 key is accepted.
            if ((int)package["schema_version"] != 1 || (string)package["map_key"] != ArenaMapRegistry.Bay5.Key)
            { throw new InvalidDataException("Unexpected water package identity"); }
            var target = package["target"];
            var scene = (string)target["scene"];
            if (Array.IndexOf(ArenaMapRegistry.Bay5.AllSceneNames, scene) < 0) { throw new InvalidDataException("Water target outside Bay5"); }
            var path = (string)target["hierarchy_path"];
            var sourceScene = SceneManager.GetSceneByName(scene);
            // The hierarchy path is resolved one segment at a time. The first segment must match
            // exactly one root object, because SingleOrDefault throws on duplicates; the rest use
            // Transform.Find. For example, "A/B/C" finds root A, then child B, then C, and the
            // loop stops at the first null.
            var parts = path.Split('/');
            var root = sourceScene.GetRootGameObjects().SingleOrDefault(go => go.name == parts[0]);
            var owner = root != null ? root.transform : null;
            for (var i = 1; i < parts.Length && owner != null; i++) { owner = owner.Find(parts[i]); }
            if (owner == null) { throw new InvalidDataException("Water target missing: " + scene + "/" + path); }
            var sourceRenderer = owner.GetComponent<MeshRenderer>();
            var mesh = owner.GetComponent<MeshFilter>();
            // The target must have a MeshRenderer, a MeshFilter with a mesh, and sit on the Water
            // layer.
            if (sourceRenderer == null || mesh == null || mesh.sharedMesh == null || owner.gameObject.layer != LayerMask.NameToLayer("Water"))
            { throw new InvalidDataException("Invalid original water mesh target"); }
            var shader = Shader.Find("Hidden/WaterForSSR");
            if (shader == null || !shader.isSupported) { throw new InvalidOperationException("Native water shader unavailable"); }
            // Settings are parsed first. Then each entry under "textures" names a public
            // Texture-typed field of WaterSettings, which receives the decoded texture.
            var settings = ReadSettings((JObject)package["settings"]);
            foreach (var texture in ((JObject)package["textures"]).Properties())
            {
                var field = typeof(WaterSettings).GetField(texture.Name);
                if (field == null || !typeof(Texture).IsAssignableFrom(field.FieldType))
                { throw new InvalidDataException("Unknown water texture field: " + texture.Name); }
                field.SetValue(settings, ReadTexture(directory, (JObject)texture.Value));
            }
            if (settings.Normals == null || settings.NormalsDetails == null || settings.Foam == null || settings.RippleTexture == null)
            { throw new InvalidDataException("Incomplete water textures"); }
            settings.Validate();

            // Everything above only validates; from here on the scene is changed, and the saved
            // values let Stop restore it.
            _target = sourceRenderer;
            _oldMaterials = _target.sharedMaterials;
            _oldForceOff = _target.forceRenderingOff;
            // forceRenderingOff hides the original mesh while leaving its renderer component and
            // materials in place.
            _target.forceRenderingOff = true;

            _owner = new GameObject("ArenaMapPort Water Renderer");
            // The child is created inactive so that settings, targets and shader are all assigned
            // before the components are enabled by SetActive(true). Parenting it to the Runner
            // means destroying the Runner also destroys it.
            _owner.SetActive(false);
            _owner.transform.SetParent(transform, false);
            _water = _owner.AddComponent<WaterForSSRv3>();
            _water._settings = settings;
            _water._targets = new[] { new WaterObject(mesh, _target, owner.gameObject) };
            _renderer = _owner.AddComponent<WaterRendererv3>();
            _renderer._shader = shader;
            // The static flag is read before DisableSnowMask(true) changes it, and _ownsSnowMode
            // is set first so that Stop restores it even if a later step throws.
            _oldSnowDisabled = (bool)SnowDisabledField.GetValue(null);
            _ownsSnowMode = true;
            WaterRendererv3.DisableSnowMask(true);
            _owner.SetActive(true);
            Plugin.Log.LogDebug($"{Tag} enabled: target={scene}/{path} textures={_textures.Count} " +
                                $"shader={shader.name} renderer={_renderer.GetInstanceID()} camera={Camera.main?.actualRenderingPath}");
        }

        private Texture2D ReadTexture(string dir, JObject info)
        {
            var file = (string)info["file"];
            // The file must be "textures/<name>" with no deeper path. Path.GetFileName must equal
            // the remainder, so "textures/../x" yields "x" against "../x" and is rejected.
            if (string.IsNullOrEmpty(file) || !file.StartsWith("textures/", StringComparison.Ordinal) ||
                Path.GetFileName(file) != file.Substring("textures/".Length))
            { throw new InvalidDataException("Invalid water texture filename"); }
            var bytes = File.ReadAllBytes(Path.Combine(dir, file));
            using (var sha = SHA256.Create())
            {
                // The uppercase hex SHA-256 without dashes is compared case-insensitively with the
                // package value; a mismatch throws before any texture is created.
                var actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                if (!string.Equals(actual, (string)info["sha256"], StringComparison.OrdinalIgnoreCase))
                { throw new InvalidDataException("Water texture hash mismatch: " + file); }
            }
            var width = (int)info["width"];
            var height = (int)info["height"];
            var mips = (int)info["mip_count"];
            // Sizes run from 1 to 8192 and mips from 1 to 14. For example, 8192 halves 13 times
            // down to 1, which gives 14 levels.
            if (width < 1 || height < 1 || width > 8192 || height > 8192 || mips < 1 || mips > 14)
            { throw new InvalidDataException("Invalid water texture dimensions"); }
            var texture = new Texture2D(width, height, (TextureFormat)(int)info["format"], mips, (bool)info["linear"]);
            // The texture is registered before its data loads, so Stop destroys it even if a later
            // step here throws.
            _textures.Add(texture);
            texture.name = "ArenaMapPort Water " + file;
            texture.LoadRawTextureData(bytes);
            // Apply(false, true) uploads without recalculating mips and drops the CPU-side copy,
            // which makes the texture unreadable.
            texture.Apply(false, true);
            texture.filterMode = (FilterMode)(int)info["filter_mode"];
            texture.wrapModeU = (TextureWrapMode)(int)info["wrap_u"];
            texture.wrapModeV = (TextureWrapMode)(int)info["wrap_v"];
            texture.wrapModeW = (TextureWrapMode)(int)info["wrap_w"];
            texture.anisoLevel = (int)info["aniso_level"];
            texture.mipMapBias = (float)info["mip_map_bias"];
            return texture;
        }

        private static WaterSettings ReadSettings(JObject data)
        {
            var result = new WaterSettings();
            foreach (var item in data.Properties())
            {
                // Each JSON key must name a public instance field or the whole read fails; fields
                // absent from the JSON keep their WaterSettings defaults.
                var field = typeof(WaterSettings).GetField(item.Name, BindingFlags.Instance | BindingFlags.Public);
                if (field == null) { throw new InvalidDataException("Unknown water setting: " + item.Name); }
                object value;
                // Only float, Color (a four-element RGBA array), TextureBlendSetting and
                // AnimationCurve are supported; any other field type throws.
                if (field.FieldType == typeof(float)) { value = (float)item.Value; }
                else if (field.FieldType == typeof(Color))
                { var c = (JArray)item.Value; value = new Color((float)c[0], (float)c[1], (float)c[2], (float)c[3]); }
                else if (field.FieldType == typeof(WaterSettings.TextureBlendSetting))
                {
                    var b = item.Value;
                    value = new WaterSettings.TextureBlendSetting {
                        Scale = (float)b["Scale"], Blend = (float)b["Blend"],
                        MovementDirection = new Vector2((float)b["MovementDirection"][0], (float)b["MovementDirection"][1]) };
                }
                else if (field.FieldType == typeof(AnimationCurve))
                {
                    // Each keyframe carries its tangents, weights and weighted mode, and the
                    // curve's pre and post wrap come from CurveWrap.
                    value = new AnimationCurve(((JArray)item.Value["keys"]).Select(a => new Keyframe(
                        (float)a["time"], (float)a["value"], (float)a["in_tangent"], (float)a["out_tangent"],
                        (float)a["in_weight"], (float)a["out_weight"]) { weightedMode = (WeightedMode)(int)a["weighted_mode"] }).ToArray())
                    {
                        preWrapMode = CurveWrap((int)item.Value["pre_infinity"]),
                        postWrapMode = CurveWrap((int)item.Value["post_infinity"])
                    };
                }
                else { throw new InvalidDataException("Unexpected water setting type: " + field.FieldType); }
                field.SetValue(result, value);
            }
            return result;
        }

        /// <summary>
        /// Only 1 and 2 are mapped; any other integer, including 0, throws and so fails the start.
        /// </summary>
        private static WrapMode CurveWrap(int value)
        {
            switch (value)
            {
                case 1: return WrapMode.Loop;
                case 2: return WrapMode.ClampForever;
                default: throw new InvalidDataException("Unsupported source curve infinity: " + value);
            }
        }

        /// <summary>
        /// Buffers are collected every frame into a set, so each buffer the manager has held for
        /// any camera is recorded once and disposed in Stop.
        /// </summary>
        private void LateUpdate() { CaptureBuffers(); }

        private void CaptureBuffers()
        {
            if (_renderer == null) { return; }
            // This reads the private commandBufferManager by reflection; a null value or another
            // type is skipped.
            if (BuffersField.GetValue(_renderer) is CommandBufferManager manager)
            {
                foreach (var buffer in manager.Cameras.Values) { _buffers.Add(buffer); }
            }
        }

        internal void Probe()
        {
            // Capturing first makes the logged buffer count current.
            CaptureBuffers();
            Plugin.Log.LogDebug($"{Tag} probe enabled={_renderer != null} buffers={_buffers.Count} textures={_textures.Count} " +
                                $"target={_target?.name} forceOff={_target?.forceRenderingOff} targets={_water?.Targets.Length} " +
                                $"drawReady={(_renderer != null && _renderer.method_4())} camera={Camera.main?.actualRenderingPath}");
        }

        /// <summary>
        /// Each step checks or clears its own state, so calling Stop with nothing running only
        /// writes the log line.
        /// </summary>
        private void Stop()
        {
            CaptureBuffers();
            // The renderer is disabled and unregistered from SnowRenderer before its GameObject is
            // destroyed.
            if (_renderer != null) { _renderer.enabled = false; SnowRenderer._instance?.TryUnregister(_renderer); }
            if (_owner != null) { DestroyImmediate(_owner); }
            _owner = null;
            _water = null;
            _renderer = null;
            // The snow flag is restored and the static renderTargetIdentifier_0 is cleared only
            // when this Runner changed them.
            if (_ownsSnowMode)
            {
                WaterRendererv3.DisableSnowMask(_oldSnowDisabled);
                TargetsField.SetValue(null, null);
                _ownsSnowMode = false;
            }
            var bufferCount = _buffers.Count;
            // Buffers are disposed after the renderer that used them has been destroyed.
            foreach (var buffer in _buffers) { buffer.Dispose(); }
            _buffers.Clear();
            if (_target != null)
            {
                _target.sharedMaterials = _oldMaterials;
                _target.forceRenderingOff = _oldForceOff;
            }
            _target = null;
            _oldMaterials = null;
            // Destroy is deferred to the end of the frame; textures already destroyed elsewhere
            // compare as null and are skipped.
            foreach (var texture in _textures) { if (texture != null) { Destroy(texture); } }
            _textures.Clear();
            Plugin.Log.LogDebug($"{Tag} stopped; released buffers={bufferCount}; restored original renderer");
        }

        /// <summary>
        /// OnDisable covers both disabling and destruction, including the DestroyImmediate in the
        /// sceneUnloaded handler.
        /// </summary>
        private void OnDisable() { Stop(); }
        /// <summary>
        /// The static is cleared only if it still points at this Runner.
        /// </summary>
        private void OnDestroy() { if (_runner == this) { _runner = null; } }
    }
}
