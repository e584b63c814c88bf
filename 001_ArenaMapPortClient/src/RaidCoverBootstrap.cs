/*
 * Watches scene loads for a Scripts scene that maps to an arena map, and starts a coroutine on a
 * hidden persistent host object when that map's weather rig uses roof-depth-black rain cover. The
 * coroutine polls until the game reports Started and a camera exists, then waits longer and
 * retries cover initialization. The static _raid token ties a coroutine to one raid. Clear or a
 * newer Scripts scene replaces the token, and IsCurrent then makes the older coroutine give up.
 * Install must run before the raid's scenes load.
 */
using System.Collections;
using ArenaMapPort.Shared;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    // Detects a Scripts scene while the main menu is still loaded, then hands
    // classification/cover to normal Update once player and camera are live.
    internal static class RaidCoverBootstrap
    {
        /// <summary>
        /// Token for one scheduled raid, compared by reference so a running coroutine can tell it
        /// has been superseded.
        /// </summary>
        private sealed class Raid
        {
            internal ArenaMapDescriptor Map;
        }

        /// <summary>
        /// Empty behaviour that exists only so the static code has something to call StartCoroutine
        /// on.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
        }

        private static Raid _raid;
        private static GameObject _host;
        private static bool _installed;

        internal static void Install()
        {
            // Repeated Install calls return here, so each scene event reaches the handlers once.
            if (_installed)
            {
                return;
            }

            _installed = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
            if (map == null)
            {
                return;
            }

            // Clearing comes before the weather check, so a map whose cover mode is not
            // RoofDepthBlack still cancels any pending earlier run.
            Clear();
            if (!WeatherRig.IsActiveForCurrentMap() ||
                WeatherRig.RainCoverForCurrentMap() != WeatherRig.RainCoverMode.RoofDepthBlack)
            {
                return;
            }

            Raid raid = new Raid { Map = map };
            _raid = raid;
            // DontDestroyOnLoad keeps the host alive through later scene changes; only Clear
            // destroys it.
            _host = new GameObject("ArenaMapPort_RaidCoverBootstrap") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<Runner>().StartCoroutine(Run(raid));
            Plugin.Log.LogDebug("[RaidCover] map=" + map.Key + " scheduled from Scripts scene; waiting for raid and camera readiness.");
        }

        private static bool IsCurrent(Raid raid)
        {
            // All four must hold, so a newer raid token, a map change or a weather-mode change
            // ends both polling loops in Run.
            return _raid == raid &&
                   ReferenceEquals(ArenaMapRaid.CurrentMap, raid.Map) &&
                   WeatherRig.IsActiveForCurrentMap() &&
                   WeatherRig.RainCoverForCurrentMap() == WeatherRig.RainCoverMode.RoofDepthBlack;
        }

        private static bool CameraReady()
        {
            return Singleton<AbstractGame>.Instantiated &&
                   Singleton<AbstractGame>.Instance.Status == GameStatus.Started &&
                   CameraManager.Exist &&
                   CameraManager.Instance.Camera != null;
        }

        private static IEnumerator Run(Raid raid)
        {
            yield return new WaitForSeconds(5f);
            bool ready = false;
            // The 5-second delay plus up to 240 one-second polls gives roughly four minutes before
            // the timeout error.
            for (int second = 0; second < 240 && IsCurrent(raid); second++)
            {
                if (CameraReady())
                {
                    ready = true;
                    break;
                }
                yield return new WaitForSeconds(1f);
            }

            // Reached when the raid stopped being current; this exit is silent, unlike the timeout
            // below.
            if (!IsCurrent(raid))
            {
                yield break;
            }

            if (!ready)
            {
                Plugin.Log.LogError("[RaidCover] map=" + raid.Map.Key + " timed out waiting for raid/camera readiness; no classification performed.");
                yield break;
            }

            // Post-start readiness is distinct from scene-management readiness.
            yield return new WaitForSeconds(3f);
            // Up to 10 attempts one second apart; both a false return and an exception lead to
            // another try.
            for (int second = 0; second < 10 && IsCurrent(raid); second++)
            {
                if (CameraReady())
                {
                    bool installed = false;
                    try { installed = IndoorFloorSmoothnessRepairs.InitializeForCurrentRaid(raid.Map); }
                    catch (System.Exception exception)
                    {
                        Plugin.Log.LogError("[RaidCover] map=" + raid.Map.Key + " initialization failed: " + exception);
                    }

                    if (installed)
                    {
                        Plugin.Log.LogDebug("[RaidCover] map=" + raid.Map.Key + " automatic post-start cover/classification complete.");
                        yield break;
                    }
                }
                yield return new WaitForSeconds(1f);
            }

            // The error is logged only while the raid is still current, so a cancelled run ends
            // quietly.
            if (IsCurrent(raid))
            {
                Plugin.Log.LogError("[RaidCover] map=" + raid.Map.Key + " could not initialize cover after camera readiness; retries exhausted.");
            }
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            // Only an unloaded scene mapping to the same descriptor instance as the scheduled raid
            // cancels it.
            if (_raid != null && ReferenceEquals(ArenaMapRaid.MapForScriptsScene(scene.name), _raid.Map))
            {
                Clear();
            }
        }

        internal static void Clear()
        {
            // Nulling the token first makes IsCurrent false for the running coroutine, even though
            // Destroy takes effect later.
            _raid = null;
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host);
            }
            _host = null;
        }
    }
}
