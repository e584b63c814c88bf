// Stand-in for the Unity engine (rendering half): Camera — its settings, the camera registry
// (main) and its command buffers as data. Render() draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> Registry = new List<Camera>();
        private Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public Camera()
        {
            lock (Registry) Registry.Add(this);
        }

        /// <summary>An instantiated camera is registered and keeps its own command-buffer lists.</summary>
        internal override Object CloneShallow()
        {
            var copy = (Camera)base.CloneShallow();
            copy._buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
            foreach (var pair in _buffers) copy._buffers[pair.Key] = new List<CommandBuffer>(pair.Value);
            lock (Registry) Registry.Add(copy);
            return copy;
        }

        protected internal override void OnStandInDestroyed()
        {
            base.OnStandInDestroyed();
            lock (Registry) Registry.Remove(this);
        }

        private static List<Camera> Live()
        {
            var live = new List<Camera>();
            lock (Registry)
            {
                for (int i = Registry.Count - 1; i >= 0; i--)
                    if (Registry[i] == null) Registry.RemoveAt(i);
                foreach (var cam in Registry)
                    if (cam.isActiveAndEnabled) live.Add(cam);
            }
            live.Sort((a, b) => a.depth.CompareTo(b.depth));
            return live;
        }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var cam in Live())
                    if (cam.gameObject != null && cam.gameObject.CompareTag("MainCamera")) return cam;
                return null;
            }
        }

        /// <summary>The camera being rendered: no camera renders in the stand-in, so always null.</summary>

        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        private float? _aspect;

        /// <summary>Width / height of the target (the screen when no target texture), unless set.</summary>
        public float aspect { get => _aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => _aspect = value; }

        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Viewport position (0..1 across the view, z = distance in front of the camera in world units).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 scale = transform.lossyScale;
            local = new Vector3(local.x * scale.x, local.y * scale.y, local.z * scale.z);
            if (orthographic)
                return new Vector3(0.5f + local.x / (2f * orthographicSize * aspect), 0.5f + local.y / (2f * orthographicSize), local.z);
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            if (Math.Abs(local.z) < 1e-7f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + 0.5f * local.x / (local.z * tanHalf * aspect), 0.5f + 0.5f * local.y / (local.z * tanHalf), local.z);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        /// <summary>No renderer: nothing is drawn.</summary>
        public void Render() { }
    }
}
