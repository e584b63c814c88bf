// Stand-in for BepInEx: BaseUnityPlugin, the MonoBehaviour every plugin derives from. Created by
// the Chainloader stand-in through GameObject.AddComponent, so its constructor prepares Info,
// Logger and Config before Unity's Awake message reaches the plugin.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(GetType());
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute.");

            // A plugin made by the Chainloader finds its own entry; one created directly (a test,
            // a host adding the component itself) gets a fresh entry that is registered too.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Instance != null)
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = MetadataHelper.GetDependencies(GetType()),
                    Location = GetType().Assembly.Location,
                    TypeName = GetType().FullName,
                };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        /// <summary>What the loader knows about this plugin (metadata, location, instance).</summary>
        public PluginInfo Info { get; }

        /// <summary>&lt;config&gt;/&lt;GUID&gt;.cfg; read when the plugin is created, written on Save or on a set value.</summary>
        public ConfigFile Config { get; }

        /// <summary>The plugin's log source, named after the plugin.</summary>
        protected ManualLogSource Logger { get; }
    }
}
