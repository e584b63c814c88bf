// Stand-in for BepInEx: Paths, the folder layout of a BepInEx installation. The host sets the
// game root (SetRoot); every other folder is derived from it the way a BepInEx install lays them out:
// <game>/BepInEx, <game>/BepInEx/config, <game>/BepInEx/plugins.
using System;
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        static Paths()
        {
            // Until the host says otherwise the process directory is the game root.
            SetRoot(AppContext.BaseDirectory);
        }

        /// <summary>The game's folder (the one holding the executable and the BepInEx folder).</summary>
        public static string GameRootPath { get; private set; }
        /// <summary>&lt;game&gt;/BepInEx.</summary>
        public static string BepInExRootPath { get; private set; }
        /// <summary>&lt;game&gt;/BepInEx/config: every plugin's GUID.cfg lives here.</summary>
        public static string ConfigPath { get; private set; }
        /// <summary>&lt;game&gt;/BepInEx/plugins: the folder the Chainloader loads plugin assemblies from.</summary>
        public static string PluginPath { get; private set; }

        /// <summary>
        /// Host entry point: points every path at a game folder. A BepInEx root other than
        /// &lt;game&gt;/BepInEx may be given; config and plugins always sit inside the BepInEx root.
        /// </summary>
        public static void SetRoot(string gameRootPath, string bepInExRootPath = null)
        {
            if (string.IsNullOrEmpty(gameRootPath)) throw new ArgumentException("A game root path is required.", nameof(gameRootPath));
            GameRootPath = Path.GetFullPath(gameRootPath);
            BepInExRootPath = Path.GetFullPath(bepInExRootPath ?? Path.Combine(GameRootPath, "BepInEx"));
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
