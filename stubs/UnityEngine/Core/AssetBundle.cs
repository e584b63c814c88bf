// Stand-in for the Unity engine's AssetBundle. Any file or stream loads into a bundle object; a
// bundle written in the stand-in's own text container (below) also lists scenes and assets:
//
//   UnityStandInBundle 1
//   name <bundle name>
//   scene <scene path, e.g. Assets/Scenes/Arena_X_Scripts.unity>
//   asset <type name, e.g. NavMeshData> <asset name>
//   field <member> <value>          (sets a field/property of the asset above; see ParseValue; a dotted
//                                    member reaches into a nested object; an Object member names an asset above,
//                                    a Shader member a shader Shader.Find sees)
//   asset GameObject <name>         (a prefab: kept out of every scene)
//   component <type> <child path>   (the component on the prefab's child at that '/' path, made where missing;
//                                    '.' is the prefab's root; the following field lines set it)
//   item <list member>              (a new element of a list of the asset above; the following field lines set it)
//
// Other bytes (an engine-built bundle, random data) make a bundle with no assets and no scenes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        public const string ContainerMagic = "UnityStandInBundle";

        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();

        private readonly List<(string name, Object asset)> m_Assets = new List<(string, Object)>();
        private readonly List<string> m_Scenes = new List<string>();
        private string m_Key;

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);

        /// <summary>
        /// Unlike Unity, which checks the CRC of the data when the crc argument is nonzero, this
        /// stub ignores crc and never fails a load for a CRC mismatch.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            if (offset > 0 && offset < (ulong)bytes.Length) bytes = bytes.Skip((int)offset).ToArray();
            return FromBytes(bytes, Path.GetFileName(path), Path.GetFullPath(path));
        }

        /// <summary>
        /// Unity uses crc for a content check and managedReadBufferSize for its reads; this stub
        /// ignores both and copies the whole stream into memory before parsing.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (!stream.CanRead) throw new ArgumentException("Stream has to be readable", nameof(stream));
            if (!stream.CanSeek) throw new ArgumentException("Stream has to be seekable", nameof(stream));
            var ms = new MemoryStream();
            stream.CopyTo(ms); // exceptions from the stream (a refused decryptor) reach the caller
            return FromBytes(ms.ToArray(), "stream", null);
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.Where(b => b != null).ToList();

        /// <summary>
        /// Unlike Unity, which fails the load and returns null for bytes that are not a valid
        /// bundle, this stub always returns a bundle here: bytes without the magic header give one
        /// with no assets or scenes, and a parse error is logged and empties the bundle.
        /// </summary>
        private static AssetBundle FromBytes(byte[] bytes, string fallbackName, string key)
        {
            var bundle = new AssetBundle { name = fallbackName };
            try
            {
                bundle.Parse(bytes);
            }
            catch (Exception ex)
            {
                Debug.LogError("AssetBundle '" + fallbackName + "': container could not be read: " + ex.Message);
                bundle.m_Assets.Clear();
                bundle.m_Scenes.Clear();
            }
            // Unity spots a duplicate by the bundle's own identity, so loading the same bundle
            // twice fails however it is loaded. Here the key comes from a name line, or else the
            // file's full path, and a stream has no path. So two stream loads without a name line
            // never collide, and the same file under two paths loads twice.
            bundle.m_Key = bundle.name != fallbackName ? "name:" + bundle.name : key;
            if (bundle.m_Key != null && s_Loaded.Any(b => b != null && b.m_Key == bundle.m_Key))
            {
                Debug.LogError("The AssetBundle '" + fallbackName + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                bundle.MarkDestroyed();
                return null;
            }
            s_Loaded.RemoveAll(b => b == null);
            s_Loaded.Add(bundle);
            return bundle;
        }

        private void Parse(byte[] bytes)
        {
            byte[] magic = Encoding.ASCII.GetBytes(ContainerMagic);
            if (bytes.Length < magic.Length || !bytes.Take(magic.Length).SequenceEqual(magic)) return;
            string text = Encoding.UTF8.GetString(bytes);
            Object owner = null;
            object current = null;
            GameObject prefab = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(ContainerMagic)) continue;
                string[] parts = line.Split(new[] { ' ' }, 3);
                switch (parts[0])
                {
                    case "name":
                        name = parts.Length > 1 ? line.Substring(5).Trim() : name;
                        break;
                    case "scene":
                        m_Scenes.Add(line.Substring(6).Trim());
                        break;
                    case "asset":
                        if (parts.Length < 3) throw new FormatException("asset needs a type and a name: " + line);
                        current = owner = parts[1] == nameof(GameObject) ? prefab = Prefab(parts[2].Trim()) : CreateAsset(parts[1]);
                        owner.name = parts[2].Trim();
                        m_Assets.Add((owner.name, owner));
                        break;
                    case "item":
                        var list = owner?.GetType().GetField(line.Substring(5).Trim())?.GetValue(owner) as System.Collections.IList
                                   ?? throw new FormatException("item without a list on the asset above: " + line);
                        list.Add(current = Activator.CreateInstance(list.GetType().GetGenericArguments()[0], true));
                        break;
                    case "component":
                        if (prefab == null || parts.Length < 3) throw new FormatException("component without a GameObject asset: " + line);
                        GameObject holder = prefab;
                        foreach (string part in parts[2].Trim().Split('/'))
                        {
                            if (part == ".") continue;
                            Transform child = holder.transform.Find(part);
                            if (child == null) { child = new GameObject(part).transform; child.SetParent(holder.transform, false); }
                            holder = child.gameObject;
                        }
                        Type type = FindType(parts[1], t => typeof(Component).IsAssignableFrom(t))
                                    ?? throw new FormatException("unknown component type '" + parts[1] + "'");
                        current = owner = holder.GetComponent(type) ?? holder.AddComponent(type);
                        break;
                    case "field":
                        if (current == null || parts.Length < 3) throw new FormatException("field without asset: " + line);
                        object target = current;
                        string[] path = parts[1].Split('.');
                        for (int i = 0; i < path.Length - 1; i++)
                            target = target.GetType().GetField(path[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target)
                                     ?? throw new FormatException("no member '" + path[i] + "' on " + target.GetType().Name);
                        SetMember(target, path[path.Length - 1], parts[2]);
                        break;
                    default:
                        throw new FormatException("unknown line: " + line);
                }
            }
        }

        private static Object CreateAsset(string typeName)
        {
            Type type = FindType(typeName, t => typeof(Object).IsAssignableFrom(t) && !typeof(Component).IsAssignableFrom(t) && t != typeof(GameObject));
            if (type == null || type.IsAbstract) throw new FormatException("unknown asset type '" + typeName + "'");
            return (Object)Activator.CreateInstance(type, true);
        }

        private static Type FindType(string typeName, Func<Type, bool> kind)
            => AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(t => kind(t) && (t.FullName == typeName || t.Name == typeName));

        /// <summary>A prefab of the bundle: a GameObject that belongs to no scene (FindObjectsOfType does not see it).</summary>
        private static GameObject Prefab(string prefabName)
        {
            var go = new GameObject(prefabName);
            StandIn.SceneRegistry.RemoveRoot(go);
            StandIn.SceneRegistry.SetSceneRecursive(go, null);
            return go;
        }

        private void SetMember(object target, string member, string value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(member, flags | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, Value(f.FieldType, value)); return; }
                PropertyInfo p = t.GetProperty(member, flags | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, Value(p.PropertyType, value)); return; }
            }
            throw new FormatException("no member '" + member + "' on " + target.GetType().Name);
        }

        /// <summary>An Object member names an asset listed above in this bundle; a Shader member names a shader.</summary>
        private object Value(Type type, string value)
            => type == typeof(Shader) ? Shader.Find(value.Trim())
            : typeof(Object).IsAssignableFrom(type)
                ? m_Assets.FirstOrDefault(a => a.name == value.Trim() && type.IsInstanceOfType(a.asset)).asset
                  ?? throw new FormatException("no " + type.Name + " asset '" + value.Trim() + "' above")
                : ParseValue(type, value);

        /// <summary>Numbers use '.', vectors are "x y z", arrays of vectors are separated by ';', int/float arrays by spaces.</summary>
        internal static object ParseValue(Type type, string value)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            value = value.Trim();
            if (type == typeof(string)) return value;
            if (type == typeof(int)) return int.Parse(value, ci);
            if (type == typeof(float)) return float.Parse(value, ci);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type == typeof(Vector3)) return ParseVector(value);
            if (type == typeof(Quaternion))
            {
                float[] q = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, ci)).ToArray();
                return new Quaternion(q[0], q[1], q[2], q[3]);
            }
            if (type == typeof(Vector3[]))
                return value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseVector).ToArray();
            if (type == typeof(int[]))
                return value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, ci)).ToArray();
            if (type == typeof(float[]))
                return value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, ci)).ToArray();
            throw new FormatException("unsupported member type " + type.Name);
        }

        private static Vector3 ParseVector(string s)
        {
            float[] v = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>Path of a scene with this name in a loaded bundle, or null.</summary>
        internal static string ScenePathFor(string sceneName)
        {
            foreach (AssetBundle b in s_Loaded)
            {
                if (b == null) continue;
                foreach (string p in b.m_Scenes)
                    if (string.Equals(Path.GetFileNameWithoutExtension(p), sceneName, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }

        public string[] GetAllScenePaths() => m_Scenes.ToArray();

        public bool Contains(string name) => m_Assets.Any(a => Matches(a.name, name));

        private static bool Matches(string assetName, string asked)
            => string.Equals(assetName, asked, StringComparison.OrdinalIgnoreCase)
               || string.Equals(Path.GetFileNameWithoutExtension(assetName), asked, StringComparison.OrdinalIgnoreCase);

        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();

        public Object[] LoadAllAssets(Type type)
            => m_Assets.Where(a => a.asset != null && type.IsInstanceOfType(a.asset)).Select(a => a.asset).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var a in m_Assets) if (a.asset != null) DestroyImmediate(a.asset);
            DestroyImmediate(this);
        }

        protected internal override void OnStandInDestroyed() => s_Loaded.Remove(this);
    }

}
