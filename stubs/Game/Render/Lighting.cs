// Stand-in for the game's assembly (Assembly-CSharp): the global lighting, culling, sky, shadow,
// decal and dust types, only the members the ArenaMapPort client calls. Rendering is a no-op:
// components keep their values and write them into materials, shader globals and command buffers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

// The screen-space ambient pass: SH ambient, reflection probe and the ambient property block.
public partial class AmbientLight : MonoBehaviour
{
    private static readonly int ReflectionIntensityId = Shader.PropertyToID("_ReflectionIntensity");
    public Shader DepthWriteShader;
    public Shader ClearStencilShader;
    public Shader WriteStencilShader;
    public Shader ScreenAmbientShader;
    public Shader AnalyticSourceShader;
    public float ReflectionIntensity = 1f;
    public float RenderDelay = 1f;
    public bool IsSSREnable;
    public RenderTexture ReflectionTexture;
    private MaterialPropertyBlock _screenAmbientBlock = new MaterialPropertyBlock();
    private SphericalHarmonicsL2 _sh;
    private float _nextRender;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSH(SphericalHarmonicsL2 sh)
    {
        _sh = sh;
        method_3();
    }

    public void SetReflectionIntensity(float intensity)
    {
        ReflectionIntensity = intensity;
        method_3();
    }

    // Renders the reflection probe and binds it as the global reflection texture.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void method_2()
    {
        if (ReflectionTexture != null) Shader.SetGlobalTexture("_MyGlobalReflectionProbe", ReflectionTexture);
    }

    // Fills the screen ambient property block.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void method_3()
    {
        _screenAmbientBlock.SetFloat(ReflectionIntensityId, ReflectionIntensity);
    }

    private void Update()
    {
        if (Time.time < _nextRender) return;
        _nextRender = Time.time + RenderDelay;
        method_2();
        method_3();
    }
}

public partial class AmbientHighlight : MonoBehaviour
{
    public enum StencilType { None, Hands }

    [Serializable]
    public partial class HighlightSettings
    {
        public StencilType StencilTypeToUse;
        public float HighlightMinMultiplier = 1f;
        public float HighlightMaxMultiplier = 1f;
    }

    public List<HighlightSettings> _highlightSettings = new List<HighlightSettings>();
    private SphericalHarmonicsL2 _sh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSH(SphericalHarmonicsL2 sh)
    {
        _sh = sh;
    }
}

// Culls and fades one light by distance; float_1 holds the light's full intensity.
public partial class CullingLightObject : MonoBehaviour
{
    public bool _useLightIntensityFromEditor;
    public float _maxLightIntensity = 1f;
    public float FadeStart = 40f;
    public float FadeEnd = 60f;
    private float float_1 = 1f;
    private Light _light;

    private void Awake()
    {
        _light = GetComponent<Light>();
        if (_light != null) float_1 = _useLightIntensityFromEditor ? _maxLightIntensity : _light.intensity;
    }

    private void Start() => CullingManager.Register(this);

    public float CalculateMultiplier()
    {
        var camera = Camera.main;
        if (camera == null) return 1f;
        float distance = Vector3.Distance(camera.transform.position, transform.position);
        return 1f - Mathf.InverseLerp(FadeStart, FadeEnd, distance);
    }

    public float CalculateShadowMultiplier() => CalculateMultiplier();

    public void UpdateCullingObject(float multiplier, float shadowMultiplier)
    {
        if (_light == null) _light = GetComponent<Light>();
        if (_light == null) return;
        _light.intensity = float_1 * multiplier;
        _light.enabled = multiplier > 0f;
        _light.shadowStrength = Mathf.Clamp01(shadowMultiplier);
    }
}

// Runs the culling of every CullingLightObject; objects started before it are queued.
public partial class CullingManager : MonoBehaviour
{
    public static CullingManager Instance { get; private set; }
    private static readonly List<CullingLightObject> EarlyObjects = new List<CullingLightObject>();
    private readonly List<CullingLightObject> _objects = new List<CullingLightObject>();

    internal static void Register(CullingLightObject culling)
    {
        if (Instance != null) Instance._objects.Add(culling);
        else EarlyObjects.Add(culling);
    }

    private void Awake()
    {
        Instance = this;
        _objects.AddRange(EarlyObjects);
        EarlyObjects.Clear();
    }

    private void Update()
    {
        _objects.RemoveAll(o => o == null);
        foreach (var culling in _objects)
            if (culling.isActiveAndEnabled) culling.UpdateCullingObject(culling.CalculateMultiplier(), culling.CalculateShadowMultiplier());
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public partial class ObservedCullingManager : MonoBehaviour
{
    private void Awake()
    {
        if (!Comfort.Common.Singleton<ObservedCullingManager>.Instantiated) Comfort.Common.Singleton<ObservedCullingManager>.Create(this);
    }

    private void OnDestroy() => Comfort.Common.Singleton<ObservedCullingManager>.Release(this);
}

public partial class EnvironmentManagerBase : MonoBehaviour
{
    public static EnvironmentManagerBase Instance { get; private set; }
    protected virtual void Awake() => Instance = this;
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}

// Light shafts of one light, drawn through two command buffers.
public partial class VolumetricLight : MonoBehaviour
{
    public int SampleCount = 8;
    public float ScatteringCoef = 0.5f;
    public float ExtinctionCoef = 0.01f;
    public float MieG = 0.1f;
    public bool Noise;
    public float NoiseScale = 0.015f;
    public float NoiseIntensity = 1f;
    public float NoiseIntensityOffset = 0.3f;
    public Vector2 NoiseVelocity = new Vector2(3f, 3f);
    public bool NeedToPrerender;
    public Material VolumetricMaterial;
    private CommandBuffer _commandBuffer;
    private CommandBuffer _cascadeShadowCommandBuffer;
    private Light _light;
    private float _intensity;

    private void Awake()
    {
        _light = GetComponent<Light>();
        _commandBuffer = new CommandBuffer { name = "Light Command Buffer" };
        _cascadeShadowCommandBuffer = new CommandBuffer { name = "Dir Light Command Buffer" };
        var shader = Shader.Find("Sandbox/VolumetricLight");
        VolumetricMaterial = shader != null ? new Material(shader) : null;
        SetDefaultValues();
    }

    public void SetDefaultValues()
    {
        SetDefaultLightValues();
        SetDynamicLightValues();
    }

    public void SetDefaultLightValues()
    {
        if (VolumetricMaterial == null) return;
        VolumetricMaterial.SetInt("_SampleCount", SampleCount);
        VolumetricMaterial.SetVector("_NoiseVelocity", new Vector4(NoiseVelocity.x, NoiseVelocity.y, 0f, 0f));
        VolumetricMaterial.SetVector("_NoiseData", new Vector4(NoiseScale, NoiseIntensity, NoiseIntensityOffset, 0f));
        VolumetricMaterial.SetVector("_MieG", new Vector4(1 - MieG * MieG, 1 + MieG * MieG, 2 * MieG, 1f / (4f * Mathf.PI)));
    }

    public void SetDynamicLightValues()
    {
        if (VolumetricMaterial == null) return;
        VolumetricMaterial.SetVector("_VolumetricLight", new Vector4(ScatteringCoef, ExtinctionCoef, _intensity, 0f));
    }

    // Follows the light's intensity: a dark light needs no prerender.
    public void CheckIntensity()
    {
        if (_light == null) _light = GetComponent<Light>();
        _intensity = _light != null ? _light.intensity : 0f;
        NeedToPrerender = _light != null && _light.enabled && _intensity >= 0.001f && ScatteringCoef > 0f;
        SetDynamicLightValues();
    }

    public void ClearCommandBuffer()
    {
        _commandBuffer?.Clear();
        _cascadeShadowCommandBuffer?.Clear();
    }
}

// Distant shadow cascade: collects static renderers into a draw list once, then replays it.
public partial class DistantShadow : MonoBehaviour
{
    public partial struct DrawRecord
    {
        public Mesh mesh;
        public Matrix4x4 drawTransform;
        public Material material;
    }

    public Camera MasterCamera;
    public bool EnableShadowsBlend = true;
    public bool EnableDistantShadowKeyword = true;
    public bool InvalidateRenderersOnNextUpdate;
    private int _objectsToRenderCount;
    private int _impostorsToRenderCount;
    private CommandBuffer _renderObjectsCmdBuf = new CommandBuffer { name = "DistantShadow objects" };
    private List<DrawRecord> _renderList = new List<DrawRecord>();

    private void Update()
    {
        if (!InvalidateRenderersOnNextUpdate && _renderList.Count > 0) return;
        InvalidateRenderersOnNextUpdate = false;
        _renderList.Clear();
        _renderObjectsCmdBuf.Clear();
        foreach (var renderer in FindObjectsOfType<MeshRenderer>())
        {
            if (!renderer.gameObject.isStatic || renderer.shadowCastingMode == ShadowCastingMode.Off) continue;
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            var record = new DrawRecord { mesh = filter.sharedMesh, drawTransform = renderer.transform.localToWorldMatrix, material = renderer.sharedMaterial };
            _renderList.Add(record);
            _renderObjectsCmdBuf.DrawMesh(record.mesh, record.drawTransform, record.material);
        }
        _objectsToRenderCount = _renderList.Count;
        _impostorsToRenderCount = 0;
    }
}

// Photographs the scene from above into a depth texture (the rain cover mask): the orthographic
// camera looks down over the level's RainBounds, its near plane at their top, its far plane at their
// bottom. Rendering is a no-op: the texture holds what the host writes into it.
public partial class DepthPhotograper : MonoBehaviour
{
    public Camera DepthCamera;
    public RenderTexture _depthRT;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDepthCamera()
    {
        if (DepthCamera == null)
        {
            var go = new GameObject("DepthPhotograper camera");
            go.transform.SetParent(transform, false);
            DepthCamera = go.AddComponent<Camera>();
        }
        if (_depthRT == null) _depthRT = new RenderTexture(1024, 1024, 24, RenderTextureFormat.Depth);
        DepthCamera.enabled = false;
        DepthCamera.orthographic = true;
        DepthCamera.renderingPath = RenderingPath.Forward;
        DepthCamera.targetTexture = _depthRT;
        DepthCamera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        if (!Comfort.Common.Singleton<LevelSettings>.Instantiated) return;
        Bounds bounds = Comfort.Common.Singleton<LevelSettings>.Instance.RainBounds;
        DepthCamera.transform.position = new Vector3(bounds.center.x, bounds.max.y + 1f, bounds.center.z);
        DepthCamera.orthographicSize = Mathf.Max(bounds.extents.x, bounds.extents.z);
        DepthCamera.nearClipPlane = 1f;
        DepthCamera.farClipPlane = bounds.size.y + 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Render()
    {
        SetupDepthCamera();
        DepthCamera.Render();
        RenderObstacles();
        Shader.SetGlobalTexture("_RainDepthTexture", _depthRT);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderObstacles()
    {
    }
}

public partial class StaticDeferredDecal : MonoBehaviour
{
    public Material _material;
}

// A list that is also keyed: items by insertion index and by key.
public partial class DictionaryListHydra<TKey, TValue>
{
    private readonly Dictionary<TKey, TValue> _byKey = new Dictionary<TKey, TValue>();
    private readonly List<TValue> _list = new List<TValue>();

    public int Count => _list.Count;
    public TValue GetByIndex(int index) => _list[index];
    public bool TryGetValue(TKey key, out TValue value) => _byKey.TryGetValue(key, out value);

    public void Add(TKey key, TValue value)
    {
        _byKey.Add(key, value);
        _list.Add(value);
    }

    public void Clear()
    {
        _byKey.Clear();
        _list.Clear();
    }
}

public partial class EFTHardSettings : ScriptableObject
{
    private static EFTHardSettings _instance;
    public static EFTHardSettings Instance => _instance != null ? _instance : (_instance = CreateInstance<EFTHardSettings>());
    public bool STATIC_DEFERRED_DECALS_ENABLED = true;
}

// Draws the scene's static deferred decals, one instanced group per material, into each camera.
public partial class StaticDeferredDecalRenderer : MonoBehaviour
{
    public partial class DecalsData
    {
        public Material OwnMaterial;
        public readonly List<StaticDeferredDecal> Decals = new List<StaticDeferredDecal>();
    }

    public partial class DecalDrawInstances
    {
        public DecalsData Data;
        public CommandBuffer CommandBuffer;
        public int Count => Data.Decals.Count;
    }

    public partial class CameraDecalsCommandBuffers
    {
        public CommandBuffer BeginCB;
        public CommandBuffer EndCB;
    }

    public static StaticDeferredDecalRenderer Instance;
    public bool UseQuadTreeRenderInPlayMode = true;
    public bool UseTexturesQuadTreeInPlayMode = true;
    private DictionaryListHydra<string, DecalsData> _decals = new DictionaryListHydra<string, DecalsData>();
    private Dictionary<Camera, CameraDecalsCommandBuffers> _cameras = new Dictionary<Camera, CameraDecalsCommandBuffers>();
    private DecalDrawInstances[] _instances = Array.Empty<DecalDrawInstances>();

    private void Awake() => Instance = this;

    private void OnDestroy() { if (Instance == this) Instance = null; }

    // Groups every active decal of the loaded scenes by material.
    public void UpdateInstancesBuffers()
    {
        _decals.Clear();
        foreach (var decal in FindObjectsOfType<StaticDeferredDecal>())
        {
            if (!decal.enabled || decal._material == null) continue;
            if (!_decals.TryGetValue(decal._material.name, out var data))
            {
                data = new DecalsData { OwnMaterial = new Material(decal._material) };
                _decals.Add(decal._material.name, data);
            }
            data.Decals.Add(decal);
        }
        var instances = new DecalDrawInstances[_decals.Count];
        for (int i = 0; i < instances.Length; i++)
            instances[i] = new DecalDrawInstances { Data = _decals.GetByIndex(i), CommandBuffer = new CommandBuffer { name = "Decals " + i } };
        _instances = instances;
    }

    public DecalDrawInstances[] GetDecalDrawInstancesArray() => _instances;
}

public partial class StencilShadow : MonoBehaviour { }

// Writes the _ScopeMask global texture of the optics.
public partial class ScopeMaskRenderer : MonoBehaviour
{
    private RenderTexture _mask;

    private void Awake()
    {
        _mask = new RenderTexture(256, 256, 0);
        Shader.SetGlobalTexture("_ScopeMask", _mask);
    }
}

public static partial class ShadersFinder
{
    public static Shader Find(string name) => Shader.Find(name);
}

public partial class LocalDustParticles : MonoBehaviour { }

// Animates a volume of dust particles in its shader.
public partial class LocalDustParticlesParent : MonoBehaviour
{
    public LocalDustParticles[] Childs = Array.Empty<LocalDustParticles>();
    public float TimeSpeed = 1f;
    public float Size = 1f;
    public int QuadTileSetSide = 4;
    public float UvTilePadding;
    public bool Regenerate = true;
    private float _time;

    private void Update()
    {
        _time += Time.deltaTime * TimeSpeed;
        var renderer = GetComponent<Renderer>();
        if (renderer != null && renderer.sharedMaterial != null) renderer.sharedMaterial.SetFloat("_SelfTime", _time);
    }
}

// The sky: time of day, sun and moon, light and fog parameters (data stores).
public partial class TOD_Sky : MonoBehaviour
{
    public partial class TOD_CycleParameters { public int Year = 2000; public int Month = 1; public int Day = 1; public float Hour = 12f; }
    public partial class TOD_WorldParameters { public float Latitude; public float Longitude; public float UTC; }
    public partial class TOD_AtmosphereParameters { public float Fogginess; }
    public partial class TOD_LightParameters { public float LightIntensity = 1f; }
    public enum TOD_FogType { None, Atmosphere }
    public partial class TOD_FogParameters { public TOD_FogType Mode = TOD_FogType.Atmosphere; }

    public TOD_Components Components;
    public TOD_CycleParameters Cycle = new TOD_CycleParameters();
    public TOD_WorldParameters World = new TOD_WorldParameters();
    public TOD_AtmosphereParameters Atmosphere = new TOD_AtmosphereParameters();
    public TOD_LightParameters Day = new TOD_LightParameters();
    public TOD_LightParameters Night = new TOD_LightParameters { LightIntensity = 0.1f };
    public TOD_FogParameters Fog = new TOD_FogParameters();
    public Light LightObject;
    public bool Initialized { get; private set; }
    public Vector3 SunDirection { get; private set; } = Vector3.up;
    public float SunZenith { get; private set; }
    public float SunVisibility { get; private set; } = 1f;
    public float LerpValue { get; private set; } = 1f;
    public bool IsDay => SunZenith < 90f;
    public bool IsNight => !IsDay;

    private void Awake()
    {
        if (Components == null) Components = GetComponent<TOD_Components>() ?? gameObject.AddComponent<TOD_Components>();
        if (Components.DomeTransform == null) Components.DomeTransform = transform;
        Initialized = true;
    }

    private void Update() => UpdateCelestials();

    // Sun position from the hour: noon overhead, midnight underneath.
    public void UpdateCelestials()
    {
        // The sun angle here comes from Cycle.Hour alone and ignores World.Latitude,
        // World.Longitude, World.UTC and the date in Cycle. This differs from the real TOD_Sky,
        // which uses them to place the sun. For example, Hour 12 gives an angle of 12/24*360-90 =
        // 90, so the sun is straight up: SunZenith is 0 and LerpValue is 1. Hour 0 gives -90, so
        // the sun is straight down and it is night.
        float angle = (Cycle.Hour / 24f) * 360f - 90f;
        SunDirection = Quaternion.Euler(0f, 0f, angle) * Vector3.right;
        SunZenith = Vector3.Angle(Vector3.up, SunDirection);
        LerpValue = Mathf.Clamp01(1f - SunZenith / 90f);
        SunVisibility = IsDay ? 1f : 0f;
        if (LightObject != null)
        {
            LightObject.transform.rotation = Quaternion.LookRotation(-SunDirection);
            LightObject.intensity = IsDay ? Day.LightIntensity : Night.LightIntensity;
        }
    }
}

public partial class TOD_Time : MonoBehaviour
{
    public bool LockCurrentTime;
    public float DayLengthInMinutes = 30f;
    public EFT.GameDateTime GameDateTime;
}

public partial class TOD_Components : MonoBehaviour
{
    public Transform DomeTransform;
    public GameObject Atmosphere;
    public GameObject Clear;
    public GameObject Space;
    public GameObject Sun;
    public GameObject Moon;
    public Renderer CloudRenderer;
    public TOD_Time Time;
}

public partial class TOD_ImageEffect : MonoBehaviour
{
    public TOD_Sky Sky;
}

public partial class TOD_Scattering : TOD_ImageEffect { }

public partial class TOD_Camera : MonoBehaviour
{
    public TOD_Sky sky;
}
