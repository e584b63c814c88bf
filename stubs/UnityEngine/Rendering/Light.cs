// Stand-in for the Unity engine (rendering half): Light — its settings and command buffers as data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        private Dictionary<LightEvent, List<CommandBuffer>> _buffers = new Dictionary<LightEvent, List<CommandBuffer>>();

        internal override Object CloneShallow()
        {
            var copy = (Light)base.CloneShallow();
            copy._buffers = new Dictionary<LightEvent, List<CommandBuffer>>();
            foreach (var pair in _buffers) copy._buffers[pair.Key] = new List<CommandBuffer>(pair.Value);
            return copy;
        }

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int shadowCustomResolution { get; set; } = -1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime, isBaked = false, probeOcclusionLightIndex = -1, occlusionMaskChannel = -1 };

        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();

    }

    public partial struct LightBakingOutput
    {
        public int probeOcclusionLightIndex;
        public int occlusionMaskChannel;
        public LightmapBakeType lightmapBakeType;
        public bool isBaked;
    }
}
