// Stand-in for the Unity engine (rendering half): the property store shared by Material,
// MaterialPropertyBlock and the Shader globals. No GPU: values are kept and read back.
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed partial class ShaderPropertyStore
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        internal bool Has(int id) => _values.ContainsKey(id);
        internal void Set(int id, object value) => _values[id] = value;
        internal void Clear() => _values.Clear();

        internal void CopyFrom(ShaderPropertyStore other)
        {
            _values.Clear();
            foreach (var pair in other._values) _values[pair.Key] = pair.Value;
        }

        internal float GetFloat(int id)
        {
            if (!_values.TryGetValue(id, out var v)) return 0f;
            switch (v)
            {
                case float f: return f;
                case int i: return i;
                case Vector4 vec: return vec.x;
                case Color c: return c.r;
                default: return 0f;
            }
        }

        internal int GetInt(int id)
        {
            if (!_values.TryGetValue(id, out var v)) return 0;
            switch (v)
            {
                case int i: return i;
                case float f: return (int)f;
                default: return 0;
            }
        }

        internal Vector4 GetVector(int id)
        {
            if (!_values.TryGetValue(id, out var v)) return default;
            switch (v)
            {
                case Vector4 vec: return vec;
                case Color c: return new Vector4(c.r, c.g, c.b, c.a);
                case float f: return new Vector4(f, f, f, f);
                default: return default;
            }
        }

        internal Color GetColor(int id)
        {
            Vector4 v = GetVector(id);
            return new Color(v.x, v.y, v.z, v.w);
        }

        internal Texture GetTexture(int id) => _values.TryGetValue(id, out var v) ? v as Texture : null;
    }
}
