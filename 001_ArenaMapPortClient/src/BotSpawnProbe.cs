/*
 * Hooks EFT's bot-spawning methods with Harmony to log what the bot system decided. Every hook
 * first checks On, which requires the SpawnDiagnostics entry and ArenaMapRaid.IsLoaded(). Install
 * binds both config entries and then, only when DeveloperOptions is enabled, patches the wave
 * driver, zone init, spawn-point selection, bot creation and bot registration. With
 * ActivationDiagnostics on, it also adds finalizers on the async creation chain and on each game
 * method that BotOwner.method_10 calls, which it finds by reading that method's IL. The first
 * activation postfix starts a 15-second coroutine that lists every bot in the controller until
 * Deep turns false. The finalizers log and hand back the exception they received.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Comfort.Common;
using EFT;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Spawn diagnostics: a handful of lines on ported maps saying
    /// what EFT's bot system decided — waves firing, zones prepared, points
    /// selected (and how many it returned versus how many sat on the NavMesh)
    /// and whether a bot was actually created. Vanilla maps are never logged.
    /// </summary>
    internal static class BotSpawnProbe
    {
        /// <summary>
        /// Prefix used on most log lines. Some lines write the same bracketed text literally
        /// instead.
        /// </summary>
        private const string Tag = "[BotSpawn]";

        /// <summary>
        /// Both entries are bound in Install. Until then they are null, which keeps On and Deep
        /// false.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        private static BepInEx.Configuration.ConfigEntry<bool> _activation;

        /// <summary>
        /// All three conditions are read on every call, so toggling the setting or leaving the map
        /// silences the hooks without unpatching anything.
        /// </summary>
        private static bool On => _enabled != null && _enabled.Value && ArenaMapRaid.IsLoaded();

        /// <summary>
        /// Side switch for the per-activation-step diagnostics: 46 extra Harmony
        /// patches and a status dump every 15 s per living bot. The patches are
        /// decided once at Install, so it applies from the next game start.
        /// </summary>
        private static bool Deep => On && _activation != null && _activation.Value;

        /// <summary>
        /// Binds the config entries before any other check, so On and Deep work even when no
        /// patches are installed. Each TryPatch is independent, so a missing target skips only its
        /// own diagnostic.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            _enabled = Plugin.Instance.Settings.Bind("Bots", "SpawnDiagnostics", true,
                "bots-stage1 — log EFT's bot wave/zone/spawn-point decisions on ported maps (a few lines per wave). Vanilla maps are never logged.");

            // Default OFF; the status dump goes with it.
            _activation = Plugin.Instance.Settings.Bind("Bots", "ActivationDiagnostics", false,
                "bots-stage1 — deep bot-activation diagnostics on ported maps: finalizers on the async spawn chain and on every step of BotOwner's activation (46 Harmony patches), plus a 15-second status line per living bot (state, position, active BigBrain layer, standby, mover). Read at game start — restart EFT after changing. Turn on when bots register but never move.");

            // Without developer options, the settings exist but no method is patched, so none of
            // the hooks below can fire.
            if (!DeveloperOptions.Enabled) return;

            // ActivateBotsByWave is private — EFT's wave driver.
            TryPatch(harmony, "BotsController.ActivateBotsByWave(SpawnWave)",
                AccessTools.Method(typeof(BotsController), "ActivateBotsByWave", new Type[] { typeof(SpawnWave) }),
                prefix: "ActivateWavePrefix");

            // BotZone.Init is the per-zone preparation point. Patching it doesn't
            // change what it does — it only reports afterwards.
            TryPatch(harmony, "BotZone.Init",
                AccessTools.Method(typeof(BotZone), "Init"),
                postfix: "ZoneInitPostfix");

            // The decision point: how many spawn points it actually got back.
            TryPatch(harmony, "BotSpawner.TryToSpawnInZoneInner",
                AccessTools.Method(typeof(BotSpawner), "TryToSpawnInZoneInner"),
                postfix: "TryToSpawnInZoneInnerPostfix");

            // Logs requested versus returned point counts for each call.
            TryPatch(harmony, "SpawnSystem.SelectAISpawnPoints",
                AccessTools.Method(typeof(EFT.Game.Spawning.SpawnSystem), "SelectAISpawnPoints"),
                postfix: "SelectAISpawnPointsPostfix");

            // Its postfix firing means a bot entity exists, not that it is activated.
            TryPatch(harmony, "BotOwner.Create (created line)",
                AccessTools.Method(typeof(BotOwner), "Create"),
                postfix: "BotOwnerCreatePostfix");
            // Reports the point where the spawner hands a created bot back to the BotsController.
            TryPatch(harmony, "BotSpawner.ActivateBotCallback",
                AccessTools.Method(typeof(BotSpawner), "ActivateBotCallback"),
                postfix: "ActivateBotCallbackPostfix");

            // Deep switch only: finalizers on the async spawn chain.
            if (!_activation.Value)
            {
                // The deep patches are decided by the value read here. At runtime Deep can still
                // silence them, but it cannot add them.
                Plugin.Log.LogDebug("[Harmony] bots-stage1: deep activation diagnostics off ([Bots] ActivationDiagnostics)");
                return;
            }
            // Finalizers on the creation chain log exceptions that would otherwise surface only
            // inside the async task.
            TryPatch(harmony, "BotCreatorClient.CreateBot",
                AccessTools.Method(typeof(BotCreatorClient), "CreateBot"),
                finalizer: "CreateBotFinalizer");
            TryPatch(harmony, "BotCreatorClient.method_3",
                AccessTools.Method(typeof(BotCreatorClient), "method_3"),
                finalizer: "Method3Finalizer");
            // A second patch on the same BotOwner.Create, adding a finalizer alongside the postfix
            // installed above.
            TryPatch(harmony, "BotOwner.Create",
                AccessTools.Method(typeof(BotOwner), "Create"),
                finalizer: "BotOwnerCreateFinalizer");
            TryPatch(harmony, "BotOwner.PreActivate",
                AccessTools.Method(typeof(BotOwner), "PreActivate"),
                finalizer: "PreActivateFinalizer");
            // A finalizer on each managed method BotOwner.method_10 calls, so an
            // exception in any activation step is attributed to that step.
            InstallActivationStepFinalizers(harmony);
            // Success-side trace of the activation coroutine.
            TryPatch(harmony, "BotOwner.method_10 (activation)",
                AccessTools.Method(typeof(BotOwner), "method_10"),
                postfix: "ActivationPostfix");
        }

        /// <summary>
        /// Callees that already received the step finalizer. Because it is a set, a method called
        /// several times in method_10 is patched once.
        /// </summary>
        private static readonly HashSet<MethodBase> _stepTargets = new HashSet<MethodBase>();

        /// <summary>
        /// Reads method_10's IL and puts ActivationStepFinalizer on each eligible MethodInfo
        /// operand. Constructors are ConstructorInfo and so fall through the type test.
        /// </summary>
        private static void InstallActivationStepFinalizers(Harmony harmony)
        {
            // Instrument every method method_10 calls directly, read from its IL.
            MethodInfo root = AccessTools.Method(typeof(BotOwner), "method_10");
            // AccessTools.Method returns null when the name is not found. That case is logged and
            // nothing is installed.
            if (root == null)
            {
                Plugin.Log.LogWarning("[BotSpawn] BotOwner.method_10 not found — activation-step diagnostics not installed");
                return;
            }

            int installed = 0, skipped = 0;
            // One HarmonyMethod is shared by all callees. __originalMethod tells the finalizer
            // which step it is running for.
            HarmonyMethod finalizer = new HarmonyMethod(AccessTools.Method(typeof(BotSpawnProbe), nameof(ActivationStepFinalizer)));
            try
            {
                // ReadMethodBody yields opcode/operand pairs. Only the operand is examined below.
                var body = PatchProcessor.ReadMethodBody(root);
                foreach (var pair in body)
                {
                    if (!(pair.Value is MethodInfo callee)) continue;
                    // A method with no declaring type cannot be named in the log and is skipped.
                    if (callee.DeclaringType == null) continue;
                    // generic definitions / abstract slots can't be patched
                    if (callee.DeclaringType.IsGenericType || callee.IsGenericMethod || callee.IsAbstract) continue;
                    // BCL and engine internals: enormous fan-in, not game code.
                    if (callee.DeclaringType.Namespace?.StartsWith("System") == true) continue;
                    // Namespace may be null for global types. The ?. comparison then yields null,
                    // which is not true, so the method is kept.
                    if (callee.DeclaringType.Namespace?.StartsWith("UnityEngine") == true) continue;
                    // accessors are skipped
                    if (callee.IsSpecialName) continue;
                    // Add returns false for a callee already in the set, which keeps a repeated
                    // call from being patched twice.
                    if (!_stepTargets.Add(callee)) continue; // one finalizer per distinct callee
                    try
                    {
                        // A callee that Harmony refuses is counted in skipped and logged at Debug
                        // level. The loop moves on to the next operand.
                        harmony.Patch(callee, finalizer: finalizer);
                        installed++;
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        Plugin.Log.LogDebug($"[BotSpawn] could not add step finalizer to {callee.DeclaringType.Name}.{callee.Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Say so instead of silently installing nothing.
                Plugin.Log.LogWarning($"[BotSpawn] reading BotOwner.method_10 IL failed: {ex.GetType().Name}: {ex.Message}");
            }
            // Printed even when reading the IL failed, in which case both counts are 0.
            Plugin.Log.LogDebug($"[Harmony] bots-stage1: finalizers on {installed} activation step(s) called by BotOwner.method_10 ({skipped} skipped)");
        }

        /// <summary>
        /// __instance is null for static callees, so the log shows an empty instance name.
        /// Returning __exception unchanged lets Harmony rethrow it, and a null return means no
        /// exception occurred.
        /// </summary>
        static Exception ActivationStepFinalizer(Exception __exception, MethodBase __originalMethod, object __instance)
        {
            if (__exception != null && Deep)
            {
                Plugin.Log.LogError($"[BotSpawn] activation step {__originalMethod?.DeclaringType?.Name}.{__originalMethod?.Name} THREW (instance {__instance?.GetType().Name}): {__exception.GetType().Name}: {__exception.Message}\n{__exception.StackTrace}");
            }
            // no throw override: the exception keeps propagating, as without us
            return __exception;
        }

        /// <summary>
        /// Handle of the running dump coroutine. Null means no dump is active and the next
        /// activation may start one.
        /// </summary>
        private static Coroutine _statusDump;
        private static void EnsureStatusDump()
        {
            // Every bot activation calls this, and the check keeps a single dump loop running.
            if (_statusDump != null) return;
            // First activation is when bots exist, so hang the dump off the plugin.
            if (Plugin.Instance == null) return;
            _statusDump = Plugin.Instance.StartCoroutine(StatusDump());
        }

        private static IEnumerator StatusDump()
        {
            // A single WaitForSeconds instance is reused for every 15-second pause.
            var wait = new WaitForSeconds(15f);
            while (Deep)
            {
                yield return wait;
                // Deep is checked again after the wait, so turning the setting off during the
                // pause ends the loop without one last dump.
                if (!Deep) break;
                try
                {
                    // Prefers the IBotGame singleton and falls back to AbstractGame cast to
                    // IBotGame. The result is null when neither is available or the cast fails.
                    IBotGame game = Singleton<IBotGame>.Instantiated
                        ? Singleton<IBotGame>.Instance
                        : Singleton<AbstractGame>.Instantiated ? Singleton<AbstractGame>.Instance as IBotGame : null;
                    // The null-conditional chain gives null if any link from game to BotOwners is
                    // missing.
                    IEnumerable<BotOwner> bots = game?.BotsController?.Bots?.BotOwners;
                    if (bots == null)
                    {
                        Plugin.Log.LogDebug($"{Tag} status: no bot controller reachable (game={game != null})");
                        // continue returns to the while check, so the next attempt comes after
                        // another 15-second wait.
                        continue;
                    }

                    var sb = new StringBuilder();
                    // Count() enumerates the collection once for the header, and the foreach below
                    // enumerates it again.
                    sb.Append($"{Tag} status: {bots.Count()} bot(s)");
                    foreach (BotOwner bot in bots)
                    {
                        if (bot == null) continue;
                        string layer, standBy, mover, patrol, group;
                        // Each group of fields is read in its own try, so one failing getter puts
                        // its exception type in parentheses instead of losing the whole bot line.
                        try { layer = bot.Brain?.ActiveLayerName(); } catch (Exception ex) { layer = $"({ex.GetType().Name})"; }
                        try { standBy = bot.StandBy?.StandByType.ToString(); } catch (Exception ex) { standBy = $"({ex.GetType().Name})"; }
                        try
                        {
                            mover = bot.Mover == null
                                ? "null"
                                : $"moving={bot.Mover.IsMoving} sprint={bot.Mover.Sprinting} pause={bot.Mover.Pause}";
                        }
                        catch (Exception ex) { mover = $"({ex.GetType().Name})"; }
                        try
                        {
                            PatrollingData patrolling = bot.PatrollingData;
                            PatrolPoint target = patrolling?.CurPatrolPoint?.TargetPoint;
                            patrol = patrolling == null
                                ? "null"
                                : $"patrol={patrolling.Status} chooser={patrolling.PointChooser?.GetType().Name ?? "null"} way={patrolling.Way?.name ?? "null"} " +
                                  "target=" + (target == null ? "null" : target.position.ToString("F1"));
                        }
                        catch (Exception ex) { patrol = $"patrol=({ex.GetType().Name})"; }
                        try
                        {
                            // -1 marks a missing BotsGroup, kept apart from a real member count.
                            group = $"group={bot.BotsGroup?.MembersCount ?? -1} boss={bot.Boss?.IamBoss} follower={bot.BotFollower?.HaveBoss}";
                        }
                        catch (Exception ex) { group = $"group=({ex.GetType().Name})"; }

                        // Role comes from the profile settings and pos is formatted with one
                        // decimal, e.g. (12.3, 0.5, -40.1).
                        sb.Append($"\n    '{bot.name}' {bot.Profile?.Info?.Settings?.Role} state={bot.BotState} alive={bot.HealthController?.IsAlive} " +
                                  $"pos={bot.Position:F1} layer={layer ?? "null"} standBy={standBy} peace={bot.Memory?.IsPeace} {mover} {patrol} {group}");
                    }
                    // One Debug entry per cycle, with one indented line per bot under the count
                    // header.
                    Plugin.Log.LogDebug(sb.ToString());
                }
                catch (Exception e)
                {
                    // A failure here ends only this cycle. The while loop continues and tries
                    // again after the next wait.
                    Plugin.Log.LogWarning($"[BotSpawn] status dump failed: {e.GetType().Name}: {e.Message}");
                }
            }
            // Cleared on exit so that a later activation with Deep on can start a new dump.
            _statusDump = null;
        }

        /// <summary>
        /// Runs after each method_10 call. With Deep on, the first such call also starts the status
        /// dump.
        /// </summary>
        static void ActivationPostfix(BotOwner __instance)
        {
            if (!Deep) return;
            EnsureStatusDump();
            string layer = null;
            try { layer = __instance?.Brain?.ActiveLayerName(); } catch (Exception ex) { layer = $"({ex.GetType().Name})"; }
            Plugin.Log.LogDebug($"{Tag} BotOwner.method_10 done: '{__instance?.name}' state={__instance?.BotState} " +
                                $"pos={__instance?.Position:F1} activeLayer={layer ?? "null"} " +
                                $"zone='{__instance?.BotsGroup?.BotZone?.name}' patrolWays={__instance?.BotsGroup?.BotZone?.PatrolWays?.Length ?? -1}");
        }

        /// <summary>
        /// Each finalizer takes a display name from its own argument, a profile nickname or a bot
        /// name, and lets LogFinalizer decide whether to log.
        /// </summary>
        static Exception CreateBotFinalizer(Exception __exception, Profile profile)
            => LogFinalizer("BotCreatorClient.CreateBot", __exception, profile?.Info?.Nickname);
        static Exception Method3Finalizer(Exception __exception, BotOwner bot)
            => LogFinalizer("BotCreatorClient.method_3 (PreActivate wrapper)", __exception, bot?.name);
        static Exception BotOwnerCreateFinalizer(Exception __exception, Player player)
            => LogFinalizer("BotOwner.Create", __exception, player?.Profile?.Info?.Nickname);
        static Exception PreActivateFinalizer(Exception __exception, BotOwner __instance)
            => LogFinalizer("BotOwner.PreActivate", __exception, __instance?.name);

        /// <summary>
        /// Gated by On, not Deep, so the four creation-chain finalizers log whenever spawn
        /// diagnostics are on. Returning e unchanged keeps the exception propagating.
        /// </summary>
        private static Exception LogFinalizer(string where, Exception e, string who)
        {
            if (e != null && On)
                Plugin.Log.LogError($"[BotSpawn] {where} THREW for '{who}': {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            return e;
        }

        // ---------------------------------------------------------------- postfixes

        static void BotOwnerCreatePostfix(BotOwner __result, AICorePoint corePointId)
        {
            if (!On) return;
            // A null start core point is printed as NULL. Otherwise its Id is printed.
            Plugin.Log.LogDebug($"[BotSpawn] BotOwner.Create -> '{__result?.name}' startCorePoint={(corePointId == null ? "NULL" : corePointId.Id.ToString())}");
        }

        static void ActivateBotCallbackPostfix(BotOwner bot, BotCreationData data)
        {
            if (!On) return;
            Plugin.Log.LogDebug($"{Tag} ActivateBotCallback: bot='{bot?.name}' role={bot?.Profile?.Info?.Settings?.Role} spawnStopped={data?.SpawnStopped} — bot registered with BotsController");
        }

        /// <summary>
        /// Resolves each hook by name among this class's methods. A null name omits that kind of
        /// patch, and any failure becomes a warning instead of stopping Install.
        /// </summary>
        private static void TryPatch(Harmony harmony, string label, MethodBase target,
            string prefix = null, string postfix = null, string finalizer = null)
        {
            try
            {
                // A null target comes from AccessTools not finding the method. It is reported, and
                // this diagnostic is skipped.
                if (target == null)
                {
                    Plugin.Log.LogWarning($"[BotSpawn] {label}: target not found — diagnostic not installed");
                    return;
                }
                harmony.Patch(
                    target,
                    prefix: prefix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(BotSpawnProbe), prefix)),
                    postfix: postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(BotSpawnProbe), postfix)),
                    finalizer: finalizer == null ? null : new HarmonyMethod(AccessTools.Method(typeof(BotSpawnProbe), finalizer)));
                Plugin.Log.LogDebug($"[Harmony] patched {label} (bots-stage1 spawn diagnostics)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[BotSpawn] {label}: patch failed — {e.GetType().Name}: {e.Message}");
            }
        }

        // ---------------------------------------------------------------- patches

        // _canSpawn is a private BotsController field.
        private static readonly FieldInfo CanSpawnField =
            AccessTools.Field(typeof(BotsController), "_canSpawn");

        /// <summary>
        /// The parameter name wave must match the patched method's parameter for Harmony to inject
        /// it.
        /// </summary>
        static void ActivateWavePrefix(BotsController __instance, SpawnWave wave)
        {
            if (!On) return;
            // canSpawn is null when the private field is missing or holds no bool, and prints as
            // empty. Otherwise it shows True or False.
            var canSpawn = CanSpawnField != null && CanSpawnField.GetValue(__instance) is bool gate ? gate : (bool?)null;
            Plugin.Log.LogDebug(
                $"{Tag} wave fired: zone='{wave?.SpawnAreaName}' count={wave?.BotsCount} side={wave?.Side} " +
                $"type={wave?.WildSpawnType} difficulty={wave?.Difficulty} time={wave?.Time:0.0}s " +
                $"withCheckMinMax={wave?.WithCheckMinMax} | _canSpawn={canSpawn} spawner={__instance.BotSpawner != null}");
        }

        /// <summary>
        /// Starts far in the past so the first call always dumps. For example, at Time.time 10, 10
        /// - (-999) = 1009 &gt; 30.
        /// </summary>
        static float _lastPointDump = -999f;

        /// <summary>
        /// Counts the zone's markers and tests each with BotZone.IsOnNavMesh. A -1 count means the
        /// collection was null.
        /// </summary>
        static void ZoneInitPostfix(BotZone __instance)
        {
            if (!On) return;
            // How many markers the zone collected, and how many sit on the NavMesh.
            int onNavMesh = 0;
            var markers = __instance.SpawnPointMarkers;
            if (markers != null)
                foreach (var m in markers)
                {
                    if (m == null) continue;
                    if (BotZone.IsOnNavMesh(m.transform.position)) onNavMesh++;
                }
            Plugin.Log.LogDebug(
                $"{Tag} BotZone.Init '{__instance.name}': markers={markers?.Count ?? -1} onNavMesh={onNavMesh} " +
                $"points={__instance.SpawnPoints?.Length ?? -1} maxPersons={__instance.MaxPersons} " +
                $"patrolWays={__instance.PatrolWays?.Length ?? -1} snipe={__instance.SnipeZone} canSpawnBoss={__instance.CanSpawnBoss}");
        }

        /// <summary>
        /// Parameter names mirror those of TryToSpawnInZoneInner so Harmony can bind them. __result
        /// is the method's return value.
        /// </summary>
        static void TryToSpawnInZoneInnerPostfix(
            BotSpawner __instance,
            BotZone botZone,
            BotCreationData data,
            int count,
            bool withCheckMinMax,
            bool newWave,
            List<EFT.Game.Spawning.ISpawnPoint> pointsToSpawn,
            bool forcedSpawn,
            SimpleBotSpawnDelayModel __result)
        {
            if (!On) return;

            var sb = new StringBuilder();
            sb.Append($"{Tag} TryToSpawnInZoneInner zone='{botZone?.name}' count={count} newWave={newWave} withCheckMinMax={withCheckMinMax} forced={forcedSpawn} ");
            sb.Append("providedPoints=" + (pointsToSpawn == null ? "null" : pointsToSpawn.Count.ToString()) + " -> ");
            // A null result is labelled STARTED (or nothing to do), and a non-null
            // SimpleBotSpawnDelayModel is labelled DEFERRED.
            sb.Append(__result == null ? "STARTED (or nothing to do)" : "DEFERRED").Append(' ');

            // Deep context: the common refusals. Each is cheap to read.
            try
            {
                sb.Append($"| profilesLoaded={__instance.IsProfilesLoaded} spawnStopped={data?.SpawnStopped} ");
                sb.Append($"maxBots={__instance.MaxBots} allBotsWithLoaded={__instance.AllBotsWithLoaded} ");
                if (botZone != null)
                {
                    // HaveFreeSpace is called with the same count that the spawner was asked for.
                    sb.Append($"zoneFreeSpace={botZone.HaveFreeSpace(count)} zonePoints={botZone.SpawnPoints?.Length ?? -1} ");
                    var leaveController = __instance.BotGame?.BotsController?.ZonesLeaveController;
                    if (leaveController != null && data != null)
                        sb.Append($"canAtZoneByType={data.CanAtZoneByType(botZone, leaveController)} ");
                }
                // Only the first profile's role and side are shown, together with the total number
                // of profiles.
                if (data?.Profiles != null && data.Profiles.Count > 0)
                {
                    var p = data.Profiles[0];
                    sb.Append($"profiles={data.Profiles.Count} role={p?.Info?.Settings?.Role} side={p?.Info?.Side} ");
                }
                if (pointsToSpawn != null && data != null)
                {
                    // How many of the handed-in points are individually valid right now.
                    int validCount = 0;
                    // Each point is checked with the spawner's private spawn system at the current
                    // Time.time. Null points and a missing controller are not counted.
                    foreach (var pt in pointsToSpawn)
                    {
                        if (pt == null) continue;
                        var ctrl = __instance.BotGame?.BotsController;
                        if (ctrl == null) continue;
                        // _spawnSystem is private on BotSpawner.
                        var sys = AccessTools.Field(typeof(BotSpawner), "_spawnSystem")?.GetValue(__instance)
                                  as EFT.Game.Spawning.ISpawnSystem;
                        if (sys != null && sys.IsValidSpawn(pt, data, Time.time))
                            validCount++;
                    }
                    // For example, providedValid=3/5 means three of the five handed-in points
                    // passed IsValidSpawn.
                    sb.Append($"providedValid={validCount}/{pointsToSpawn.Count} ");
                }
            }
            catch (Exception e)
            {
                // A failure while gathering detail is appended to the text, and the header built
                // so far is still logged.
                sb.Append($"(probe detail failed: {e.GetType().Name}: {e.Message})");
            }

            Plugin.Log.LogDebug(sb.ToString());
        }

        /// <summary>
        /// time is the value the game passed in. It is used both for IsValidSpawn and as the
        /// printed now.
        /// </summary>
        static void SelectAISpawnPointsPostfix(
            EFT.Game.Spawning.SpawnSystem __instance,
            BotCreationData profileData,
            BotZone zone,
            int maxCount,
            float time,
            List<EFT.Game.Spawning.ISpawnPoint> __result)
        {
            if (!On) return;

            var sb = new StringBuilder();
            sb.Append(
                $"{Tag} SelectAISpawnPoints zone='{zone?.name}' requested={maxCount} returned={__result?.Count ?? -1} candidates={zone?.SpawnPoints?.Length ?? -1} side={profileData?.Side}");

            // Per-point detail, at most once every 30 s and for the first 12 points.
            try
            {
                var pts = zone?.SpawnPoints;
                // Dumps per-point detail only when more than 30 s have passed since the last dump.
                // With the last dump at 10, a call at 25 gives 15 and is skipped, while a call at
                // 41 gives 31 and dumps.
                if (pts != null && Time.time - _lastPointDump > 30f)
                {
                    _lastPointDump = Time.time;
                    int shown = 0;
                    foreach (var pt in pts)
                    {
                        // shown is incremented after the comparison, so the first 12 non-null
                        // points are printed. For 20 points, 12 lines appear and the rest are
                        // skipped.
                        if (pt == null || shown++ >= 12) continue;
                        bool valid = __instance.IsValidSpawn(pt, profileData, time);
                        sb.Append($"\n    '{pt.Name}' pos={pt.Position:F1} sides={pt.Sides} categories={pt.Categories} delay={pt.DelayToCanSpawnSec:0} " +
                                  $"nextBorn={pt.NextBornTime:0.0} now={time:0.0} valid={valid}");
                    }
                }
            }
            catch (Exception e)
            {
                sb.Append($" (probe detail failed: {e.GetType().Name}: {e.Message})");
            }

            Plugin.Log.LogDebug(sb.ToString());
        }

    }
}
