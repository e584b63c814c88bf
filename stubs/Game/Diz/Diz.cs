// Stand-in for the game's assembly (Assembly-CSharp): Diz.Resources (the asset loader that
// retains bundles and hands out their assets) and Diz.Utils (main-thread check). Only the members
// the ArenaMapPort client calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Diz.Resources
{
    /// <summary>A retain of a bundle: LoadingJob completes when the bundle is loaded.</summary>
    public partial class BundleRetain
    {
        private readonly EasyAssets _owner;
        private readonly string _key;

        public BundleRetain(EasyAssets owner, string key, Task loadingJob)
        {
            _owner = owner;
            _key = key;
            LoadingJob = loadingJob;
        }

        public Task LoadingJob { get; }

        public void Release() => _owner.Release(_key);
    }

    public partial interface IEasyAssets
    {
        BundleRetain Retain(string key);
        T GetAsset<T>(string key) where T : UnityEngine.Object;
    }

    /// <summary>Loads bundles by key through the bundle manager and counts their retains.</summary>
    public partial class EasyAssets : IEasyAssets
    {
        private readonly EFT.AssetsManager.BundlesManager _bundles;
        private readonly Dictionary<string, int> _retains = new Dictionary<string, int>();
        private readonly Dictionary<string, AssetBundle> _loaded = new Dictionary<string, AssetBundle>();

        public EasyAssets(EFT.AssetsManager.BundlesManager bundles) { _bundles = bundles; }

        public BundleRetain Retain(string key)
        {
            _retains[key] = (_retains.TryGetValue(key, out int n) ? n : 0) + 1;
            return new BundleRetain(this, key, LoadAsync(key));
        }

        private async Task LoadAsync(string key)
        {
            if (_loaded.ContainsKey(key)) return;
            AssetBundle bundle = _bundles != null ? await _bundles.LoadBundleAsync(key, false) : null;
            if (bundle == null) throw new InvalidOperationException("bundle '" + key + "' could not be loaded");
            _loaded[key] = bundle;
        }

        public void Release(string key)
        {
            if (!_retains.TryGetValue(key, out int n)) return;
            if (n <= 1) { _retains.Remove(key); _loaded.Remove(key); }
            else _retains[key] = n - 1;
        }

        public T GetAsset<T>(string key) where T : UnityEngine.Object
        {
            if (!_loaded.TryGetValue(key, out var bundle) || bundle == null) return null;
            foreach (var asset in bundle.LoadAllAssets<T>()) return asset;
            return null;
        }
    }

    /// <summary>The raid's object factory: owns the asset loader.</summary>
    public partial class ObjectsFactory
    {
        public IEasyAssets EasyAssets { get; set; }
    }
}

namespace Diz.Utils
{
    public static partial class AsyncWorker
    {
        private static int _mainThreadId = Thread.CurrentThread.ManagedThreadId;

        public static bool CheckIsMainThread() => Thread.CurrentThread.ManagedThreadId == _mainThreadId;
    }
}
