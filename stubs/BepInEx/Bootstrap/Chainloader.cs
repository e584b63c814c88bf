// Stand-in for BepInEx: the Chainloader. A host calls Start (or LoadPlugins with a folder): it loads
// every plugin assembly below the plugins folder, finds the BaseUnityPlugin types with [BepInPlugin],
// orders them so that dependencies load first, and adds each one to one manager GameObject so that
// Unity's Awake runs in that order. Plugins look each other up through PluginInfos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly object Gate = new object();
        private static ManualLogSource _log;
        private static bool _listenersReady;
        private static readonly List<string> ProbeFolders = new List<string>();

        /// <summary>Loaded plugins by GUID. Filled as each plugin is created.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object every plugin component lives on (kept across scene loads).</summary>
        public static UnityEngine.GameObject ManagerObject { get; private set; }

        private static ManualLogSource Log => _log ??= Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Adds BepInEx's two standard listeners once: the console and &lt;BepInExRoot&gt;/LogOutput.log.
        /// Start calls it; a host that wants the listeners earlier (or its own) may call it first.
        /// </summary>
        public static void InitializeLogging(bool console = true, bool disk = true)
        {
            lock (Gate)
            {
                if (_listenersReady) return;
                _listenersReady = true;
            }
            if (console) Logger.Listeners.Add(new ConsoleLogListener());
            if (disk) Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));
        }

        /// <summary>Logging, then every plugin below Paths.PluginPath.</summary>
        public static IList<PluginInfo> Start()
        {
            InitializeLogging();
            return LoadPlugins(Paths.PluginPath);
        }

        /// <summary>
        /// Loads every *.dll below <paramref name="pluginsDirectory"/> and creates its plugins.
        /// Returns the plugins created by this call, in load order.
        /// </summary>
        public static IList<PluginInfo> LoadPlugins(string pluginsDirectory)
        {
            var found = new List<PluginInfo>();
            if (!Directory.Exists(pluginsDirectory))
            {
                Log.LogWarning("Plugin folder not found: " + pluginsDirectory);
                return found;
            }
            RegisterProbeFolder(pluginsDirectory);
            foreach (string file in Directory.GetFiles(pluginsDirectory, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = LoadAssembly(file); }
                catch (Exception e)
                {
                    // Not every dll in a plugin folder is a managed plugin assembly.
                    Log.LogDebug("Skipping " + file + ": " + e.GetType().Name + ": " + e.Message);
                    continue;
                }
                found.AddRange(Discover(assembly, file));
            }
            return LoadPlugins(found);
        }

        /// <summary>Creates the plugins of assemblies the host already has loaded (no folder scan).</summary>
        public static IList<PluginInfo> LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            var found = new List<PluginInfo>();
            foreach (var assembly in assemblies) found.AddRange(Discover(assembly, assembly.Location));
            return LoadPlugins(found);
        }

        private static IList<PluginInfo> LoadPlugins(List<PluginInfo> candidates)
        {
            var loaded = new List<PluginInfo>();
            // One GUID, one plugin: the first seen wins, like an install holding two copies.
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (var info in candidates)
            {
                if (PluginInfos.ContainsKey(info.Metadata.GUID) || byGuid.ContainsKey(info.Metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + info + "] because a plugin with GUID " + info.Metadata.GUID + " is already loaded.");
                    continue;
                }
                byGuid.Add(info.Metadata.GUID, info);
            }

            foreach (var info in Order(byGuid))
            {
                // Missing hard dependencies (neither loaded earlier nor in this batch) keep a plugin out.
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                try
                {
                    Log.LogInfo("Loading [" + info + "]");
                    PluginInfos[info.Metadata.GUID] = info;
                    var type = FindType(info);
                    // AddComponent constructs the plugin (Info, Logger, Config) and sends it Awake.
                    GetManager().AddComponent(type);
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            Log.LogMessage("Chainloader startup complete: " + loaded.Count + " plugin(s) loaded.");
            return loaded;
        }

        private static Type FindType(PluginInfo info) => TypeByPlugin.TryGetValue(info, out var type) ? type : throw new TypeLoadException(info.TypeName);

        private static readonly Dictionary<PluginInfo, Type> TypeByPlugin = new Dictionary<PluginInfo, Type>();

        private static IEnumerable<PluginInfo> Discover(Assembly assembly, string location)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var metadata = MetadataHelper.GetMetadata(type);
                if (metadata == null) continue;
                var info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = MetadataHelper.GetDependencies(type),
                    Location = location,
                    TypeName = type.FullName,
                };
                TypeByPlugin[info] = type;
                yield return info;
            }
        }

        /// <summary>
        /// Depth-first order: every dependency (hard or soft) present in the batch comes before its
        /// dependents; otherwise GUID order. A cycle is broken where it is found, with a warning.
        /// </summary>
        private static List<PluginInfo> Order(Dictionary<string, PluginInfo> byGuid)
        {
            var order = new List<PluginInfo>();
            var state = new Dictionary<string, int>(); // 1 visiting, 2 done
            void Visit(PluginInfo info)
            {
                state.TryGetValue(info.Metadata.GUID, out int s);
                if (s == 2) return;
                if (s == 1)
                {
                    Log.LogWarning("Dependency cycle through [" + info + "]; loading it where the cycle was found.");
                    return;
                }
                state[info.Metadata.GUID] = 1;
                foreach (var dependency in info.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var target)) Visit(target);
                state[info.Metadata.GUID] = 2;
                order.Add(info);
            }
            foreach (var guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(byGuid[guid]);
            return order;
        }

        private static UnityEngine.GameObject GetManager()
        {
            if (ManagerObject == null)
            {
                ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return ManagerObject;
        }

        private static Assembly LoadAssembly(string file)
        {
            string full = Path.GetFullPath(file);
            // An assembly of that name already in the process (the host referenced it) is reused,
            // so that plugins and host share one copy of each type.
            var name = AssemblyName.GetAssemblyName(full);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (AssemblyName.ReferenceMatchesDefinition(name, assembly.GetName())) return assembly;
            return Assembly.LoadFrom(full);
        }

        /// <summary>Lets plugin assemblies find the other assemblies of the plugin folders.</summary>
        private static void RegisterProbeFolder(string folder)
        {
            lock (Gate)
            {
                if (ProbeFolders.Count == 0) AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                string full = Path.GetFullPath(folder);
                if (!ProbeFolders.Contains(full)) ProbeFolders.Add(full);
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string simple = new AssemblyName(args.Name).Name + ".dll";
            string[] folders;
            lock (Gate) folders = ProbeFolders.ToArray();
            foreach (var folder in folders)
                foreach (var candidate in Directory.GetFiles(folder, simple, SearchOption.AllDirectories))
                    return Assembly.LoadFrom(candidate);
            return null;
        }
    }

}

namespace BepInEx
{
    /// <summary>Reads the plugin attributes off a type.</summary>
    public static partial class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) => pluginType.GetCustomAttribute<BepInPlugin>(false);

        public static BepInDependency[] GetDependencies(Type pluginType) => pluginType.GetCustomAttributes<BepInDependency>(true).ToArray();
    }
}
