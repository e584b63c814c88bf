// Stand-in for the Unity engine's scene management: named scenes that hold root GameObjects,
// SceneManager with its events, synchronous and asynchronous (frame-queued) loads and unloads.
// Engine scenes are not written on disk: a load creates an empty named scene, which the host (or a
// builder registered with UnityEngine.StandIn.SceneContent) then fills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public partial struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;

        public LoadSceneParameters(LoadSceneMode mode)
        {
            loadSceneMode = mode;
        }
    }

    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneData Data => SceneRegistry.Get(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.name;
        public bool isLoaded => Data != null && Data.isLoaded;

        public bool IsValid() => Data != null && Data.valid;

        public GameObject[] GetRootGameObjects()
        {
            SceneData d = Data;
            if (d == null || !d.isLoaded) throw new ArgumentException("The scene is not loaded.");
            return d.roots.Where(r => !r.m_Destroyed).ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "";
    }

    public static partial class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode)
        {
            UnityAction<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
            {
                try { h(scene, mode); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal static void RaiseUnloaded(Scene scene)
        {
            UnityAction<Scene> handlers = sceneUnloaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene> h in handlers.GetInvocationList())
            {
                try { h(scene); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal static void RaiseActiveChanged(Scene previous, Scene next)
        {
            UnityAction<Scene, Scene> handlers = activeSceneChanged;
            if (handlers == null) return;
            foreach (UnityAction<Scene, Scene> h in handlers.GetInvocationList())
            {
                try { h(previous, next); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public static int sceneCount => SceneRegistry.Loaded.Count;

        public static Scene GetSceneAt(int index)
        {
            List<SceneData> list = SceneRegistry.Loaded;
            if (index < 0 || index >= list.Count) throw new ArgumentException("The scene index is out of range.");
            return new Scene(list[index].handle);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in SceneRegistry.Loaded)
                if (string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase) || d.path == name) return new Scene(d.handle);
            return default;
        }

        public static Scene GetActiveScene() => new Scene(SceneRegistry.ActiveSceneData.handle);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.isLoaded || d.handle == SceneRegistry.DontDestroyOnLoadScene.handle)
                throw new ArgumentException("SceneManager.SetActiveScene failed; scene '" + scene.name + "' is not loaded and therefore cannot be set active");
            Scene previous = GetActiveScene();
            if (previous == scene) return true;
            SceneRegistry.ActiveSceneData = d;
            RaiseActiveChanged(previous, scene);
            return true;
        }

        /// <summary>
        /// LoadScene here does the whole load inside the call: every loaded scene is unloaded in
        /// Single mode, the new scene is built, and sceneLoaded is raised before the call returns.
        /// Unity is different: LoadScene there finishes in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => SceneRegistry.LoadNow(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters)
            => SceneRegistry.QueueLoad(sceneName, parameters.loadSceneMode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid()) throw new ArgumentException("Scene to unload is invalid");
            return SceneRegistry.QueueUnload(scene.Data);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("gameObject is null");
            SceneData d = scene.Data;
            if (d == null || !d.isLoaded) throw new ArgumentException("The scene is not loaded.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            SceneRegistry.MoveRoot(go, d);
        }
    }

}

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        private bool m_AllowSceneActivation = true;
        internal bool m_IsDone;

        public bool isDone => m_IsDone;

        public bool allowSceneActivation
        {
            get => m_AllowSceneActivation;
            set => m_AllowSceneActivation = value;
        }

        internal void Complete() => m_IsDone = true;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>One scene's state; the Scene struct is a handle to it.</summary>
    internal sealed partial class SceneData
    {
        public int handle;
        public string name;
        public string path;
        public bool isLoaded;
        public bool valid = true;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    /// <summary>Builders the host registers for named scenes: they fill a scene when it loads, before sceneLoaded.</summary>
    public static partial class SceneContent
    {
        private static readonly Dictionary<string, Action<Scene>> s_Builders = new Dictionary<string, Action<Scene>>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string sceneName, Action<Scene> build) => s_Builders[sceneName] = build;

        public static void Unregister(string sceneName) => s_Builders.Remove(sceneName);

        internal static void Build(Scene scene)
        {
            if (scene.name == null || !s_Builders.TryGetValue(scene.name, out Action<Scene> build)) return;
            SceneData previous = SceneRegistry.ActiveSceneData;
            SceneRegistry.ActiveSceneData = scene.Data; // objects the builder creates land in this scene
            try { build(scene); }
            catch (Exception ex) { Debug.LogException(ex); }
            finally { if (previous.isLoaded) SceneRegistry.ActiveSceneData = previous; }
        }
    }

    internal static partial class SceneRegistry
    {
        private static int s_NextHandle = 1;
        private static readonly Dictionary<int, SceneData> s_All = new Dictionary<int, SceneData>();
        internal static readonly List<SceneData> Loaded = new List<SceneData>();
        internal static readonly SceneData DontDestroyOnLoadScene;
        internal static SceneData ActiveSceneData;

        private sealed class Pending
        {
            public AsyncOperation Op;
            public string Name;
            public LoadSceneMode Mode;
            public SceneData Unload;
        }

        private static readonly List<Pending> s_Queue = new List<Pending>();

        static SceneRegistry()
        {
            DontDestroyOnLoadScene = new SceneData { handle = -1, name = "DontDestroyOnLoad", path = "", isLoaded = true };
            s_All[-1] = DontDestroyOnLoadScene;
            ActiveSceneData = Create("Main");
        }

        internal static SceneData Get(int handle) => s_All.TryGetValue(handle, out SceneData d) ? d : null;

        internal static SceneData Create(string sceneName)
        {
            string name = sceneName;
            string path = sceneName;
            if (sceneName.Contains('/') || sceneName.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
                name = Path.GetFileNameWithoutExtension(sceneName);
            else
                path = AssetBundle.ScenePathFor(sceneName) ?? "Assets/Scenes/" + sceneName + ".unity";
            var d = new SceneData { handle = s_NextHandle++, name = name, path = path, isLoaded = true };
            s_All[d.handle] = d;
            Loaded.Add(d);
            return d;
        }

        internal static Scene LoadNow(string sceneName, LoadSceneMode mode)
        {
            if (string.IsNullOrEmpty(sceneName)) throw new ArgumentException("Scene name is empty");
            if (mode == LoadSceneMode.Single)
                foreach (SceneData old in Loaded.ToList()) UnloadNow(old, force: true);
            SceneData d = Create(sceneName);
            var scene = new Scene(d.handle);
            if (mode == LoadSceneMode.Single || !ActiveSceneData.isLoaded)
            {
                Scene previous = new Scene(ActiveSceneData.handle);
                ActiveSceneData = d;
                SceneManager.RaiseActiveChanged(previous, scene);
            }
            SceneContent.Build(scene);
            SceneManager.RaiseLoaded(scene, mode);
            return scene;
        }

        internal static AsyncOperation QueueLoad(string sceneName, LoadSceneMode mode)
        {
            if (string.IsNullOrEmpty(sceneName)) throw new ArgumentException("Scene name is empty");
            var op = new AsyncOperation();
            s_Queue.Add(new Pending { Op = op, Name = sceneName, Mode = mode });
            return op;
        }

        internal static AsyncOperation QueueUnload(SceneData d)
        {
            if (!d.isLoaded || d.handle == DontDestroyOnLoadScene.handle) throw new ArgumentException("Scene to unload is invalid");
            if (Loaded.Count(s => s.isLoaded) <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + d.path + "(" + d.name + "), is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            s_Queue.Add(new Pending { Op = op, Unload = d });
            return op;
        }

        /// <summary>Runs the queued async loads and unloads (once per frame, in queue order).</summary>
        internal static void ProcessQueue()
        {
            if (s_Queue.Count == 0) return;
            Pending[] batch = s_Queue.ToArray();
            foreach (Pending p in batch)
            {
                // A load held by allowSceneActivation = false is only skipped, so operations
                // queued after it still run in this pass. In Unity, a scene load held this way
                // also stalls the async operations queued behind it.
                if (p.Unload == null && !p.Op.allowSceneActivation) continue;
                s_Queue.Remove(p);
                if (p.Unload != null)
                {
                    if (p.Unload.isLoaded) UnloadNow(p.Unload, force: false);
                }
                else
                {
                    LoadNow(p.Name, p.Mode);
                }
                p.Op.Complete();
            }
        }

        internal static void UnloadNow(SceneData d, bool force)
        {
            if (!d.isLoaded) return;
            foreach (GameObject root in d.roots.ToList())
                if (!root.m_Destroyed) Lifecycle.DestroyNow(root);
            d.roots.Clear();
            d.isLoaded = false;
            d.valid = false;
            Loaded.Remove(d);
            if (ActiveSceneData == d)
            {
                SceneData next = Loaded.FirstOrDefault(s => s.isLoaded);
                if (next != null)
                {
                    ActiveSceneData = next;
                    SceneManager.RaiseActiveChanged(new Scene(d.handle), new Scene(next.handle));
                }
            }
            SceneManager.RaiseUnloaded(new Scene(d.handle));
            if (ActiveSceneData == d && !force)
                ActiveSceneData = Create("Untitled");
        }

        internal static SceneData EnsureActive()
        {
            if (ActiveSceneData == null || !ActiveSceneData.isLoaded)
                ActiveSceneData = Loaded.FirstOrDefault(s => s.isLoaded) ?? Create("Untitled");
            return ActiveSceneData;
        }

        internal static void AddNewRoot(GameObject go) => AddRootTo(go, EnsureActive());

        internal static void AddRootTo(GameObject go, SceneData scene)
        {
            scene ??= EnsureActive();
            SetSceneRecursive(go, scene);
            if (!scene.roots.Contains(go)) scene.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go) => go.m_Scene?.roots.Remove(go);

        internal static void MoveRoot(GameObject go, SceneData scene)
        {
            if (go.m_Scene == scene) return;
            RemoveRoot(go);
            AddRootTo(go, scene);
        }

        internal static void SetSceneRecursive(GameObject go, SceneData scene)
        {
            go.m_Scene = scene;
            foreach (Transform child in go.m_Transform.m_Children) SetSceneRecursive(child.gameObject, scene);
        }

        internal static void SetRootIndex(GameObject go, int index)
        {
            List<GameObject> roots = go.m_Scene?.roots;
            if (roots == null) return;
            roots.Remove(go);
            roots.Insert(Math.Max(0, Math.Min(index, roots.Count)), go);
        }

        internal static IEnumerable<GameObject> AllRootsInLoadedScenes()
        {
            foreach (SceneData d in Loaded.ToList())
                foreach (GameObject r in d.roots.ToList())
                    if (!r.m_Destroyed) yield return r;
            foreach (GameObject r in DontDestroyOnLoadScene.roots.ToList())
                if (!r.m_Destroyed) yield return r;
        }

        internal static IEnumerable<GameObject> AllGameObjectsInLoadedScenes()
        {
            foreach (GameObject root in AllRootsInLoadedScenes())
                foreach (GameObject go in Lifecycle.Subtree(root))
                    if (!go.m_Destroyed) yield return go;
        }
    }
}
