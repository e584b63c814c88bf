// Stand-in for the game's assembly (Assembly-CSharp): the MultiFlare namespace (lens flares of
// lights drawn in batches per camera) and its Flare record; only the members the ArenaMapPort
// client calls. Rendering is a no-op: batches keep their flares and per-frame GPU data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MultiFlare;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

// One flare of a light (global: UnityEngine has its own Flare, which this one must win over).
public partial class Flare
{
    public Vector2 _scale = Vector2.one;
    public float _alpha = 1f;
    public Color _color = Color.white;
    public FlareType _flareType;
    public float _minDist;
    public float _maxDist = 100f;
    public float _minScale = 1f;
    public float _maxScale = 1f;
    public float _minAlpha = 1f;
    public float _maxAlpha = 1f;
    public int _texId;

    public FlareType FlareType => _flareType;
}

namespace MultiFlare
{
    public enum FlareType { Normal = 0, NoisedCloud = 1, FlashLightTyndall = 2 }

    public partial class ProFlareAtlas : ScriptableObject
    {
        [Serializable]
        public partial class Container
        {
            public string _name;
            public Rect _rect;
        }

        public Container[] _containers = Array.Empty<Container>();
    }

    public partial class BatchSettings
    {
        public int _capacity;
        public Material _material;
        public float _blindProtectionAlphaFactor;
        public float _blindProtectionSizeFactor;
        public bool IsNvEnabled;
        public float BlindnessProtection;
    }

    public partial class FlareOverlapSettings : BatchSettings
    {
        public int _maxNeighborCount;
        public float _searchRange;
        public float _maxScaleMultiplier;
    }

    public partial class FlareSettings
    {
        public ProFlareAtlas _atlas;
        public BatchSettings _normalBatch;
        public BatchSettings _shitBatch;
        public FlareOverlapSettings _flareOverlapSettings;

        public BatchSettings NormalBatch => _normalBatch;
        public BatchSettings ShitBatch => _shitBatch;
        public FlareOverlapSettings FlareOverlapSettings => _flareOverlapSettings;
        public bool IsPopulated => _atlas != null && _normalBatch?._material != null && _shitBatch?._material != null && _flareOverlapSettings?._material != null;

        public bool IsNvEnabled
        {
            get => _normalBatch != null && _normalBatch.IsNvEnabled;
            set { foreach (var batch in Batches()) batch.IsNvEnabled = value; }
        }

        public void SetBlindnessProtectionFactor(float factor)
        {
            foreach (var batch in Batches()) batch.BlindnessProtection = factor;
        }

        private IEnumerable<BatchSettings> Batches()
        {
            if (_normalBatch != null) yield return _normalBatch;
            if (_shitBatch != null) yield return _shitBatch;
            if (_flareOverlapSettings != null) yield return _flareOverlapSettings;
        }
    }

    public partial struct FlareLightData
    {
        public float Alpha;
        public float Scale;
        public bool Enabled;
        public Vector3 WorldPos;
    }

    // The lights the flares belong to: per-light data and the transforms they follow.
    public partial class LightStorage : IDisposable
    {
        public NativeList<FlareLightData> _lights = new NativeList<FlareLightData>(16, Allocator.Persistent);
        public readonly List<Transform> _transforms = new List<Transform>();
        public int Count => _transforms.Count;

        public void Dispose()
        {
            _lights.Dispose();
            _transforms.Clear();
        }
    }

    // Completion handle of a batch's per-frame work.
    public partial struct FlareJobHandle
    {
        public bool IsCompleted;
        public void Complete() => IsCompleted = true;
    }

    // The flares of one type: per-light flare lists, computed each frame into GPU data.
    public partial class FlareBatch : IDisposable
    {
        public partial struct GpuData
        {
            public Vector4 PositionScale;
            public Vector4 Color;
        }

        protected readonly ProFlareAtlas _atlas;
        protected readonly BatchSettings _settings;
        protected readonly LightStorage _storage;
        public readonly List<KeyValuePair<int, Flare>> _flares = new List<KeyValuePair<int, Flare>>();
        public GpuData[] _gpuData = Array.Empty<GpuData>();
        public FlareJobHandle _handle;

        public FlareBatch(ProFlareAtlas atlas, BatchSettings settings, LightStorage storage)
        {
            _atlas = atlas;
            _settings = settings;
            _storage = storage;
        }

        public Material Material => _settings?._material;
        public int Length { get; private set; }

        public void Add(int lightIndex, Flare flare) => _flares.Add(new KeyValuePair<int, Flare>(lightIndex, flare));

        public void Schedule()
        {
            if (_gpuData.Length < _flares.Count) _gpuData = new GpuData[Math.Max(_flares.Count, _settings != null ? _settings._capacity : 0)];
            int n = 0;
            foreach (var pair in _flares)
            {
                var light = _storage._lights[pair.Key];
                if (!light.Enabled) continue;
                var flare = pair.Value;
                float alpha = light.Alpha * flare._alpha;
                _gpuData[n++] = new GpuData
                {
                    PositionScale = new Vector4(light.WorldPos.x, light.WorldPos.y, light.WorldPos.z, light.Scale * flare._scale.x),
                    Color = new Vector4(flare._color.r, flare._color.g, flare._color.b, flare._color.a * alpha),
                };
            }
            Length = n;
            _handle = default;
        }

        public void Dispose()
        {
            _flares.Clear();
            _gpuData = Array.Empty<GpuData>();
            Length = 0;
        }
    }

    public partial class FlashLightBatch : FlareBatch
    {
        public FlashLightBatch(ProFlareAtlas atlas, FlareOverlapSettings settings, LightStorage storage) : base(atlas, settings, storage) { }
    }

    // Draws the batches into one camera through a command buffer.
    public partial class CameraRenderer : IDisposable
    {
        public readonly Camera Camera;
        public readonly CommandBuffer CommandBuffer = new CommandBuffer();

        public CameraRenderer(Camera camera) { Camera = camera; }

        public virtual void Dispose() => CommandBuffer.Dispose();
    }

    public partial class GameCameraRenderer : CameraRenderer
    {
        public UnityStandardAssets.ImageEffects.SSAAPropagator _ssaa;

        public GameCameraRenderer(Camera camera) : base(camera)
        {
            _ssaa = camera != null ? camera.GetComponent<UnityStandardAssets.ImageEffects.SSAAPropagator>() : null;
        }
    }

    public partial class FlareRenderer
    {
        private readonly LightStorage _storage;
        public readonly Dictionary<FlareType, FlareBatch> _batches = new Dictionary<FlareType, FlareBatch>();
        public readonly List<CameraRenderer> _cameraRenderers = new List<CameraRenderer>();
        public bool IsRendering { get; private set; }

        public FlareRenderer(LightStorage storage) { _storage = storage; }

        public void RegisterBatch(FlareType type, FlareBatch batch) => _batches[type] = batch;

        public IEnumerable GetBatches() => _batches.Values;

        public void AddCamera(CameraRenderer renderer) => _cameraRenderers.Add(renderer);

        public void RemoveCamera(Camera camera)
        {
            for (int i = _cameraRenderers.Count - 1; i >= 0; i--)
                if (_cameraRenderers[i].Camera == camera)
                {
                    _cameraRenderers[i].Dispose();
                    _cameraRenderers.RemoveAt(i);
                }
        }

        // Follows the lights' transforms and schedules every batch.
        public void StartRendering()
        {
            for (int i = 0; i < _storage._transforms.Count && i < _storage._lights.Length; i++)
            {
                var data = _storage._lights[i];
                if (_storage._transforms[i] != null) data.WorldPos = _storage._transforms[i].position;
                _storage._lights[i] = data;
            }
            foreach (var batch in _batches.Values) batch.Schedule();
            IsRendering = true;
        }

        public void CompleteRendering()
        {
            foreach (var batch in _batches.Values) batch._handle.Complete();
            IsRendering = false;
        }

        public void RenderInstantBatches()
        {
            foreach (var camera in _cameraRenderers) camera.CommandBuffer.Clear();
        }
    }

    // Fades the flares while the player's eyes are protected (e.g. by a visor).
    public partial class FlareBlindnessController
    {
        private readonly MonoBehaviour _owner;
        private readonly FlareSettings _settings;
        private Coroutine _routine;

        public FlareBlindnessController(MonoBehaviour owner, FlareSettings settings, float protection)
        {
            _owner = owner;
            _settings = settings;
            if (protection > 0f) Enable(protection);
        }

        public void Enable(float protection) => _settings.SetBlindnessProtectionFactor(protection);

        public void Disable() => _settings.SetBlindnessProtectionFactor(0f);

        public void TryStopRoutine()
        {
            if (_routine != null && _owner != null) _owner.StopCoroutine(_routine);
            _routine = null;
        }
    }

    // The game's own flare system of the loaded map.
    public partial class FlareManager : MonoBehaviour
    {
        public static FlareManager _instance;
        public bool IsInitialized { get; private set; }
        public LightStorage LightStorage { get; private set; }
        public FlareRenderer _flareRenderer;

        private void Awake()
        {
            _instance = this;
            LightStorage = new LightStorage();
            _flareRenderer = new FlareRenderer(LightStorage);
            IsInitialized = true;
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            LightStorage?.Dispose();
        }
    }
}
