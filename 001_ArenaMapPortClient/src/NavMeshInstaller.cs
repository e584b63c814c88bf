/*
 * Installs the current arena map's navigation mesh whenever the bot controller initializes, using
 * a Harmony prefix on BotsController.Init. The NavMeshData is loaded from a bundle next to the
 * plugin and cached by map key; once the installation check passes, loading is attempted once per
 * key. Each install removes all existing navmesh data before adding its own, and unloading the
 * map's scripts scene removes that instance again. Installed subscribers are notified after a
 * successful add. Load failures are recorded by cause and logged, and the raid then continues
 * without a navmesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArenaMapPort.Shared;
using EFT;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client;

[HarmonyPatch(typeof(BotsController), nameof(BotsController.Init))]
internal static class NavMeshInstallerPrefix
{
    /// <summary>
    /// The prefix runs before the original Init, so the navmesh is in place when bots are set up.
    /// </summary>
    private static void Prefix() => NavMeshInstaller.OnBotsControllerInit();
}

internal static class NavMeshInstaller
{
    /// <summary>
    /// _data caches loaded assets, _loadTried marks keys already attempted (success or failure),
    /// and _instances holds the live added instance per key.
    /// </summary>
    private static readonly Dictionary<string, NavMeshData> _data = new();
    private static readonly Dictionary<string, bool> _loadTried = new();
    private static readonly Dictionary<string, NavMeshDataInstance> _instances = new();
    private static bool _unloadHooked;

    /// <summary>
    /// Installed is raised only after the navmesh was added; exceptions from its handlers are
    /// logged and not thrown further.
    /// </summary>
    internal static event Action Installed;

    internal static void OnBotsControllerInit()
    {
        var map = ArenaMapRaid.CurrentMap;
        // Maps that are not arena maps are left untouched.
        if (map == null) { return; }
        BundleHost.LogStreamStats(map.Key, "raid start");
        HookSceneUnload();
        NavMeshData data = LoadOnce(map);
        if (data == null)
        {
            MapNotices.NoteRaidWithoutNavMesh(map.Key);
            return;
        }
        try
        {
            // Drop clears this map's previous instance, and RemoveAllNavMeshData clears any other
            // data, so only this navmesh remains.
            Drop(map.Key);
            NavMesh.RemoveAllNavMeshData();
            _instances[map.Key] = NavMesh.AddNavMeshData(data);
            // The triangulation is used only for the log line. For example, 300 indices count as
            // 100 triangles.
            NavMeshTriangulation tr = NavMesh.CalculateTriangulation();
            int verts = tr.vertices != null ? tr.vertices.Length : 0;
            int tris = (tr.indices != null ? tr.indices.Length : 0) / 3;
            Plugin.Log.LogDebug("[NavMesh] added navmesh for '" + map.Key + "': "
                + verts + " vertices, " + tris + " triangles");
            // Handler failures are caught separately so they are not reported as navmesh failures.
            try { Installed?.Invoke(); }
            catch (Exception ex) { Plugin.Log.LogError("[NavMesh] Installed handler failed: " + ex); }
        }
        catch (Exception ex) { Plugin.Log.LogError("[NavMesh] " + ex.GetType().Name + ": " + ex.Message); }
    }

    private static void HookSceneUnload()
    {
        // The handler is subscribed once per process, and the flag is set before subscribing.
        if (_unloadHooked)
        {
            return;
        }
        try
        {
            _unloadHooked = true;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[NavMesh] " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        // Only the scripts scene of an arena map resolves to a descriptor; other scene unloads are
        // ignored.
        ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
        if (map != null)
        {
            BundleHost.LogStreamStats(map.Key, "scene unload");
            Drop(map.Key);
            MapNotices.NoteRaidEnded();
        }
    }

    private static void NoteNavMesh(string mapKey, NavMeshCause cause, string detail, string file)
    {
        BundleKeyResolver.Default.NoteSafe(failures => failures.NoteNavMesh(mapKey, cause, detail, file));
    }

    private static void Drop(string mapKey)
    {
        // Only a valid instance is removed. It is then replaced by the default, whose valid is
        // false, so a second Drop does nothing.
        if (_instances.TryGetValue(mapKey, out NavMeshDataInstance instance) && instance.valid)
        {
            instance.Remove();
            _instances[mapKey] = default(NavMeshDataInstance);
        }
    }

    private static NavMeshData LoadOnce(ArenaMapDescriptor map)
    {
        // Once a key has been tried, the cached asset is returned, or null after a failed attempt,
        // without touching disk again.
        if (_loadTried.TryGetValue(map.Key, out bool tried) && tried)
        {
            return _data.TryGetValue(map.Key, out NavMeshData existing) ? existing : null;
        }
        // This check runs before the key is marked as tried, so an unverified installation is
        // checked again at the next raid.
        if (!ArenaInstallationGate.EnsureVerified())
        {
            NoteNavMesh(map.Key, NavMeshCause.Unverified, ArenaInstallationGate.Reason, map.NavMeshBundleFileName);
            Plugin.Log.LogError("[NavMesh] navmesh bundle for '" + map.Key + "' not loaded: Escape from Tarkov: Arena not found (" + ArenaInstallationGate.Reason + ")");
            return null;
        }
        // The key is marked before any file access, so a missing file or a damaged bundle is not
        // retried.
        _loadTried[map.Key] = true;
        string dir = Path.GetDirectoryName(typeof(NavMeshInstaller).Assembly.Location) ?? ".";
        string bundlePath = Path.Combine(Path.Combine(dir, "bundles"), map.NavMeshBundleFileName);
        if (!File.Exists(bundlePath))
        {
            NoteNavMesh(map.Key, NavMeshCause.FileMissing, "the file is missing", map.NavMeshBundleFileName);
            Plugin.Log.LogError("[NavMesh] expected bundle at '" + bundlePath + "' but it is missing");
            return null;
        }
        AssetBundle bundle = null;
        PreparedBundle prepared = null;
        try
        {
            bundle = BundleHost.LoadAssetBundle(bundlePath, map.Key, null, true, out prepared);
            if (bundle == null)
            {
                return null;
            }
            UnityEngine.Object[] assets = bundle.LoadAllAssets(typeof(NavMeshData));
            if (assets == null || assets.Length == 0)
            {
                NoteNavMesh(map.Key, NavMeshCause.Damaged, "the bundle holds no NavMeshData", map.NavMeshBundleFileName);
                Plugin.Log.LogError("[NavMesh] '" + bundlePath + "' contains no NavMeshData");
                return null;
            }
            // Only the first NavMeshData asset in the bundle is used.
            var nav = (NavMeshData)assets[0];
            nav.hideFlags |= HideFlags.DontUnloadUnusedAsset; // asset outlives the bundle; protect from later unloads
            _data[map.Key] = nav;
            return nav;
        }
        catch (Exception ex)
        {
            NoteNavMesh(map.Key, NavMeshCause.Damaged, ex.GetType().Name + ": " + ex.Message, map.NavMeshBundleFileName);
            Plugin.Log.LogError("[NavMesh] " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
        finally
        {
            // The finally block runs on every path, including the early returns, so the bundle and
            // its stream are always released.
            bundle?.Unload(false); // keep the navmesh asset alive; the bundle is no longer needed
            CloseStream(prepared);
        }
    }

    private static void CloseStream(PreparedBundle prepared)
    {
        if (prepared == null)
        {
            return;
        }
        try
        {
            // The prepared stream is handed to the registry, its statistics are logged when it has
            // a stream, and it is disposed even if reporting throws.
            BundleKeyResolver.Default.Streams.ReportError(prepared);
            if (prepared.Stream != null) { Plugin.Log.LogDebug(BundleStreamRegistry.StatsLine(prepared, "navmesh load")); }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("[NavMesh] stream statistics failed (" + ex.GetType().Name + ": " + ex.Message + ")");
        }
        finally
        {
            prepared.Dispose();
        }
    }
}
