/*
 * Entry point of the BepInEx plugin. Awake first publishes the static Instance and Log, then
 * builds the settings and starts the installation gate, each guarded so that a failure falls back
 * or only logs. It then runs a long fixed sequence of installs, many of which share one Harmony
 * instance, and hooks scene loading so Bay5 ambient audio follows the ported maps. Configuration
 * cleanup and completion run last. LateUpdate drives the per-frame ticks, and OnDestroy releases
 * the menu artwork.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ArenaMapPort.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.SPT.core", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("me.sol.sain", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.smajlec.lights", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.mpstark.dynamicmaps", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.vallerel.ArenaMode", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so every patch installed through _harmony is registered
        /// under this identifier.
        /// </summary>
        public const string PluginGuid = "com.vallerel.ArenaMapPort";
        public const string PluginName = "vallerel-ArenaMapPort";
        public const string PluginVersion = "0.4.0";

        /// <summary>
        /// Created once in Awake and passed to every Install(_harmony) call, so all patches share
        /// one owner.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Holds whatever CompactConfiguration.Initialize returned, or its Fallback if Initialize
        /// threw; later used for retired-entry cleanup and the tuning entry count.
        /// </summary>
        internal ConfigFile Settings { get; private set; }

        /// <summary>
        /// Static so other classes can log without a plugin reference; it stays null until Awake
        /// has run.
        /// </summary>
        public static ManualLogSource Log { get; private set; }
        public static Plugin Instance { get; private set; }

        /// <summary>
        /// Runs after every Update in a fixed order with no guard, so an exception in one call
        /// skips the later calls for that frame.
        /// </summary>
        private void LateUpdate()
        {
            ArenaLightingRepairs.UpdateArtificialSun();
            ScoreMonitorView.Tick();
            ArenaInstallationGate.PollOutcome();
            MapNotices.Tick();
        }

        private void Awake()
        {
            // Assigned before anything else because the warning handler and every later step log
            // through Log.
            Instance = this;
            Log = Logger;
            // Set before Initialize so warnings raised during initialization already reach the
            // BepInEx log.
            CompactConfiguration.Warning = message =>
            {
                Log.LogWarning(message);
            };
            try
            {
                Settings = CompactConfiguration.Initialize(Config);
            }
            catch (Exception error)
            {
                Log.LogError("[Config] compact configuration failed (" + error.GetType().Name + ": "
                    + error.Message + "); using the public configuration file for this session");
                // Lets the rest of Awake keep using Settings even when the compact setup fails.
                Settings = CompactConfiguration.Fallback(Config);
            }

            try
            {
                // A failure is logged and Awake carries on, so the later installs still run.
                ArenaInstallationGate.Initialize(Config);
            }
            catch (Exception error)
            {
                Log.LogError("[Arena] the Arena installation gate failed to start ("
                    + error.GetType().Name + ": " + error.Message + "); the Arena maps are not served this session.");
            }

            _harmony = new Harmony(PluginGuid);

            // Bound in its own try/catch, before MapNotices.Install: a failed bind must not stop the
            // messages from appearing at all, it only means they cannot be turned off.
            try
            {
                MapNotices.BindConfig(Config);
            }
            catch (Exception error)
            {
                Log.LogError("[Notice] the General/ShowMapNotices setting could not be bound ("
                    + error.GetType().Name + ": " + error.Message + "); the messages stay on.");
            }

            // Isolated from the rest of Awake on purpose: a failed install here must not stop the
            // remaining installs below, nor take the plugin down.
            try
            {
                MapNotices.Install(_harmony);
            }
            catch (Exception error)
            {
                Log.LogError("[Notice] the map messages could not be installed ("
                    + error.GetType().Name + ": " + error.Message + "); the maps themselves are not affected.");
            }

            // Logs the expected map files before any repair or patch is installed.
            LogStartupBanner();
            // From here to the scene hooks, the calls have no individual try/catch. An exception
            // in one of them leaves Awake, and the later installs, hooks and config completion do
            // not run.
            Bay5AmbientAudio.BindConfig(); TimeOfDayRepairs.Install(); RainWetnessRepairs.Install(); WeatherTestOverride.Install();
            EquatorProfiles.Install(_harmony);
            HarmonyPatches.InstallAll(_harmony);
            LightingModCompatibility.Install(_harmony);
            DynamicMapsIntegration.Install(_harmony);
            ArenaModeMapPositionIntegration.Install(_harmony);
            // Main-menu map artwork.
            SelectionMapArtwork.Install(_harmony);
            // Diagnostics are installed only when developer options are enabled; the same gate
            // appears for the other probes below.
            if (DeveloperOptions.Enabled) SceneDiagnostics.Install();
            VertexGroundDiffuseRepairs.Install(); ShaderRebind.Install();
            NativeDustRepairs.Install(); ShadowCasterRepairs.Install(); EquatorRoofShadowRepairs.Install();
            WeatherRig.Install(); ArenaLightingRepairs.Install();
            if (DeveloperOptions.Enabled) LightingDiagnosticProbe.Install();
            LightingLab.Install(); ReflectiveSpecularRepairs.Install(); RainCoverRepairs.InstallLab(); IndoorFloorSmoothnessRepairs.Install(); RaidCoverBootstrap.Install(); MapBorderRepairs.Install();
            CameraEffectsRepairs.Install(); ScopeMaskRepairs.Install(); BloomTuning.Install();
            AnamorphicFlareTuning.Install(); AnamorphicFlareTuning.InstallRenderHooks(_harmony); HdrImageTuning.Install(_harmony); NativeMultiFlare.Install();
            EquatorNightNeon.Install(_harmony); CameraRepairHooks.Install(_harmony); DecalRepairs.Install(); NativeDecalRepairs.Install(); SeaPlaceholderRepairs.Install(); NativeWaterRepairs.Install();
            NativeSpatialAudio.Install(_harmony); PrecipitationAudio.Install(); RoomReverb.Install(); RoomShotAcoustics.Install(); ReverbAudioProbe.Install(); SpatialAudioProbe.Install(_harmony);
            SpectatorAudio.Install(); NoiseProbe.Install(); SpectatorCrowdBed.Install(); ArenaSpectators.Install(); PuddleFootstepRepairs.Install(_harmony);
            if (DeveloperOptions.Enabled) DaytimeVisualsProbe.Install();
            SceneInspector.Install();
            // Only scenes that ArenaMapRaid.MapForScriptsScene resolves to a map start the ambient
            // audio; the unload handler mirrors this with Shutdown. Both lambdas stay subscribed
            // for the plugin's lifetime.
            SceneManager.sceneLoaded += (scene, mode) => { if (ArenaMapRaid.MapForScriptsScene(scene.name) != null) Bay5AmbientAudio.Ensure(); };
            SceneManager.sceneUnloaded += (scene) => { if (ArenaMapRaid.MapForScriptsScene(scene.name) != null) Bay5AmbientAudio.Shutdown(); };
            HandsAmbientHighlight.Install();
            try
            {
                // Runs with persist: false, and the resulting count is only logged. A failure here
                // is downgraded to a warning, so config completion still follows.
                int removedRetired = RetiredConfiguration.RemoveSavedEntries(Settings, persist: false);
                Log.LogDebug("[Config] Removed " + removedRetired + " retired saved options; active settings preserved.");
            }
            catch (Exception error)
            {
                Log.LogWarning("[Config] Retired saved-option cleanup skipped: " + error.Message);
            }

            // Profiles are bound after the retired-entry cleanup, and
            // CompactConfiguration.Complete runs last so it sees every entry bound during Awake.
            EquatorProfiles.BindAll();
            MapConfigVisibility.Install();
            CompactConfiguration.Complete(Config);
            // Reports the public and tuning entry counts and whether tuning persistence is in
            // developer or read-only mode.
            Log.LogDebug("[Config] Public entries=" + Config.Count + ", tuning entries=" + Settings.Count + "; "
                + "tuning persistence=" + (DeveloperOptions.Enabled ? "developer" : "read-only") + ", "
                + "next-raid natural night=" + PlayerOptions.NaturalEquatorNight + ".");

            // The final summary lists every registered map by its LocaleName through
            // ArenaInstallationGate.MapsSummary.
            Log.LogInfo("Version " + PluginVersion + " loaded. "
                + ArenaInstallationGate.MapsSummary(ArenaMapRegistry.All.Select(map => map.LocaleName))
                + (DeveloperOptions.Enabled
                    ? " Developer mode enabled; diagnostics use Debug logging."
                    : ""));
        }

        private void LogStartupBanner()
        {
            // Falls back to "." when GetDirectoryName returns null.
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".";
            string bundles = Path.Combine(dir, "bundles");
            Log.LogDebug("plugin dir: " + dir + "; " + ArenaInstallationGate.StateSummary());
            // Each map expects four files: three bundles under the "bundles" subfolder, and the
            // shader sidecar beside the plugin assembly.
            foreach (ArenaMapDescriptor map in ArenaMapRegistry.All)
            {
                LogExpectedFile(Path.Combine(bundles, map.PresetBundleFileName));
                LogExpectedFile(Path.Combine(bundles, map.ScenesBundleFileName));
                LogExpectedFile(Path.Combine(bundles, map.NavMeshBundleFileName));
                LogExpectedFile(Path.Combine(dir, ShaderRebind.SidecarFileName(map)));
            }
        }

        private void OnDestroy()
        {
            // The artwork is the only component released here; the Harmony patches and scene
            // handlers are left in place.
            SelectionMapArtwork.Dispose();
        }

        /// <summary>
        /// Only reports: a missing file produces a warning and loading continues regardless.
        /// </summary>
        private void LogExpectedFile(string path)
        {
            if (File.Exists(path)) Log.LogDebug("found: " + path);
            else Log.LogWarning("Required map file is missing: " + path
                + ". Reinstall the complete ArenaMapPort package.");
        }
    }
}
