// Stand-in for the Unity engine's player loop: component creation, the Awake/OnEnable/Start/Update/
// LateUpdate/OnGUI/OnDisable/OnDestroy messages (found by name, private or public, through
// reflection), deferred destruction, cloning and coroutines. The host drives it through
// UnityEngine.StandIn.EngineLoop.RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    internal static partial class Lifecycle
    {
        [ThreadStatic] internal static GameObject ConstructingFor;

        private static readonly Dictionary<(Type, string, int), MethodInfo> s_MessageCache = new Dictionary<(Type, string, int), MethodInfo>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> s_DestroyQueue = new List<(Object, float)>();

        internal static T Construct<T>(GameObject owner) where T : Component => (T)Construct(typeof(T), owner);

        internal static Component Construct(Type type, GameObject owner)
        {
            GameObject previous = ConstructingFor;
            ConstructingFor = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = owner;
                return c;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
            finally
            {
                ConstructingFor = previous;
            }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException("AddComponent asking for invalid type '" + type.FullName + "'");
            // [RequireComponent] brings its components along first (a ParticleSystem its renderer).
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && go.GetComponent(req.m_Type0) == null) AddComponent(go, req.m_Type0);
            // This stub adds only m_Type0 of each [RequireComponent] in the loop above, while
            // Unity also adds m_Type1 and m_Type2.
            Component c = Construct(type, go);
            // Unity refuses a second Transform and a second copy of a [DisallowMultipleComponent]
            // type. This stub checks neither, so such a duplicate is added.
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) Behaviours.Add(mb);
            if (go.activeInHierarchy) Activate(c);
            return c;
        }

        internal static RectTransform PromoteToRectTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            var rt = Construct<RectTransform>(go);
            rt.CopyLocalFrom(old);
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = rt;
            }
            foreach (Transform child in old.m_Children) { child.m_Parent = rt; rt.m_Children.Add(child); }
            old.m_Children.Clear();
            int idx = go.m_Components.IndexOf(old);
            go.m_Components[idx] = rt;
            go.m_Transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        // ---- messages ----

        internal static MethodInfo FindMessage(Type type, string name, int parameterCount)
        {
            lock (s_MessageCache)
            {
                if (s_MessageCache.TryGetValue((type, name, parameterCount), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition);
                    if (found != null) break;
                }
                s_MessageCache[(type, name, parameterCount)] = found;
                return found;
            }
        }

        internal static object Invoke(object target, MethodInfo m, params object[] args)
        {
            try
            {
                return m.Invoke(target, args != null && args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
                return null;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }

        /// <summary>Calls a message; a Start/… that returns IEnumerator runs as a coroutine.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMessage(mb.GetType(), message, 0);
            if (m == null) return;
            // Any zero-argument message that returns IEnumerator is started as a coroutine here,
            // Awake included. Unity does not run Awake as a coroutine and logs an error instead.
            object result = Invoke(mb, m);
            if (result is IEnumerator routine && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                Coroutines.Start(mb, routine);
        }

        // ---- activation ----

        /// <summary>A component on an object that just became active in the hierarchy.</summary>
        private static void Activate(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (!mb.m_Awoken)
                {
                    mb.m_Awoken = true;
                    Send(mb, "Awake");
                }
                if (!mb.m_Destroyed && mb.m_Enabled && !mb.m_OnEnableCalled && mb.gameObject.activeInHierarchy)
                {
                    mb.m_OnEnableCalled = true;
                    Send(mb, "OnEnable");
                }
            }
            else if (c is Behaviour b && b.m_Enabled)
            {
                MethodInfo m = FindMessage(b.GetType(), "OnEnable", 0);
                if (m != null) Invoke(b, m);
            }
        }

        private static void Deactivate(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    Send(mb, "OnDisable");
                }
                Coroutines.StopAll(mb);
            }
        }

        internal static void ActivateTree(GameObject root)
        {
            foreach (GameObject go in root.Hierarchy(false).ToList())
                foreach (Component c in go.m_Components.ToArray())
                    if (go.activeInHierarchy) Activate(c);
        }

        internal static void DeactivateTree(GameObject root)
        {
            // Called before activeSelf flips: the whole active part of the tree goes inactive.
            foreach (GameObject go in root.Hierarchy(false).ToList())
                foreach (Component c in go.m_Components.ToArray())
                    Deactivate(c);
        }

        internal static void DeactivateTreeAfterReparent(GameObject root)
        {
            foreach (GameObject go in Subtree(root))
                if (go.m_ActiveSelf)
                    foreach (Component c in go.m_Components.ToArray())
                        Deactivate(c);
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.m_Transform.m_Children.ToArray())
                foreach (GameObject go in Subtree(child.gameObject))
                    yield return go;
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (b is MonoBehaviour mb)
            {
                if (mb.m_Enabled)
                {
                    if (!mb.m_Awoken) { mb.m_Awoken = true; Send(mb, "Awake"); }
                    if (!mb.m_OnEnableCalled && mb.m_Enabled) { mb.m_OnEnableCalled = true; Send(mb, "OnEnable"); }
                }
                else if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    Send(mb, "OnDisable");
                }
            }
            else
            {
                MethodInfo m = FindMessage(b.GetType(), b.m_Enabled ? "OnEnable" : "OnDisable", 0);
                if (m != null) Invoke(b, m);
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyQueued) return;
            if (delay <= 0f) obj.m_DestroyQueued = true;
            lock (s_DestroyQueue) s_DestroyQueue.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void FlushDestroyQueue()
        {
            List<(Object obj, float at)> due;
            lock (s_DestroyQueue)
            {
                due = s_DestroyQueue.Where(e => e.at <= Time.time).ToList();
                s_DestroyQueue.RemoveAll(e => e.at <= Time.time);
            }
            foreach (var e in due) if (!e.obj.m_Destroyed) DestroyNow(e.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c, true);
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool detach)
        {
            if (c.m_Destroyed) return;
            GameObject go = c.m_GameObject;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Send(mb, "OnDisable"); }
                Coroutines.StopAll(mb);
                if (mb.m_Awoken) Send(mb, "OnDestroy");
                Behaviours.Remove(mb);
            }
            else
            {
                MethodInfo m = FindMessage(c.GetType(), "OnDestroy", 0);
                if (m != null) Invoke(c, m);
            }
            c.MarkDestroyed();
            if (detach && go != null) go.m_Components.Remove(c);
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.activeInHierarchy) DeactivateTree(go);
            DestroyTree(go);
            Transform t = go.m_Transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else SceneRegistry.RemoveRoot(go);
            t.m_Parent = null;
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                DestroyTree(child.gameObject);
            foreach (Component c in go.m_Components.ToArray())
                if (!(c is Transform)) DestroyComponent(c, false);
            go.m_Transform.MarkDestroyed();
            go.MarkDestroyed();
        }

        // ---- frame phases ----

        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.m_Destroyed || mb.m_Started || !mb.m_Awoken || !mb.m_Enabled) continue;
                if (!mb.gameObject.activeInHierarchy) continue;
                mb.m_Started = true;
                Send(mb, "Start");
            }
        }

        internal static void RunMessage(string message)
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_Started || !mb.m_Enabled) continue;
                if (!mb.gameObject.activeInHierarchy) continue;
                MethodInfo m = FindMessage(mb.GetType(), message, 0);
                if (m != null) Invoke(mb, m);
            }
        }
    }

    /// <summary>Instantiate: deep copy of a GameObject tree with its components; references inside the copied tree are remapped.</summary>
    internal static partial class Cloning
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return original.CloneShallow();

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            SceneData scene = parent != null ? parent.gameObject.m_Scene : SceneRegistry.ActiveSceneData;
            GameObject copy = CopyTree(srcGo, scene, map);
            copy.name = srcGo.name + "(Clone)";

            // Remap fields that point into the copied tree.
            foreach (var pair in map)
            {
                if (!(pair.Value is Component comp) || comp is Transform) continue;
                RemapFields(comp, map);
            }

            Transform ct = copy.m_Transform;
            if (position.HasValue) { ct.position = position.Value; ct.rotation = rotation ?? Quaternion.identity; }
            else if (parent == null) { ct.position = srcGo.transform.position; ct.rotation = srcGo.transform.rotation; }
            if (parent != null)
            {
                ct.SetParent(parent, position.HasValue || worldSpace);
                if (!position.HasValue && !worldSpace) ct.CopyLocalFrom(srcGo.transform);
            }

            // Awake/OnEnable for the new tree, as the engine does on Instantiate.
            foreach (var pair in map)
                if (pair.Value is MonoBehaviour mb) Lifecycle.Behaviours.Add(mb);
            if (copy.activeInHierarchy) Lifecycle.ActivateTree(copy);

            return original is GameObject ? copy : map[original];
        }

        private static GameObject CopyTree(GameObject src, SceneData scene, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.m_Transform is RectTransform, scene);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.m_Transform.CopyLocalFrom(src.m_Transform);
            if (src.m_Transform is RectTransform srt) ((RectTransform)go.m_Transform).CopyRectFrom(srt);
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var cc = (Component)c.CloneShallow();
                cc.m_GameObject = go;
                if (cc is MonoBehaviour mb) { mb.m_Awoken = false; mb.m_Started = false; mb.m_OnEnableCalled = false; }
                go.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.m_Transform.m_Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, scene, map);
                SceneRegistry.RemoveRoot(childCopy);
                childCopy.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        private static void RemapFields(Component comp, Dictionary<Object, Object> map)
        {
            for (Type t = comp.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields declared with a UnityEngine.Object type are remapped. Unity also
                    // remaps references held inside serialized arrays, lists and nested
                    // serializable classes, which this stub leaves as they are.
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(comp) is Object v && map.TryGetValue(v, out Object mapped)) f.SetValue(comp, mapped);
                }
            }
        }
    }
}
