/*
 * Registers the client's Harmony hooks on lighting, weather, rain, audio, spawn, bundle loading,
 * AI and screen-effect methods of the game, and calls the setup entry points of the other repair
 * classes. InstallAll runs every step in one fixed sequence. Each local installer looks up its
 * target by reflection, checks the result through Verify, and then attaches a prefix, postfix or
 * finalizer taken from a separate handler class. A target that is not found disables only that
 * hook: Verify logs an error and records the skip, and the installer returns without patching, so
 * the installers after it still run. No patch bodies live here; this class only resolves targets,
 * attaches handlers and logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using EFT;
using EFT.AssetsManager;
using EFT.Game.Spawning;
using Koenigz.PerfectCulling.EFT;
using Audio.SpatialSystem;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Has no fields. The only traces it leaves are log lines and the SkippedHooks entries that
    /// Verify writes.
    /// </summary>
    internal static class HarmonyPatches
    {
        /// <summary>
        /// Runs its steps strictly in sequence, mixing local installers that take the Harmony
        /// instance with Install and BindConfig calls on other classes, some of which take no
        /// Harmony instance. A local installer whose target is missing returns quietly instead of
        /// throwing, so one absent game method does not stop the rest of this list.
        /// </summary>
        internal static void InstallAll(Harmony harmony)
        {
            InstallSpawnInfiltrationFix(harmony);
            InstallSpawnColliderFix(harmony);
            InstallBundleHost(harmony);
            InstallNavMesh(harmony);
            InstallPerfectCullingSkip(harmony);
            InstallSpatialAudioCreateDefaults(harmony);
            InstallSpatialAudioInitSkip(harmony);
            InstallSpatialAudioOcclusionGuard(harmony);
            InstallSpatialAudioInteractiveOcclusionGuard(harmony);
            // EnsureEnvironmentPrefix.BindConfig runs here, two calls before
            // InstallEnsureEnvironment attaches that class's prefix to Player.Init.
            EnsureEnvironmentPrefix.BindConfig();
            LightCullingProbe.Install();
            InstallEnsureEnvironment(harmony);
            InstallEffectsControllerFrostbite(harmony);
            InstallAIVoxelesDataGuard(harmony);
            // This is a second prefix on BotsController.Init. InstallNavMesh ran earlier in this
            // sequence, so its prefix was registered on the same target first.
            InstallAIStationaryControllerEnsure(harmony);
            AICorePointFallback.Install(harmony);
            ExfilRepairs.Install(harmony);
            ExfilSignals.BindConfig();
            BoothDoorRepairs.BindConfig();
            SpawnGates.Install();
            GateSounds.Install();
            ScoreMonitorView.Install();
            AuthoredBorderRepairs.BindConfig();
            // For LampFillRepairs, binding comes before Install, the same pairing used for
            // SainLocationShim further down.
            LampFillRepairs.BindConfig();
            LampFillRepairs.Install();
            BallisticTwinRepairs.BindConfig();
            BarbedWireRepairs.BindConfig();
            PhysicsPropRepairs.BindConfig();
            BallisticMaterialDiagnostics.Install(harmony);
            SainLocationShim.BindConfig();
            // This is TryInstall rather than Install; whatever outcome it has is not checked here,
            // and the sequence carries on either way.
            SainLocationShim.TryInstall(harmony);
            BotSpawnProbe.Install(harmony);
            InstallEyeBurnGuard(harmony);
            InstallFlashAccumulatorGuard(harmony);
            InstallDeathEffectsGuard(harmony);
            InstallCombatScreenEffectsGuard(harmony);
            InstallRainControllerCameraGuard(harmony);
            InstallTimeOfDayFix(harmony);
            FixedRaidTimeSelection.Install(harmony);
            InstallWetRendererDamper(harmony);
            InstallWeatherTestOverride(harmony);
            InstallLightingLabReflectionOverride(harmony);
            InstallReflectionIntensityScale(harmony);
            InstallAmbientIntensityScale(harmony);
            InstallLightingLabWaterLevelOverride(harmony);
            InstallRainCoverDepthMask(harmony);
            PhysicsPropSoundRepairs.Install(harmony);
            PhysicsPropTeardownRepairs.Install(harmony);
            LoadingScreenArt.Install(harmony);
        }

        /// <summary>
        /// Postfixes AmbientLight.method_3 with WeatherRig.ReflectionIntensityPostfix, which runs
        /// after method_3 returns.
        /// </summary>
        private static void InstallReflectionIntensityScale(Harmony harmony)
        {
            // The two nulls leave the parameter and generic lists unset, so the lookup goes by
            // name alone. Because method_3 is a string literal, a rename in the game only shows up
            // at run time, through Verify.
            var target = AccessTools.Method(
                typeof(AmbientLight), "method_3",
                null, null);
            if (!Verify(target, typeof(AmbientLight), "method_3"))
                return;
            var post = AccessTools.Method(
                typeof(WeatherRig), nameof(WeatherRig.ReflectionIntensityPostfix), null, null);
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched AmbientLight.method_3 (Lighting ReflectionIntensity scale)");
        }

        /// <summary>
        /// Patches two separate SetSH methods, one on AmbientLight and one on AmbientHighlight.
        /// Each is verified on its own block with no early return, so if one target is missing the
        /// other still gets its prefix.
        /// </summary>
        private static void InstallAmbientIntensityScale(Harmony harmony)
        {
            var setSh = AccessTools.Method(typeof(AmbientLight), nameof(AmbientLight.SetSH), null, null);
            if (Verify(setSh, typeof(AmbientLight), "SetSH"))
            {
                var pre = AccessTools.Method(
                    typeof(WeatherRig), nameof(WeatherRig.AmbientIntensityPrefix), null, null);
                // A prefix runs before the original SetSH body, so WeatherRig's handler acts ahead
                // of the original's work on each call.
                harmony.Patch(setSh, prefix: new HarmonyMethod(pre));
                Plugin.Log.LogDebug(
                    "[Harmony] patched AmbientLight.SetSH (Lighting AmbientIntensity scale)");
            }
            var hlSh = AccessTools.Method(typeof(AmbientHighlight), nameof(AmbientHighlight.SetSH), null, null);
            if (Verify(hlSh, typeof(AmbientHighlight), "SetSH"))
            {
                var pre = AccessTools.Method(
                    typeof(WeatherRig), nameof(WeatherRig.AmbientHighlightIntensityPrefix), null, null);
                harmony.Patch(hlSh, prefix: new HarmonyMethod(pre));
                Plugin.Log.LogDebug(
                    "[Harmony] patched AmbientHighlight.SetSH (Lighting AmbientIntensity scale)");
            }
        }

        /// <summary>
        /// Postfixes AmbientLight.method_2; InstallReflectionIntensityScale separately postfixes
        /// method_3 of the same class, and the two hooks install independently.
        /// </summary>
        private static void InstallLightingLabReflectionOverride(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(AmbientLight), "method_2", null, null);
            if (!Verify(target, typeof(AmbientLight), "method_2"))
                return;
            var post = AccessTools.Method(typeof(LightingLab), nameof(LightingLab.ReflectionPostfix), null, null);
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched AmbientLight.method_2 (Lighting Lab candidate B)");
        }

        private static void InstallLightingLabWaterLevelOverride(Harmony harmony)
        {
            // vmethod_15 is bound on the base RainController.AbstractState. Harmony patches that
            // declaration's body, so a derived state that overrides it without calling base would
            // skip the LightingLab postfix.
            var target = AccessTools.Method(
                typeof(RainController.AbstractState), "vmethod_15", null, null);
            if (!Verify(target, typeof(RainController.AbstractState), "vmethod_15"))
                return;
            var post = AccessTools.Method(typeof(LightingLab), nameof(LightingLab.WaterLevelPostfix), null, null);
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched RainController.AbstractState.vmethod_15 (Lighting Lab candidate D)");
        }

        private static void InstallWeatherTestOverride(Harmony harmony)
        {
            // SetWeatherNodes is found by name with no parameter list. WeatherTestOverride.Postfix
            // runs after it returns on each call.
            var target = AccessTools.Method(
                typeof(EFT.Weather.WeatherController), nameof(EFT.Weather.WeatherController.SetWeatherNodes), null, null);
            if (!Verify(target, typeof(EFT.Weather.WeatherController), "SetWeatherNodes"))
                return;
            var post = AccessTools.Method(typeof(WeatherTestOverride), nameof(WeatherTestOverride.Postfix), null, null);
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched EFT.Weather.WeatherController.SetWeatherNodes (donor-settings-camera-weather §D)");
        }

        private static void InstallWetRendererDamper(Harmony harmony)
        {
            // AccessTools.Inner returns null when the nested type is absent. The ternary turns
            // that into a null target, so Verify reports the skip rather than a method lookup
            // running on a null type.
            var stateType = AccessTools.Inner(typeof(RainController), "AbstractStateSummer");
            var target = stateType == null ? null : AccessTools.Method(
                stateType, "SetWetting", new[] { typeof(float), typeof(float), typeof(UnityEngine.Vector2), typeof(float) }, null);
            // The name string joins the nested type and the method only for the log and the skip
            // record; declaringType stays RainController.
            if (!Verify(target, typeof(RainController), "AbstractStateSummer.SetWetting"))
                return;
            var post = AccessTools.Method(typeof(RainWetnessRepairs), nameof(RainWetnessRepairs.Postfix), null, null);
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched RainController.AbstractStateSummer.SetWetting (donor-settings-camera-weather §C.3)");
        }

        /// <summary>
        /// Installs three hooks in order, each behind an early return. If SetupDepthCamera is
        /// missing, nothing is patched. If Render is missing, SetupDepthCamera stays patched but
        /// RenderObstacles is never tried.
        /// </summary>
        private static void InstallRainCoverDepthMask(Harmony harmony)
        {
            // SetupDepthCamera — rain cover mask + diagnostics.
            var setupTarget = AccessTools.Method(
                typeof(DepthPhotograper), nameof(DepthPhotograper.SetupDepthCamera), null, null);
            if (!Verify(setupTarget, typeof(DepthPhotograper), "SetupDepthCamera"))
                return;
            var setupPost = AccessTools.Method(
                typeof(RainCoverRepairs), nameof(RainCoverRepairs.SetupDepthCameraPostfix), null, null);
            harmony.Patch(setupTarget, postfix: new HarmonyMethod(setupPost));
            Plugin.Log.LogDebug(
                "[Harmony] patched DepthPhotograper.SetupDepthCamera (§12/§13 rain cover mask + diagnostics)");

            // Render — Prefix/Postfix bracket the depth pass.
            var renderTarget = AccessTools.Method(
                typeof(DepthPhotograper), nameof(DepthPhotograper.Render), null, null);
            if (!Verify(renderTarget, typeof(DepthPhotograper), "Render"))
                return;
            // These lookups leave out the trailing nulls. That is the same call, since the
            // parameter and generic lists default to null.
            var renderPre  = AccessTools.Method(
                typeof(RainCoverRepairs), nameof(RainCoverRepairs.RenderPrefix));
            var renderPost = AccessTools.Method(
                typeof(RainCoverRepairs), nameof(RainCoverRepairs.RenderPostfix));
            // One Patch call attaches both handlers: RenderPrefix runs before each Render body and
            // RenderPostfix after it.
            harmony.Patch(renderTarget,
                prefix:  new HarmonyMethod(renderPre),
                postfix: new HarmonyMethod(renderPost));
            Plugin.Log.LogDebug(
                "[Harmony] patched DepthPhotograper.Render (§12 rain cover bounds)");

            // RenderObstacles — Prefix covers the roof draws.
            var obstacleTarget = AccessTools.Method(
                typeof(DepthPhotograper), nameof(DepthPhotograper.RenderObstacles), null, null);
            if (!Verify(obstacleTarget, typeof(DepthPhotograper), "RenderObstacles"))
                return;
            var obstaclePre = AccessTools.Method(
                typeof(RainCoverRepairs), nameof(RainCoverRepairs.RenderObstaclesPrefix));
            // Only a prefix is attached here, so the RenderObstacles body still runs after
            // RainCoverRepairs.RenderObstaclesPrefix on each call.
            harmony.Patch(obstacleTarget, prefix: new HarmonyMethod(obstaclePre));
            Plugin.Log.LogDebug(
                "[Harmony] patched DepthPhotograper.RenderObstacles (§13 rain cover v2 — roof draws)");
        }

        private static void InstallTimeOfDayFix(Harmony harmony)
        {
            // Closes the generic BaseLocalGame over EftGamePlayerOwner; the patch applies to
            // InitWeather as resolved on that closed type.
            var baseLocalGame = typeof(EFT.BaseLocalGame<EFT.EftGamePlayerOwner>);
            // DeclaredMethod finds InitWeather only if it is declared on this type itself, not
            // inherited, and only the overload that takes one TimeAndWeatherSettings argument.
            var target = AccessTools.DeclaredMethod(
                baseLocalGame, "InitWeather",
                new[] { typeof(TimeAndWeatherSettings) }, null);
            if (!Verify(target, baseLocalGame, "InitWeather"))
                return;
            var pre = AccessTools.Method(typeof(TimeOfDayRepairs), nameof(TimeOfDayRepairs.Prefix), null, null);
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug(
                "[Harmony] patched BaseLocalGame<EftGamePlayerOwner>.InitWeather");
        }

        private static void InstallRainControllerCameraGuard(Harmony harmony)
        {
            // AbstractStateSummer is nested in internal RainController, so its CameraChanged override is
            // also internal. Reflection both binds the exact declaration and makes Harmony's prefix type
            // access explicit to the compiler.
            var stateType = AccessTools.Inner(typeof(RainController), "AbstractStateSummer");
            // As in InstallWetRendererDamper, a null stateType short-circuits to a null target for
            // Verify to report.
            var target = stateType == null ? null : AccessTools.Method(
                stateType, "CameraChanged", null, null);
            if (!Verify(target, typeof(RainController), "AbstractStateSummer.CameraChanged"))
                return;
            var pre = AccessTools.Method(
                typeof(RainControllerCameraGuard), nameof(RainControllerCameraGuard.Prefix), null, null);
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug(
                "[Harmony] patched RainController.AbstractStateSummer.CameraChanged (weather rig on fallback camera)");
        }

        private static void InstallSpawnInfiltrationFix(Harmony harmony)
        {
            // CreateFromScene is found by name alone; SpawnInfiltrationFixPostfix.Postfix runs
            // after it has built the collection.
            var target = AccessTools.Method(
                typeof(SpawnPointsCollection), nameof(SpawnPointsCollection.CreateFromScene), null, null);
            if (!Verify(target, typeof(SpawnPointsCollection), "CreateFromScene"))
                return;
            var post = AccessTools.Method(typeof(SpawnInfiltrationFixPostfix), nameof(SpawnInfiltrationFixPostfix.Postfix));
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched SpawnPointsCollection.CreateFromScene (fix-gamestart F1 — entry-point blocker fix)");
        }

        private static void InstallSpawnColliderFix(Harmony harmony)
        {
            // Start is a Unity message looked up by string. AccessTools searches non-public
            // members as well, so its access level does not matter.
            var target = AccessTools.Method(
                typeof(SpawnPointMarker), "Start", null, null);
            if (!Verify(target, typeof(SpawnPointMarker), "Start"))
                return;
            var post = AccessTools.Method(typeof(SpawnColliderRepairs), nameof(SpawnColliderRepairs.Postfix));
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched SpawnPointMarker.Start (fix-lighting-movement — spawn collider trigger fix)");
        }

        private static void InstallBundleHost(Harmony harmony)
        {
            // Only the LoadBundleAsync(string, bool) overload is patched; any other overload runs
            // without this prefix.
            var target = AccessTools.Method(
                typeof(BundlesManager), nameof(BundlesManager.LoadBundleAsync), new[] { typeof(string), typeof(bool) }, null);
            if (!Verify(target, typeof(BundlesManager), "LoadBundleAsync"))
                return;
            var pre = AccessTools.Method(typeof(BundleHostPrefix), "Prefix");
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug("[Harmony] patched BundlesManager.LoadBundleAsync (§F.1)");
        }

        private static void InstallNavMesh(Harmony harmony)
        {
            // First of two prefixes on BotsController.Init; InstallAIStationaryControllerEnsure
            // adds the second.
            var target = AccessTools.Method(
                typeof(BotsController), nameof(BotsController.Init), null, null);
            if (!Verify(target, typeof(BotsController), "Init"))
                return;
            var pre = AccessTools.Method(typeof(NavMeshInstallerPrefix), "Prefix");
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug("[Harmony] patched BotsController.Init (§F.2)");
        }

        private static void InstallPerfectCullingSkip(Harmony harmony)
        {
            // PerfectCullingSkipPrefix.Prefix runs ahead of InitializeAutoCulling on the
            // cross-scene sampler.
            var target = AccessTools.Method(
                typeof(PerfectCullingCrossSceneSampler), nameof(PerfectCullingCrossSceneSampler.InitializeAutoCulling), null, null);
            if (!Verify(target, typeof(PerfectCullingCrossSceneSampler), "InitializeAutoCulling"))
                return;
            var pre = AccessTools.Method(typeof(PerfectCullingSkipPrefix), nameof(PerfectCullingSkipPrefix.Prefix));
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug(
                "[Harmony] patched PerfectCullingCrossSceneSampler.InitializeAutoCulling (§F.6)");
        }

        private static void InstallSpatialAudioCreateDefaults(Harmony harmony)
        {
            var target = AccessTools.Method(
                typeof(SpatialAudioSystem), nameof(SpatialAudioSystem.CreateSpatialAudioSystem), null, null);
            if (!Verify(target, typeof(SpatialAudioSystem), "CreateSpatialAudioSystem"))
                return;
            // The postfix runs after CreateSpatialAudioSystem returns, so it sees the system as
            // the original left it.
            var post = AccessTools.Method(
                typeof(SpatialAudioCreateDefaultsPostfix), nameof(SpatialAudioCreateDefaultsPostfix.Postfix));
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched SpatialAudioSystem.CreateSpatialAudioSystem (impl-raidstart-repairs 1a)");
        }

        private static void InstallSpatialAudioInitSkip(Harmony harmony)
        {
            // Picks the Initialize(CancellationToken, IProgress<float>) overload by its exact
            // parameter types.
            var target = AccessTools.Method(
                typeof(SpatialAudioSystem), nameof(SpatialAudioSystem.Initialize),
                new[] { typeof(System.Threading.CancellationToken), typeof(IProgress<float>) }, null);
            if (!Verify(target, typeof(SpatialAudioSystem), "Initialize"))
                return;
            var pre  = AccessTools.Method(typeof(SpatialAudioInitSkipPrefix), nameof(SpatialAudioInitSkipPrefix.Prefix));
            var post = AccessTools.Method(typeof(SpatialAudioInitSkipPrefix), nameof(SpatialAudioInitSkipPrefix.Postfix));
            // Both handlers come from SpatialAudioInitSkipPrefix, which holds a Postfix as well as
            // its Prefix, and both are attached in one Patch call.
            harmony.Patch(target, prefix: new HarmonyMethod(pre), postfix: new HarmonyMethod(post));
            Plugin.Log.LogDebug(
                "[Harmony] patched SpatialAudioSystem.Initialize (impl-raidstart-repairs 1b)");
        }

        private static void InstallSpatialAudioOcclusionGuard(Harmony harmony)
        {
            // ProcessSourceOcclusion has several overloads. AccessTools.Method(type, name)
            // is ambiguous there, so patch every public instance method with this name.
            var targets = typeof(SpatialAudioSystem).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name == "ProcessSourceOcclusion").ToArray();
            // Verify is not used here because there is no single MethodBase to check. This path
            // writes its own error and adds nothing to SkippedHooks.
            if (targets.Length == 0)
            {
                // Logged so a silent de-install of this hook (a game build that renamed the
                // method so no overload matches by name) is attributable to this hook.
                Plugin.Log.LogError(
                    "[Harmony] target not found: " + typeof(SpatialAudioSystem).FullName + ".ProcessSourceOcclusion (no overload matched by name) — this hook is DISABLED for this session. Every OTHER ArenaMapPort hook still installs and runs normally.");
                return;
            }
            // One HarmonyMethod prefix and finalizer pair is built once and shared by every
            // matched overload.
            var pre  = new HarmonyMethod(AccessTools.Method(typeof(SpatialAudioOcclusionGuard), nameof(SpatialAudioOcclusionGuard.Prefix)));
            var fin  = new HarmonyMethod(AccessTools.Method(typeof(SpatialAudioOcclusionGuard), nameof(SpatialAudioOcclusionGuard.Finalizer)));
            // A Harmony finalizer runs after the original whether or not it threw, so every
            // overload gets the same exception handling from SpatialAudioOcclusionGuard.
            foreach (var t in targets)
                harmony.Patch(t, prefix: pre, finalizer: fin);
            // Reports the number of overloads; for example, three matches log "(3 overload(s))".
            Plugin.Log.LogDebug("[Harmony] patched SpatialAudioSystem.ProcessSourceOcclusion (" + targets.Length +
                " overload(s)) (impl-raidstart-repairs 1c)");
        }

        private static void InstallSpatialAudioInteractiveOcclusionGuard(Harmony harmony)
        {
            var target = AccessTools.Method(
                typeof(SpatialAudioSystem), nameof(SpatialAudioSystem.ProcessInteractiveObjectOcclusion), null, null);
            if (!Verify(target, typeof(SpatialAudioSystem), "ProcessInteractiveObjectOcclusion"))
                return;
            var pre = AccessTools.Method(typeof(SpatialAudioInteractiveOcclusionGuard), nameof(SpatialAudioInteractiveOcclusionGuard.Prefix));
            var fin = AccessTools.Method(typeof(SpatialAudioInteractiveOcclusionGuard), nameof(SpatialAudioInteractiveOcclusionGuard.Finalizer));
            // Here the target is a single method, so Verify applies. The prefix and finalizer pair
            // matches the one used for ProcessSourceOcclusion.
            harmony.Patch(target, prefix: new HarmonyMethod(pre), finalizer: new HarmonyMethod(fin));
            Plugin.Log.LogDebug(
                "[Harmony] patched SpatialAudioSystem.ProcessInteractiveObjectOcclusion (fix-raidstart)");
        }

        private static void InstallEnsureEnvironment(Harmony harmony)
        {
            // Player.Init is found by name alone; EnsureEnvironmentPrefix.Prefix runs ahead of it.
            var target = AccessTools.Method(
                typeof(EFT.Player), nameof(EFT.Player.Init), null, null);
            if (!Verify(target, typeof(EFT.Player), "Init"))
                return;
            var pre = AccessTools.Method(typeof(EnsureEnvironmentPrefix), nameof(EnsureEnvironmentPrefix.Prefix));
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug("[Harmony] patched Player.Init (impl-raidstart-repairs 2)");
        }

        private static void InstallEffectsControllerFrostbite(Harmony harmony)
        {
            // Awake is another Unity message looked up by string on EffectsController.
            var target = AccessTools.Method(
                typeof(EffectsController), "Awake", null, null);
            if (!Verify(target, typeof(EffectsController), "Awake"))
                return;
            var pre = AccessTools.Method(typeof(EffectsControllerFrostbitePrefix), nameof(
                EffectsControllerFrostbitePrefix.Prefix));
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug("[Harmony] patched EffectsController.Awake (impl-raidstart-repairs 3)");
        }

        private static void InstallAIVoxelesDataGuard(Harmony harmony)
        {
            // Binds the RestoreData overload that takes a Dictionary<int, GroupPoint> and an
            // AICoversData; other overloads are not patched.
            var target = AccessTools.Method(
                typeof(AIVoxelesData), nameof(AIVoxelesData.RestoreData),
                new[] { typeof(Dictionary<int, GroupPoint>), typeof(AICoversData) }, null);
            if (!Verify(target, typeof(AIVoxelesData), "RestoreData"))
                return;
            var pre = AccessTools.Method(typeof(AIVoxelesDataGuardPrefix), nameof(AIVoxelesDataGuardPrefix.Prefix));
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug("[Harmony] patched AIVoxelesData.RestoreData (impl-raidstart-repairs)");
        }

        private static void InstallAIStationaryControllerEnsure(Harmony harmony)
        {
            // Harmony supports multiple prefixes on the same target, so this co-patches
            // BotsController.Init alongside the NavMeshInstallerPrefix.
            var target = AccessTools.Method(
                typeof(BotsController), nameof(BotsController.Init), null, null);
            // Verify runs again for the same target. On a build without Init, both installers log
            // their own error and each records a skip.
            if (!Verify(target, typeof(BotsController), "Init"))
                return;
            var pre = AccessTools.Method(
                typeof(AIStationaryControllerEnsurePrefix), nameof(AIStationaryControllerEnsurePrefix.Prefix));
            harmony.Patch(target, prefix: new HarmonyMethod(pre));
            Plugin.Log.LogDebug(
                "[Harmony] patched BotsController.Init for AIStationaryController ensure (impl-raidstart-repairs, additional prefix alongside §F.2)");
        }

        /// <summary>
        /// Two independent blocks: a missing OnHealthBurnEyes does not stop the prefix on
        /// OnClientPlayerEffectsPauseEvent, and the reverse also holds.
        /// </summary>
        private static void InstallEyeBurnGuard(Harmony harmony)
        {
            // OnHealthBurnEyes / OnClientPlayerEffectsPauseEvent. Guard on entry.
            var burn = AccessTools.Method(typeof(EffectsController), nameof(EffectsController.OnHealthBurnEyes), null, null);
            if (Verify(burn, typeof(EffectsController), "OnHealthBurnEyes"))
            {
                var pre = AccessTools.Method(typeof(EyeBurnGuardPrefix), nameof(EyeBurnGuardPrefix.Prefix));
                harmony.Patch(burn, prefix: new HarmonyMethod(pre));
                Plugin.Log.LogDebug("[Harmony] patched EffectsController.OnHealthBurnEyes (fix-combat F1)");
            }
            var pause = AccessTools.Method(typeof(EffectsController), nameof(EffectsController.OnClientPlayerEffectsPauseEvent), null, null);
            if (Verify(pause, typeof(EffectsController), "OnClientPlayerEffectsPauseEvent"))
            {
                var pre = AccessTools.Method(typeof(EyeBurnPauseGuardPrefix), nameof(EyeBurnPauseGuardPrefix.Prefix));
                harmony.Patch(pause, prefix: new HarmonyMethod(pre));
                Plugin.Log.LogDebug("[Harmony] patched EffectsController.OnClientPlayerEffectsPauseEvent (fix-combat F1)");
            }
        }

        // Death-effects guard: prefix on EffectsController.OnHealthDied.
        private static void InstallDeathEffectsGuard(Harmony harmony)
        {
            // Only one target here, but it keeps the guarded block shape of its neighbours instead
            // of an early return.
            var died = AccessTools.Method(typeof(EffectsController), nameof(EffectsController.OnHealthDied), null, null);
            if (Verify(died, typeof(EffectsController), "OnHealthDied"))
            {
                var pre = AccessTools.Method(typeof(DeathScreenEffectsGuard), nameof(DeathScreenEffectsGuard.Prefix));
                harmony.Patch(died, prefix: new HarmonyMethod(pre));
                Plugin.Log.LogDebug("[Harmony] patched EffectsController.OnHealthDied (stage 1 death-effects guard)");
            }
        }

        // Prefix on EffectsController.FlashAccumulator.AddEffect.
        private static void InstallFlashAccumulatorGuard(Harmony harmony)
        {
            // FlashAccumulator is nested in EffectsController, so the lookup and the Verify call
            // both use the nested type.
            var add = AccessTools.Method(typeof(EffectsController.FlashAccumulator), nameof(EffectsController.FlashAccumulator.AddEffect), null, null);
            if (Verify(add, typeof(EffectsController.FlashAccumulator), "AddEffect"))
            {
                var pre = AccessTools.Method(typeof(FlashAccumulatorGuardPrefix), nameof(FlashAccumulatorGuardPrefix.Prefix));
                harmony.Patch(add, prefix: new HarmonyMethod(pre));
                Plugin.Log.LogDebug("[Harmony] patched EffectsController.FlashAccumulator.AddEffect (fix-combat F2)");
            }
        }

        // Prefix on OnHealthApplyDamage, finalizer on OnPlayerDamaged.
        private static void InstallCombatScreenEffectsGuard(Harmony harmony)
        {
            // OnHealthApplyDamage gets a prefix and OnPlayerDamaged gets only a finalizer. Both
            // handlers come from CombatScreenEffectsGuard, and each target is verified separately.
            var apply = AccessTools.Method(typeof(EffectsController), nameof(EffectsController.OnHealthApplyDamage), null, null);
            if (Verify(apply, typeof(EffectsController), "OnHealthApplyDamage"))
            {
                var pre = AccessTools.Method(typeof(CombatScreenEffectsGuard), nameof(CombatScreenEffectsGuard.Prefix));
                harmony.Patch(apply, prefix: new HarmonyMethod(pre));
                Plugin.Log.LogDebug("[Harmony] patched EffectsController.OnHealthApplyDamage (fix-combat)");
            }
            var damaged = AccessTools.Method(typeof(EffectsController), nameof(EffectsController.OnPlayerDamaged), null, null);
            if (Verify(damaged, typeof(EffectsController), "OnPlayerDamaged"))
            {
                var fin = AccessTools.Method(typeof(CombatScreenEffectsGuard), nameof(CombatScreenEffectsGuard.Finalizer));
                harmony.Patch(damaged, finalizer: new HarmonyMethod(fin));
                Plugin.Log.LogDebug("[Harmony] patched EffectsController.OnPlayerDamaged (fix-combat)");
            }
        }

        /// <summary>
        /// Verify a patch target at install time.
        /// On failure: logs a forensic -log line and records the skip,
        /// so we know exactly if a future game build's method rename silently disables a hook.
        /// </summary>
        internal static bool Verify(MethodBase method, Type declaringType, string methodName)
        {
            // Non-null counts as found. Nothing else about the method is checked here, such as
            // whether it can be patched.
            if (method != null) return true;
            // The skip is recorded before logging, under the type's full name and the method
            // string as given, for example "AbstractStateSummer.SetWetting".
            SkippedHooks.Record(declaringType?.FullName, methodName);
            // Logged at error level, while successful patches log at debug level, so a failure
            // stands out from the install lines.
            Plugin.Log.LogError(
                "[Harmony] target not found: " + declaringType.FullName + "." + methodName +
                " — this hook is DISABLED for this session. The decompiled evidence docs/SPEC.md §F" +
                " cites for this target no longer matches the running game build (renamed/" +
                "resignatured method, or a type that moved assembly). Every OTHER ArenaMapPort " +
                "hook still installs and runs normally.");
            // False tells the caller to return before calling Patch, so a null target is never
            // handed to Harmony.
            return false;
        }
    }
}
