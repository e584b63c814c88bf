/*
 * Tells the player why the Arena maps are unavailable, using Harmony postfixes on the main menu,
 * the location selection screen and the preloader error screen, while every decision is made by
 * one shared MapNoticeScheduler. Install creates the scheduler and its NoticeEnvironment first,
 * then patches each screen in its own guarded block, so a missing type or method disables only
 * that hook and logs why. Game events reach the scheduler through the static On and Note methods,
 * which do nothing until it exists. NoticeEnvironment is the scheduler's view of the game
 * (screens, server settings, files, the status probe) and opens the windows and toasts, whose
 * answers come back as ModalTicket objects. Each failure passes through Fault, which warns once
 * per step label.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Comfort.Common;
using Diz.Utils;
using EFT;
using EFT.UI;
using EFT.UI.Matchmaker;
using EFT.UI.Screens;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// Shows the player why the Arena maps are not available.
    /// The decisions live in MapNoticeScheduler; this class hooks the game's screens and presents them.
    ///
    /// Rule: a notice must never break the game. Failures are logged once and swallowed.
    internal static class MapNotices
    {
        /// <summary>
        /// Stays null until BindConfig runs; every reader treats null as on, so notices still show
        /// when no config was bound.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _show;
        /// <summary>
        /// Labels of steps that have already warned; ordinal comparison, and static, so each
        /// distinct label warns at most once for the life of the process.
        /// </summary>
        private static readonly HashSet<string> FaultWarned =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The single scheduler, set by EnsureCreated; each forwarding method copies it to a local
        /// and returns quietly while it is null.
        /// </summary>
        private static MapNoticeScheduler _scheduler;
        private static NoticeEnvironment _environment;

        internal static MapNoticeScheduler Scheduler { get { return _scheduler; } }

        internal static void BindConfig(ConfigFile config)
        {
            // The value is read on each NoticesEnabled query rather than cached, which is why a
            // change applies at the next notice.
            _show = config.Bind("General", "ShowMapNotices", true,
                "Shows an in-game message at the main menu when the Arena maps are not available, with "
                + "the reason and what to do. Turning it off only hides these messages: the Arena check, "
                + "the server and the log lines stay as they are, and the message that answers a failed "
                + "raid start still appears. Takes effect when the next message would be shown.");
        }

        internal static void Install(Harmony harmony)
        {
            // If creation throws, _scheduler stays null and the early return skips every hook, so
            // the game runs as if notices were absent.
            Guard("creating the notices", EnsureCreated);
            if (_scheduler == null) { return; }

            // Each flag becomes true only after its Patch call returns, so a missing type, a
            // failed Verify or a throw inside the block leaves it false.
            bool menuHooked = false, selectionHooked = false, errorHooked = false;
            Guard("hooking the main menu", () =>
            {
                Type type = AccessTools.TypeByName("EFT.UI.MenuScreen");
                if (type == null)
                {
                    Plugin.Log.LogError(
                        "[Notice] type not found: EFT.UI.MenuScreen: the main-menu message falls back to "
                        + "polling the current screen.");
                    return;
                }
                // The exact parameter list picks the overload; an overload with a different
                // signature is not matched, and Verify returning false stops this hook alone.
                MethodInfo original = AccessTools.Method(type, "Show", new[]
                {
                    typeof(Profile),
                    typeof(MatchmakerPlayersController),
                    typeof(ESessionMode)
                });
                if (!HarmonyPatches.Verify(original, type, "Show(Profile, MatchmakerPlayersController, ESessionMode)")) { return; }

                MethodInfo postfix = AccessTools.Method(typeof(MapNotices), nameof(MenuShownPostfix));
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                menuHooked = true;
            });

            Guard("hooking the location selection", () =>
            {
                Type type = AccessTools.TypeByName("EFT.UI.Matchmaker.MatchMakerSelectionLocationScreen");
                if (type == null)
                {
                    Plugin.Log.LogError(
                        "[Notice] type not found: EFT.UI.Matchmaker.MatchMakerSelectionLocationScreen: the "
                        + "selection reminder is disabled.");
                    return;
                }
                MethodInfo original = AccessTools.Method(type, "ShowInternal", new[] { typeof(RaidSettings) });
                if (!HarmonyPatches.Verify(original, type, "ShowInternal(RaidSettings)")) { return; }

                MethodInfo postfix = AccessTools.Method(typeof(MapNotices), nameof(SelectionShownPostfix));
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                selectionHooked = true;
            });

            Guard("observing native load errors", () =>
            {
                Type type = AccessTools.TypeByName("EFT.UI.PreloaderUI");
                if (type == null)
                {
                    Plugin.Log.LogError(
                        "[Notice] type not found: EFT.UI.PreloaderUI: native load errors cannot suppress "
                        + "the no-cause fallback.");
                    return;
                }
                MethodInfo original = AccessTools.Method(type, "ShowErrorScreen", new[]
                {
                    typeof(string),
                    typeof(string),
                    typeof(Action)
                });
                if (!HarmonyPatches.Verify(original, type, "ShowErrorScreen(string, string, Action)")) { return; }

                // NativeErrorReportedPostfix then runs after every ShowErrorScreen call with those
                // three arguments.
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(MapNotices),
                    nameof(NativeErrorReportedPostfix)));
                errorHooked = true;
            });

            // The scheduler is told whether the menu hook exists; per the log text, without it the
            // main-menu message relies on polling the current screen.
            _scheduler.MenuPostfixInstalled = menuHooked;
            Plugin.Log.LogDebug("[Notice] installed (main menu hook=" + (menuHooked ? "yes" : "no, polling")
                + ", selection hook=" + (selectionHooked ? "yes" : "no")
                + ", native error hook=" + (errorHooked ? "yes" : "no")
                + ", ShowMapNotices=" + (_show == null || _show.Value ? "on" : "off") + ")");
        }

        /// <summary>
        /// Harmony fills __1 with the patched method's second argument (the second string of
        /// ShowErrorScreen) and __runOriginal with whether the original ran. Only a non-blank error
        /// that was really shown, seen on the main thread, is reported to the scheduler.
        /// </summary>
        private static void NativeErrorReportedPostfix(string __1, bool __runOriginal)
        {
            Guard("native load error", () =>
            {
                if (__runOriginal && AsyncWorker.CheckIsMainThread() && !string.IsNullOrWhiteSpace(__1))
                {
                    _scheduler?.NoteNativeErrorReported();
                }
            });
        }

        /// <summary>
        /// Runs its body once: the resolver's failure list gets OnFailureNoted as its Noted
        /// callback, replacing any earlier one, and the same list is handed to the scheduler, so
        /// the log and the scheduler see the same failures.
        /// </summary>
        private static void EnsureCreated()
        {
            if (_scheduler != null) { return; }

            BundleKeyResolver resolver = BundleKeyResolver.Default;
            resolver.Failures.Noted = OnFailureNoted;
            _environment = new NoticeEnvironment();
            _scheduler = new MapNoticeScheduler(_environment, resolver.Failures);
        }

        private static void OnFailureNoted(MapLoadFailure failure)
        {
            // Only Key and NavMesh failures carry a cause; a NavMesh failure logs its
            // NavMeshCause, and any other kind, Integrity included, logs none.
            string cause = failure.Kind == MapLoadFailureKind.Key
                ? failure.KeyCause.ToString()
                : failure.Kind == MapLoadFailureKind.NavMesh
                    ? failure.NavMeshCause.ToString()
                    : "none";
            Plugin.Log.LogDebug("[Notice] load failure noted: map=" + failure.MapKey + " kind="
                + failure.Kind + " cause=" + cause + " seq=" + failure.Sequence);
            // An integrity failure has no opening event of its own, so the scheduler is told directly.
            if (failure.Kind == MapLoadFailureKind.Integrity)
            {
                _scheduler?.NoteIntegrityRecorded();
            }
        }

        /// <summary>
        /// Harmony binds profile by name to Show's Profile argument; a null profile reaches the
        /// scheduler as hasProfile false.
        /// </summary>
        private static void MenuShownPostfix(Profile profile)
        {
            OnMenuShown(profile != null);
        }

        private static void SelectionShownPostfix()
        {
            OnSelectionShown();
        }

        /// <summary>
        /// Each forwarder follows one pattern: copy the scheduler, return before it exists, and
        /// send any exception to Fault under a fixed label, so a step that keeps failing warns only
        /// the first time.
        /// </summary>
        internal static void OnMenuShown(bool hasProfile)
        {
            MapNoticeScheduler s = _scheduler;
            if (s == null) { return; }
            try { s.OnMenuShown(hasProfile); }
            catch (Exception e) { Fault("menu", e); }
        }

        internal static void OnSelectionShown()
        {
            MapNoticeScheduler s = _scheduler;
            if (s == null) { return; }
            try { s.OnSelectionShown(); }
            catch (Exception e) { Fault("selection", e); }
        }

        internal static void NoteAttemptStarted(string mapKey)
        {
            MapNoticeScheduler s = _scheduler;
            if (s == null) { return; }
            try { s.NoteAttemptStarted(mapKey); }
            catch (Exception e) { Fault("attempt", e); }
        }

        internal static void NoteComeback()
        {
            MapNoticeScheduler s = _scheduler;
            if (s == null) { return; }
            try { s.NoteComeback(); }
            catch (Exception e) { Fault("comeback", e); }
        }

        internal static void NoteRaidWithoutNavMesh(string mapKey)
        {
            MapNoticeScheduler s = _scheduler;
            if (s == null) { return; }
            try { s.NoteRaidWithoutNavMesh(mapKey); }
            catch (Exception e) { Fault("navmesh", e); }
        }

        internal static void NoteRaidEnded()
        {
            MapNoticeScheduler s = _scheduler;
            if (s == null) { return; }
            try { s.NoteRaidEnded(); }
            catch (Exception e) { Fault("raid end", e); }
        }

        /// <summary>
        /// A tick that throws on every call still produces a single warning, because its label is
        /// always "tick".
        /// </summary>
        internal static void Tick()
        {
            MapNoticeScheduler s = _scheduler;
            if (s == null) { return; }
            try { s.Tick(); }
            catch (Exception e) { Fault("tick", e); }
        }

        // --- fault isolation -------------------------------------------------

        // Returns false when the action threw.
        private static bool Guard(string what, Action action)
        {
            try
            {
                // Install's blocks run through here, so a throw in one block is logged and the
                // next block still runs.
                action();
                return true;
            }
            catch (Exception e)
            {
                Fault(what, e);
                return false;
            }
        }

        private static void Fault(string what, Exception e)
        {
            try
            {
                // Add returns false for a label already present, so repeats stay silent; Install's
                // labels and the forwarders' labels share this set, and "menu" failing a hundred
                // times warns once.
                if (FaultWarned.Add(what))
                {
                    Plugin.Log.LogWarning("[Notice] " + what + " failed (" + e.GetType().Name + ": "
                        + e.Message + "); the maps themselves are not affected");
                }
            }
            catch { /* the logger must never be the thing that breaks */ }
        }

        /// What the scheduler reads from the game and how it presents notices.
        private sealed class NoticeEnvironment : INoticeEnvironment
        {
            /// The alignment the notices use; a window still carrying it gets its earlier alignment back.
            private const TextAlignmentOptions OurAlignment = TextAlignmentOptions.TopLeft;

            /// <summary>
            /// Built from the registry on first read and reused on every later read.
            /// </summary>
            private IReadOnlyList<MapInfo> _maps;
            /// <summary>
            /// Created once by StartProbe; _probeLogged makes sure the first settled result is
            /// logged only once.
            /// </summary>
            private ServerStatusClient _probe;
            private bool _probeLogged;
            private string _pluginDirectory;
            /// <summary>
            /// Holds the blocker found by the last ModalPossible read, empty when nothing blocked;
            /// ModalBlocker returns it without checking again, so it is only as fresh as that read.
            /// </summary>
            private string _modalBlocker = "";
            /// <summary>
            /// Unscaled time keeps advancing when the game's time scale is changed or set to zero,
            /// so notice timings are not stretched by it.
            /// </summary>
            public double Now { get { return Time.unscaledTime; } }

            public bool NoticesEnabled { get { return _show == null || _show.Value; } }

            public string Language
            {
                get
                {
                    try
                    {
                        // Before the settings singleton exists, and on any null link or exception,
                        // the language is the empty string.
                        if (!Singleton<EFT.Settings.SettingsManager>.Instantiated) { return ""; }
                        EFT.Settings.SettingsManager settings = Singleton<EFT.Settings.SettingsManager>.Instance;
                        return settings?.Game?.Settings?.Language?.Value ?? "";
                    }
                    catch { return ""; }
                }
            }

            public string ClientVersion { get { return "0.4.0"; } }

            public IReadOnlyList<MapInfo> Maps { get { return _maps ?? (_maps = MapInfo.FromRegistry()); } }

            public bool MenuIsCurrent
            {
                get
                {
                    try
                    {
                        // Both screen checks return false when the screen manager is missing or
                        // throws, so an unreadable state never looks like the player being on that
                        // screen.
                        EftScreenManager current = EftScreenManager._instance;
                        return current != null && current.CheckCurrentScreen(EEftScreenType.Menu);
                    }
                    catch { return false; }
                }
            }

            public bool SelectionIsCurrent
            {
                get
                {
                    try
                    {
                        EftScreenManager current = EftScreenManager._instance;
                        return current != null
                            && current.CheckCurrentScreen(EEftScreenType.LocationSelection);
                    }
                    catch { return false; }
                }
            }

            // A notice opens only when no message window, error screen or game is in the way.
            public bool ModalPossible
            {
                get
                {
                    // Null means nothing is in the way; the same read stores the blocker name so
                    // ModalBlocker can report it.
                    string blocker = FindModalBlocker();
                    _modalBlocker = blocker ?? "";
                    return blocker == null;
                }
            }

            public string ModalBlocker { get { return _modalBlocker; } }

            public bool MessageWindowOpen
            {
                get
                {
                    try
                    {
                        // Unlike ModalPossible, an exception here returns true, so a state that
                        // cannot be read counts as a window being open.
                        ItemUiContext ui = ItemUiContext.Instance;
                        return ui != (ItemUiContext)null
                            && (ui.MessageWindowActive || ui.ScrolledMessageWindowActive);
                    }
                    catch { return true; }
                }
            }

            /// <summary>
            /// Returns the first blocker in this order: no UI context, an active plain or scrolled
            /// message window, no preloader, a visible unknown, regular or critical error screen,
            /// then any existing game instance. An exception returns "exception", which also
            /// blocks.
            /// </summary>
            private static string FindModalBlocker()
            {
                try
                {
                    ItemUiContext ui = ItemUiContext.Instance;
                    if (ui == (ItemUiContext)null) { return "ItemUiContext"; }
                    if (ui.MessageWindowActive) { return "MessageWindow"; }
                    if (ui.ScrolledMessageWindowActive) { return "ScrolledMessageWindow"; }
                    if (!MonoBehaviourSingleton<PreloaderUI>.Instantiated) { return "PreloaderUI"; }
                    PreloaderUI preloader = MonoBehaviourSingleton<PreloaderUI>.Instance;
                    if (preloader == null) { return "PreloaderUI"; }
                    if (preloader.UnknownErrorScreen != null && preloader.UnknownErrorScreen.isActiveAndEnabled)
                    {
                        return "UnknownErrorScreen";
                    }
                    if (preloader.ErrorScreen != null && preloader.ErrorScreen.gameObject.activeSelf)
                    {
                        return "ErrorScreen";
                    }
                    if (CriticalErrorScreenActive(preloader)) { return "CriticalErrorScreen"; }
                    if (Singleton<AbstractGame>.Instantiated) { return "AbstractGame"; }
                    return null;
                }
                catch { return "exception"; }
            }

            private static bool CriticalErrorScreenActive(PreloaderUI preloader)
            {
                // Critical error screens are children of this container; any active child carrying
                // an ErrorScreen counts, and a missing or childless container means none.
                EFT.InputSystem.EmptyInputNode container = preloader._criticalErrorScreenContainer;
                if (container == null) { return false; }
                Transform transform = container.transform;
                for (int i = 0; i < transform.childCount; i++)
                {
                    Transform child = transform.GetChild(i);
                    if (child.gameObject.activeSelf && child.GetComponent<ErrorScreen>() != null)
                    {
                        return true;
                    }
                }
                return false;
            }

            public bool ToastPossible
            {
                get
                {
                    try { return Singleton<EFT.Communications.NotificationManager>.Instantiated; }
                    catch { return false; }
                }
            }

            public bool InStartedRaid
            {
                get
                {
                    try
                    {
                        // A raid counts only when a game exists, its status is Started and an
                        // Arena map is loaded; a menu, a loading stage or another map gives false.
                        return Singleton<AbstractGame>.Instantiated
                            && Singleton<AbstractGame>.Instance.Status == GameStatus.Started
                            && ArenaMapRaid.IsLoaded();
                    }
                    catch { return false; }
                }
            }

            public string CurrentRaidMapKey
            {
                get
                {
                    try { return ArenaMapRaid.CurrentMap?.Key; }
                    catch { return null; }
                }
            }

            public bool MatchingCanceledByPlayer
            {
                get
                {
                    try { return EFT.MatchingOperation.MatchingCanceledByPlayer; }
                    catch { return false; }
                }
            }

            public IReadOnlyList<string> SkippedHooks { get { return ArenaMapPort.Client.SkippedHooks.MapCritical(); } }

            public GateSnapshot ReadGate() { return GateSnapshot.Read(); }

            /// <summary>
            /// False means no client application, session or location settings yet; true with an
            /// empty list means the server sent no locations. Null entries are skipped, and each
            /// kept entry becomes its Id and Enabled flag.
            /// </summary>
            public bool TryReadOffered(out IReadOnlyList<OfferedLocation> locations)
            {
                locations = null;
                try
                {
                    if (!Singleton<ClientApplication<IEftSession>>.Instantiated) { return false; }
                    IEftSession session = Singleton<ClientApplication<IEftSession>>.Instance
                        ?.GetClientBackEndSession();
                    Dictionary<string, JsonType.LocationSettings.Location> settings = session?.LocationSettings?.locations;
                    if (settings == null) { return false; }

                    List<OfferedLocation> read = new List<OfferedLocation>(settings.Count);
                    foreach (KeyValuePair<string, JsonType.LocationSettings.Location> pair in settings)
                    {
                        if (pair.Value != null)
                        {
                            read.Add(new OfferedLocation(pair.Value.Id, pair.Value.Enabled));
                        }
                    }
                    locations = read;
                    return true;
                }
                catch
                {
                    locations = null;
                    return false;
                }
            }

            public FileScan ScanFiles(IReadOnlyList<MapInfo> scope)
            {
                // The plugin's own folder is worked out once; GetDirectoryName returns null for a
                // root or empty path, and "." is used then.
                if (_pluginDirectory == null)
                {
                    _pluginDirectory = System.IO.Path.GetDirectoryName(typeof(MapNotices).Assembly.Location)
                        ?? ".";
                }
                return MapNoticeInputs.ScanFiles(_pluginDirectory, scope, null);
            }

            public ProbeView Probe
            {
                get
                {
                    ServerStatusClient client = _probe;
                    // Before StartProbe has run, the view is always NotAsked.
                    if (client == null) { return ProbeView.NotAsked; }

                    ProbeView view = client.Result;
                    // The detail is logged on the first read whose state is neither Pending nor
                    // NotAsked; later reads only return the view.
                    if (!_probeLogged && view.State != ProbeState.Pending && view.State != ProbeState.NotAsked)
                    {
                        _probeLogged = true;
                        Debug("[Notice] server status: " + client.Detail);
                    }
                    return view;
                }
            }

            public void StartProbe()
            {
                // Only the first call creates and starts a client; later calls keep the one
                // already running.
                if (_probe != null) { return; }
                _probe = new ServerStatusClient();
                _probe.Start();
            }

            /// <summary>
            /// Opens one EFT message window and returns a ticket that the window's callbacks finish
            /// later: the button callback accepts it, and decline, silent close or close mark it
            /// closed. Problems never throw; they return a ticket already finished as Failed with
            /// the reason.
            /// </summary>
            public ModalTicket ShowModal(string caption, string text, bool scrolled)
            {
                double shownAt = Now;
                try
                {
                    ItemUiContext ui = ItemUiContext.Instance;
                    if (ui == (ItemUiContext)null)
                    {
                        return ModalTicket.FailedAt(shownAt, "ItemUiContext is not available");
                    }

                    // These locals are captured by the button callback, which can run before the
                    // window call returns; at that moment ticket is still null, so the flags
                    // record the early answer instead.
                    ModalTicket ticket = null;
                    bool returned = false;
                    bool answeredAtOnce = false;
                    Action resolveButton = () =>
                    {
                        // EFT can fire its result synchronously, before the window call returns.
                        if (!returned)
                        {
                            answeredAtOnce = true;
                            return;
                        }
                        ticket?.Accept(Now);
                    };

                    MessageWindow window = scrolled ? ui._scrolledMessageWindow : ui._messageWindow;
                    // Read before anything changes the window, so RestoreAlignment can later
                    // return it to this value.
                    TextAlignmentOptions? before = ReadAlignment(window);
                    DialogWindowContext dialog;
                    if (scrolled)
                    {
                        // The scrolled call here takes no alignment argument, so the alignment is
                        // set on the window first; the plain window receives OurAlignment as a
                        // parameter.
                        SetAlignment(window, OurAlignment);
                        dialog = ui.ShowScrolledMessageWindow(text, resolveButton, null,
                            caption, 0f, true);
                    }
                    else
                    {
                        dialog = ui.ShowMessageWindow(text, resolveButton, null, caption, 0f, true,
                            OurAlignment);
                    }
                    // From here on the button callback accepts the ticket instead of only raising
                    // answeredAtOnce.
                    returned = true;

                    if (answeredAtOnce)
                    {
                        // Answered before the caller ever got the ticket: this must never count as a
                        // shown notice, and the alignment the window picked up must not be kept.
                        RestoreAlignment(window, before);
                        return ModalTicket.SuppressedAt(shownAt);
                    }
                    if (dialog == (DialogWindowContext)null)
                    {
                        RestoreAlignment(window, before);
                        return ModalTicket.FailedAt(shownAt, "EFT returned no window");
                    }

                    // Created only once a window exists; the button callback reads the captured
                    // variable, so any click from now on reaches this ticket.
                    ticket = new ModalTicket(shownAt);
                    Action closed = () =>
                    {
                        ticket.Close(Now);
                        RestoreAlignment(window, before);
                    };
                    // All three close events share one handler; since Finish keeps the first
                    // outcome, a close event after the button leaves the ticket Accepted, while
                    // the alignment is restored each time.
                    dialog.OnDecline += closed;
                    dialog.OnCloseSilent += closed;
                    dialog.OnClose += closed;
                    return ticket;
                }
                catch (Exception e)
                {
                    return ModalTicket.FailedAt(shownAt, e.GetType().Name + ": " + e.Message);
                }
            }

            private static TextAlignmentOptions? ReadAlignment(MessageWindow window)
            {
                try
                {
                    // Null when the window or its text component is missing, or on any exception;
                    // RestoreAlignment then does nothing.
                    return window?._message != null ? (TextAlignmentOptions?)window._message.alignment : null;
                }
                catch { return null; }
            }

            private static void SetAlignment(MessageWindow window, TextAlignmentOptions alignment)
            {
                try
                {
                    if (window != null) { window.MessageAlignment = alignment; }
                }
                catch { /* cosmetic only */ }
            }

            /// <summary>
            /// Restores only when an earlier value was read and the window still shows
            /// OurAlignment, so an alignment the game set in between is kept. A window at Center
            /// shown scrolled turns TopLeft, and on close goes back to Center.
            /// </summary>
            private static void RestoreAlignment(MessageWindow window, TextAlignmentOptions? before)
            {
                if (before == null) { return; }
                TextAlignmentOptions? now = ReadAlignment(window);
                if (now.HasValue && now.Value == OurAlignment)
                {
                    SetAlignment(window, before.Value);
                }
            }

            public bool ShowToast(string text)
            {
                // Returns false when no notification manager exists; otherwise shows a long
                // warning notification and returns true.
                if (!Singleton<EFT.Communications.NotificationManager>.Instantiated) { return false; }
                EFT.Communications.NotificationManager.DisplaySingletonWarningNotification(text,
                    EFT.Communications.ENotificationDurationType.Long);
                return true;
            }

            public void Debug(string message)
            {
                Plugin.Log.LogDebug(message);
            }

            public void Info(string message)
            {
                Plugin.Log.LogInfo(message);
            }

            public void Warning(string message)
            {
                Plugin.Log.LogWarning(message);
            }
        }
    }

    /// The player's answer to one displayed notice. Kept with the presenter, not with the decision
    /// logic: what counts as "seen" (the OK click versus any other close) is a territory fact.
    internal sealed class ModalTicket
    {
        /// <summary>
        /// ShownAt is the Now value at which the window was requested; ClosedAt, Outcome and Error
        /// change only through Finish.
        /// </summary>
        internal double ShownAt { get; }
        internal double ClosedAt { get; private set; }
        internal ModalOutcome Outcome { get; private set; }
        internal string Error { get; private set; }

        internal ModalTicket(double shownAt)
        {
            ShownAt = shownAt;
        }

        internal void Accept(double now) { Finish(ModalOutcome.Accepted, now, null); }
        internal void Close(double now) { Finish(ModalOutcome.Closed, now, null); }

        /// <summary>
        /// Records an outcome only while Outcome is Pending, so the first of Accept, Close or the
        /// factory calls wins and later calls change nothing.
        /// </summary>
        private void Finish(ModalOutcome outcome, double now, string error)
        {
            if (Outcome != ModalOutcome.Pending) { return; }
            Outcome = outcome;
            ClosedAt = now;
            Error = error;
        }

        /// <summary>
        /// A ticket finished at creation, with ClosedAt equal to ShownAt, for a window answered
        /// before ShowModal returned.
        /// </summary>
        internal static ModalTicket SuppressedAt(double now)
        {
            ModalTicket t = new ModalTicket(now);
            t.Finish(ModalOutcome.Suppressed, now, null);
            return t;
        }

        /// <summary>
        /// The same shape for a window that could not be shown, with the reason kept in Error.
        /// </summary>
        internal static ModalTicket FailedAt(double now, string error)
        {
            ModalTicket t = new ModalTicket(now);
            t.Finish(ModalOutcome.Failed, now, error);
            return t;
        }
    }
}
