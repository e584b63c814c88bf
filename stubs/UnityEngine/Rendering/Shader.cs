// Stand-in for the Unity engine (rendering half): Shader — a named object found through a name
// registry, with its declared property list, stable property ids and the global property store.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> IdNames = new List<string>();
        private static readonly Dictionary<string, Shader> Registry = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly ShaderPropertyStore Globals = new ShaderPropertyStore();
        private static readonly HashSet<string> GlobalKeywords = new HashSet<string>(StringComparer.Ordinal);

        private readonly List<(string Name, ShaderPropertyType Type)> _properties = new List<(string, ShaderPropertyType)>();
        private readonly List<string> _passes = new List<string>();

        /// <summary>The engine's own shaders, present in every player build.</summary>
        private static readonly string[] BuiltIn =
        {
            "Standard", "Standard (Specular setup)", "Hidden/Internal-Colored", "Unlit/Color", "Unlit/Texture",
            "Unlit/Transparent", "Sprites/Default", "UI/Default", "Legacy Shaders/Diffuse", "Particles/Standard Unlit",
        };

        /// <summary>
        /// Unity's Standard shader declares more properties than this list, among them the detail
        /// and parallax maps, so FindPropertyIndex returns -1 here for some names the engine shader
        /// has.
        /// </summary>
        private static readonly (string, ShaderPropertyType)[] StandardProperties =
        {
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Cutoff", ShaderPropertyType.Range),
            ("_Glossiness", ShaderPropertyType.Range), ("_GlossMapScale", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range),
            ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_BumpScale", ShaderPropertyType.Float), ("_BumpMap", ShaderPropertyType.Texture),
            ("_OcclusionStrength", ShaderPropertyType.Range), ("_OcclusionMap", ShaderPropertyType.Texture),
            ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture),
            ("_Mode", ShaderPropertyType.Float), ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float),
            ("_ZWrite", ShaderPropertyType.Float),
        };

        /// <summary>For shaders built by the asset-bundle stand-in: registered under the name they are given.</summary>
        private Shader() { renderQueue = 2000; _passes.Add("FORWARD"); }

        internal override void SetNameCore(string value)
        {
            lock (Gate)
            {
                string old = name;
                if (old != null && Registry.TryGetValue(old, out var current) && ReferenceEquals(current, this)) Registry.Remove(old);
                base.SetNameCore(value);
                if (!string.IsNullOrEmpty(value)) Registry[value] = this;
            }
        }

        private Shader(string name, int renderQueue, IEnumerable<string> passes, IEnumerable<(string, ShaderPropertyType)> properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            if (passes != null) _passes.AddRange(passes);
            if (properties != null) _properties.AddRange(properties);
        }

        static Shader()
        {
            foreach (string n in BuiltIn)
            {
                // Every built-in other than the Standard pair and Hidden/Internal-Colored gets the
                // same _Color and _MainTex pair here, whereas in Unity Unlit/Color declares no
                // _MainTex and Unlit/Texture declares no _Color.
                var props = n.StartsWith("Standard", StringComparison.Ordinal) ? StandardProperties
                    : n == "Hidden/Internal-Colored"
                        ? new[] { ("_Color", ShaderPropertyType.Color), ("_SrcBlend", ShaderPropertyType.Int), ("_DstBlend", ShaderPropertyType.Int),
                                  ("_Cull", ShaderPropertyType.Int), ("_ZWrite", ShaderPropertyType.Int), ("_ZTest", ShaderPropertyType.Int) }
                        : new[] { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture) };
                var passes = n.StartsWith("Standard", StringComparison.Ordinal)
                    ? new[] { "FORWARD", "FORWARD_DELTA", "ShadowCaster", "DEFERRED", "META" }
                    : new[] { "FORWARD" };
                Registry[n] = new Shader(n, n.Contains("Transparent") || n.StartsWith("Sprites") || n.StartsWith("UI/") ? 3000 : 2000, passes, props);
            }
        }

        /// <summary>Stand-in hook, not an engine member: the host declares a shader its content ships
        /// (asset bundles, the game's resources) with its pass names and properties, so Shader.Find can see it.</summary>
        public static Shader HostDeclare(string name, int renderQueue, string[] passes, params (string Name, ShaderPropertyType Type)[] properties)
        {
            lock (Gate)
            {
                var shader = new Shader(name, renderQueue, passes, properties);
                Registry[name] = shader;
                return shader;
            }
        }

        public int renderQueue { get; internal set; }

        /// <summary>
        /// Always true in this stub; Unity reports false when the shader cannot run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (Gate) return Registry.TryGetValue(name, out var s) && s != null ? s : null;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (Gate)
            {
                if (Ids.TryGetValue(name, out int id)) return id;
                id = IdNames.Count + 1;
                IdNames.Add(name);
                Ids[name] = id;
                return id;
            }
        }

        internal static string NameOfId(int id)
        {
            lock (Gate) return id >= 1 && id <= IdNames.Count ? IdNames[id - 1] : null;
        }

        internal int PassCount => _passes.Count;

        internal int FindPass(string passName) => _passes.IndexOf(passName);

        public int GetPropertyCount() => _properties.Count;

        public string GetPropertyName(int propertyIndex) => _properties[CheckIndex(propertyIndex)].Name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[CheckIndex(propertyIndex)].Type;

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < _properties.Count; i++) if (_properties[i].Name == propertyName) return i;
            return -1;
        }

        internal bool Declares(int nameId)
        {
            string n = NameOfId(nameId);
            return n != null && FindPropertyIndex(n) >= 0;
        }

        private int CheckIndex(int propertyIndex)
        {
            if (propertyIndex < 0 || propertyIndex >= _properties.Count)
                throw new ArgumentOutOfRangeException(nameof(propertyIndex), "Property index is out of bounds.");
            return propertyIndex;
        }

        // Global properties and keywords.
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) { lock (Gate) Globals.Set(nameID, value); }
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) { lock (Gate) return Globals.GetFloat(nameID); }
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) { lock (Gate) Globals.Set(nameID, value); }
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) { lock (Gate) return Globals.GetColor(nameID); }
        public static void SetGlobalVector(int nameID, Vector4 value) { lock (Gate) Globals.Set(nameID, value); }
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) { lock (Gate) return Globals.GetVector(nameID); }
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) { lock (Gate) Globals.Set(nameID, value); }
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) { lock (Gate) return Globals.GetTexture(nameID); }

        public static void EnableKeyword(string keyword) { lock (Gate) GlobalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (Gate) GlobalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (Gate) return GlobalKeywords.Contains(keyword); }
    }
}
