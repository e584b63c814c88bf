/*
 * Drives the client plugin through hosted raids and menu frames to check night neon, lighting
 * profiles, donor weather rigs, fixed hours, shader rebinding, native water and dust, and arena
 * border and collider repairs, plus table tests of the pure policy helpers. Each raid test builds
 * content into named scenes through the Raid helper, advances the engine with HostGame.RunFor,
 * asserts on scene objects, settings and the log, and then checks teardown once the using block
 * has ended the raid. Config entries are read from Plugin.Instance.Settings and put back in
 * finally blocks or disposers, so later tests in the shared "client" collection find the values
 * they expect. The Bowl sidecar is written at module load, before any raid, and E7 deletes it.
 */
using ArenaMapPort.Hosting;
using ArenaMapPort.Shared;
using BepInEx.Logging;
using EFT;
using EFT.CameraControl;
using EFT.Game.Spawning;
using JsonType;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace ArenaMapPort.Client.Tests;

/// <summary>Equator night, weather and materials: jobs E1–E4 and E7–E9.</summary>
[Collection("client")]
public class NightWeatherMaterialTests
{
    /// <summary>
    /// A raid as the host starts it (HostGame.StartRaid), with the menu's time choice in the raid
    /// settings and the location on the local game, as the game hands them to InitWeather.
    /// </summary>
    private sealed class Raid : IDisposable
    {
        /// <summary>
        /// Copied from the host once StartRaid returns, so they stay readable inside the using
        /// block; EndRaid on dispose does not clear these fields.
        /// </summary>
        public readonly ArenaMapDescriptor Map;
        public readonly BaseLocalGame<EftGamePlayerOwner> Game;
        public readonly Player Player;
        public readonly Camera Camera;

        /// <summary>
        /// Each content pair names a scene and a callback that builds objects into it when the raid
        /// loads that scene; the map, time choice and content all go to StartRaid in one call.
        /// </summary>
        public Raid(ArenaMapDescriptor map, EDateTime when, params (string Scene, Action<Scene> Build)[] content)
        {
            HostGame host = Client.Host;
            Map = map;
            host.StartRaid(map, when, content);
            Game = host.Game;
            Player = host.Player;
            Camera = host.Camera;
        }

        /// <summary>
        /// Ending the raid unloads its scenes, which is what the teardown assertions after each
        /// using block depend on.
        /// </summary>
        public void Dispose() => Client.Host.EndRaid();
    }

    private static GameObject? Find(string name) => GameObject.Find(name);

    /// <summary>
    /// Picks the first scene of the map that is not its scripts scene; First throws if the map
    /// lists no other scene.
    /// </summary>
    private static string Geometry(ArenaMapDescriptor map) => map.AllSceneNames.First(n => n != map.ScriptsSceneName);

    /// <summary>
    /// Prefix on shader names that the rebind in E7 is expected to replace with the real shader
    /// whose name follows it.
    /// </summary>
    private const string Standin = "Hidden/ArenaMapPort/";
    private const string BowlSidecarMaterial = "e19_bowl_twosided";

    /// <summary>
    /// The Bowl shader sidecar is read once per map and process, at the map's first raid: it is
    /// written beside the plugin before the plugin starts (E7 deletes it).
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void WriteBowlSidecar()
        => File.WriteAllText(System.IO.Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "material-shaders.arena_bowl.json"),
            "{\"" + BowlSidecarMaterial + "\": {\"shader\": \"p0/Reflective/Bumped Specular_TwoSided\", \"renderQueue\": 2450, \"keywords\": [\"_E19\"]}, \"skipped\": 3}");

    // ── E1 ──

    [Fact]
    public void E1_EquatorMidnightBuildsTheNeonFamilyAndUnloadTearsItDown()
    {
        _ = Client.Host;
        Shader.HostDeclare("Hidden/GlobalFog", 2000, new[] { "FORWARD" });
        Shader.HostDeclare("Sandbox/VolumetricLight", 3000, new[] { "FORWARD" });
        var postFx = (BepInEx.Configuration.ConfigEntry<bool>)Plugin.Instance.Settings["Night neon (arena_equator)", "PostFx"];
        // The airdrop crate bundle in the game's bundles folder.
        EFT.Settings.PostFx.GradingPostFX grading = null;
        // The raid runs inside the crate bundle scope because the mist banks counted below are
        // built from that bundle's smoke effect.
        Client.WithGameBundle(ExfilSignals.CrateBundle, Client.CrateBundle, () =>
        {
            // PAST on Equator is the midnight case; the lighting scene gets the authored chemlight
            // hierarchy from AuthorChemlight.
            using (var raid = new Raid(ArenaMapRegistry.Equator, EDateTime.PAST, ("Arena_Equator_Lighting", AuthorChemlight)))
            {
                grading = raid.Camera.GetComponent<EFT.Settings.PostFx.GradingPostFX>();
                HostGame.RunFor(0.5f);
                Assert.True(EquatorNightNeon.IsActive);
                var fixtures = ArenaMapRegistry.Equator.NeonFixtures;
                // One haze volume per neon fixture, counted over the whole scene.
                Assert.Equal(fixtures.Length, UnityEngine.Object.FindObjectsOfType<VolumetricLight>().Length); // haze volumes
                var banks = Find("ArenaMapPort_NightNeon")!.GetComponentsInChildren<ParticleSystem>().Where(p => p.name.EndsWith("_mist")).ToArray();
                // Only fixtures whose Bottom is at most 1 get a mist bank; e.g. with four
                // fixtures, two at Bottom 0.5 and two at 3, two banks are expected.
                Assert.Equal(fixtures.Count(f => f.Bottom <= 1f), banks.Length); // smoke banks from the crate's Flare_Smoke
                Assert.All(banks, b => Assert.True(b.isPlaying));
                Assert.Equal(EFT.Settings.PostFx.CC_Vintage.Filter.Chillwave, grading.Applied.ColorFilterType.Value);
                // Turning PostFx off mid-raid must undo the Chillwave grading at once, while the
                // neon hierarchy itself stays up.
                postFx.Value = false;
                HostGame.RunFor(0.2f);
                Assert.Equal(EFT.Settings.PostFx.CC_Vintage.Filter.None, grading.Applied.ColorFilterType.Value); // the saved look again
                // PostFx is switched back on before any assertion can fail, so the shared setting
                // is not left off.
                postFx.Value = true;
                Assert.NotNull(Find("ArenaMapPort_NightNeon"));
                Light light = Find("south-sign-left_light")!.GetComponent<Light>();
                Assert.Equal(LightType.Spot, light.type);
                Assert.True(light.intensity > 0f);
                Material strip = Find("south-sign-left_strip")!.GetComponent<MeshRenderer>().sharedMaterial;
                // A red channel above 1 means HDR emission, not an ordinary colour.
                Assert.True(strip.GetColor("_EmissionColor").r > 1f);
                Assert.NotNull(Find("ArenaMapPort_NightAccents"));
                // Each night accent is expected to contribute two children, so half the child
                // count equals the accent count.
                Assert.Equal(ArenaMapRegistry.Equator.NightAccents.Length, Find("ArenaMapPort_NightAccents")!.transform.childCount / 2);
                Assert.NotNull(Client.Host.App.LoadedWorld);
            }
            // After the using block ends the raid, the neon root, the active flag and the grading
            // must all be gone or back to None.
            Assert.Null(Find("ArenaMapPort_NightNeon"));
            Assert.False(EquatorNightNeon.IsActive);
            Assert.Equal(EFT.Settings.PostFx.CC_Vintage.Filter.None, grading.Applied.ColorFilterType.Value);
        });
    }

    /// <summary>
    /// Builds SBG_Arena_Equator_Light/OO/LIGHT/glowstick_yellow/chemlight_LOD0 with a one-triangle
    /// mesh and a Standard material named chemlight_yellow.
    /// </summary>
    private static void AuthorChemlight(Scene lighting)
    {
        var root = new GameObject("SBG_Arena_Equator_Light");
        var chem = new GameObject("chemlight_LOD0");
        chem.transform.SetParent(Nest(root, "OO/LIGHT/glowstick_yellow"), false);
        chem.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "chemlight", vertices = new[] { Vector3.zero, Vector3.up, Vector3.right } };
        chem.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "chemlight_yellow" };
    }

    /// <summary>
    /// Creates a fresh child for every slash-separated segment, even where one of that name already
    /// exists, and returns the deepest one.
    /// </summary>
    private static Transform Nest(GameObject root, string path)
    {
        Transform at = root.transform;
        foreach (string part in path.Split('/'))
        {
            var child = new GameObject(part);
            child.transform.SetParent(at, false);
            at = child.transform;
        }
        return at;
    }

    [Fact]
    public void E1_NoonAndOtherMapsLeaveTheNeonOff()
    {
        _ = Client.Host;
        // CURR on Equator is the noon case: the fixed hour becomes 12 and the neon is never built.
        using (new Raid(ArenaMapRegistry.Equator, EDateTime.CURR))
        {
            HostGame.RunFor(0.3f);
            Assert.Equal(12, TimeOfDayRepairs.ActiveFixedHour);
            Assert.False(EquatorNightNeon.IsActive);
            Assert.Null(Find("ArenaMapPort_NightNeon"));
        }
    }

    [Theory]
    [InlineData(true, "arena_equator", 0, true)]
    [InlineData(false, "arena_equator", 0, false)]
    [InlineData(true, "arena_equator", 12, false)]
    [InlineData(true, "arena_equator", null, false)]
    [InlineData(true, "arena_bay5", 0, false)]
    public void ArenaNeonPolicy_ActiveOnlyForEnabledEquatorAtTheNightHour(bool enabled, string map, int? hour, bool active)
    {
        // Rows: only the enabled Equator at hour 0 is active; disabled, hour 12, no fixed hour and
        // another map are all inactive.
        Assert.Equal(active, ArenaNeonPolicy.IsActive(enabled, map, hour));
        // Rain is requested exactly when the neon is active and the rain flag is true; with the
        // flag false it is never requested.
        Assert.Equal(active, ArenaNeonPolicy.RequestsRain(enabled, true, map, hour));
        Assert.False(ArenaNeonPolicy.RequestsRain(enabled, false, map, hour));
        // The wet floor only ever raises gloss toward 2.2, and only while active.
        Assert.Equal(active ? 1.6f : 1f, ArenaNeonPolicy.WetFloorSmoothness(enabled, map, hour, 1f, 0.5f), 3);
        Assert.Equal(3f, ArenaNeonPolicy.WetFloorSmoothness(enabled, map, hour, 3f, 1f));
    }

    [Theory]
    [InlineData(42.5f, 0.5f, 0f)]
    [InlineData(25f, 1f, 0.5f)]
    [InlineData(float.NaN, 0f, 0f)]
    public void ArenaNeonPolicy_DistanceFades(float distance, float fade, float accentFade)
    {
        // Expected values: at 25 the neon fades to 1 and accents to 0.5; at 42.5 the neon fades to
        // 0.5 and accents to 0; NaN gives 0 for both.
        Assert.Equal(fade, ArenaNeonPolicy.DistanceFade(distance), 4);
        Assert.Equal(accentFade, ArenaNeonPolicy.AccentDistanceFade(distance), 4);
    }

    [Theory]
    [InlineData("Parking_ASPHALT", true)]
    [InlineData("wall_03", false)]
    public void ArenaNeonPolicy_FloorRendererNames(string? name, bool floor)
        => Assert.Equal(floor, ArenaNeonPolicy.IsFloorRenderer(name!));

    [Fact]
    public void NeonFlicker_SteadyWithoutSeedOrEarlyAndBoundedByStrength()
    {
        // The flicker stays at a steady 1 when the seed is 0, before t = 4 (3.9 here), for a NaN
        // time, or when either of the last two arguments is 0.
        Assert.Equal(1f, ArenaNeonFlicker.Evaluate(100, 0, 1f, 1f));
        Assert.Equal(1f, ArenaNeonFlicker.Evaluate(3.9, 47, 1f, 1f));
        Assert.Equal(1f, ArenaNeonFlicker.Evaluate(double.NaN, 47, 1f, 1f));
        Assert.Equal(1f, ArenaNeonFlicker.Evaluate(100, 47, 0f, 1f));
        Assert.Equal(1f, ArenaNeonFlicker.Evaluate(100, 47, 1f, 0f));
        float min = 1f, minHalf = 1f;
        // Samples every 5 ms from t = 4 to 200: each value must repeat for the same inputs and
        // stay within 0 to 1.
        for (double t = 4; t < 200; t += 0.005)
        {
            float full = ArenaNeonFlicker.Evaluate(t, 47, 1f, 1f);
            Assert.Equal(full, ArenaNeonFlicker.Evaluate(t, 47, 1f, 1f));
            Assert.InRange(full, 0f, 1f);
            min = Math.Min(min, full);
            minHalf = Math.Min(minHalf, ArenaNeonFlicker.Evaluate(t, 47, 0.4f, 1f));
        }
        // At strength 1 the dips reach below 0.05, and at strength 0.4 the lowest value stays
        // between 0.6 and 0.7, which fits a floor of 1 − 0.4.
        Assert.True(min < 0.05f, "a full-strength fault reaches a blackout");
        Assert.InRange(minHalf, 0.6f - 1e-4f, 0.7f);
    }

    // ── E2 ──

    [Fact]
    public void E2_LoadMapAndDataPicksTheProfileAndValuesReadThroughIt()
    {
        _ = Client.Host;
        // PAST selects the Night profile, so the ambient entry resolves to the Night section and
        // reads 4.
        using (new Raid(ArenaMapRegistry.Equator, EDateTime.PAST))
        {
            var ambient = WeatherRig.AmbientIntensityEntry(ArenaMapRegistry.Equator)!;
            Assert.Equal(EquatorProfile.Night, EquatorProfiles.Current);
            Assert.Equal("Lighting (arena_equator Night)", ambient.Definition.Section);
            Assert.Equal(4f, EquatorProfiles.Value(ambient));
        }
        // Ending the raid clears the profile, and Bay5 never takes one, whatever time is chosen.
        Assert.Equal(EquatorProfile.None, EquatorProfiles.Current);
        using (new Raid(ArenaMapRegistry.Equator, EDateTime.CURR))
        {
            Assert.Equal(EquatorProfile.Day, EquatorProfiles.Current);
            Assert.Equal("Lighting (arena_equator Day)", WeatherRig.AmbientIntensityEntry(ArenaMapRegistry.Equator)!.Definition.Section);
        }
        using (new Raid(ArenaMapRegistry.Bay5, EDateTime.PAST))
            Assert.Equal(EquatorProfile.None, EquatorProfiles.Current);
    }

    [Fact]
    public void EquatorProfileDefaults_StoredTextWinsAndConvertsToTheEntryType()
    {
        // Stored text overrides the default passed in; an unknown key returns that default
        // unchanged, e.g. 7 stays 7.
        Assert.Equal(0.8f, EquatorProfileDefaults.NightEffect("FlickerStrength", 0.1f));
        Assert.Equal(3f, EquatorProfileDefaults.NightEffect("FlickerFrequency", 1f));
        Assert.Equal(new Color(1f, 0.023529412f, 0.29803923f, 1f), EquatorProfileDefaults.NightEffect("MagentaColor", Color.black));
        Assert.Equal(7, EquatorProfileDefaults.NightEffect("NotAKey", 7));
        // Every appearance key converts to the type its bound entry has.
        foreach (var pair in Plugin.Instance.Settings)
            if (EquatorProfileDefaults.Appearance.TryGetValue(pair.Key.Section + "/" + pair.Key.Key, out string? text))
                Assert.IsType(pair.Value.SettingType, BepInEx.Configuration.TomlTypeConverter.ConvertToValue(text, pair.Value.SettingType));
    }

    // ── E3 ──

    private const string Donor = "E19Donor_Scripts";

    /// <summary>
    /// A built-in scene with a full "Weather" rig (sky, controller with wind, rain and clouds, the
    /// time-of-day ambient script). Equator's Donor setting points at it until disposed, as a player
    /// may set it, so other tests keep the rig state they find. The harvest runs in the menu while no
    /// raid singleton exists (WeatherRig's preflight).
    /// </summary>
    internal static IDisposable UseDonor(out WeatherRig.HarvestedRig rig)
    {
        // Builds the donor scene's Weather object: sky, controller with wind, rain with an
        // authored puddle level of 0.9, clouds, and an ambient light script on the time-of-day
        // controller.
        SceneContent.Register(Donor, _ =>
        {
            var weather = new GameObject("Weather");
            new GameObject("Sky").AddComponent<TOD_Sky>().transform.SetParent(weather.transform, false);
            var controller = weather.AddComponent<EFT.Weather.WeatherController>();
            controller.WindController = weather.AddComponent<EFT.Weather.WindController>();
            controller.RainController = weather.AddComponent<RainController>();
            controller.RainController.PuddleWaterLevel = new Vector2(0f, 0.9f);
            controller.CloudController = weather.AddComponent<EFT.Rendering.Clouds.CloudController>();
            controller.TimeOfDayController.AmbientLightScript = weather.AddComponent<AmbientLight>();
        });
        // Points Equator's Donor setting at the scene; the old value is kept so the Undo below can
        // put it back.
        var donor = (BepInEx.Configuration.ConfigEntry<string>)Plugin.Instance.Settings["Lighting (arena_equator)", "Donor"];
        string before = donor.Value;
        donor.Value = Donor;
        // Advances menu frames until a harvest result for the donor appears, giving up after 600
        // frames.
        for (int i = 0; i < 600 && WeatherRig.LastHarvestResult(Donor) == null; i++) EngineLoop.RunFrame(HostGame.Frame);
        // On timeout the failure message carries the WeatherRig log lines that mention the donor.
        rig = WeatherRig.LastHarvestResult(Donor) ?? throw new Xunit.Sdk.XunitException("the donor rig was not harvested in the menu: "
            + string.Join(" | ", Client.Since(0).Where(l => l.Contains("[WeatherRig] '" + Donor))));
        // Disposing restores the previous Donor value and unregisters the scene, in that order.
        return new Undo(() => { donor.Value = before; SceneContent.Unregister(Donor); });
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    [Fact]
    public void E3_DonorRigHarvestedActivatedOnScriptsLoadWithLevelSettingsAndAmbientScaling()
    {
        _ = Client.Host;
        using IDisposable donor = UseDonor(out WeatherRig.HarvestedRig rig);
        Assert.Equal(WeatherRig.RigKind.Full, rig.Kind);
        // The harvested rig waits inactive in the menu until a raid on its map activates it.
        Assert.False(rig.Root.activeSelf);
        // A LevelSettings object in the scripts scene gives the rig somewhere to copy the donor's
        // sky colour and ambient intensity.
        using (new Raid(ArenaMapRegistry.Equator, EDateTime.CURR,
            (ArenaMapRegistry.Equator.ScriptsSceneName, _ => new GameObject("LevelSettings").AddComponent<LevelSettings>())))
        {
            Assert.True(WeatherRig.IsActiveForCurrentMap());
            Assert.True(rig.Root.activeSelf);
            // The donor's controller must become the raid's weather singleton.
            Assert.Same(rig.Controller, EFT.Weather.WeatherController.Instance);
            LevelSettings settings = Comfort.Common.Singleton<LevelSettings>.Instance;
            WeatherRig.GetDonorAmbient(out Color sky, out _, out float intensity);
            Assert.Equal(sky, settings.SkyColor);
            Assert.Equal(intensity, settings.AmbientIntensity);
            // The ambient harmonics reach the map's AmbientLight scaled by the map's setting.
            var ambient = new GameObject("ambient").AddComponent<AmbientLight>();
            var sh = new UnityEngine.Rendering.SphericalHarmonicsL2();
            sh[0, 0] = 1f;
            ambient.SetSH(sh);
            // AmbientLight keeps the harmonics in the private _sh field, read here by reflection
            // after SetSH.
            var stored = (UnityEngine.Rendering.SphericalHarmonicsL2)HarmonyLib.AccessTools.Field(typeof(AmbientLight), "_sh").GetValue(ambient)!;
            // The stored coefficient must equal the map's ambient intensity, i.e. 1 × the setting;
            // the NotEqual check holds only while that setting is not 1.
            Assert.Equal(WeatherRig.AmbientIntensityForCurrentMap(), stored[0, 0], 4);
            Assert.NotEqual(1f, stored[0, 0]);
            UnityEngine.Object.Destroy(ambient.gameObject);
        }
        // Ending the raid deactivates the rig again and it stops counting as active for the map.
        Assert.False(rig.Root.activeSelf);
        Assert.False(WeatherRig.IsActiveForCurrentMap());
    }

    // ── E4 ──

    [Fact]
    public void E4_FixedHoursThroughInitWeatherAndTheRaidStartWeatherGuards()
    {
        _ = Client.Host;
        using IDisposable donor = UseDonor(out WeatherRig.HarvestedRig rig);
        int mark = Client.Mark;
        using (var raid = new Raid(ArenaMapRegistry.Equator, EDateTime.PAST))
        {
            // PAST gives fixed hour 0, the game's own clock at hour 0, and a time that is not
            // random.
            Assert.Equal(0, TimeOfDayRepairs.ActiveFixedHour);
            Assert.Equal(0, raid.Game.CurrentDateTime.Hour);
            Assert.False(raid.Game.AppliedTimeAndWeather.IsRandomTime);
            // EnsureEnvironmentPrefix on Player.Init: the environment singletons exist.
            Assert.NotNull(EnvironmentManagerBase.Instance);
            Assert.NotNull(CullingManager.Instance);
            // The rig's puddle level is put back to its authored value; the camera without screen
            // drops keeps the rain on its own camera (RainControllerCameraGuard).
            Assert.Equal(0.9f, rig.Controller.RainController.PuddleWaterLevel.y);
            rig.Controller.RainController.CameraChanged();
            // After CameraChanged the rain controller's private _camera must be the raid camera's
            // transform.
            Assert.Same(raid.Camera.transform, HarmonyLib.AccessTools.Field(typeof(RainController), "_camera").GetValue(rig.Controller.RainController));
            // Searched from the start of the log, because the message appears only once per
            // session and may come from an earlier test.
            Assert.True(Client.Logged(0, "camera has no RainScreenDrops")); // logged once per session
            // RainWetnessRepairs: with RainOff the wet renderer is dried on every SetWetting.
            var wet = rig.Root.AddComponent<EFT.Weather.WetRenderer>();
            rig.Controller.RainController._wetRenderer = wet;
            // The summer rain state is read from the controller's private _state field so
            // SetWetting can be called on it directly.
            var state = (RainController.AbstractStateSummer)HarmonyLib.AccessTools.Field(typeof(RainController), "_state").GetValue(rig.Controller.RainController)!;
            var rainOff = (BepInEx.Configuration.ConfigEntry<bool>)Plugin.Instance.Settings[new BepInEx.Configuration.ConfigDefinition("LightingLab (arena_equator Night)", "RainOff")];
            // With RainOff false, wetting raises the wet renderer's intensity above 0; once it is
            // set true, the same call leaves it at 0.
            state.SetWetting(1f, 1f, new Vector2(0f, 0.9f), 1f);
            Assert.True(wet.Intensity > 0f);
            rainOff.Value = true;
            try
            {
                state.SetWetting(1f, 1f, new Vector2(0f, 0.9f), 1f);
                Assert.Equal(0f, wet.Intensity);
            }
            finally { rainOff.Value = false; rig.Controller.RainController._wetRenderer = null; UnityEngine.Object.Destroy(wet); }
        }
        using (new Raid(ArenaMapRegistry.Bay5, EDateTime.PAST))
            Assert.Null(TimeOfDayRepairs.ActiveFixedHour);
    }

    // ── E7 ──

    [Fact]
    public void E7_ShaderRebindRestoresSidecarQueueKeywordsAndUsesTheBowlStandin()
    {
        _ = Client.Host;
        // The real two-sided shader carries queue 2450, the same queue the sidecar asks for.
        Shader target = Shader.HostDeclare(ShaderStandinPolicy.TwoSidedClothShader, 2450, new[] { "FORWARD" });
        Shader exact = Shader.HostDeclare("Custom/E19Exact", 2000, new[] { "FORWARD" });
        // Named like the sidecar entry, so its shader, queue and keywords come from the sidecar
        // rather than from the prefixed shader name.
        Material twoSided = new(Shader.HostDeclare(Standin + ShaderStandinPolicy.TwoSidedReflectiveShader, 2000, new[] { "FORWARD" })) { name = BowlSidecarMaterial };
        // No sidecar entry: it must rebind to the shader named after the prefix.
        Material plain = new(Shader.HostDeclare(Standin + "Custom/E19Exact", 2000, new[] { "FORWARD" })) { name = "e19_plain" };
        // Nothing named Custom/E19Missing is declared, so this one must stay on its prefixed
        // shader and log an error.
        Material missing = new(Shader.HostDeclare(Standin + "Custom/E19Missing", 2000, new[] { "FORWARD" })) { name = "e19_missing" };
        // A layered ground material (VertexGroundDiffuseRepairs) and a deferred-decal projector (DecalRepairs).
        (string, UnityEngine.Rendering.ShaderPropertyType)[] layers = { ("_Color0", UnityEngine.Rendering.ShaderPropertyType.Color),
            ("_Color1", UnityEngine.Rendering.ShaderPropertyType.Color), ("_Color2", UnityEngine.Rendering.ShaderPropertyType.Color) };
        Shader.HostDeclare("Custom/Vert Paint Shader Solid", 2000, new[] { "FORWARD" }, layers);
        Material ground = new(Shader.HostDeclare(Standin + "Custom/Vert Paint Shader Solid", 2000, new[] { "FORWARD" }, layers)) { name = "e19_ground" };
        Color tint = new(0.2f, 0.3f, 0.1f, 0.5f);
        foreach (var (layer, _) in layers) ground.SetColor(layer, tint);
        var decal = new Material(Shader.HostDeclare("Decal/Water Deferred Decal", 2000, new[] { "DEFERRED" }));
        MeshRenderer? projector = null;
        var diffuse = (BepInEx.Configuration.ConfigEntry<float>)Plugin.Instance.Settings["Lighting (arena_bowl)", "VertexGroundDiffuseMultiplier"];
        var hideDecals = (BepInEx.Configuration.ConfigEntry<bool>)Plugin.Instance.Settings["Decals", "HideProjectorDecals"];
        // A multiplier of 2 doubles the RGB of every ground layer colour: 0.2, 0.3, 0.1 become
        // 0.4, 0.6, 0.2.
        diffuse.Value = 2f;
        hideDecals.Value = true;
        try
        {
            using (new Raid(ArenaMapRegistry.Bowl, EDateTime.CURR, (Geometry(ArenaMapRegistry.Bowl), _ =>
            {
                new GameObject("e19_props").AddComponent<MeshRenderer>().sharedMaterials = new[] { twoSided, plain, missing, ground };
                projector = new GameObject("e19_decal").AddComponent<MeshRenderer>();
                projector.sharedMaterial = decal;
            })))
            {
                int mark = Client.Mark;
                // Runs 4.5 seconds so the rebind, the ground colour change and the decal hiding
                // all take place before the checks.
                HostGame.RunFor(4.5f);
                Assert.Equal(new Color(0.4f, 0.6f, 0.2f, 0.5f), ground.GetColor("_Color2")); // RGB × 2, alpha kept
                // HideProjectorDecals switched the decal projector off.
                Assert.False(projector!.enabled);
                Assert.Same(target, twoSided.shader);
                Assert.Equal(2450, twoSided.renderQueue);
                Assert.Equal(new[] { "_E19" }, twoSided.shaderKeywords);
                Assert.Same(exact, plain.shader);
                Assert.Equal(Standin + "Custom/E19Missing", missing.shader.name);
                Assert.True(Client.Logged(mark, "unresolved: 'Custom/E19Missing'", LogLevel.Error));
            }
        }
        finally
        {
            diffuse.Value = 1f;
            hideDecals.Value = false;
            // Deletes the sidecar written at module load, after the raid ends, together with
            // resetting both settings.
            File.Delete(Path.Combine(Client.PluginDir, "material-shaders.arena_bowl.json"));
        }
        // Once the map unloads, the ground layers are back to the authored tint.
        Assert.Equal(tint, ground.GetColor("_Color0")); // restored on unload
    }

    [Theory]
    [InlineData("arena_bowl", "p0/Reflective/Bumped Specular_TwoSided", "Legacy Shaders/Transparent/Cutout/Bumped Diffuse 2 side")]
    [InlineData("arena_airpit", "Cloth/ClothShader_backface", "Legacy Shaders/Transparent/Cutout/Bumped Diffuse 2 side")]
    [InlineData("arena_bay5", "Cloth/ClothShader_backface", "p0/Cutout/Bumped Diffuse")]
    [InlineData("arena_bay5", "p0/Reflective/Bumped Specular SMap Baked", "p0/Reflective/Bumped Specular SMap")]
    [InlineData("arena_bowl", "Cloth/ClothShader", null)]
    [InlineData("arena_equator", "Cloth/ClothShader", null)]
    [InlineData("arena_bay5", "", null)]
    public void ShaderStandinPolicy_FallbackOnlyThroughTheMapsAllowlist(string map, string original, string? fallback)
    {
        // TryGetFallback returns true only for a pair on the map's list, and gives an empty name
        // otherwise; unlisted shaders and an empty name get nothing.
        Assert.Equal(fallback != null, ShaderStandinPolicy.TryGetFallback(map, original, out string name));
        Assert.Equal(fallback ?? "", name);
    }

    [Theory]
    [InlineData("arena_airpit", 2000, 3000, -1)]
    [InlineData("arena_airpit", 2000, 2000, 2000)]
    [InlineData("arena_airpit", 2450, 3000, 2450)]
    [InlineData("arena_bay5", 2000, 3000, 2000)]
    public void ShaderStandinPolicy_GeometryQueueDefersToTheShaderOnlyOnAirPit(string map, int recorded, int shaderDefault, int queue)
        => Assert.Equal(queue, ShaderStandinPolicy.EffectiveRenderQueue(map, recorded, shaderDefault));

    [Theory]
    [InlineData("arena_bay5", true, false, false, true)]
    [InlineData("arena_bay5", false, true, true, false)]
    [InlineData("arena_airpit", false, true, false, true)]
    [InlineData("arena_bowl", false, false, true, true)]
    [InlineData("arena_equator", true, true, true, false)]
    public void ShaderStandinPolicy_EachMapReadsOnlyItsOwnSwitch(string map, bool bay5, bool airPit, bool bowl, bool active)
        => Assert.Equal(active, ShaderStandinPolicy.FallbacksActive(map, bay5, airPit, bowl));

    // ── E8 ──

    [Fact]
    public void E8_NativeWaterFromThePackageAndTheSeaPlaceholder()
    {
        _ = Client.Host;
        Shader.HostDeclare("Hidden/WaterForSSR", 2000, new[] { "FORWARD" });
        // Writes the water package first, so it exists when the raid loads the map.
        string dir = WriteWaterPackage(out _);
        MeshRenderer? sea = null, harbor = null;
        try
        {
            using (new Raid(ArenaMapRegistry.Bay5, EDateTime.CURR, (Geometry(ArenaMapRegistry.Bay5), _ =>
            {
                var root = new GameObject("E19_Water");
                // Layer 4 on the harbor and the sea; the harbor's path E19_Water/Harbor matches
                // the package's hierarchy_path.
                var water = new GameObject("Harbor") { layer = 4 };
                water.transform.SetParent(root.transform, false);
                water.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "harbor", vertices = new[] { Vector3.zero, Vector3.forward, Vector3.right } };
                harbor = water.AddComponent<MeshRenderer>();
                harbor.sharedMaterial = new Material(Shader.Find("Standard")) { name = "harbor_placeholder" };
                sea = new GameObject("E19_Sea") { layer = 4 }.AddComponent<MeshRenderer>();
                // The sea starts with no materials at all.
                sea.sharedMaterials = Array.Empty<Material>();
            })))
            {
                HostGame.RunFor(5f);
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<WaterSSR.WaterRendererv3>());
                // The package's native water replaces the harbor, whose own placeholder renderer
                // is no longer drawn.
                Assert.True(harbor!.forceRenderingOff);
                // The empty sea either receives one material or is switched off.
                Assert.True(sea!.sharedMaterials.Length == 1 || !sea.enabled);
            }
            // The native water renderer is gone once the raid ends.
            Assert.Null(UnityEngine.Object.FindObjectOfType<WaterSSR.WaterRendererv3>());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void E8_NativeDustOnBay5DrawnFromAnOwnedCopyWithTheDescriptorsAnimatorAndBounds()
    {
        _ = Client.Host;
        ArenaMapDescriptor bay5 = ArenaMapRegistry.Bay5;
        ArenaDustDescriptor dust = bay5.Dust;
        var source = new Material(Shader.HostDeclare("Custom/LocalDustParticlesLighted", 3000, new[] { "FORWARD" },
            ("_ParticleTex", UnityEngine.Rendering.ShaderPropertyType.Texture))) { name = "dust" };
        // A small 3D texture so the copied material has a texture to carry over.
        source.SetTexture("_ParticleTex", new Texture3D(4, 4, 4, TextureFormat.RGBA32, false));
        MeshRenderer? renderer = null;
        int mark = Client.Mark;
        Client.DeveloperMode(true); // the animation check starts with the dust of a developer's raid
        using (new Raid(bay5, EDateTime.CURR, (dust.Scene, _ =>
        {
            var go = new GameObject(dust.Path);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "dust", vertices = new[] { Vector3.zero, Vector3.up, Vector3.right } };
            renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = source;
        })))
        {
            // Developer mode only has to be on while the raid starts; turning it off right away
            // keeps it from leaking into other tests.
            Client.DeveloperMode(false);
            HostGame.RunFor(0.1f);
            // The renderer now uses a copy whose name is the source name plus a suffix, so the
            // shared source material is left as it was.
            Assert.Equal("dust (ArenaMapPort dust)", renderer!.sharedMaterial.name);
            Assert.Equal(dust.TimeSpeed, renderer.GetComponent<LocalDustParticlesParent>().TimeSpeed);
            // Expected bounds are centred on the descriptor's centre, with size twice its extents.
            Assert.Equal(new Bounds(new Vector3(dust.CenterX, dust.CenterY, dust.CenterZ), new Vector3(dust.ExtentX, dust.ExtentY, dust.ExtentZ) * 2f), renderer.localBounds);
            HostGame.RunFor(3f);
            // After three more seconds the log must report that the dust animation is advancing.
            Assert.Contains(Client.Since(mark), l => l.StartsWith("[Dust] map=arena_bay5 animation") && l.Contains("advancing=True"));
        }
        // Unloading the scene frees exactly one owned material copy.
        Assert.True(Client.Logged(mark, "[Dust] map=arena_bay5 cleanup reason=scene unload ownedMaterials=1"));
    }

    private static string WriteWaterPackage(out string json)
    {
        string dir = System.IO.Path.Combine(Client.PluginDir, "water", "arena_bay5");
        Directory.CreateDirectory(System.IO.Path.Combine(dir, "textures"));
        var textures = new System.Text.StringBuilder();
        foreach (string field in new[] { "Normals", "NormalsDetails", "Foam", "RippleTexture" })
        {
            // Sixteen bytes per texture, different for each field through its name length; the
            // SHA-256 written beside each file lets the package check the file against it.
            byte[] bytes = Enumerable.Range(0, 16).Select(i => (byte)(i * 7 + field.Length)).ToArray();
            File.WriteAllBytes(System.IO.Path.Combine(dir, "textures", field + ".bin"), bytes);
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            textures.Append(textures.Length == 0 ? "" : ",").Append($"\"{field}\": {{\"file\": \"textures/{field}.bin\", \"sha256\": \"{hash}\", " +
                "\"width\": 2, \"height\": 2, \"mip_count\": 1, \"format\": 4, \"linear\": true, \"filter_mode\": 1, \"wrap_u\": 0, " +
                "\"wrap_v\": 0, \"wrap_w\": 0, \"aniso_level\": 1, \"mip_map_bias\": 0}");
        }
        // The package targets the Bay5 geometry scene and the harbor path built in the water test.
        json = "{\"schema_version\": 1, \"map_key\": \"arena_bay5\", \"target\": {\"scene\": \"" + Geometry(ArenaMapRegistry.Bay5)
            + "\", \"hierarchy_path\": \"E19_Water/Harbor\"}, \"settings\": {}, \"textures\": {" + textures + "}}";
        File.WriteAllText(System.IO.Path.Combine(dir, "water.json"), json);
        return dir;
    }

    // ── E9 ──

    [Fact]
    public void E9_AuthoredWallsRaisedAndTeamFightBordersSwitchedOff()
    {
        _ = Client.Host;
        ArenaMapDescriptor airPit = ArenaMapRegistry.AirPit;
        BoxCollider? border = null;
        MeshRenderer? borderRenderer = null;
        using (new Raid(airPit, EDateTime.CURR, (airPit.ScriptsSceneName, _ =>
        {
            // A border object in the scripts scene; the team-fight handling is expected to disable
            // its collider and renderer.
            var go = new GameObject("LevelBorder_E19");
            border = go.AddComponent<BoxCollider>();
            borderRenderer = go.AddComponent<MeshRenderer>();
        })))
        {
            foreach (ArenaBorderDescriptor wall in airPit.AuthoredBorders)
            {
                GameObject go = Find(AuthoredBorderRepairs.ObjectPrefix + wall.Name)!;
                Assert.NotNull(go);
                // Each authored wall's box is 0.4 thick, as tall as MaxY − MinY, and as long as
                // its ends are apart; e.g. ends (0, 0) and (3, 4) give a length of 5.
                Assert.Equal(new Vector3(0.4f, wall.MaxY - wall.MinY,
                    Vector2.Distance(new Vector2(wall.X0, wall.Z0), new Vector2(wall.X1, wall.Z1))), go.GetComponent<BoxCollider>().size);
            }
            Assert.False(border!.enabled);
            Assert.False(borderRenderer!.enabled);
        }
        // The generated walls are removed when the raid ends.
        Assert.Null(Find(AuthoredBorderRepairs.ObjectPrefix + airPit.AuthoredBorders[0].Name));
    }

    [Fact]
    public void E9_LowPolyOnlyCollidersGetBallisticTwinsAndHelixTriggersBarbedWire()
    {
        _ = Client.Host;
        // The game's collision layers.
        Layers.Set(18, "LowPolyCollider");
        Layers.Set(12, "HighPolyCollider");
        BoxCollider? lone = null, paired = null, wire = null, shelf = null;
        using (new Raid(ArenaMapRegistry.Bay5, EDateTime.CURR, (Geometry(ArenaMapRegistry.Bay5), _ =>
        {
            // A lone movement-only collider with no ballistic sibling: it gets a child twin on
            // layer 12 of the same size.
            lone = new GameObject("e19_crate") { layer = 18 }.AddComponent<BoxCollider>();
            lone.size = new Vector3(2f, 3f, 4f);
            var prop = new GameObject("e19_prop");
            // This low collider has a high-poly sibling under the same parent, so it gets no twin.
            paired = new GameObject("e19_prop_low") { layer = 18 }.AddComponent<BoxCollider>();
            paired.transform.SetParent(prop.transform, false);
            new GameObject("e19_prop_high") { layer = 12 }.AddComponent<BoxCollider>().transform.SetParent(prop.transform, false);
            // Two movement-only colliders under one parent: each gets its own twin.
            var rack = new GameObject("e19_rack");
            new GameObject("e19_rack_frame") { layer = 18 }.AddComponent<BoxCollider>().transform.SetParent(rack.transform, false);
            shelf = new GameObject("e19_rack_shelf") { layer = 18 }.AddComponent<BoxCollider>();
            shelf.transform.SetParent(rack.transform, false);
            // A trigger whose name contains helix is expected to get the barbed-wire component.
            wire = new GameObject("bruno_helix_e19").AddComponent<BoxCollider>();
            wire.isTrigger = true;
        })))
        {
            Transform twin = lone!.transform.Find("e19_crate_BALLISTIC_twin");
            Assert.Equal(12, twin.gameObject.layer);
            Assert.Equal(lone.size, twin.GetComponent<BoxCollider>().size);
            Assert.Null(paired!.transform.Find("e19_prop_low_BALLISTIC_twin"));
            Assert.NotNull(shelf!.transform.Find("e19_rack_shelf_BALLISTIC_twin"));
            Assert.NotNull(wire!.GetComponent<ArenaBarbedWire>());
        }
    }
}
