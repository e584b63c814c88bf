/*
 * Drives a hosted game client through raids on ported arena maps and checks how lighting,
 * post-processing, decals, flares, shadows and diagnostics are adjusted during a raid and put back
 * afterwards. Most tests pass scene builders to Raid, which create stand-alone objects while the
 * map loads. The in-raid body then advances game time with HostGame.RunFor and asserts on lights,
 * shader globals, materials and log lines. Checks placed after Raid returns run with the map
 * unloaded and verify restoration. Settings change only through With, which restores them, and log
 * checks count only lines after a Client.Mark taken beforehand. The shared "client" collection
 * keeps xUnit from running these tests in parallel with each other.
 */
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using ArenaMapPort.Hosting;
using System.Security.Cryptography;
using MultiFlare;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Newtonsoft.Json.Linq;
using static ArenaMapPort.Client.Tests.Client;

namespace ArenaMapPort.Client.Tests;

/// <summary>Lighting and camera jobs L1–L10 on a ported map's loaded scenes.</summary>
[Collection("client")]
public class LightingCameraTests
{
    /// <summary>
    /// Default map for Lighting and for most raids below.
    /// </summary>
    private static readonly ArenaMapDescriptor Equator = ArenaMapRegistry.Equator;

    /// <summary>
    /// Reading Client.Host runs its getter before each test body, so the host exists before any
    /// helper uses it.
    /// </summary>
    public LightingCameraTests() { _ = Client.Host; }

    // ── helpers ──

    /// <summary>The active profile's entry of a tuning setting, as the jobs read it.</summary>
    private static ConfigEntry<T> Setting<T>(string section, string key)
        => EquatorProfiles.Entry((ConfigEntry<T>)Plugin.Instance.Settings[section, key]);

    /// <summary>
    /// For a map whose Key is k the section is "Lighting (k)"; a null map falls back to Equator.
    /// </summary>
    private static ConfigEntry<T> Lighting<T>(string key, ArenaMapDescriptor map = null)
        => Setting<T>("Lighting (" + (map ?? Equator).Key + ")", key);

    /// <summary>Sets a setting for the body, then puts its value back.</summary>
    private static void With<T>(ConfigEntry<T> entry, T value, Action body)
    {
        // The old value is captured before the new one is written, so finally can put it back.
        T old = entry.Value;
        entry.Value = value;
        // Restoring in finally keeps a failed assertion from leaking the setting into later tests;
        // nested With calls unwind in reverse order.
        try { body(); } finally { entry.Value = old; }
    }

    /// <summary>Authors scenes' objects as the map's bundle would, runs a raid on the map, ends it.</summary>
    private static void Raid(ArenaMapDescriptor map, Action inRaid, params (string Scene, Action<Scene> Build)[] scenes)
    {
        // Every Raid uses the CURR time; a test that needs another time calls StartRaid itself.
        Client.Host.StartRaid(map, JsonType.EDateTime.CURR, scenes);
        // EndRaid sits in finally, so a failed in-raid assertion still unloads the map before the
        // next test.
        try { inRaid(); }
        finally { Client.Host.EndRaid(); }
    }

    /// <summary>
    /// Each path segment except the last becomes a new GameObject parented under the previous one.
    /// "Lamps/Lamp" with no parent gives a root "Lamps" holding "Lamp", which carries the Light.
    /// </summary>
    private static Light NewLight(string path, LightType type, float intensity, Transform parent = null)
    {
        Transform at = parent;
        string[] parts = path.Split('/');
        for (int i = 0; i < parts.Length - 1; i++)
        {
            // Intermediate nodes are always created, never looked up, so two calls sharing a
            // prefix produce two sibling nodes of that name.
            var node = new GameObject(parts[i]).transform;
            // Passing false keeps the default local transform; a null parent leaves the node at
            // the scene root.
            node.SetParent(at, false);
            at = node;
        }
        var go = new GameObject(parts[^1]);
        go.transform.SetParent(at, false);
        var light = go.AddComponent<Light>();
        light.type = type;
        light.intensity = intensity;
        return light;
    }

    /// <summary>
    /// Reads a field by name from the object's runtime type; if no field has that name,
    /// AccessTools.Field returns null and GetValue throws.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)AccessTools.Field(o.GetType(), name).GetValue(o);

    // ── L1 ArenaLightingRepairs and the night sun ──

    [Fact]
    public void L1_LightsScaledAmbientFogAndFillOnEquator_FogOffOnUnload()
    {
        // Both are assigned by the scene builders while the raid loads, and read by the in-raid
        // body.
        Light lamp = null;
        LevelSettings level = null;
        // The fog density set here is the value the body expects to find in
        // RenderSettings.fogDensity.
        With(Lighting<float>("FogDensity"), 0.02f, () => Raid(Equator, () =>
        {
            // The lamp's culling keeps the scaled value frame after frame.
            HostGame.RunFor(1f);
            Assert.Equal(1f, lamp.intensity, 3); // 2 × GlobalLightIntensityMultiplier 0.5
            Assert.Equal(1f, Field<float>(lamp.GetComponent<CullingLightObject>(), "float_1"), 3);
            Assert.Equal(0.25f, level.SkyColor.r, 3); // 0.5 × AmbientColorMultiplier 0.5
            Assert.True(RenderSettings.fog);
            Assert.Equal(0.02f, RenderSettings.fogDensity, 4);
            var fill = GameObject.Find("ArenaMapPort_FillLight");
            Assert.NotNull(fill);
            // Intensities are rounded to three decimals before the exact comparison;
            // GetComponentsInChildren yields the lights in hierarchy order, so 0.2 must come
            // before 0.1.
            Assert.Equal(new[] { 0.2f, 0.1f }, fill.GetComponentsInChildren<Light>().Select(l => (float)Math.Round(l.intensity, 3)));
        }, (Equator.ScriptsSceneName, _ => level = new GameObject("LevelSettings").AddComponent<LevelSettings>()),
        (ArenaEquatorLocation.LightingSceneName, _ =>
        {
            lamp = NewLight("Lamps/Lamp", LightType.Point, 2f);
            lamp.gameObject.AddComponent<CullingLightObject>();
        })));
        // After unload, fog is expected off with density zero, not back at whatever the scene held
        // before the raid.
        Assert.False(RenderSettings.fog);
        Assert.Equal(0f, RenderSettings.fogDensity);
    }

    [Theory]
    [InlineData(JsonType.EDateTime.PAST, 0f)] // hour 0: NightSunMultiplier 0
    [InlineData(JsonType.EDateTime.CURR, 1.7f * 0.2f)] // day: SunIntensityMultiplier only
    public void L1_NightSunFollowsTheFixedHour_DimmedAtHourZero(JsonType.EDateTime time, float intensity)
    {
        Light sun = null;
        // StartRaid is called directly because Raid always uses the CURR time. The sun is a 1.7
        // directional light authored in the map's SunScene.
        Client.Host.StartRaid(Equator, time, (Equator.SunScene, _ => sun = NewLight("FAKE_SUN", LightType.Directional, 1.7f)));
        try
        {
            HostGame.RunFor(1f);
            // For CURR the expected value is 1.7 × 0.2 = 0.34; for PAST it is 0.
            Assert.Equal(intensity, sun.intensity, 3);
        }
        finally { Client.Host.EndRaid(); }
    }

    // ── L2 LightingLab ──

    [Fact]
    public void L2_LightingLabCandidatesApplyOnTheirSettingsAndRestoreOnUnload()
    {
        // Section name of the lab's settings, shared by both L2 tests.
        const string lab = "LightingLab (arena_equator)";
        // Declared before the scene builder calls Shader.Find for this name, with a range property
        // _Smoothness for the floor material.
        Shader.HostDeclare("Custom/Vert Paint Shader Solid", 2000, new[] { "FORWARD" }, ("_Smoothness", ShaderPropertyType.Range));
        Material floor = null;
        LevelSettings level = null;
        var ssr = Setting<float>(lab, "SSRFactor");
        // Three nested overrides: custom ambient, half ground smoothness and SSR factor 0.25; they
        // unwind in reverse after the raid.
        With(Setting<LightingLab.AmbientPreset>(lab, "AmbientOverride"), LightingLab.AmbientPreset.Custom, () =>
            With(Setting<float>(lab, "GroundSmoothnessMultiplier"), 0.5f, () => With(ssr, 0.25f, () => Raid(Equator, () =>
            {
                Assert.Equal(Setting<Color>(lab, "AmbientCustomColor").Value, level.SkyColor); // A
                Assert.Equal(0.25f, Shader.GetGlobalFloat("_SSRFactor"), 3); // C
                HostGame.RunFor(6f); // E scans 5 s after the load
                // The check only requires smoothness to drop below the authored 0.8, not an exact
                // 0.8 × 0.5.
                Assert.True(floor.GetFloat("_Smoothness") < 0.8f);
            }, (Equator.ScriptsSceneName, _ =>
            {
                level = new GameObject("LevelSettings").AddComponent<LevelSettings>();
                var go = new GameObject("equator_floor_01");
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                floor = new Material(Shader.Find("Custom/Vert Paint Shader Solid"));
                floor.SetFloat("_Smoothness", 0.8f);
                go.AddComponent<MeshRenderer>().sharedMaterial = floor;
            })))));
        // After unload the SSR global is back at 1 and the same shared material holds 0.8 again,
        // so restoration works on the material instance itself.
        Assert.Equal(1f, Shader.GetGlobalFloat("_SSRFactor"));
        Assert.Equal(0.8f, floor.GetFloat("_Smoothness"), 4);
    }

    [Fact]
    public void L2_RigCandidatesReflectionCubeWaterLevelAndSunIntensityOnTheDonorRig()
    {
        const string lab = "LightingLab (arena_equator)";
        using IDisposable donor = NightWeatherMaterialTests.UseDonor(out WeatherRig.HarvestedRig rig);
        // Day intensity is read before any override, as the baseline for both the scaled and the
        // restored check.
        float day = rig.Sky.Day.LightIntensity;
        With(Setting<LightingLab.ReflectionPreset>(lab, "GlobalReflection"), LightingLab.ReflectionPreset.Black, () =>
            With(Setting<bool>(lab, "WaterLevelOverrideEnabled"), true, () => With(Setting<float>(lab, "WaterLevelOverrideValue"), 0.3f, () =>
                With(Setting<float>(lab, "SunIntensityMultiplier"), 0.5f, () => Raid(Equator, () =>
                {
                    // Waits long enough for the rig to render its ambient light at least once.
                    HostGame.RunFor(1.5f); // the rig's AmbientLight renders once per RenderDelay, its rain state every frame
                    Assert.StartsWith("ArenaMapPort_LightingLab_", Shader.GetGlobalTexture("_MyGlobalReflectionProbe").name); // B
                    Assert.Equal(0.3f, Shader.GetGlobalFloat("_WaterLevel"), 4); // D
                    Assert.Equal(day * 0.5f, rig.Sky.Day.LightIntensity, 4); // F
                })))));
        // Exact equality after unload: the donor rig's value is restored rather than recomputed,
        // and the water-level global is reset to 0.
        Assert.Equal(day, rig.Sky.Day.LightIntensity);
        Assert.Equal(0f, Shader.GetGlobalFloat("_WaterLevel"));
    }

    // ── L3 HdrImageTuning ──

    private static void Render(MonoBehaviour effect)
    {
        // Invokes the effect's OnRenderImage directly through reflection with fresh 64×64 source
        // and destination textures, so one image pass runs synchronously without a camera render.
        var source = new RenderTexture(64, 64, 0);
        AccessTools.Method(effect.GetType(), "OnRenderImage").Invoke(effect, new object[] { source, new RenderTexture(64, 64, 0) });
    }

    [Fact]
    public void L3_HdrTuningUploadsEquatorExposureAndFilmicToneThenRestoresTheFields()
    {
        With(Lighting<float>("ExposureCompensationEV"), 1f, () => Raid(Equator, () =>
        {
            // The component is set up as the camera's own state: exposure on at 0.2 middle grey
            // and ACES tone mapping.
            var prism = Client.Host.Camera.GetComponent<PrismEffects>();
            prism.useExposure = true;
            prism.exposureMiddleGrey = 0.2f;
            prism.useTonemap = true;
            prism.tonemapType = Prism.TonemapType.ACES;
            // Points the camera manager at the raid camera before rendering.
            CameraManager.Instance.SetCamera(Client.Host.Camera);
            // Filmic is switched on beforehand so the last check can show the render leaves it off
            // again.
            Shader.EnableKeyword("PRISM_FILMIC_TONEMAP");
            Render(prism);
            // The upload carried Equator's values: +1 EV on 0.2 and the custom Filmic curve.
            Assert.Equal(0.4f, prism.m_Material.GetFloat("_ExposureMiddleGrey"), 4);
            // The Filmic curve is matched as an exact vector of its shader parameters.
            Assert.Equal(new Vector4(7f, .35f, .7f, 0f), prism.m_Material.GetVector("_ToneParams"));
            // After the render the component and the tone keywords are the camera's own again.
            Assert.Equal(0.2f, prism.exposureMiddleGrey);
            Assert.Equal(Prism.TonemapType.ACES, prism.tonemapType);
            // The restored tone values equal the native triple that Bay5 uploads in
            // L3_OtherMapsKeepTheirNativeTone.
            Assert.Equal(new Vector3(-1f, 2.72f, .15f), prism.toneValues);
            // Keywords follow the component again: ACES on, and the Filmic keyword enabled before
            // the render is off.
            Assert.True(Shader.IsKeywordEnabled("PRISM_ACES_TONEMAP"));
            Assert.False(Shader.IsKeywordEnabled("PRISM_FILMIC_TONEMAP"));
        }));
    }

    [Fact]
    public void L3_OtherMapsKeepTheirNativeTone()
    {
        // Bay5 gets no Equator tone tuning, so the upload carries the native (-1, 2.72, .15)
        // parameters.
        Raid(ArenaMapRegistry.Bay5, () =>
        {
            var prism = Client.Host.Camera.GetComponent<PrismEffects>();
            Render(prism);
            Assert.Equal(new Vector4(-1f, 2.72f, .15f, 0f), prism.m_Material.GetVector("_ToneParams"));
        });
    }

    // ── L4 BloomTuning, AnamorphicFlareTuning (BeforePrism), MuzzleFlareMask ──

    [Fact]
    public void L4_EquatorCameraBloomAndFlareTunedRelocatedOncePerFrameAndReleasedOffMap()
    {
        PrismEffects prism = null;
        BloomAndFlares flare = null;
        // GetPatchInfo returns null for an unpatched method, so if the transpiler is absent the
        // null-forgiving access throws and the test fails before any raid.
        var native = AccessTools.Method(typeof(BloomAndFlares), "OnRenderImage");
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(native)!.Transpilers.Select(p => p.owner));
        // Log position taken before the raid; the release lines checked after Raid must come after
        // it.
        int mark = Client.Mark;
        Raid(Equator, () =>
        {
            prism = Client.Host.Camera.GetComponent<PrismEffects>();
            flare = Client.Host.Camera.GetComponent<BloomAndFlares>();
            // Tuned values are expected as soon as the raid is running, before any render.
            Assert.Equal(2f, prism.bloomThreshold);
            Assert.Equal(0.35f, prism.bloomIntensity);
            Assert.Equal(0.4f, flare.lensflareIntensity);
            Assert.Equal(HDRBloomMode.On, flare.hdr);
            Render(prism); // the relocated pass runs before Prism
            Assert.True(Client.Logged(mark, "[Flare] relocated flare pass"));
            // The sentinel is written after the flare pass already ran in this frame. If either
            // render below ran the pass again, it would overwrite the sentinel.
            var sentinel = new Vector4(9, 9, 9, 9);
            flare.hollywoodFlaresMaterial.SetVector("_Threshhold", sentinel);
            Render(flare);
            Render(prism);
            Assert.Equal(sentinel, flare.hollywoodFlaresMaterial.GetVector("_Threshhold")); // once per frame
            // One frame later the per-frame guard is reset, so rendering the flare alone redraws
            // the pass and replaces the sentinel.
            HostGame.RunFor(HostGame.Frame);
            Render(flare); // a new frame without Prism: the native slot draws
            Assert.NotEqual(sentinel, flare.hollywoodFlaresMaterial.GetVector("_Threshhold"));
        });
        // Off the map the tunings let go of the raid's camera.
        Assert.True(Client.Logged(mark, "[Bloom] released 1 camera state(s)"));
        Assert.True(Client.Logged(mark, "[Flare] released 1 camera state(s)"));
    }

    // ── L5 NativeDecalRepairs ──

    [Fact]
    public void L5_NativeDecalsRenderedByOwnRendererAndToggledLive()
    {
        // The decal shader is declared with a deferred pass and main and bump texture slots before
        // the builder looks it up.
        Shader.HostDeclare(NativeDecalRepairs.ShaderName, 2000, new[] { "DEFERRED" }, ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture));
        var enabled = Setting<bool>("Decals (arena_equator)", "Enabled");
        Raid(Equator, () =>
        {
            // Five seconds of game time before the renderer is inspected.
            HostGame.RunFor(5f);
            var renderer = StaticDeferredDecalRenderer.Instance;
            Assert.NotNull(renderer);
            // Three decals are authored and one is deactivated, so two draw instances are expected
            // across all groups.
            Assert.Equal(2, renderer.GetDecalDrawInstancesArray().Sum(g => g.Count));
            With(enabled, false, () =>
            {
                HostGame.RunFor(1f);
                // Compared with == rather than Assert.Null because Unity's overloaded equality
                // treats a destroyed object as null.
                Assert.True(StaticDeferredDecalRenderer.Instance == null);
            });
        }, (Equator.ScriptsSceneName, _ =>
        {
            var material = new Material(Shader.Find(NativeDecalRepairs.ShaderName));
            material.SetTexture("_MainTex", new Texture2D(4, 4));
            for (int i = 0; i < 3; i++)
                new GameObject("Graffiti " + i).AddComponent<StaticDeferredDecal>()._material = material;
            GameObject.Find("Graffiti 2").SetActive(false);
        }));
        // The renderer is also gone after the raid ends with the setting back on.
        Assert.True(StaticDeferredDecalRenderer.Instance == null);
    }

    // ── L6 NativeMultiFlare ──

    private static string WriteFlarePackage(Action<JObject> edit = null)
    {
        // The package is written as real files under the plugin folder, keyed by map; callers
        // delete the folder in finally.
        string dir = Path.Combine(Client.PluginDir, "flares", Equator.Key);
        Directory.CreateDirectory(Path.Combine(dir, "textures"));
        // byte_count 16 matches this array's length, and sha256 is computed from the same array,
        // so an untouched package passes both checks.
        byte[] texels = new byte[16];
        File.WriteAllBytes(Path.Combine(dir, "textures", "lamp.bin"), texels);
        // All three batches refer to the single material "m"; the overlap batch adds
        // neighbour-search fields.
        JObject batch(string id) => new JObject { ["capacity"] = 64, ["material_id"] = id, ["blind_protection_alpha_factor"] = 1, ["blind_protection_size_factor"] = 1 };
        var overlap = batch("m");
        overlap["max_neighbor_count"] = 4; overlap["search_range"] = 1; overlap["max_scale_multiplier"] = 2;
        // One light in the Scripts scene at "FlareLamp", with cull distance 50 and total alpha
        // 0.8; its chain position (0, 2, 3) matches the object the scene builder places.
        var data = new JObject
        {
            ["schema_version"] = 1, ["map_key"] = Equator.Key,
            ["settings"] = new JObject { ["enabled"] = true, ["active_in_hierarchy"] = true, ["source_extra_scalar"] = 1.0,
                ["normal_batch"] = batch("m"), ["noise_batch"] = batch("m"), ["overlap_batch"] = overlap },
            ["atlas"] = new JObject { ["containers"] = new JArray(new JObject { ["name"] = "glow", ["rect"] = new JArray(0, 0, 1, 1) }) },
            ["textures"] = new JArray(new JObject { ["id"] = "t", ["file"] = "textures/lamp.bin", ["name"] = "lamp",
                ["sha256"] = Convert.ToHexString(SHA256.HashData(texels)), ["width"] = 4, ["height"] = 4, ["mip_count"] = 1,
                ["format"] = 25, ["byte_count"] = 16, ["linear"] = false, ["filter_mode"] = 1, ["wrap_u"] = 1, ["wrap_v"] = 1,
                ["wrap_w"] = 1, ["aniso_level"] = 1, ["mip_map_bias"] = 0 }),
            ["materials"] = new JArray(new JObject { ["id"] = "m", ["shader"] = "Custom/multiFlare", ["name"] = "flare", ["render_queue"] = 3000,
                ["keywords"] = new JArray(), ["floats"] = new JObject(), ["colors"] = new JObject(),
                ["textures"] = new JArray(new JObject { ["property"] = "_MainTex", ["texture_id"] = "t", ["scale"] = new JArray(1, 1), ["offset"] = new JArray(0, 0) }) }),
            ["lights"] = new JArray(new JObject { ["enabled"] = true, ["active_in_hierarchy"] = true, ["scene"] = Equator.ScriptsSceneName,
                ["hierarchy_path"] = "FlareLamp", ["cull_distance"] = 50, ["total_alpha"] = 0.8, ["total_scale"] = 1,
                ["transform_chain"] = new JArray(new JObject { ["position"] = new JArray(0, 2, 3), ["rotation"] = new JArray(0, 0, 0, 1), ["scale"] = new JArray(1, 1, 1) }),
                ["flares"] = new JArray(new JObject { ["scale"] = new JArray(1, 1), ["alpha"] = 1, ["color"] = new JArray(1, 1, 1, 1), ["flare_type"] = 0,
                    ["min_dist"] = 0, ["max_dist"] = 10, ["min_scale"] = 0.1, ["max_scale"] = 1, ["min_alpha"] = 0.1, ["max_alpha"] = 1, ["tex_id"] = 0 }) }),
        };
        // Lets the damaged-package theory change one field before the JSON is written.
        edit?.Invoke(data);
        File.WriteAllText(Path.Combine(dir, "flares.json"), data.ToString());
        return dir;
    }

    private static FlareLightData FlareLight()
    {
        // Takes the first MonoBehaviour on the runner object; if the object does not exist, Find
        // returns null and this line throws.
        var runner = GameObject.Find("ArenaMapPort MultiFlare").GetComponents<MonoBehaviour>()[0];
        // The first stored light is the package's only lamp.
        return Field<LightStorage>(runner, "_storage")._lights[0];
    }

    [Fact]
    public void L6_MultiFlarePackageBuildsLampFlaresWithLiveAlphaAndCulling()
    {
        Shader.HostDeclare("Custom/multiFlare", 3000, new[] { "FORWARD" }, ("_MainTex", ShaderPropertyType.Texture));
        string dir = WriteFlarePackage();
        try
        {
            int mark = Client.Mark;
            Raid(Equator, () =>
            {
                HostGame.RunFor(0.2f);
                Assert.True(Client.Logged(mark, "[MultiFlare] arena_equator enabled: sourceLights=1 activeLights=1 flares=1 boundOriginals=1"));
                Assert.Equal(0.4f, FlareLight().Alpha, 4); // 0.8 × NativeMultiFlareIntensity 0.5
                Assert.True(FlareLight().Enabled);
                // Moving the player to (0, 0, 500) puts it about 497 m from the lamp at (0, 2, 3),
                // well past 50 m.
                Client.Host.Player.transform.position = new Vector3(0f, 0f, 500f);
                HostGame.RunFor(0.1f);
                Assert.False(FlareLight().Enabled); // beyond the 50 m cull distance
            }, (Equator.ScriptsSceneName, _ => new GameObject("FlareLamp").transform.position = new Vector3(0, 2, 3)));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Each case corrupts one field (schema version 2, hash "00", cull distance 0), and the cause
    /// text must appear in the refusal log.
    /// </summary>
    [Theory]
    [InlineData("schema_version", "package identity")]
    [InlineData("sha256", "texture hash")]
    [InlineData("cull_distance", "invalid cull distance")]
    public void L6_DamagedFlarePackageIsRefusedWithItsCause(string field, string cause)
    {
        Shader.HostDeclare("Custom/multiFlare", 3000, new[] { "FORWARD" }, ("_MainTex", ShaderPropertyType.Texture));
        string dir = WriteFlarePackage(d =>
        {
            if (field == "schema_version") d["schema_version"] = 2;
            if (field == "sha256") d["textures"]![0]!["sha256"] = "00";
            if (field == "cull_distance") d["lights"]![0]!["cull_distance"] = 0;
        });
        try
        {
            int mark = Client.Mark;
            Raid(Equator, () => HostGame.RunFor(0.2f));
            Assert.True(Client.Logged(mark, "MultiFlare: " + cause));
            // A refused package must also never log its enabled line.
            Assert.False(Client.Logged(mark, "[MultiFlare] arena_equator enabled"));
        }
        finally { Directory.Delete(dir, true); }
    }

    // ── L7 camera-change repairs and the scope mask ──

    [Fact]
    public void L7_CameraRepairsAndScopeMaskOnPortedMapOnly()
    {
        Shader.HostDeclare("Hidden/ScopeMask", 2000, new[] { "FORWARD" });
        Shader.HostDeclare("CW FX/Collimator", 2000, new[] { "FORWARD" });
        // On Equator the raid camera gets a volumetric light renderer and a scope mask renderer
        // exists.
        Raid(Equator, () =>
        {
            Assert.NotNull(Client.Host.Camera.GetComponent<EFT.Settings.Graphics.VolumetricLightRenderer>());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<ScopeMaskRenderer>());
        });
        // One extra frame, because Unity's Destroy takes effect at the end of the frame.
        HostGame.RunFor(HostGame.Frame);
        Assert.True(UnityEngine.Object.FindObjectOfType<ScopeMaskRenderer>() == null);
        // A camera handed to the manager outside a raid must not receive the volumetric renderer.
        var menuCamera = new GameObject("Menu Cam").AddComponent<Camera>();
        CameraManager.Instance.SetCamera(menuCamera);
        Assert.Null(menuCamera.GetComponent<EFT.Settings.Graphics.VolumetricLightRenderer>());
        UnityEngine.Object.Destroy(menuCamera.gameObject);
    }

    // ── L8 EffectsController guards ──

    private static void HitEffects(EffectsController effects)
    {
        // Calls every guarded handler once; the caller passes only if none of them throws.
        effects.OnHealthBurnEyes(1f);
        effects.OnClientPlayerEffectsPauseEvent(true);
        // The accumulator is built with a null argument and still expected to accept an effect.
        new EffectsController.FlashAccumulator(null).AddEffect(1f);
        effects.OnHealthApplyDamage(10f);
        effects.OnPlayerDamaged(10f);
        effects.OnHealthDied();
    }

    [Fact]
    public void L8_EffectsControllerWithoutEffectsNoLongerThrowsOnPortedMap_OtherMapsUntouched()
    {
        // Inside a Bay5 raid the controller lives on the raid camera, which carries a
        // FrostbiteEffect.
        Raid(ArenaMapRegistry.Bay5, () =>
        {
            EffectsController effects = CameraManager.Instance.EffectsController;
            Assert.Same(Client.Host.Camera.gameObject, effects.gameObject);
            Assert.NotNull(effects.GetComponent<EFT.PostEffects.FrostbiteEffect>());
            HitEffects(effects);
        });
        // A bare controller outside any raid has no FrostbiteEffect and still throws on its first
        // handler.
        var menu = new GameObject("Menu effects").AddComponent<EffectsController>();
        Assert.Null(menu.GetComponent<EFT.PostEffects.FrostbiteEffect>());
        Assert.Throws<NullReferenceException>(() => menu.OnHealthBurnEyes(1f));
        UnityEngine.Object.Destroy(menu.gameObject);
    }

    // ── L9 lamp fill, hands highlight, shadow casters, roof shadows, distant shadow cache ──

    private static MeshRenderer ShadowProxy(string path, bool active)
    {
        // NewLight is reused only to build the path hierarchy; its Light is removed with
        // DestroyImmediate so the returned object no longer has one.
        var renderer = NewLight(path, LightType.Point, 0f).gameObject.AddComponent<MeshRenderer>();
        UnityEngine.Object.DestroyImmediate(renderer.GetComponent<Light>());
        renderer.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        // Shadow-only casting with the plain "shadow" shader, which each caller must declare
        // first.
        renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        renderer.sharedMaterials = new[] { new Material(Shader.Find("shadow")) };
        // The active flag sets activeSelf, which the Bay5 test expects to be switched on during
        // the raid.
        renderer.gameObject.SetActive(active);
        return renderer;
    }

    [Fact]
    public void L9_EquatorRoofShadowsRegisteredTwoSidedAndDistantShadowCacheInvalidated()
    {
        Shader.HostDeclare("shadow", 2000, new[] { "ShadowCaster" });
        // The two-sided shader has forward, deferred, meta and shadow-caster passes; the roof's
        // material must end up on it.
        Shader.HostDeclare("shadow_2sided", 2000, new[] { "FORWARD", "DEFERRED", "META", "ShadowCaster" });
        MeshRenderer roof = null;
        DistantShadow cache = null;
        int mark = Client.Mark;
        Raid(Equator, () =>
        {
            Assert.NotNull(roof.GetComponent<LODGroup>());
            Assert.Equal("shadow_2sided", roof.sharedMaterials[0].shader.name);
            Assert.True(Client.Logged(mark, "[DistantShadowCache] map=arena_equator"));
        }, (Equator.ScriptsSceneName, _ =>
        {
            // The roof stands at Equator's first distant-caster path and starts active.
            roof = ShadowProxy(Equator.DistantShadowCasterPaths[0], true);
            // The cache object gets a master camera of its own.
            cache = new GameObject("DistantShadow").AddComponent<DistantShadow>();
            cache.MasterCamera = new GameObject("Shadow Cam").AddComponent<Camera>();
        }));
    }

    [Fact]
    public void L9_HandsHighlightOfTheDonorRigScaledLiveAndRestoredOnUnload()
    {
        using IDisposable donor = NightWeatherMaterialTests.UseDonor(out WeatherRig.HarvestedRig rig);
        var tod = rig.Controller.TimeOfDayController;
        AmbientHighlight before = tod.AmbientHighlightScript;
        // A fresh highlight component replaces the rig's own until finally; it holds a
        // hands-stencil entry and a default entry, both 2 to 4.
        var highlight = tod.AmbientHighlightScript = rig.Root.AddComponent<AmbientHighlight>();
        var hands = new AmbientHighlight.HighlightSettings { StencilTypeToUse = AmbientHighlight.StencilType.Hands, HighlightMinMultiplier = 2f, HighlightMaxMultiplier = 4f };
        var world = new AmbientHighlight.HighlightSettings { HighlightMinMultiplier = 2f, HighlightMaxMultiplier = 4f };
        highlight._highlightSettings.AddRange(new[] { hands, world });
        var scale = Lighting<float>("HandsAmbientHighlightMultiplier");
        try
        {
            With(scale, 0.5f, () => Raid(Equator, () =>
            {
                HostGame.RunFor(1.5f);
                // At scale 0.5 the hands range becomes 2 × 0.5 = 1 and 4 × 0.5 = 2.
                Assert.Equal((1f, 2f), (hands.HighlightMinMultiplier, hands.HighlightMaxMultiplier));
                Assert.Equal((2f, 4f), (world.HighlightMinMultiplier, world.HighlightMaxMultiplier)); // only the hands stencil
                // The change is read back with no time advanced, so the new value must apply as
                // soon as it is set.
                scale.Value = 0.25f;
                // 0.5 is 2 × 0.25, scaled from the original 2 rather than from the already-scaled
                // 1, which would give 0.25.
                Assert.Equal(0.5f, hands.HighlightMinMultiplier);
            }));
            // After unload the hands range is back at 2 to 4.
            Assert.Equal((2f, 4f), (hands.HighlightMinMultiplier, hands.HighlightMaxMultiplier));
        }
        finally { tod.AmbientHighlightScript = before; UnityEngine.Object.Destroy(highlight); }
    }

    [Fact]
    public void L9_Bay5ShadowCasterProxiesRestored()
    {
        Shader.HostDeclare("shadow", 2000, new[] { "ShadowCaster" });
        var bay5 = ArenaMapRegistry.Bay5;
        MeshRenderer proxy = null;
        // The proxy is authored inactive, so being active during the raid shows it was re-enabled.
        Raid(bay5, () => Assert.True(proxy.gameObject.activeSelf), (bay5.ScriptsSceneName, _ =>
        {
            proxy = ShadowProxy(bay5.RestoredShadowCasterRoots[0] + "/Shadow_LOD0", false);
            var root = proxy.transform.parent;
            // The restored root's LODGroup lists the proxy as its only LOD0 renderer.
            root.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { proxy }) });
        }));
    }

    [Fact]
    public void L9_AirPitLampFillCopiesTheTemplateIntoEveryCell()
    {
        var airpit = ArenaMapRegistry.AirPit;
        var fill = airpit.LampFill;
        Transform template = null;
        Raid(airpit, () =>
        {
            // Copies are looked up by their generated names among the template's siblings, one per
            // fill cell.
            var copies = Enumerable.Range(0, fill.Count).Select(i => template.parent.Find(ArenaLampFillDescriptor.CloneName(template.name, i))).ToArray();
            Assert.All(copies, c => Assert.NotNull(c));
            // Index 1 must sit at cell (1) on the grid at the fill's height.
            Assert.Equal(new Vector3(fill.CellX(1), fill.Y, fill.CellZ(1)), copies[1].position);
        }, ("Arena_Airpit_Light", _ => template = NewLight(fill.TemplatePath, LightType.Point, 1f).transform));
    }

    // ── L10 developer diagnostics ──

    [Fact]
    public void L10_DeveloperDiagnosticsLogSceneLoadsProbesAndHotkeys()
    {
        using IDisposable donor = NightWeatherMaterialTests.UseDonor(out _);
        // Diagnostics mode is switched off again in finally, even if an assertion fails.
        DeveloperMode(true);
        try
        {
            // Installed as Plugin.Awake does with DeveloperMode on.
            SceneDiagnostics.Install();
            LightingDiagnosticProbe.Install();
            DaytimeVisualsProbe.Install();
            LightCullingProbe.Install();
            SceneInspector.Install();
            int mark = Client.Mark;
            Raid(Equator, () =>
            {
                // Eight seconds of game time before the first key press.
                HostGame.RunFor(8f);
                Press(KeyCode.F7);
                HostGame.RunFor(2f);
                Press(KeyCode.F10);
            }, (Equator.ScriptsSceneName, _ => NewLight("Lamps/Lamp", LightType.Point, 2f).gameObject.AddComponent<CullingLightObject>()));
            Assert.True(Client.Logged(mark, "[Scene] loaded 'Arena_Equator_Scripts'"));
            // The whole block, through the donor rig's weather and the sampled materials.
            Assert.Contains(Client.Since(mark), l => l.StartsWith("[Diag] ====") && l.Contains("  weather: fog=0.00") && l.Contains("-- sample materials --"));
            Assert.False(Client.Logged(mark, "[Diag] probe threw"));
            Assert.True(Client.Logged(mark, "[DaytimeVisualsProbe]"));
            Assert.True(Client.Logged(mark, "[LightProbe]"));
            Assert.True(Client.Logged(mark, "[Inspector] inspection="));
        }
        finally { DeveloperMode(false); }
    }

    /// <summary>
    /// The key is held for two frames and then released with one more frame before the next step.
    /// </summary>
    private static void Press(KeyCode key)
    {
        HostInput.Press(key);
        HostGame.RunFor(HostGame.Frame * 2);
        HostInput.Release(key);
        HostGame.RunFor(HostGame.Frame);
    }
}
