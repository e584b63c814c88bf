using ArenaMapPort.Hosting;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using EFT.Rendering.Clouds;
using EFT.Weather;
using JsonType;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace ArenaMapPort.Client.Tests;

/// <summary>
/// A built-in donor scene the weather rig is harvested from (WeatherRig.HarvestOne): a "Weather"
/// root with the sky, the weather controller and its parts, and the rain's depth photographer with
/// its camera and a float render texture. The tests point Equator's Donor setting at it, as a
/// player may, and put the setting back afterwards, so the other tests keep the rig state they
/// find (the host registers no Reserve_Base_Scripts scene).
/// </summary>
internal static class WeatherDonorScene
{
    internal const string Name = "RainCoverDonor_Scripts";

    /// <summary>The depth camera's own culling mask (one layer, as a terrain-only mask would be).</summary>
    internal const int DepthMask = 1 << 8;

    /// <summary>
    /// Equator's rig uses this donor until disposed; waits (in frames) for its harvest in the menu.
    /// </summary>
    internal static IDisposable Use()
    {
        _ = Client.Host;
        SceneContent.Register(Name, Build);
        var donor = (ConfigEntry<string>)Plugin.Instance.Settings["Lighting (" + ArenaMapRegistry.Equator.Key + ")", "Donor"];
        string before = donor.Value;
        var restore = new Restore(() => donor.Value = before);
        donor.Value = Name;
        for (int i = 0; i < 300 && WeatherRig.LastHarvestResult(Name) == null; i++) HostGame.RunFor(0.1f);
        if (WeatherRig.LastHarvestResult(Name) != null) return restore;
        restore.Dispose();
        throw new Xunit.Sdk.XunitException("the donor rig was not harvested in the menu: "
            + string.Join(" | ", Client.Since(0).Where(l => l.Contains("[WeatherRig] '" + Name))));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    private static void Build(Scene scene)
    {
        var weather = new GameObject("Weather");
        new GameObject("Sky").AddComponent<TOD_Sky>().transform.SetParent(weather.transform, false);
        var parts = new GameObject("WeatherController");
        parts.transform.SetParent(weather.transform, false);
        var controller = parts.AddComponent<WeatherController>();
        controller.WindController = parts.AddComponent<WindController>();
        controller.CloudController = parts.AddComponent<CloudController>();
        controller.RainController = parts.AddComponent<RainController>();
        controller.TimeOfDayController.AmbientLightScript = parts.AddComponent<AmbientLight>();
        var photographer = new GameObject("DepthPhotograper").AddComponent<DepthPhotograper>();
        photographer.transform.SetParent(weather.transform, false);
        photographer._depthRT = new RenderTexture(64, 64, 0, RenderTextureFormat.RFloat);
        var camera = new GameObject("DepthCamera").AddComponent<Camera>();
        camera.transform.SetParent(photographer.transform, false);
        camera.cullingMask = DepthMask;
        photographer.DepthCamera = camera;
        controller.RainController._depthPhotograper = photographer;
    }
}

/// <summary>
/// E5 (the roof depth photo and what PrecipitationCover reads from it) and E6 (the raid bootstrap
/// classifying indoor floors from the photo, and the reflective specular cap), on an Equator raid
/// whose weather rig is active.
/// </summary>
[Collection("client")]
public class RainCoverTests
{
    private static readonly ArenaMapDescriptor Map = ArenaMapRegistry.Equator;
    internal static readonly Shader Reflective = Shader.HostDeclare("p0/Reflective/Bumped Specular", 2000, new[] { "FORWARD" },
        ("_SpecColor", ShaderPropertyType.Color), ("_Specularness", ShaderPropertyType.Float), ("_Glossness", ShaderPropertyType.Range));
    private static readonly Shader Opaque = Shader.HostDeclare("Custom/Concrete", 2000, new[] { "FORWARD" });
    private static readonly int Gloss = Shader.PropertyToID("_Glossness");
    private static readonly int SpecColor = Shader.PropertyToID("_SpecColor");

    /// <summary>
    /// As the map's bundles would: the level settings in the Scripts scene; in the main scene a hall floor (20 x 20 m) under a roof 8 m up
    /// and a yard floor in the open, both with one shared polished material, and a floor tile on
    /// each; a small prop with a
    /// hot specular material and one with a mild one.
    /// </summary>
    private static void Fill(Scene main)
    {
        var floor = Material(Reflective, 0.8f, new Color(0.5f, 0.5f, 0.5f), 0.5f);
        Author(main, "hall_floor", new Vector3(-20f, 0f, 0f), new Vector3(20f, 0f, 20f), floor);
        Author(main, "hall_roof", new Vector3(-20f, 8f, 0f), new Vector3(20f, 0f, 20f), new Material(Opaque));
        Author(main, "yard_floor", new Vector3(20f, 0f, 0f), new Vector3(20f, 0f, 20f), floor);
        Author(main, "hall_floor_tile", new Vector3(-15f, 0.02f, 5f), new Vector3(2f, 0f, 2f), floor);
        Author(main, "yard_floor_tile", new Vector3(14f, 0.02f, -3f), new Vector3(2f, 0f, 2f), floor);
        Author(main, "kiosk_hot", new Vector3(20f, 0.5f, 5f), new Vector3(1f, 0f, 1f), Material(Reflective, 0.5f, new Color(1f, 0.5f, 0.25f, 0.7f), 2f));
        Author(main, "kiosk_mild", new Vector3(20f, 0.5f, -5f), new Vector3(1f, 0f, 1f), Material(Reflective, 0.5f, new Color(0.1f, 0.1f, 0.1f), 1f));
    }

    internal static void StartRaid(EDateTime when = EDateTime.CURR) => Client.Host.StartRaid(Map, when,
        (Map.ScriptsSceneName, _ => new GameObject("LevelSettings").AddComponent<LevelSettings>()), (ArenaEquatorLocation.MainSceneName, Fill));

    private static Material Material(Shader shader, float gloss, Color spec, float strength)
    {
        var material = new Material(shader);
        material.SetFloat("_Glossness", gloss);
        material.SetColor("_SpecColor", spec);
        material.SetFloat("_Specularness", strength);
        return material;
    }

    /// <summary>A flat, upward-facing quad of the given size centred on a point.</summary>
    private static void Author(Scene scene, string name, Vector3 center, Vector3 size, Material material)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        Vector3 e = size * 0.5f;
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            vertices = new[] { new Vector3(-e.x, 0f, -e.z), new Vector3(-e.x, 0f, e.z), new Vector3(e.x, 0f, e.z), new Vector3(e.x, 0f, -e.z) },
            triangles = new[] { 0, 1, 2, 0, 2, 3 },
        };
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        SceneManager.MoveGameObjectToScene(go, scene);
    }

    /// <summary>The renderer an authored object carries in the loaded map.</summary>
    private static MeshRenderer Renderer(string name)
        => SceneManager.GetSceneByName(ArenaEquatorLocation.MainSceneName).GetRootGameObjects().Single(g => g.name == name).GetComponent<MeshRenderer>();

    /// <summary>
    /// Writes the depth photo as the donor's depth camera, once set up, would: per pixel the raw
    /// value <paramref name="rawAt"/> gives for the pixel's world x, z; rows from the bottom, world
    /// +z up the image.
    /// </summary>
    internal static void Photograph(Func<float, float, Camera, float> rawAt)
    {
        DepthPhotograper photographer = WeatherRig.DepthPhotographerForCurrentMap();
        // The setup points the camera over the rain bounds; the photo is what it sees from there.
        photographer.SetupDepthCamera();
        Camera camera = photographer.DepthCamera;
        RenderTexture rt = photographer._depthRT;
        float halfH = camera.orthographicSize, halfW = halfH * rt.width / rt.height;
        Vector3 at = camera.transform.position;
        var photo = new Texture2D(rt.width, rt.height, TextureFormat.RFloat, false, true);
        for (int py = 0; py < rt.height; py++)
            for (int px = 0; px < rt.width; px++)
                photo.SetPixel(px, py, new Color(rawAt(at.x - halfW + (px + 0.5f) * 2f * halfW / rt.width,
                    at.z - halfH + (py + 0.5f) * 2f * halfH / rt.height, camera), 0f, 0f, 1f));
        Graphics.Blit(photo, rt);
        UnityEngine.Object.Destroy(photo);
    }

    /// <summary>The photo's value for a surface at a height: 1 at the near plane, 0 at the far
    /// plane and where nothing is drawn.</summary>
    internal static float Raw(float? top, Camera camera)
        => top == null ? 0f : 1f - (camera.transform.position.y - top.Value - camera.nearClipPlane) / (camera.farClipPlane - camera.nearClipPlane);

    /// <summary>The height a raw value stands for.</summary>
    internal static float Height(float raw, Camera camera)
        => camera.transform.position.y - (camera.nearClipPlane + (1f - Mathf.Clamp01(raw)) * (camera.farClipPlane - camera.nearClipPlane));

    /// <summary>The map as seen from above: the top of the highest authored surface over a point.</summary>
    private static float? SceneTop(float x, float z)
    {
        float? top = null;
        foreach (GameObject root in SceneManager.GetSceneByName(ArenaEquatorLocation.MainSceneName).GetRootGameObjects())
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                Bounds b = renderer.bounds;
                if (x >= b.min.x && x <= b.max.x && z >= b.min.z && z <= b.max.z && (top == null || b.max.y > top)) top = b.max.y;
            }
        return top;
    }

    [Fact]
    public void E5_RoofDepthPhotoShowsTheHallRoofOverTheListenerAndNoneInTheYard()
    {
        using IDisposable donor = WeatherDonorScene.Use();
        int mark = Client.Mark;
        StartRaid(EDateTime.PAST);
        try
        {
            Assert.True(WeatherRig.IsActiveForCurrentMap());
            // The scan's bounds: the map's geometry with 10 m of headroom, written into the level.
            Bounds rain = Singleton<LevelSettings>.Instance.RainBounds;
            Assert.Equal(new Vector3(-30f, 0f, -10f), rain.min);
            Assert.Equal(new Vector3(30f, 18f, 10f), rain.max);
            // The game renders the photo when the rain meets a camera; each completed render is a
            // new revision.
            object before = RainCoverRepairs.CompletedDepthRevision(Map);
            Photograph((x, z, camera) => Raw(SceneTop(x, z), camera));
            Assert.Equal(WeatherDonorScene.DepthMask, RainCoverRepairs.LastAppliedCullingMaskForCurrentMap());
            WeatherRig.DepthPhotographerForCurrentMap().Render();
            object revision = RainCoverRepairs.CompletedDepthRevision(Map);
            Assert.NotNull(revision);
            Assert.NotSame(before, revision);

            using var cover = new PrecipitationCover();
            Assert.True(cover.Sample(Map, new Vector3(-20f, 1.5f, 0f), 0f));
            Assert.Equal(9, cover.CoveredSamples);
            Assert.False(cover.Sample(Map, new Vector3(20f, 1.5f, 0f), 1f));
            Assert.Equal(0, cover.CoveredSamples);
            Assert.Equal(1, cover.Captures);
            Assert.Same(revision, RainCoverRepairs.CompletedDepthRevision(Map));
            Assert.True(Client.Logged(mark, "[RainCover] map=arena_equator depth camera set up: mode=RoofDepthBlack cullingMask=0x100 orthographic=True size=30.0 near=1.00 far=19.0"));
            // The raid's bootstrap rescan (the neon night's strips up by then) finds the same bounds.
            HostGame.RunFor(10f);
            Assert.Equal(rain, Singleton<LevelSettings>.Instance.RainBounds);
        }
        finally
        {
            Client.Host.EndRaid();
        }
        // No photo outlives its raid.
        Assert.Null(RainCoverRepairs.CompletedDepthRevision(Map));
    }

    [Fact]
    public void E6_RaidBootstrapScalesOnlyTheCoveredFloorAndTheCapTamesTheHotMaterial()
    {
        using IDisposable donor = WeatherDonorScene.Use();
        int mark = Client.Mark;
        StartRaid();
        try
        {
            Material shared = Renderer("yard_floor").sharedMaterial;
            Material hot = Renderer("kiosk_hot").sharedMaterial, mild = Renderer("kiosk_mild").sharedMaterial;
            Photograph((x, z, camera) => Raw(SceneTop(x, z), camera));
            // RaidCoverBootstrap: 5 s, camera readiness, 3 s; the specular cap: 3.5 s after start.
            HostGame.RunFor(10f);

            Assert.True(Client.Logged(mark, "[RaidCover] map=arena_equator automatic post-start cover/classification complete."));
            Assert.True(Client.Logged(mark, "[IndoorFloorSmoothness] map=arena_equator classified: floorLike=2 indoor=2"));
            // The hall floor renders a clone at Equator's IndoorFloorSmoothness 0.5; the yard floor
            // and the shared material keep the authored 0.8.
            Material hall = Renderer("hall_floor").sharedMaterial;
            Assert.NotSame(shared, hall);
            Assert.Equal(0.4f, hall.GetFloat(Gloss), 4);
            Assert.Equal(0.8f, Renderer("yard_floor").sharedMaterial.GetFloat(Gloss), 4);
            Assert.Equal(0.8f, shared.GetFloat(Gloss), 4);
            // Equator's small tiles follow the floor that supports them.
            Assert.Equal(0.4f, Renderer("hall_floor_tile").sharedMaterial.GetFloat(Gloss), 4);
            Assert.Same(shared, Renderer("yard_floor_tile").sharedMaterial);
            Assert.True(Client.Logged(mark, "[FloorDetails] map=arena_equator candidates=2 inherited=1"));

            // The cap (Equator 0.30) scales the hot colour's RGB so max(rgb) x strength = 0.3; the
            // mild material stays as authored.
            Material capped = Renderer("kiosk_hot").sharedMaterial;
            Assert.NotSame(hot, capped);
            Color c = capped.GetColor(SpecColor);
            Assert.Equal(0.15f, c.r, 4);
            Assert.Equal(0.075f, c.g, 4);
            Assert.Equal(0.7f, c.a, 4);
            Assert.Equal(1f, hot.GetColor(SpecColor).r, 4);
            Assert.Same(mild, Renderer("kiosk_mild").sharedMaterial);
        }
        finally
        {
            Client.Host.EndRaid();
        }
    }
}

/// <summary>
/// The rules the photo's readers rest on, on one Equator raid whose photo is a table of raw values:
/// bands across x on the +z half, nothing on the -z half.
/// </summary>
[Collection("client")]
public class RainCoverRuleTests : IClassFixture<RainCoverRuleTests.Raid>
{
    private static readonly ArenaMapDescriptor Map = ArenaMapRegistry.Equator;
    private readonly Raid _raid;

    public RainCoverRuleTests(Raid raid) => _raid = raid;

    public sealed class Raid : IDisposable
    {
        internal static readonly float[] Bands = { 0f, 0.0005f, 0.5f, 1f, 1.5f, float.NaN };
        internal object? RevisionAtLoad = "unset";
        internal bool SnapshotAtLoad = true;
        internal bool? CoverAtLoad = true;
        internal Camera Camera = null!;
        private readonly IDisposable _donor;

        public Raid()
        {
            _donor = WeatherDonorScene.Use();
            // An earlier raid on the map leaves a completed photo behind.
            RainCoverTests.StartRaid();
            WeatherRig.DepthPhotographerForCurrentMap().Render();
            Client.Host.EndRaid();
            // Runs after the plugin's own Scripts-scene handlers (WeatherRig's activation among them).
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> atLoad = (scene, _) =>
            {
                if (scene.name != Map.ScriptsSceneName) return;
                RevisionAtLoad = RainCoverRepairs.CompletedDepthRevision(Map);
                using (RainCoverRepairs.DepthSnapshot? snapshot = RainCoverRepairs.CaptureDepthSnapshot(Map)) SnapshotAtLoad = snapshot != null;
                using var cover = new PrecipitationCover();
                CoverAtLoad = cover.Sample(Map, new Vector3(-20f, 1.5f, 0f), 0f);
            };
            SceneManager.sceneLoaded += atLoad;
            try { RainCoverTests.StartRaid(); }
            finally { SceneManager.sceneLoaded -= atLoad; }
            RainCoverTests.Photograph((x, z, camera) => z < 0f ? 0f : Bands[Math.Clamp(Band(x), 0, Bands.Length - 1)]);
            DepthPhotograper photographer = WeatherRig.DepthPhotographerForCurrentMap();
            photographer.Render();
            Camera = photographer.DepthCamera;
        }

        private static int Band(float x) => (int)((x + 30f) / 60f * Bands.Length);

        internal static float X(int band) => -30f + (band + 0.5f) * 60f / Bands.Length;

        public void Dispose()
        {
            Client.Host.EndRaid();
            _donor.Dispose();
        }
    }

    [Fact]
    public void NoPhotoYetGivesNoRevisionNoSnapshotAndDefersToTheRoom()
    {
        Assert.Null(_raid.RevisionAtLoad);
        Assert.False(_raid.SnapshotAtLoad);
        Assert.Null(_raid.CoverAtLoad);
    }

    [Theory]
    [InlineData(1, false, false)] // within 0.001 of 0: nothing drawn
    [InlineData(2, true, false)]  // a surface half-way down
    [InlineData(4, true, true)]   // above 1: clamped to the near plane, clipped there
    [InlineData(5, false, false)] // not a number: unreadable
    public void PhotoValuesReadAsWorldHeightsWithTheNearCutoff(int band, bool surface, bool nearCutoff)
    {
        float x = Raid.X(band), z = 15f;
        using RainCoverRepairs.DepthSnapshot snapshot = RainCoverRepairs.CaptureDepthSnapshot(Map)!;
        Assert.Equal(surface, snapshot.TrySample(x, z, out bool cut, out float height));
        Assert.True(snapshot.TrySampleInside(x, z, out bool nothing, out float inside));
        Assert.Equal(!surface, nothing);
        var scratch = new Texture2D(1, 1, TextureFormat.RFloat, false, true);
        Assert.Equal(surface, RainCoverRepairs.TrySampleDepthAtWorldPoint(Map, scratch, x, z, out bool liveCut, out float live));
        UnityEngine.Object.Destroy(scratch);
        string readback = RainCoverRepairs.BuildDepthReadback(new Vector3(x, 0f, z));
        // The -z half of the photo holds nothing: rows run from the bottom, +z up the image.
        Assert.False(snapshot.TrySample(x, -15f, out _, out _));
        if (!surface)
        {
            Assert.EndsWith("nothing overhead", readback);
            return;
        }
        float expected = RainCoverTests.Height(Raid.Bands[band], _raid.Camera);
        Assert.Equal(expected, height, 3);
        Assert.Equal(expected, inside, 3);
        Assert.Equal(expected, live, 3);
        Assert.Equal(nearCutoff, cut);
        Assert.Equal(nearCutoff, liveCut);
        Assert.EndsWith("nearCutoff=" + nearCutoff, readback);
    }

    [Theory]
    [InlineData(30.5f, 15f)]
    [InlineData(float.NaN, 15f)]
    public void PointsOutsideThePhotoAreNotSampled(float x, float z)
    {
        using RainCoverRepairs.DepthSnapshot snapshot = RainCoverRepairs.CaptureDepthSnapshot(Map)!;
        Assert.False(snapshot.TrySample(x, z, out _, out _));
        Assert.False(snapshot.TrySampleInside(x, z, out bool nothing, out _));
        Assert.True(nothing);
        var scratch = new Texture2D(1, 1, TextureFormat.RFloat, false, true);
        Assert.False(RainCoverRepairs.TrySampleDepthAtWorldPoint(Map, scratch, x, z, out _, out _));
        UnityEngine.Object.Destroy(scratch);
        Assert.EndsWith("outside the photo", RainCoverRepairs.BuildDepthReadback(new Vector3(x, 0f, z)));
    }
}
