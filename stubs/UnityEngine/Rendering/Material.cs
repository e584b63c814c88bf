// Stand-in for the Unity engine (rendering half): Material — a shader reference with a real
// property and keyword store. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private ShaderPropertyStore _props = new ShaderPropertyStore();
        private Dictionary<int, (Vector2 Offset, Vector2 Scale)> _textureTransforms = new Dictionary<int, (Vector2, Vector2)>();
        private List<string> _keywords = new List<string>();
        private int _renderQueue = -1;

        /// <summary>For assets built by the asset-bundle stand-in.</summary>
        private Material() { }

        /// <summary>Instantiate copies the property store, not a shared reference.</summary>
        internal override Object CloneShallow()
        {
            var copy = (Material)base.CloneShallow();
            copy._props = new ShaderPropertyStore();
            copy._props.CopyFrom(_props);
            copy._textureTransforms = new Dictionary<int, (Vector2, Vector2)>(_textureTransforms);
            copy._keywords = new List<string>(_keywords);
            return copy;
        }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            _renderQueue = source._renderQueue;
        }

        public Shader shader { get; set; }

        /// <summary>-1 (the default) reads the shader's own queue.</summary>
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); if (value != null) foreach (var k in value) if (!_keywords.Contains(k)) _keywords.Add(k); }
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// This is also true for any id that has been set on this material, even one its shader
        /// does not declare, whereas Unity answers from the shader's properties alone.
        /// </summary>
        public bool HasProperty(int nameID) => _props.Has(nameID) || (shader != null && shader.Declares(nameID));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _props.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _props.GetFloat(nameID);

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => _props.Set(nameID, (float)value);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _props.GetColor(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _props.Set(nameID, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _props.GetVector(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _props.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _props.GetTexture(nameID);

        public Vector2 GetTextureOffset(string name) => _textureTransforms.TryGetValue(Shader.PropertyToID(name), out var t) ? t.Offset : new Vector2(0f, 0f);
        public Vector2 GetTextureScale(string name) => _textureTransforms.TryGetValue(Shader.PropertyToID(name), out var t) ? t.Scale : new Vector2(1f, 1f);
        public void SetTextureOffset(string name, Vector2 value) => _textureTransforms[Shader.PropertyToID(name)] = (value, GetTextureScale(name));
        public void SetTextureScale(string name, Vector2 value) => _textureTransforms[Shader.PropertyToID(name)] = (GetTextureOffset(name), value);

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            _props.CopyFrom(mat._props);
            _textureTransforms.Clear();
            foreach (var pair in mat._textureTransforms) _textureTransforms[pair.Key] = pair.Value;
            shaderKeywords = mat.shaderKeywords;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }

        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => _props.GetInt(nameID);

        public int passCount => shader != null ? shader.PassCount : 0;

        /// <summary>Index of the shader pass with this name (LightMode or pass name), -1 when absent.</summary>
        public int FindPass(string passName) => shader != null ? shader.FindPass(passName) : -1;

        /// <summary>
        /// Only checks that the index is in range and binds nothing, unlike Unity, which activates
        /// that pass for immediate drawing.
        /// </summary>
        public bool SetPass(int pass) => pass >= 0 && pass < passCount;
    }
}
