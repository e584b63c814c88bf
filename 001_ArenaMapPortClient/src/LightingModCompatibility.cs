using System;
using System.Reflection;
using ArenaMapPort.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Avoids map-local MonoBehaviours that rewrite the shared game camera while a ported map is loaded.
    ///
    /// SmajlecLights changes the shared game camera. Skipping its Apply/Restore methods while a ported
    /// map is current leaves the port on its own bundled lighting; outside ported maps both run
    /// unchanged. Nothing is written in SmajlecLights' own files.
    /// </summary>
    internal static class LightingModCompatibility
    {
        private const string SmajlecFixerName = "SmajlecLights.LightingFixer";
        private const string BrighterPluginName = "SevenBoldPencil.BrighterInteriors.Plugin";

        private static Type _smajlecFixer;
        private static bool _installed;
        private static string _reportedMap;
        private static long _blockedApply;
        private static long _blockedRestore;
        private static long _allowedOutside;

        internal static void Install(Harmony harmony)
        {
            // Install runs at most once after hooks are in place. _installed is set only once both
            // patches succeed, so if SmajlecLights is absent or differs, a later call looks it up
            // again.
            if (_installed) return;

            // TypeByName yields null when SmajlecLights isn't loaded. Nothing is patched then, and
            // Probe reports present=False.
            _smajlecFixer = AccessTools.TypeByName(SmajlecFixerName);
            if (_smajlecFixer == null)
            {
                Plugin.Log.LogDebug("[LightingCompat] SmajlecLights absent; no compatibility hooks needed.");
                return;
            }

            // DeclaredOnly with Type.EmptyTypes only matches a public parameterless instance Apply
            // declared on the fixer type itself. An inherited or overloaded one yields null and
            // fails Verify below.
            MethodInfo apply = _smajlecFixer.GetMethod(
                "Apply",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null);
            MethodInfo restore = _smajlecFixer.GetMethod(
                "Restore",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null);
            // Match the exact globally-loaded SmajlecLights reference build. A rename/signature change is
            // safer than blocking an unknown implementation whose Apply/Restore may have different semantics.
            if (!typeof(MonoBehaviour).IsAssignableFrom(_smajlecFixer)
                || !HarmonyPatches.Verify(apply, _smajlecFixer, "Apply")
                || !HarmonyPatches.Verify(restore, _smajlecFixer, "Restore")
                || apply.ReturnType != typeof(void)
                || restore.ReturnType != typeof(void))
            {
                Plugin.Log.LogWarning("[LightingCompat] SmajlecLights shape differs from the verified build; map exclusion was not installed.");
                return;
            }

            MethodInfo prefix = AccessTools.Method(typeof(LightingModCompatibility), nameof(SmajlecWritePrefix));
            harmony.Patch(apply, prefix: new HarmonyMethod(prefix));
            harmony.Patch(restore, prefix: new HarmonyMethod(prefix));
            // Set only after both prefixes are attached, so the sceneUnloaded handler below is
            // subscribed exactly once.
            _installed = true;

            SceneManager.sceneUnloaded += scene =>
            {
                // Clearing the reported map when a ported scripts scene unloads lets the next raid
                // on the same map log the block again. Otherwise it would log only once per run of
                // consecutive raids on that map.
                if (ArenaMapRaid.MapForScriptsScene(scene.name) != null) _reportedMap = null;
            };

            Plugin.Log.LogDebug("[LightingCompat] SmajlecLights Apply/Restore excluded on all registered ported maps; ordinary maps, menu, hideout and saved settings are unchanged.");
        }

        // Returning false replaces Apply and Restore with a no-op. No instance field is accessed and the
        // mod's component/template/settings remain completely intact for the rest of the game session.
        private static bool SmajlecWritePrefix(MethodBase __originalMethod)
        {
            ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
            // No current ported map: the original Apply/Restore runs unchanged and is only
            // counted.
            if (map == null)
            {
                _allowedOutside++;
                return true;
            }

            // Only Apply and Restore are patched with this prefix, so any name other than Apply is
            // Restore.
            if (__originalMethod.Name == "Apply") _blockedApply++; else _blockedRestore++;
            // Logs once per map rather than on every blocked call.
            if (_reportedMap != map.Key)
            {
                _reportedMap = map.Key;
                Plugin.Log.LogDebug($"[LightingCompat] {map.Key}: blocked SmajlecLights camera settings ({__originalMethod.Name}); native port lighting retained.");
            }
            return false;
        }

        /// <summary>Diagnostic snapshot: distinguishes a present-but-excluded mod from one that actually wrote.</summary>
        internal static void Probe()
        {
            if (!DeveloperOptions.Enabled) return;

            int loaded = 0;
            if (_smajlecFixer != null)
            {
                foreach (UnityEngine.Object item in Resources.FindObjectsOfTypeAll(_smajlecFixer))
                    if (item is Component fixer && IsLiveScene(fixer.gameObject.scene)) loaded++;
            }

            int stencilActive = 0;
            int stencilOwned = 0;
            foreach (StencilShadow shadow in Resources.FindObjectsOfTypeAll<StencilShadow>())
            {
                // A destroyed StencilShadow compares equal to null in Unity, so it is skipped
                // before its scene is read.
                if (shadow == null || !shadow.isActiveAndEnabled || !IsLiveScene(shadow.gameObject.scene)) continue;
                stencilActive++;
                if (ArenaMapRaid.IsOwnedScene(shadow.gameObject.scene.name)) stencilOwned++;
            }

            Plugin.Log.LogDebug(
                $"[LightingCompat] map={ArenaMapRaid.CurrentMap?.Key ?? "none"} " +
                $"SmajlecLights present={_smajlecFixer != null} exclusion={_installed} loadedFixers={loaded} " +
                $"processCalls(blockedApply={_blockedApply},blockedRestore={_blockedRestore},allowedOutside={_allowedOutside}); " +
                $"BrighterInteriors present={AccessTools.TypeByName(BrighterPluginName) != null} untouched; " +
                $"activeStencilShadows(allLoaded={stencilActive},owned={stencilOwned})");
        }

        private static bool IsLiveScene(Scene scene)
        {
            // Resources.FindObjectsOfTypeAll includes objects whose Scene.IsValid is false (prefabs,
            // asset bundles and editor resources), which is not equivalent to a loaded Unity scene.
            return scene.IsValid() && scene.isLoaded;
        }
    }
}
