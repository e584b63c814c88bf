using System;
using System.Collections.Generic;

namespace ArenaMapPort.Client;

/// <summary>
/// The cross-mod scoreboard channel, client end: the single writer of the snapshot a companion
/// mod uses to run this map's scoreboard monitors.
///
/// Everything game-shaped reaches this class through delegates, so the whole contract — claim,
/// release, values, versions, logs — is testable without a running game. Calls may arrive on a
/// worker thread, so the hub stays a passive, locked store.
/// </summary>
internal sealed class ScoreMonitorHub
{
    private readonly Func<bool> _raidLoaded;
    private readonly Func<int> _usableOnMap;
    private readonly Func<bool> _enabled;

    private ScoreMonitorSnapshot _s;
    /// <summary>
    /// Pre-incremented before use, so the first handle is 1 and 0 always means "no claim".
    /// </summary>
    private int _nextClaim;
    private int _builtCount;
    /// <summary>
    /// Written only under the lock but read without it through Version and HasLog, hence volatile.
    /// </summary>
    private volatile int _version;                    // lock-free reads
    private volatile bool _hasLog;
    private readonly object _lock = new object();
    private readonly List<string> _log = new List<string>();

    internal ScoreMonitorHub(Func<bool> raidLoaded, Func<int> usableOnMap, Func<bool> enabled)
    {
        _raidLoaded = raidLoaded;
        _usableOnMap = usableOnMap;
        _enabled = enabled;
    }

    /// <summary>Bumps on any snapshot change, on release and on reset; 0 only before the first change.</summary>
    internal int Version => _version;

    /// <summary>True when the log has lines not yet drained.</summary>
    internal bool HasLog => _hasLog;

    /// <summary>
    /// Would a claim succeed right now — monitors enabled, an owned raid loaded, and a map with
    /// usable monitors.
    /// </summary>
    internal bool IsAvailable => _enabled() && _raidLoaded() && _usableOnMap() > 0;

    /// <summary>True while a claim is held.</summary>
    internal bool IsClaimed { get { lock (_lock) return _s.Claim != 0; } }

    /// <summary>Monitors the active scene currently drives.</summary>
    internal int BuiltCount { get { lock (_lock) return _builtCount; } set { lock (_lock) _builtCount = value; } }

    /// <summary>A copy of the current snapshot.</summary>
    internal ScoreMonitorSnapshot Snapshot() { lock (_lock) return _s; }

    /// <summary>
    /// Claim the snapshot for a mod. Returns its claim handle, or 0:
    /// <list type="bullet">
    /// <item>no owner name;</item>
    /// <item>monitors are disabled, no owned raid is loaded, or the map has no usable monitors;</item>
    /// <item>another owner holds the claim — unless the held claim is the demo and this is not a
    ///       demo claim, which takes over.</item>
    /// </list>
    /// The current owner claiming again gets its handle back.
    /// </summary>
    internal int Claim(string owner, bool demo)
    {
        // A null result from CleanOwner is the no-owner refusal below.
        var who = ScoreMonitorModel.CleanOwner(owner);
        lock (_lock)
        {
            if (who == null) return Refuse("claim refused: no owner name");
            if (!_enabled()) return Refuse($"claim by '{who}' refused: Monitors/Enabled is off");
            if (!_raidLoaded()) return Refuse($"claim by '{who}' refused: no owned raid is loaded");
            if (_usableOnMap() <= 0) return Refuse($"claim by '{who}' refused: this map has no usable monitors");

            // A held claim blocks a demo request and blocks a request against a non-demo holder.
            // Only a non-demo request over a demo claim gets past. That includes the demo's own
            // owner, who then gets a new handle rather than the old one.
            if (_s.Claim != 0 && (demo || !_s.Demo))
            {
                // The same owner gets its handle back.
                if (string.Equals(_s.Owner, who, StringComparison.Ordinal)) return _s.Claim;
                return Refuse($"claim by '{who}' refused: held by '{_s.Owner}'");
            }

            // A fresh snapshot with default values.
            _s = Fresh(++_nextClaim, who, demo);
            // The snapshot's Version mirrors the hub counter, so readers can compare either one.
            _s.Version = ++_version;
            Note($"claimed by '{who}' (handle {_s.Claim}{(demo ? ", developer demo" : "")})");
            return _s.Claim;
        }
    }

    /// <summary>Release a claim — the snapshot returns to default. False when the handle is not
    /// the current claim.</summary>
    internal bool Release(int claim)
    {
        lock (_lock)
        {
            if (!Current(claim)) return false;
            Note($"released by '{_s.Owner}' (handle {claim})");
            // default zeroes every field, including the colours and alive counts that Fresh sets
            // to -1, and clears the claim.
            _s = default;
            _builtCount = 0;
            _s.Version = ++_version;
            return true;
        }
    }

    /// <summary>The claim ends with the raid: the snapshot returns to default.</summary>
    internal void ResetForNewRaid()
    {
        lock (_lock)
        {
            // The version bumps even when no claim was held, so a reset is always visible to
            // readers.
            if (_s.Claim != 0) Note($"claim of '{_s.Owner}' ended with the raid (handle {_s.Claim})");
            _s = default;
            _builtCount = 0;
            _s.Version = ++_version;
        }
    }

    internal bool SetSides(int claim, int colorA, int colorB, int teamSize)
    {
        lock (_lock)
        {
            if (!Current(claim)) return false;
            // The snapshot is a struct, so edits go to a copy and reach _s only through Commit.
            var next = _s;
            next.ColorA = ScoreMonitorModel.NormalizeColor(colorA);
            next.ColorB = ScoreMonitorModel.NormalizeColor(colorB);
            next.TeamSize = ScoreMonitorModel.ClampTeamSize(teamSize);
            return Commit(next);
        }
    }

    internal bool SetScore(int claim, int scoreA, int scoreB, int aliveA, int aliveB)
    {
        lock (_lock)
        {
            if (!Current(claim)) return false;
            var next = _s;
            next.ScoreA = ScoreMonitorModel.ClampScore(scoreA);
            next.ScoreB = ScoreMonitorModel.ClampScore(scoreB);
            next.AliveA = ScoreMonitorModel.ClampAlive(aliveA);
            next.AliveB = ScoreMonitorModel.ClampAlive(aliveB);
            return Commit(next);
        }
    }

    internal bool SetClock(int claim, int mode, float seconds)
    {
        lock (_lock)
        {
            if (!Current(claim)) return false;
            // An unknown mode never becomes part of a snapshot.
            if (!MonitorClockMode.IsValid(mode)) return false;
            var next = _s;
            next.ClockMode = mode;
            // NaN and infinity become 0; finite values, negative ones included, are stored as
            // given.
            next.ClockSeconds = float.IsNaN(seconds) || float.IsInfinity(seconds) ? 0f : seconds;
            return Commit(next);
        }
    }

    /// <summary>Hands the buffered lines over and empties the buffer. Null when none are
    /// buffered — lines are never delivered twice.</summary>
    internal string[] DrainLog()
    {
        lock (_lock)
        {
            // Callers get null rather than an empty array when there is nothing to drain.
            if (_log.Count == 0) return null;
            var lines = _log.ToArray();
            _log.Clear();
            _hasLog = false;
            return lines;
        }
    }

    /// <summary>
    /// Handle 0 is never current, even while no claim is held and _s.Claim is also 0.
    /// </summary>
    private bool Current(int claim) => claim != 0 && claim == _s.Claim;

    private void Note(string line)
    {
        // At most 16 lines are buffered between drains; later lines are dropped, the earlier ones
        // kept.
        if (_log.Count < 16)
        {
            _log.Add(line);
            _hasLog = true;
        }
    }

    private int Refuse(string why)
    {
        Note(why);
        return 0;
    }

    /// <summary>
    /// Scores and ClockSeconds stay 0. Version is left for the caller to set.
    /// </summary>
    private static ScoreMonitorSnapshot Fresh(int claim, string owner, bool demo) =>
        new ScoreMonitorSnapshot
        {
            Claim = claim, Owner = owner, Demo = demo,
            ColorA = -1, ColorB = -1,
            TeamSize = ScoreMonitorModel.DefaultTeamSize,
            AliveA = -1, AliveB = -1,                               // unknown: nothing shown
            ClockMode = MonitorClockMode.None,                      // off
        };

    // Shared tail of every value write: a write that changes nothing is a success, not a bump.
    private bool Commit(ScoreMonitorSnapshot next)
    {
        next.Version = _s.Version;  // equality sans Version, then one bump per real change
        if (Same(in _s, in next)) return true;
        _s = next;
        _s.Version = ++_version;
        return true;
    }

    /// <summary>
    /// Claim, Owner, Demo and Version are not compared; Commit only passes copies of _s, so those
    /// fields already match.
    /// </summary>
    private static bool Same(in ScoreMonitorSnapshot a, in ScoreMonitorSnapshot b) =>
        a.ColorA == b.ColorA && a.ColorB == b.ColorB && a.TeamSize == b.TeamSize &&
        a.ScoreA == b.ScoreA && a.ScoreB == b.ScoreB && a.AliveA == b.AliveA && a.AliveB == b.AliveB &&
        a.ClockMode == b.ClockMode && a.ClockSeconds.Equals(b.ClockSeconds);
}
