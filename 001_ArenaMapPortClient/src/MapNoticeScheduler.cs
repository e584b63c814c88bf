using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace ArenaMapPort.Client
{
  /// <summary>
  /// Decides when the map notices are shown, and only that.
  ///
  /// Flow: the menu scene comes up -> after the settle time the first
  /// message (T1) is queued and shown as a modal once the message window
  /// is free.  Attempt failures, the no-NavMesh raid toast, the damaged-file
  /// toast and the selection reminder are handled here as well.
  ///
  /// The class is driven by Tick (called every frame while there is work)
  /// and by the hook notes below.  Faults are caught, logged and counted
  /// per step: a step that fails three ticks in a row is stopped until the
  /// next menu show, and three errors in a row switch the notices off for
  /// the session - never the maps.  Without the menu postfix
  /// (MenuPostfixInstalled false) the menu is polled once a second instead.
  /// </summary>
  internal sealed class MapNoticeScheduler
  {
    internal const string Tag = "[Notice]";
    internal const double SettleSeconds = 2.0;        // see file comment
    internal const double LocationsWait = 30.0;       // else: offered is unknown
    internal const double PendingToastAfter = 10.0;
    internal const double ProbeTimeout = 5.0;
    internal const double SeenAfter = 2.0;            // sooner closed => displaced
    internal const int MaxModalAttempts = 3;
    internal const double BlockedBudget = 120.0;
    internal const double RetryDelay = 1.0;
    internal const double MaxClockStep = 5.0;         // longer gaps are clamped to this
    internal const double SelectionGrace = 5.0;       // wait for the selection screen to become current
    internal const double MenuPollInterval = 1.0;     // only while the menu postfix is down
    internal const int MaxConsecutiveFaults = 3;      // per step, and the session switch
    internal const double WindowGoneGrace = 1.0;      // keep an answer the dispose sends late

    // Step indices: one slot per step in the fault table; the steps run in
    // this order on every tick.
    private const int StepClock = 0, StepAttempt = 1, StepRaid = 2, StepIntegrity = 3,
                      StepT1 = 4, StepJobs = 5, StepSelection = 6, StepCount = 7;
    // The names the step fault lines use.
    private static readonly string[] StepNames = { "clock", "attempt", "raid toast", "damage toast", "T1",
                                                   "modals", "selection reminder" };

    private const string BlockedWaitText = "a free message window";

    // Jobs are either the menu notice (T1) or attempt notices.
    private enum T1State { NotArmed, Waiting, Queued, Done }

    private enum AttemptState { Open, Succeeded, Failed }

    private sealed class Attempt
    {
      internal string Key;
      internal long StartSequence;
      internal AttemptState State;
      internal bool NativeErrorReported;             // EFT already says it
    }

    private sealed class ModalJob
    {
      internal bool IsAttempt;
      internal MapNoticePlan Plan;
      internal int QueuedMenuCount;                  // menu shows when the job was queued
      internal int Displaced;                        // times the modal was displaced
      internal double Blocked;                       // menu-seconds waiting for a free window
      internal double NotBefore;                     // menu-seconds
      internal bool EdgeReleased;                    // released by a menu edge without a show event
      internal bool Parked;                          // until the next menu show
      internal bool Logged;
      internal ModalTicket Ticket;
    }

    private readonly INoticeEnvironment _env;
    private readonly MapLoadFailures _failures;
    private readonly Func<bool> _menuIsCurrent;
    private readonly Func<bool> _selectionIsCurrent;
    private readonly Func<bool> _modalPossible;
    private readonly Func<bool> _toastPossible;
    private readonly Func<bool> _inStartedRaid;
    private readonly Func<bool> _noticesEnabled;
    private readonly Func<bool> _messageWindowOpen;
    private readonly Action _tickBody;
    private readonly Action _idlePoll;
    private readonly Action[] _steps;

    private volatile bool _work;
    private bool _disabled;
    private int _consecutiveFaults;
    private string _lastWait;
    private int _menuShowCount;
    private bool _anchored;
    private double _menuSeconds;
    private double _settleBase;
    private bool _lastMenuCurrent;
    private bool _tickMenu;
    private double _tickNow;
    private bool _menuRose;
    private double _dtMenu;
    private double _nextMenuPoll;
    private bool _pollMenuLast;
    private T1State _t1;
    private bool _pendingShown;
    private MapAvailabilityInput _t1Input;
    private bool _probeStarted;
    private double _probeStartedAt;
    private ReminderGroup _reminderGroup;
    private bool _reminderShown;
    private bool _selectionPending;
    private bool _selectionSeenCurrent;
    private double _selectionSince;
    private ModalJob _open;
    private Attempt _attempt;
    private string _raidToastKey;
    private bool _raidToastSawRaid;
    private bool _integrityCheck;
    private bool _menuPostfixInstalled = true;
    private readonly int[] _stepFaults = new int[StepCount];
    private readonly HashSet<string> _faultWarned = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Empty: no blocker reason is known.
    /// </summary>
    private string _blockerSeen = "";
    private string _blockedWait = BlockedWaitText;
    /// <summary>
    /// NaN: no tick has been read since the last wake.
    /// </summary>
    private double _lastTickAt = double.NaN;
    private readonly List<ModalJob> _jobs = new List<ModalJob>();
    /// <summary>
    /// NaN: the open window has not been seen missing.
    /// </summary>
    private double _windowGoneSince = double.NaN;
    private readonly HashSet<string> _damagedShown = new HashSet<string>(StringComparer.Ordinal);

    internal bool Work { get { return _work; } }
    internal bool Disabled { get { return _disabled; } }
    internal int MenuShowCount { get { return _menuShowCount; } }
    internal double MenuSeconds { get { return _menuSeconds; } }
    internal bool T1Done { get { return _t1 == T1State.Done; } }
    internal bool ModalOpen { get { return _open != null; } }
    internal int JobCount { get { return _jobs.Count; } }
    internal ReminderGroup ReminderGroupFound { get { return _reminderGroup; } }
    internal bool MenuPostfixInstalled
    {
      get { return _menuPostfixInstalled; }
      set { _menuPostfixInstalled = value; }
    }

    internal MapNoticeScheduler(INoticeEnvironment env, MapLoadFailures failures)
    {
      if (env == null) throw new ArgumentNullException("env");
      if (failures == null) throw new ArgumentNullException("failures");
      _env = env;
      _failures = failures;

      // The delegates are built once, so a tick does not allocate them.
      _menuIsCurrent = delegate { return _env.MenuIsCurrent; };
      _selectionIsCurrent = delegate { return _env.SelectionIsCurrent; };
      _modalPossible = delegate { return _env.ModalPossible; };
      _toastPossible = delegate { return _env.ToastPossible; };
      _inStartedRaid = delegate { return _env.InStartedRaid; };
      _noticesEnabled = delegate { return _env.NoticesEnabled; };
      _messageWindowOpen = delegate { return _env.MessageWindowOpen; };
      _tickBody = TickBody;
      _idlePoll = IdleMenuPoll;
      _steps = new Action[StepCount];
      _steps[StepClock] = ClockStep;
      _steps[StepAttempt] = PollAttempt;
      _steps[StepRaid] = TickRaidToast;
      _steps[StepIntegrity] = TickIntegrity;
      _steps[StepT1] = TickT1;
      _steps[StepJobs] = TickJobs;
      _steps[StepSelection] = TickSelection;
    }

    // --- lifecycle hook ---

    internal void OnMenuShown(bool hasProfile)
    {
      // A show without a profile is ignored entirely: no count, no wake, no reset.
      if (!hasProfile) return;
      Guard("menu", delegate { MenuShown(); });
    }

    private void MenuShown()
    {
      _menuShowCount++;
      Wake();
      // Settle time restarts at every show. Example: a show at 7.5 menu-seconds is settled from
      // 9.5.
      _settleBase = _menuSeconds;
      // Only the first show arms T1, so a finished T1 is never re-armed by later shows.
      if (!_anchored)
      {
        _anchored = true;
        _t1 = T1State.Waiting;
      }
      // A menu show clears the session switch and the step faults.
      _disabled = false;
      _consecutiveFaults = 0;
      Array.Clear(_stepFaults, 0, StepCount);
      // Check for recorded file damage again.
      _integrityCheck = true;
      // Parked jobs get a fresh chance on this menu.
      foreach (ModalJob job in _jobs)
      {
        if (job.Parked)
        {
          job.Parked = false;
          // A parked job gets the full MaxModalAttempts and BlockedBudget again and no retry
          // delay. EdgeReleased is kept, and the raised show count releases the job anyway.
          job.Displaced = 0;
          job.Blocked = 0.0;
          job.NotBefore = 0.0;
        }
      }
    }

    // The map selection was shown: the reminder is shown once that screen
    // is current.
    internal void OnSelectionShown()
    {
      Guard("selection", delegate
      {
        Wake();
        _selectionPending = true;
        _selectionSeenCurrent = false;
        // A failing clock reads as 0.
        _selectionSince = SafeNow();
      });
    }

    // --- hook notes ---

    // A map load attempt started; a new attempt replaces the old marker,
    // and the failure sequence numbers tell what happened after it.
    internal void NoteAttemptStarted(string mapKey)
    {
      Guard("attempt", delegate
      {
        Wake();
        // A new attempt drops any pending raid toast.
        _raidToastKey = null;
        // Snapshots the failure sequence, so only failures recorded after this start are read when
        // the player comes back.
        _attempt = new Attempt { Key = mapKey, StartSequence = _failures.CurrentSequence,
                                 State = AttemptState.Open };
        Debug("attempt: map=" + mapKey + " started");
      });
    }

    // EFT already reported an error for the open attempt; remembered so the
    // attempt notice does not repeat it.
    internal void NoteNativeErrorReported()
    {
      Guard("native error", delegate
      {
        Attempt a = _attempt;
        if (a == null || a.State != AttemptState.Open) return;
        // Once the raid has started, the error no longer belongs to the attempt.
        if (a.NativeErrorReported || Pred(delegate { return _env.InStartedRaid; })) return;
        a.NativeErrorReported = true;
        Debug("attempt: map=" + a.Key + " error already reported by EFT");
      });
    }

    // The player came back to the menu while the attempt was still open:
    // it failed, and the failures recorded since it started decide the notice.
    internal void NoteComeback()
    {
      Guard("comeback", delegate
      {
        // Cleared even when no attempt is open, so no raid toast survives a return to the menu.
        _raidToastKey = null;
        Attempt a = _attempt;
        if (a == null || a.State != AttemptState.Open) return;
        a.State = AttemptState.Failed;
        _attempt = null;
        long endSequence = _failures.CurrentSequence;
        IReadOnlyList<MapLoadFailure> records = _failures.TakeBlocking(a.Key, a.StartSequence, endSequence);
        bool clientCanceled = Pred(delegate { return _env.MatchingCanceledByPlayer; });
        Debug("attempt: map=" + a.Key + " failed records=" + records.Count.ToString(CultureInfo.InvariantCulture));
        MapNoticePlan plan = MapNoticeSelector.SelectAttempt(new AttemptFailureInput(
          a.Key, NameOf(a.Key), records, ReadGate(), clientCanceled, false, SafeVersion(),
          a.NativeErrorReported));
        if (plan == null)
        {
          Debug("attempt: map=" + a.Key + " no notice (" + (clientCanceled
            ? "cancelled by the player"
            : a.NativeErrorReported
            ? "error already reported by EFT; no map failure recorded"
            : "nothing to say") + ")");
          return;
        }
        Wake();
        // Queued under the current show count, so the job waits for a later show or a menu edge
        // (see NextJob).
        _jobs.Add(new ModalJob { IsAttempt = true, Plan = plan, QueuedMenuCount = _menuShowCount });
      });
    }

    // A damaged file was recorded: check on the next menu tick.
    internal void NoteIntegrityRecorded()
    {
      Guard("integrity", delegate
      {
        _integrityCheck = true;
        Wake();
      });
    }

    // A raid started without a NavMesh: the toast is shown once the raid
    // is running on that map.
    internal void NoteRaidWithoutNavMesh(string mapKey)
    {
      Guard("navmesh", delegate
      {
        if (string.IsNullOrEmpty(mapKey)) return;
        Wake();
        _raidToastKey = mapKey;
        _raidToastSawRaid = false;
      });
    }

    // The raid is over; no raid toast is pending any more.
    internal void NoteRaidEnded()
    {
      Guard("raid end", delegate { _raidToastKey = null; });
    }

    // --- tick (guarded: a throw must not escape to the caller) ---

    internal void Tick()
    {
      // Without work only the idle menu poll runs, and only while the menu
      // postfix is not installed.
      if (!_work)
      {
        // The poll runs even while idle, since nothing else would notice the menu.
        if (!_menuPostfixInstalled) Guard("poll", _idlePoll);
        return;
      }
      Guard("tick", _tickBody);
    }

    // Without the menu postfix, poll the menu once a second and treat its
    // rising edge as a menu show.
    private void IdleMenuPoll()
    {
      double now = _env.Now;
      if (now < _nextMenuPoll) return;
      _nextMenuPoll = now + MenuPollInterval;
      bool current = Pred(_menuIsCurrent);
      if (current && !_pollMenuLast) MenuShown();
      _pollMenuLast = current;
    }

    private void TickBody()
    {
      // If the clock step does not run, no other step runs on that tick.
      if (!RunStep(StepClock)) { _work = !Stopped(StepClock); return; }
      for (int step = StepAttempt; step < StepCount; step++) RunStep(step);
      _work = ComputeWork();
    }

    private bool RunStep(int step)
    {
      if (Stopped(step)) return false;
      try
      {
        _steps[step]();
        // A clean run resets the count, so only errors in a row stop a step.
        _stepFaults[step] = 0;
        return true;
      }
      catch (Exception e)
      {
        OnStepFault(step, e);
        return false;
      }
    }

    private void OnStepFault(int step, Exception e)
    {
      try
      {
        _stepFaults[step]++;
        string what = StepNames[step];
        // The "step:" prefix keeps step warnings apart from notice names in the same set.
        if (_faultWarned.Add("step:" + what))
          Warning("the '" + what + "' step failed (" + e.GetType().Name + ": " + e.Message
            + "); the maps themselves are not affected");
        if (_stepFaults[step] >= MaxConsecutiveFaults)
          Warning("the '" + what + "' step is stopped after "
            + MaxConsecutiveFaults.ToString(CultureInfo.InvariantCulture)
            + " errors in a row, until the next main menu");
        CountFault(e);
      }
      catch { }                                   // the environment broke: nothing left to do
    }

    private bool Stopped(int step) { return _stepFaults[step] >= MaxConsecutiveFaults; }

    // Whether some step that is not stopped still has something to decide.
    private bool ComputeWork()
    {
      if (_t1 == T1State.Waiting && !Stopped(StepT1)) return true;
      if ((_open != null || HasActiveJob()) && !Stopped(StepJobs)) return true;
      if (_attempt != null && !Stopped(StepAttempt)) return true;
      if (_selectionPending && !Stopped(StepSelection)) return true;
      if (_raidToastKey != null && !Stopped(StepRaid)) return true;
      // Integrity keeps the scheduler awake only while the menu is current or damage is recorded.
      // Otherwise the flag waits for the next wake.
      return _integrityCheck && !Stopped(StepIntegrity) && (_tickMenu || _failures.HasIntegrity);
    }

    // Raises the work flag; when it was down, the clock readings start over.
    private void Wake()
    {
      // Forgetting the last tick time means an idle stretch is never counted as menu time.
      // Clearing the menu flag means menu-seconds start only after two menu ticks in a row, and
      // the first tick after waking never counts as a rising edge.
      if (!_work) { _lastTickAt = double.NaN; _lastMenuCurrent = false; }
      _work = true;
    }

    // The menu clock: measures the gap between ticks and runs first every
    // tick.
    private void ClockStep()
    {
      double now = _env.Now;
      _tickNow = now;
      bool menu = Pred(_menuIsCurrent);
      _tickMenu = menu;
      AdvanceClocks(now, menu);
      if (!_menuPostfixInstalled)
      {
        // Without the menu postfix a rising menu edge counts as a menu show.
        if (menu && !_pollMenuLast) MenuShown();
        _pollMenuLast = menu;
        return;
      }
      // With the postfix installed, a rising edge without a show only releases attempt jobs.
      // Without the postfix, the edge is itself a show.
      if (_menuRose) ReleaseAnswersWaitingForAShow();
    }

    // Menu-seconds only advance while the menu stays current across two
    // ticks, and a single gap counts at most MaxClockStep.
    private void AdvanceClocks(double now, bool menu)
    {
      double menuDelta = 0.0;
      // Example: menu ticks at 10.000 and 10.016 add 0.016; a 40 s gap adds only 5; a clock that
      // went backwards adds 0.
      if (!double.IsNaN(_lastTickAt) && _lastMenuCurrent && menu)
        menuDelta = Math.Min(Math.Max(now - _lastTickAt, 0.0), MaxClockStep);
      // Needs a previous tick reading, so the first tick after waking never reports a rise.
      _menuRose = menu && !_lastMenuCurrent && !double.IsNaN(_lastTickAt);
      _lastTickAt = now;
      _lastMenuCurrent = menu;
      _dtMenu = menuDelta;
      // Menu-seconds count from the first show with a profile and are never reset. LocationsWait
      // and PendingToastAfter are therefore measured over the whole session, while Settled is
      // measured per show.
      if (_anchored) _menuSeconds += menuDelta;
    }

    // The menu became current again without a show event: attempt jobs
    // waiting for a show are released after the settle time.
    private void ReleaseAnswersWaitingForAShow()
    {
      foreach (ModalJob job in _jobs)
      {
        if (!job.IsAttempt || job.Parked || job.EdgeReleased) continue;
        // A show after queueing already releases the job through the count.
        if (_menuShowCount > job.QueuedMenuCount) continue;
        job.EdgeReleased = true;
        // Max keeps a later retry delay. Example: at 50 menu-seconds the job waits until at least
        // 52.
        job.NotBefore = Math.Max(job.NotBefore, _menuSeconds + SettleSeconds);
        Debug("'" + job.Plan.Id + "' released: the main menu is the current screen again and no menu show was seen");
      }
    }

    private bool Settled { get { return _menuSeconds - _settleBase >= SettleSeconds; } }

    private bool HasActiveJob()
    {
      foreach (ModalJob job in _jobs) { if (!job.Parked) return true; }
      return false;
    }

    // --- steps ---

    // The open attempt succeeded once the raid has started.
    private void PollAttempt()
    {
      Attempt a = _attempt;
      if (a == null || a.State != AttemptState.Open) return;
      if (!Pred(_inStartedRaid)) return;
      a.State = AttemptState.Succeeded;
      _attempt = null;
      Debug("attempt: map=" + a.Key + " succeeded");
    }

    private void TickRaidToast()
    {
      string key = _raidToastKey;
      if (key == null) return;
      // Before the raid has started, the key is kept. After the raid seen for this key is over, it
      // is dropped.
      if (!Pred(_inStartedRaid))
      {
        if (_raidToastSawRaid) _raidToastKey = null;
        return;
      }
      string raid = null;
      try { raid = _env.CurrentRaidMapKey; }
      catch { }
      // A raid that fails before its map is settled may not have a
      // readable key yet; only a different map is a proven reset.
      if (string.IsNullOrEmpty(raid)) return;
      if (!string.Equals(raid, key, StringComparison.Ordinal)) { _raidToastKey = null; return; }
      _raidToastSawRaid = true;
      // The key stays set, so the toast is retried on later ticks of the same raid.
      if (_disabled || !Pred(_toastPossible)) return;
      MapLoadFailure failure = _failures.LastNavMeshCause(key);
      MapNoticePlan plan = MapNoticeSelector.SelectNavMesh(NameOf(key),
        failure == null ? NavMeshCause.Damaged : failure.NavMeshCause, SafeVersion());
      plan.LogSummary = DefaultSummary();
      // Cleared before showing, so each note yields at most one attempt at the toast.
      _raidToastKey = null;
      ShowToast(plan);
    }

    private void TickIntegrity()
    {
      // Waits for the menu, the settle time and the end of any open attempt.
      if (!_integrityCheck || !_tickMenu || !Settled || _attempt != null) return;
      if (!_failures.HasIntegrity) { _integrityCheck = false; return; }
      // The flag is cleared only once a toast can be shown, so a busy notification manager delays
      // the toasts instead of losing them.
      if (!Pred(_toastPossible)) return;         // the flag stays up for the next tick
      _integrityCheck = false;
      foreach (MapLoadFailure record in _failures.TakeIntegrity())
      {
        // At most one damage toast per map for the whole session, even if the damage is recorded
        // again.
        if (!_damagedShown.Add(record.MapKey)) continue;
        MapNoticePlan plan = MapNoticeSelector.SelectFileDamaged(NameOf(record.MapKey), record.File, SafeVersion());
        plan.LogSummary = DefaultSummary();
        ShowToast(plan);
      }
    }

    private void TickT1()
    {
      double now = _tickNow;
      if (_t1 != T1State.Waiting || _disabled || !_tickMenu) return;
      if (!Settled) { Wait("settle time"); return; }
      // The input is built once and kept; only the probe result is layered on per tick.
      if (_t1Input == null)
      {
        GateSnapshot gate = ReadGate();
        if (gate.State == GateState.Running)
        {
          // The pending toast only once the check has run past
          // PendingToastAfter menu-seconds.
          if (!_pendingShown && _menuSeconds >= PendingToastAfter) ShowPendingToast();
          Wait("the Arena check is still running");
          return;
        }
        if (!BuildInput(gate)) return;
      }

      // Only a notice that needs the server status waits for the probe,
      // and at most ProbeTimeout seconds.
      bool needProbe = MapNoticeInputs.NeedsProbe(_t1Input);
      MapNoticePlan immediate = needProbe ? null : MapNoticeSelector.SelectMenu(_t1Input);
      // Nothing to say ends T1 without consulting the notices switch.
      if (!needProbe && immediate == null) { _t1 = T1State.Done; return; }
      if (!SafeEnabled())
      {
        Debug("'" + (immediate == null ? "T1" : immediate.Id.ToString()) + "' not shown: General/ShowMapNotices is off");
        _t1 = T1State.Done;
        return;
      }

      MapAvailabilityInput input = _t1Input;
      if (needProbe)
      {
        ProbeView myProbe = SafeProbe();
        if (myProbe.State == ProbeState.NotAsked)
        {
          if (!_probeStarted)
          {
            _probeStarted = true;
            _probeStartedAt = now;
            // A probe that could not be started reads as unavailable, so T1 does not wait for it.
            if (!Act("probe", delegate { _env.StartProbe(); })) myProbe = new ProbeView(ProbeState.Unavailable, null);
          }
          if (myProbe.State == ProbeState.NotAsked) { Wait("the server status"); return; }
        }
        if (myProbe.State == ProbeState.Pending)
        {
          // Measured in clock seconds, not menu-seconds. Example: started at 100.0, from 105.0 the
          // probe counts as failed.
          if (now - _probeStartedAt < ProbeTimeout) { Wait("the server status"); return; }
          myProbe = new ProbeView(ProbeState.Failed, null);
        }
        input = _t1Input.WithProbe(myProbe);
        Debug("server status: " + myProbe.LogCode);
      }

      MapNoticePlan plan = MapNoticeSelector.SelectMenu(input);
      if (plan == null) { _t1 = T1State.Done; return; }
      // The menu notice decides which reminder the selection screen gets.
      _reminderGroup = plan.Reminder;
      _jobs.Add(new ModalJob { IsAttempt = false, Plan = plan });
      _t1 = T1State.Queued;
      _lastWait = null;
    }

    private bool BuildInput(GateSnapshot gate)
    {
      IReadOnlyList<OfferedLocation> offered = null;
      bool offeredOk = false;
      if (gate.Verified)
      {
        try { offeredOk = _env.TryReadOffered(out offered); }
        catch { offeredOk = false; }
        if (!offeredOk)
        {
          // Compared with session menu-seconds. After 30 the notice goes on with offered unknown.
          // An unverified gate reads no list and scans no files.
          if (_menuSeconds < LocationsWait) { Wait("the location list"); return false; }
          Debug("the location list was not available after "
            + LocationsWait.ToString("0", CultureInfo.InvariantCulture)
            + " s; offered is unknown");
          offered = null;
        }
      }
      IReadOnlyList<MapInfo> maps = SafeMaps();
      MapAvailabilityInput input = MapNoticeInputs.Build(gate, maps,
        offeredOk ? offered : null, null, ProbeView.NotAsked,
        SafeSkippedHooks(), SafeVersion(),
        true);
      if (gate.Verified)
      {
        FileScan scan = null;
        // A failing scan is counted as a fault, and the input goes on with whatever the scan left.
        Act("file scan", delegate { scan = _env.ScanFiles(input.ScopeMaps); });
        input = input.WithFiles(scan);
      }
      _t1Input = input;
      Debug(MapNoticeInputs.DescribeAvailability(input));
      return true;
    }

    private void ShowPendingToast()
    {
      if (!SafeEnabled())
      {
        // Marked as shown so a switched-off pending toast is not asked about again.
        _pendingShown = true;
        Debug("'" + NoticeId.CheckPending + "' not shown: General/ShowMapNotices is off");
        return;
      }
      // Left unmarked here, so the pending toast is tried again on the next tick.
      if (!Pred(_toastPossible)) return;                     // retry next tick
      _pendingShown = true;
      MapNoticePlan plan = MapNoticeSelector.SelectPending(SafeVersion());
      plan.LogSummary = DefaultSummary();
      ShowToast(plan);
    }

    // --- modal delivery ---

    private void TickJobs()
    {
      bool menu = _tickMenu;
      if (_open != null)
      {
        EvaluateOpen();
        if (_open != null) return;           // still open
      }
      ModalJob next = NextJob();
      if (next == null) return;
      if (!next.IsAttempt)
      {
        // Attempt notices are shown even when the notices are switched off.
        if (_disabled) return;
        if (!SafeEnabled())
        {
          Debug("'" + next.Plan.Id + "' not shown: General/ShowMapNotices is off");
          // Turning the notices off drops the queued menu notice for good.
          _jobs.Remove(next);
          _t1 = T1State.Done;
          return;
        }
      }
      if (!menu) { Wait("the main menu"); return; }
      if (!Settled) { Wait("settle time"); return; }
      if (_menuSeconds < next.NotBefore) return;       // retry delay
      if (!Pred(_modalPossible))
      {
        NoteBlocker();
        Wait(_blockedWait);
        // Counts menu-seconds only, so time off the menu does not use up the 120 s budget.
        next.Blocked += _dtMenu;
        if (next.Blocked >= BlockedBudget)
          Fallback(next, "after " + next.Blocked.ToString("0", CultureInfo.InvariantCulture)
            + " menu-seconds with the message window busy"
            + (_blockerSeen.Length == 0 ? "" : " (" + _blockerSeen + ")"));
        return;
      }
      Show(next);
    }

    // Attempt notices released by a menu show or a menu edge come first,
    // then the menu notice.
    private ModalJob NextJob()
    {
      // Attempt jobs go first, in queue order. A menu notice is taken only when no attempt job is
      // released.
      foreach (ModalJob job in _jobs)
      {
        if (!job.IsAttempt || job.Parked) continue;
        if (_menuShowCount <= job.QueuedMenuCount && !job.EdgeReleased) continue;
        return job;
      }
      foreach (ModalJob job in _jobs) { if (!job.IsAttempt && !job.Parked) return job; }
      return null;
    }

    private void Show(ModalJob job)
    {
      MapNoticeMessage message;
      try { message = MapNoticeText.Compose(job.Plan, SafeLanguage()); }
      catch (Exception e) { OnFault(job.Plan.Id.ToString(), e); Displace(job); return; }

      double shownAt = _env.Now;
      Exception failure = null;
      ModalTicket ticket;
      try { ticket = _env.ShowModal(message.Caption, message.Text, message.Scrolled); }
      catch (Exception e) { failure = e; ticket = ModalTicket.FailedAt(shownAt, e.GetType().Name + ": " + e.Message); }
      if (ticket == null) ticket = ModalTicket.FailedAt(shownAt, "no window was returned");
      // A failed show counts as a fault and as a displacement.
      if (ticket.Outcome == ModalOutcome.Failed)
      {
        OnFault(job.Plan.Id.ToString(), failure ?? new InvalidOperationException(ticket.Error ?? "the window could not be shown"));
        Displace(job);
        return;
      }
      // Reset before the suppressed check: a suppressed window still proves that windows open.
      _consecutiveFaults = 0;                                // opening a window works
      // A suppressed window is retried without counting a fault.
      if (ticket.Outcome == ModalOutcome.Suppressed) { Displace(job); return; }
      LogShowing(job, message);
      job.Ticket = ticket;
      _open = job;
      // The gone-timer starts fresh for each new window.
      _windowGoneSince = double.NaN;
      _lastWait = null;
    }

    private void EvaluateOpen()
    {
      ModalJob job = _open;
      ModalTicket ticket = job.Ticket;
      switch (ticket.Outcome)
      {
        case ModalOutcome.Pending:
          CheckVanishedWindow(job);
          return;
        case ModalOutcome.Accepted:
          Seen(job, "accepted");
          return;
        case ModalOutcome.Closed:
          {
            // Closed sooner than SeenAfter counts as not read.
            if (ticket.ClosedAt - ticket.ShownAt >= SeenAfter)
              Seen(job, "closed after " + (ticket.ClosedAt - ticket.ShownAt).ToString("0.0", CultureInfo.InvariantCulture) + " s");
            else
              Displace(job);
            return;
          }
        // Any other outcome counts as a displacement.
        default:
          Displace(job);
          return;
      }
    }

    private void Seen(ModalJob job, string how)
    {
      _open = null;
      _jobs.Remove(job);
      if (!job.IsAttempt) _t1 = T1State.Done;
      Debug("'" + job.Plan.Id + "' seen (" + how + ")");
    }

    private void Displace(ModalJob job)
    {
      _open = null;
      job.Ticket = null;
      job.Displaced++;
      // Retried one menu-second later; the third displacement falls back to a toast.
      job.NotBefore = _menuSeconds + RetryDelay;
      Debug("'" + job.Plan.Id + "' displaced (" + job.Displaced.ToString(CultureInfo.InvariantCulture)
        + " of " + MaxModalAttempts.ToString(CultureInfo.InvariantCulture) + ")");
      if (job.Displaced >= MaxModalAttempts)
        Fallback(job, "after " + job.Displaced.ToString(CultureInfo.InvariantCulture) + " displaced modal attempts");
    }

    // A window that is gone without an answer is treated as closed once it
    // has been gone for WindowGoneGrace seconds, so a late answer still counts.
    private void CheckVanishedWindow(ModalJob job)
    {
      if (Pred(_messageWindowOpen)) { _windowGoneSince = double.NaN; return; }
      double now = SafeNow();
      // The first tick without the window only starts the grace period.
      if (double.IsNaN(_windowGoneSince)) { _windowGoneSince = now; return; }
      if (now - _windowGoneSince < WindowGoneGrace) return;
      _windowGoneSince = double.NaN;
      Debug("'" + job.Plan.Id + "' window is gone without an answer; treated as closed");
      job.Ticket.Close(now);
    }

    // The blocker's reason is joined onto the "waiting" label.
    private void NoteBlocker()
    {
      string reason;
      try { reason = _env.ModalBlocker ?? ""; }
      catch { reason = ""; }
      // The label is rebuilt only when the reason changes, so the "waiting" line is logged once
      // per reason.
      if (string.Equals(reason, _blockerSeen, StringComparison.Ordinal)) return;
      _blockerSeen = reason;
      _blockedWait = reason.Length == 0
        ? BlockedWaitText
        : "a free message window (" + reason + ")";
    }

    private void Fallback(ModalJob job, string how)
    {
      _open = null;
      job.Ticket = null;
      job.Parked = true;
      string id = job.Plan.Id.ToString();
      // The parked menu notice waits for the next show, which lifts the switch and unparks it.
      if (!job.IsAttempt && _disabled)
      {
        // Only attempt notices get a toast while the notices are switched off.
        Debug("'" + id + "' parked " + how + "; no toast: the notices are switched off for this session");
        return;
      }
      if (!Pred(_toastPossible))
      {
        Debug("'" + id + "' parked " + how + "; no toast: the notification manager is not available");
        return;
      }
      MapNoticeMessage toast;
      try { toast = MapNoticeText.ComposeFallbackToast(job.Plan, SafeLanguage()); }
      catch (Exception e) { OnFault(id, e); return; }
      bool shown = false;
      // A throwing toast call is already counted as a fault by Act.
      if (!Act(id, delegate { shown = _env.ShowToast(toast.Text); })) return;
      if (shown) Warning("shown as a toast " + how);
      else Debug("'" + id + "' parked " + how + "; the toast was dropped by EFT");
    }

    // --- selection reminder ---

    // Shows the reminder toast once the selection screen is current; the
    // wait ends when that screen closes or never became current within
    // SelectionGrace seconds.
    private void TickSelection()
    {
      double now = _tickNow;
      if (!_selectionPending) return;
      bool listed = Pred(_selectionIsCurrent);
      if (listed) _selectionSeenCurrent = true;
      // The wait ends when the screen closes after being current, or when it never became current.
      // Example: noted at 40.0 and still not current at 45.1.
      if (!listed && (_selectionSeenCurrent || now - _selectionSince > SelectionGrace))
      {
        _selectionPending = false;
        _selectionSeenCurrent = false;
        return;
      }
      // The reminder shows at most once per session. Until then it stays pending while the screen
      // is current.
      if (!listed || _reminderShown || _reminderGroup == ReminderGroup.None || _disabled) return;
      if (_open != null) return;                             // a modal is in flight; the reminder waits
      if (!SafeEnabled() || !Pred(_toastPossible)) return;   // retry next tick
      // Marked before composing, so a failing text is not retried every tick.
      _reminderShown = true;
      _selectionPending = false;
      MapNoticeMessage message;
      try { message = MapNoticeText.ComposeReminder(_reminderGroup, SafeLanguage()); }
      catch (Exception e) { OnFault(NoticeId.SelectionReminder.ToString(), e); return; }
      MapNoticePlan plan = new MapNoticePlan(NoticeId.SelectionReminder);
      plan.LogSummary = DefaultSummary();
      Info("showing '" + NoticeId.SelectionReminder + "' (toast) ref=" + message.Ref + " " + plan.LogSummary);
      Debug("text: " + OneLine(message.Text));
      Act(NoticeId.SelectionReminder.ToString(), delegate { _env.ShowToast(message.Text); });
    }

    // --- toasts and logging ---

    private void ShowToast(MapNoticePlan plan)
    {
      MapNoticeMessage message;
      try { message = MapNoticeText.Compose(plan, SafeLanguage()); }
      catch (Exception e) { OnFault(plan.Id.ToString(), e); return; }
      Info("showing '" + plan.Id + "' (toast) ref=" + message.Ref + " " + (plan.LogSummary ?? DefaultSummary()));
      Debug("text: " + OneLine(message.Text));
      Act(plan.Id.ToString(), delegate { _env.ShowToast(message.Text); });
    }

    // A modal is logged at Info when first shown; the text goes to Debug
    // every time.
    private void LogShowing(ModalJob job, MapNoticeMessage message)
    {
      if (!job.Logged)
      {
        job.Logged = true;
        Info("showing '" + job.Plan.Id + "' (modal) ref=" + message.Ref + " " + (job.Plan.LogSummary ?? DefaultSummary()));
      }
      Debug("text: " + OneLine(message.Text));
    }

    private static string OneLine(string text)
    {
      return (text ?? "").Replace("\r", "").Replace("\n", " | ");
    }

    private string DefaultSummary()
    {
      GateSnapshot gate = ReadGate();
      // Used for toasts that have no availability input of their own.
      return "client=" + gate.LogCode + " server=not_needed offered=?/" + SafeMaps().Count.ToString(CultureInfo.InvariantCulture);
    }

    private string NameOf(string mapKey)
    {
      foreach (MapInfo map in SafeMaps()) { if (string.Equals(map.Key, mapKey, StringComparison.Ordinal)) return map.Name; }
      string key = mapKey ?? "?";
      // Example: a key "arena_x" with no listed map is shown as "x".
      return key.StartsWith("arena_", StringComparison.Ordinal) ? key.Substring("arena_".Length) : key;
    }

    // --- environment reads (never raise) ---

    private void Wait(string what)
    {
      // Each wait reason is logged once until it changes. A queued or shown modal clears it, so
      // the next wait logs again.
      if (string.Equals(_lastWait, what, StringComparison.Ordinal)) return;
      _lastWait = what;
      Debug("waiting: " + what);
    }

    private bool Pred(Func<bool> predicate)
    {
      // A throwing read counts as false, so the notice stays pending rather than the step failing.
      try { return predicate(); }
      catch { return false; }
    }

    // Each read falls back to a safe value, so a failing environment keeps
    // a notice pending instead of breaking the scheduler.
    private bool SafeEnabled()
    {
      return Pred(_noticesEnabled);
    }

    private double SafeNow()
    {
      try { return _env.Now; }
      catch { return 0.0; }
    }

    private string SafeLanguage()
    {
      try { return MapNoticeText.LanguageFor(_env.Language); }
      catch { return "en"; }
    }

    private string SafeVersion()
    {
      try { return _env.ClientVersion; }
      catch { return null; }
    }

    private IReadOnlyList<MapInfo> SafeMaps()
    {
      try { return _env.Maps ?? new MapInfo[0]; }
      catch { return new MapInfo[0]; }
    }

    private IReadOnlyList<string> SafeSkippedHooks()
    {
      try { return _env.SkippedHooks; }
      catch { return null; }
    }

    private GateSnapshot ReadGate()
    {
      // A missing gate reads as not started; a throwing read reads as a failed check.
      try { return _env.ReadGate() ?? GateSnapshot.From(GateState.NotStarted, null, null); }
      catch { return GateSnapshot.From(GateState.CheckFailed, null, "the Arena check could not be read"); }
    }

    private ProbeView SafeProbe()
    {
      // A throwing read counts as a failed probe, so T1 does not wait on it.
      try { return _env.Probe ?? ProbeView.NotAsked; }
      catch { return new ProbeView(ProbeState.Failed, null); }
    }

    private void Debug(string message) { try { _env.Debug(Tag + " " + message); } catch { } }
    private void Info(string message) { try { _env.Info(Tag + " " + message); } catch { } }
    private void Warning(string message) { try { _env.Warning(Tag + " " + message); } catch { } }

    // A successful call resets the consecutive-error count.
    private bool Act(string what, Action action)
    {
      // Only Act and a window that opens reset the count; Guard never does.
      try { action(); _consecutiveFaults = 0; return true; }
      catch (Exception e) { OnFault(what, e); return false; }
    }

    private bool Guard(string what, Action action)
    {
      try { action(); return true; }
      catch (Exception e) { OnFault(what, e); return false; }
    }

    private void OnFault(string what, Exception e)
    {
      try
      {
        // Each name is warned about once per session, since the set is never cleared.
        if (_faultWarned.Add(what))
          Warning("could not show '" + what + "' (" + e.GetType().Name + ": " + e.Message
            + "); the reason is in the [Arena] lines of this log");
        CountFault(e);
      }
      catch { }                                   // the environment broke: nothing left to do
    }

    private void CountFault(Exception e)
    {
      _consecutiveFaults++;
      // The switch holds until the next menu show, and its warning is not repeated while it is on.
      if (_consecutiveFaults < MaxConsecutiveFaults || _disabled) return;
      _disabled = true;
      Warning("switched off for this session after "
        + MaxConsecutiveFaults.ToString(CultureInfo.InvariantCulture) + " errors ("
        + e.GetType().Name + ": " + e.Message + "); the maps themselves are not affected");
    }
  }
}
