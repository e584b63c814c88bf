// Stand-in for the Unity engine (rendering half): MaterialPropertyBlock — per-renderer property overrides, kept as data.
namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        internal readonly ShaderPropertyStore Store = new ShaderPropertyStore();

        public void Clear() => Store.Clear();

        internal void CopyFrom(MaterialPropertyBlock other) => Store.CopyFrom(other.Store);

        public void SetFloat(int nameID, float value) => Store.Set(nameID, value);
        public float GetFloat(int nameID) => Store.GetFloat(nameID);
        public void SetColor(int nameID, Color value) => Store.Set(nameID, value);
        public Color GetColor(int nameID) => Store.GetColor(nameID);
    }
}
