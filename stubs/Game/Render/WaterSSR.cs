// Stand-in for the game's assembly (Assembly-CSharp): the WaterSSR namespace (screen-space
// reflecting water), only the members the ArenaMapPort client calls. Rendering is a no-op: the
// renderer's per-camera command buffers and settings are data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterSSR
{
    public partial class WaterSettings
    {
        [Serializable]
        public partial class TextureBlendSetting
        {
            public float Scale = 1f;
            public float Blend = 1f;
            public Vector2 MovementDirection;
        }

        public Texture2D Normals;
        public Texture2D NormalsDetails;
        public Texture2D Foam;
        public Texture2D RippleTexture;

        // Missing textures and blend settings make a settings set unusable.
        public void Validate()
        {
            if (Normals == null || NormalsDetails == null || Foam == null || RippleTexture == null)
                throw new InvalidOperationException("WaterSettings: texture missing");
            foreach (var field in typeof(WaterSettings).GetFields())
                if (field.FieldType == typeof(TextureBlendSetting) && field.GetValue(this) == null)
                    field.SetValue(this, new TextureBlendSetting());
        }
    }

    // One water surface: its mesh, its renderer and the object it belongs to.
    public partial class WaterObject
    {
        public readonly MeshFilter MeshFilter;
        public readonly MeshRenderer Renderer;
        public readonly GameObject Owner;

        public WaterObject(MeshFilter meshFilter, MeshRenderer renderer, GameObject owner)
        {
            MeshFilter = meshFilter;
            Renderer = renderer;
            Owner = owner;
        }
    }

    public partial class WaterForSSRv3 : MonoBehaviour
    {
        public WaterSettings _settings;
        public WaterObject[] _targets = Array.Empty<WaterObject>();
        public WaterObject[] Targets => _targets;
    }

    public partial class CommandBufferManager : IDisposable
    {
        public readonly Dictionary<Camera, CommandBuffer> Cameras = new Dictionary<Camera, CommandBuffer>();

        public void Dispose()
        {
            foreach (var buffer in Cameras.Values) buffer.Dispose();
            Cameras.Clear();
        }
    }

    // Holds the water renderers that write into the snow mask.
    public partial class SnowRenderer : MonoBehaviour
    {
        public static SnowRenderer _instance;
        private readonly List<WaterRendererv3> _registered = new List<WaterRendererv3>();

        private void Awake() => _instance = this;
        private void OnDestroy() { if (_instance == this) _instance = null; }

        public void Register(WaterRendererv3 renderer) { if (!_registered.Contains(renderer)) _registered.Add(renderer); }
        public bool TryUnregister(WaterRendererv3 renderer) => _registered.Remove(renderer);
    }

    public partial class WaterRendererv3 : MonoBehaviour
    {
        private static bool bool_0;
        private static RenderTargetIdentifier[] renderTargetIdentifier_0;
        public Shader _shader;
        private CommandBufferManager commandBufferManager = new CommandBufferManager();
        private Material _material;
        private WaterForSSRv3 _water;

        public static void DisableSnowMask(bool disabled) => bool_0 = disabled;

        private void OnEnable()
        {
            _water = GetComponent<WaterForSSRv3>();
            if (_shader != null && _material == null) _material = new Material(_shader);
            if (!bool_0 && SnowRenderer._instance != null) SnowRenderer._instance.Register(this);
        }

        // Ready to draw: a material and at least one water target.
        public bool method_4() => _material != null && _water != null && _water.Targets.Length > 0;

        private void OnDestroy() => commandBufferManager.Dispose();
    }
}
