// Stand-in for the Unity engine's object model: Object (destroyed objects compare equal to null),
// GameObject, Component, Behaviour and MonoBehaviour. Messages are found by name through reflection
// and driven by UnityEngine.StandIn.EngineLoop, which the host calls once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Only four of Unity's HideFlags members are named here, with Unity's values. The single-bit
    /// flags such as HideInHierarchy and NotEditable are absent, though a cast can still set their
    /// bits.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public partial class Object
    {
        private static int s_NextInstanceId;
        private static readonly object s_RegistryLock = new object();
        private static readonly HashSet<Object> s_Live = new HashSet<Object>(ReferenceEqualityComparer.Instance);

        private readonly int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
            lock (s_RegistryLock) s_Live.Add(this);
        }

        /// <summary>
        /// Unity throws a MissingReferenceException when the name of a destroyed object is read or
        /// written. This stub keeps answering with the stored name, or the GameObject's name for a
        /// component.
        /// </summary>
        public string name
        {
            get => GetNameCore();
            set => SetNameCore(value);
        }

        internal virtual string GetNameCore() => m_Name;
        internal virtual void SetNameCore(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.m_Destroyed;
            bool yNull = ReferenceEquals(y, null) || y.m_Destroyed;
            if (xNull && yNull) return true;
            if (xNull || yNull) return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        internal static List<Object> LiveSnapshot()
        {
            lock (s_RegistryLock) return s_Live.ToList();
        }

        /// <summary>Hook for stand-in types that hold native-like resources (bundles, buffers).</summary>
        protected internal virtual void OnStandInDestroyed() { }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            lock (s_RegistryLock) s_Live.Remove(this);
            try { OnStandInDestroyed(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            Lifecycle.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here. Unity refuses to destroy an asset and logs an
        /// error unless it is true, while this stub destroys any object either way.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            Lifecycle.DestroyNow(obj);
        }

        /// <summary>
        /// Unity applies this only to a root GameObject or a component on one, and logs a warning
        /// for anything else. This stub walks up to the root of the target's hierarchy and moves
        /// that root, so passing a child carries its whole tree into the DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform root = go.transform.root;
            SceneRegistry.MoveRoot(root.gameObject, SceneRegistry.DontDestroyOnLoadScene);
        }

        // ---- instantiation ----

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Instantiate(original, null, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return Cloning.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return Cloning.Clone(original, parent, true, position, rotation);
        }

        /// <summary>Copies the stand-in's own fields for a clone; types with deep data override it.</summary>
        internal virtual Object CloneShallow() => (Object)MemberwiseCloneWithNewId();

        private object MemberwiseCloneWithNewId()
        {
            var copy = (Object)MemberwiseClone();
            // A fresh id and registration: the clone is its own object.
            typeof(Object).GetField(nameof(m_InstanceID), BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(copy, Interlocked.Increment(ref s_NextInstanceId));
            copy.m_Destroyed = false;
            copy.m_DestroyQueued = false;
            lock (s_RegistryLock) s_Live.Add(copy);
            return copy;
        }

        // ---- lookup ----

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => (T)FindObjectOfType(typeof(T), includeInactive);

        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            Object[] all = FindObjectsOfType(type, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
            {
                foreach (GameObject go in SceneRegistry.AllGameObjectsInLoadedScenes())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) { result.Add(go); continue; }
                    foreach (Component c in go.m_Components)
                    {
                        if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                        result.Add(c);
                    }
                }
                return result.ToArray();
            }
            // For types that are neither components nor GameObjects, every live object of the type
            // counts and includeInactive plays no part. Unity's version leaves out assets and
            // objects flagged HideFlags.DontSave, and this stub checks neither.
            foreach (Object o in LiveSnapshot())
                if (!o.m_Destroyed && type.IsInstanceOfType(o)) result.Add(o);
            result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result.ToArray();
        }

        /// <summary>Every live object of the type, active or not, in scenes or not (Resources.FindObjectsOfTypeAll).</summary>
        internal static Object[] FindAllLive(Type type)
        {
            var result = new List<Object>();
            foreach (Object o in LiveSnapshot())
                if (!o.m_Destroyed && type.IsInstanceOfType(o)) result.Add(o);
            result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result.ToArray();
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal SceneData m_Scene;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            base.name = name;
            bool rect = components != null && components.Any(t => t == typeof(RectTransform));
            m_Transform = rect ? Lifecycle.Construct<RectTransform>(this) : Lifecycle.Construct<Transform>(this);
            m_Components.Add(m_Transform);
            SceneRegistry.AddNewRoot(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool rect, SceneData scene)
        {
            base.name = name;
            m_Transform = rect ? Lifecycle.Construct<RectTransform>(this) : Lifecycle.Construct<Transform>(this);
            m_Components.Add(m_Transform);
            SceneRegistry.AddRootTo(this, scene);
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any int is stored here. Unity logs an error for a layer outside 0 to 31 and leaves the
        /// layer unchanged.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }

        /// <summary>
        /// Any string is accepted as a tag here, and null becomes "Untagged". Unity throws a
        /// UnityException when set to a tag that is not defined in its tag manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }

        public bool isStatic { get; set; }

        public bool CompareTag(string tag) => m_Tag == tag;

        public Scene scene => m_Scene == null ? default : new Scene(m_Scene.handle);

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = m_Transform.m_Parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed GameObject this returns silently. Unity throws a
            // MissingReferenceException instead.
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool parentActive = m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy;
            if (!value && parentActive) Lifecycle.DeactivateTree(this);
            m_ActiveSelf = value;
            if (value && parentActive) Lifecycle.ActivateTree(this);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform existing) return existing;
                return Lifecycle.PromoteToRectTransform(this);
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_Transform;
            return Lifecycle.AddComponent(this, componentType);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public Component[] GetComponents(Type type)
            => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject go in Hierarchy(includeInactive))
            {
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            foreach (GameObject go in Hierarchy(includeInactive)) list.AddRange(go.GetComponents(type));
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>This object and its descendants, depth first; inactive branches skipped unless asked.</summary>
        internal IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (m_Destroyed) yield break;
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_Transform.m_Children.ToArray())
                foreach (GameObject go in child.gameObject.Hierarchy(includeInactive))
                    yield return go;
        }

        // ---- static lookup ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                bool rooted = name.StartsWith("/");
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject root in SceneRegistry.AllRootsInLoadedScenes())
                {
                    if (!root.activeInHierarchy || root.name != rootName) continue;
                    if (slash < 0) return root;
                    Transform t = root.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                if (rooted) return null;
                foreach (GameObject go in SceneRegistry.AllGameObjectsInLoadedScenes())
                {
                    if (!go.activeInHierarchy) continue;
                    Transform t = go.transform.Find(path);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (GameObject go in SceneRegistry.AllGameObjectsInLoadedScenes())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        internal override Object CloneShallow() => throw new InvalidOperationException("GameObjects are cloned through Cloning.");
    }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public Component()
        {
            m_GameObject = Lifecycle.ConstructingFor;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        internal override string GetNameCore() => m_GameObject != null ? m_GameObject.name : base.GetNameCore();

        internal override void SetNameCore(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetNameCore(value);
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Lifecycle.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            Coroutines.Stop(routine);
        }

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            MethodInfo awake = Lifecycle.FindMessage(type, "Awake", 0);
            if (awake != null) Lifecycle.Invoke(so, awake);
            MethodInfo onEnable = Lifecycle.FindMessage(type, "OnEnable", 0);
            if (onEnable != null) Lifecycle.Invoke(so, onEnable);
            return so;
        }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
