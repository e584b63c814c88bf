// Stand-in for the game's assembly (Assembly-CSharp): EFT.AssetsManager, the bundle manager that
// loads asset bundles by name from the game's bundle folder and keeps them in `_bundles`.
// Only the members the ArenaMapPort client calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

namespace EFT.AssetsManager
{
    public partial class BundlesManager
    {
        /// <summary>A loaded bundle and the number of holders that retain it.</summary>
        public partial class AssetBundleReference
        {
            public AssetBundleReference(AssetBundle assetBundle) { AssetBundle = assetBundle; }

            public AssetBundle AssetBundle { get; }
            public int Counter { get; set; }
        }

        public Dictionary<string, AssetBundleReference> _bundles = new Dictionary<string, AssetBundleReference>();

        public string BundlesDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "Windows");

        /// <summary>Loads the named bundle from the bundle folder unless it is already in memory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<AssetBundle> LoadBundleAsync(string bundleName, bool isDependency)
        {
            await Task.Yield();
            if (_bundles.TryGetValue(bundleName, out var loaded))
            {
                loaded.Counter++;
                return loaded.AssetBundle;
            }
            string path = Path.Combine(BundlesDirectory, bundleName);
            if (!File.Exists(path)) return null;
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) return null;
            _bundles[bundleName] = new AssetBundleReference(bundle) { Counter = 1 };
            return bundle;
        }
    }
}
