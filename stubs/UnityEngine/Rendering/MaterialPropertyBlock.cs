// Stand-in for the Unity engine (rendering half): MaterialPropertyBlock — per-renderer property overrides, kept as data.
namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        internal readonly ShaderPropertyStore Store = new ShaderPropertyStore();

        public bool isEmpty => Store.Count == 0;
        public void Clear() => Store.Clear();

        internal void CopyFrom(MaterialPropertyBlock other) => Store.CopyFrom(other.Store);

        public bool HasProperty(string name) => Store.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => Store.Has(nameID);

        public void SetFloat(string name, float value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Store.Set(nameID, value);
        public float GetFloat(string name) => Store.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Store.GetFloat(nameID);
        public void SetInt(string name, int value) => Store.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int nameID, int value) => Store.Set(nameID, (float)value);
        public void SetColor(string name, Color value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Store.Set(nameID, value);
        public Color GetColor(string name) => Store.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Store.GetColor(nameID);
        public void SetVector(string name, Vector4 value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Store.Set(nameID, value);
        public Vector4 GetVector(string name) => Store.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Store.GetVector(nameID);
        public void SetTexture(string name, Texture value) => Store.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Store.Set(nameID, value);
        public Texture GetTexture(string name) => Store.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Store.GetTexture(nameID);
    }
}
