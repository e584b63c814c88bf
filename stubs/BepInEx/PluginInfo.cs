// Stand-in for BepInEx: PluginInfo, what the Chainloader stand-in knows about one loaded plugin.
using System.Collections.Generic;

namespace BepInEx
{
    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        /// <summary>Full path of the assembly file the plugin was loaded from.</summary>
        public string Location { get; internal set; }
        /// <summary>The plugin component, set once the Chainloader has created it.</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        public override string ToString() => Metadata == null ? TypeName : Metadata.Name + " " + Metadata.Version;
    }
}
