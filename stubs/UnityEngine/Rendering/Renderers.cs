// Stand-in for the Unity engine (rendering half): Renderer, MeshRenderer, SkinnedMeshRenderer,
// MeshFilter and LODGroup — material slots, probe/shadow settings and bounds as data. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] _sharedMaterials = Array.Empty<Material>();
        private bool _instanced;
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int lightmapIndex { get; set; } = -1;

        /// <summary>No camera renders in the stand-in, so nothing is ever visible.</summary>
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set
            {
                if (_sharedMaterials.Length == 0) _sharedMaterials = new Material[1];
                else _sharedMaterials = (Material[])_sharedMaterials.Clone();
                _sharedMaterials[0] = value;
                _instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set { _sharedMaterials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); _instanced = false; }
        }

        /// <summary>The renderer's own material copies: made on first access, as the engine does.</summary>
        public Material[] materials
        {
            get { Instantiate(); return (Material[])_sharedMaterials.Clone(); }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get { Instantiate(); return _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null; }
            set => sharedMaterial = value;
        }

        private void Instantiate()
        {
            if (_instanced) return;
            var copies = new Material[_sharedMaterials.Length];
            for (int i = 0; i < copies.Length; i++)
                if (_sharedMaterials[i] != null)
                    copies[i] = new Material(_sharedMaterials[i]) { name = _sharedMaterials[i].name + " (Instance)" };
            _sharedMaterials = copies;
            _instanced = true;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));
            m.Clear();
            m.AddRange(_sharedMaterials);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            _block = block;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.Clear();
            if (_block != null) properties.CopyFrom(_block);
        }

        public Matrix4x4 localToWorldMatrix => transform != null ? transform.localToWorldMatrix : Matrix4x4.identity;

        /// <summary>The bounds of what this renderer draws, in its own space.</summary>
        public virtual Bounds localBounds { get => _localBoundsOverride ?? LocalBoundsCore(); set => _localBoundsOverride = value; }

        private Bounds? _localBoundsOverride;

        internal virtual Bounds LocalBoundsCore() => default;

        /// <summary>World-space axis-aligned bounds: the local bounds' corners through localToWorldMatrix.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                Vector3 min = default, max = default;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z));
                    Vector3 w = m.MultiplyPoint3x4(corner);
                    if (i == 0) { min = w; max = w; }
                    else { min = Vector3.Min(min, w); max = Vector3.Max(max, w); }
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {

        internal override Bounds LocalBoundsCore()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : base.LocalBoundsCore();
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _skinnedBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }

        /// <summary>
        /// The bounds property turns these local bounds into world space through this renderer's
        /// own transform, even when rootBone is set. Unity measures a skinned renderer's local
        /// bounds from its root bone.
        /// </summary>
        public override Bounds localBounds
        {
            get => _skinnedBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => _skinnedBounds = value;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        private Mesh _mesh;

        public Mesh sharedMesh { get => _mesh; set { _mesh = value; } }
    }

    public partial class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();

        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; } = LODFadeMode.None;

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods)
        {
            if (lods == null) throw new ArgumentNullException(nameof(lods));
            _lods = (LOD[])lods.Clone();
        }

        /// <summary>
        /// This body is empty: nothing is recomputed. Unity recomputes the group's reference point
        /// and size from its renderers' bounds, and this stub keeps neither.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }
}
