using System;
using System.Collections.Generic;
using System.Threading;
using ArenaMapPort.Shared;
using BepInEx.Configuration;

namespace ArenaMapPort.Client
{
    // Client-side gate on the Arena installation check.
    //
    // The decision is made once, off the game thread. Startup waits briefly and logs the
    // outcome. If the check has not finished by then, the game start continues unverified and
    // the outcome is logged once the check completes, whether it succeeded, failed or timed
    // out. Each maps-request site reads the same state.
    //
    // Every outcome carries the cause and the mismatch list. If the registry entry is missing,
    // the log also shows a diagnostic list of Uninstall candidates.
    internal static class ArenaInstallationGate
    {
        internal const string Section = "General";
        internal const string PathKey = "ArenaInstallPath";
        internal const string Tag = "[Arena]";

        internal const string PathDescription =
            "Path of the Escape from Tarkov: Arena installation when the BSG " +
            "launcher's registry entry is missing. Empty = automatic (registry). " +
            "The path is verified against the launcher's file manifest; the maps " +
            "load only with a verified installation. Takes effect after a restart.";

        internal const string NotFoundHint =
            "the Arena maps need an installed Escape from Tarkov: Arena; the server " +
            "does not register them without one. Set " + Section + "/" + PathKey + " for " +
            "an installation without the launcher's registry entry.";

        private static readonly object Sync = new object();
        private static ManualResetEventSlim _done = new ManualResetEventSlim(false);
        private static int _generation;
        private static bool _started;
        /// <summary>
        /// Set only by EnsureVerified and cleared whenever a new run starts.
        /// </summary>
        private static bool _timedOut;
        private static bool _outcomeLogged;
        private static volatile bool _outcomePending;
        private static ArenaInstallationResult _result;
        private static string _failure;

        // How long plugin startup waits for the first result, and how long each maps-request
        // site waits for a fresh one.
        internal static TimeSpan StartupWait = TimeSpan.FromSeconds(3);
        internal static TimeSpan BundleWait = TimeSpan.FromSeconds(30);

        // Stays null until the check has finished. A still-running or failed check is never
        // reported as verified.
        internal static ArenaInstallationResult Result
        {
            // The result is withheld until this run's event is set, so a partly written run never
            // shows.
            get { lock (Sync) { return _started && _done.IsSet ? _result : null; } }
        }

        internal static bool Verified
        {
            get
            {
                lock (Sync) { return _started && _done.IsSet && _result != null && _result.Verified; }
            }
        }

        // Why the Arena location is not verified; null when it is verified. An unfinished check
        // is never presented as not found.
        internal static string Reason
        {
            get
            {
                lock (Sync)
                {
                    if (!_started)
                        return "the Arena installation check did not run";
                    if (!_done.IsSet)
                        return _timedOut
                            ? "the Arena installation check did not finish in time, slow disk or unreachable path"
                            : "the Arena installation check is still running";
                    // Null for a verified result. A failed check has no result and reports the
                    // captured failure instead.
                    return (_result != null) ? (_result.Verified ? null : _result.Reason)
                        : ("the Arena installation check failed (" + _failure + ")");
                }
            }
        }

        // The verdict as mutually exclusive states. Not found is reported only when the check
        // has finished without producing a verified Arena location.
        internal static GateState State
        {
            get
            {
                lock (Sync)
                {
                    if (!_started)
                        return GateState.NotStarted;
                    if (!_done.IsSet)
                        return _timedOut ? GateState.Timeout : GateState.CheckRunning;
                    if (_result == null)
                        return GateState.CheckFailed;
                    return _result.Verified ? GateState.Verified : GateState.NotFound;
                }
            }
        }

        // The exception detail behind CheckFailed; null in every other state.
        internal static string FailureDetail
        {
            get { lock (Sync) { return _failure; } }
        }

        internal static ConfigEntry<string> BindConfig(ConfigFile config)
        {
            return config.Bind(Section, PathKey, "", PathDescription);
        }

        internal static void Initialize(ConfigFile config)
        {
            Initialize(config, null);
        }

        internal static void Initialize(ConfigFile config,
                                        Func<string, ArenaInstallationResult> detect)
        {
            string path = "";
            // A null setting is read as empty, which means automatic detection from the registry.
            try { path = BindConfig(config).Value ?? ""; }
            catch (Exception ex)
            {
                // A malformed config line must not take the plugin down. Fail closed: the maps
                // stay unserved and the reason names the cause.
                Fail("the " + Section + "/" + PathKey + " setting could not be read (" +
                     ex.GetType().Name + ": " + ex.Message + ")");
                // Fail leaves a finished, failed state, so this logs at once and later reads
                // report CheckFailed.
                LogOutcome();
                return;
            }

            Start(path, detect);
            if (WaitForResult(StartupWait))
            {
                LogOutcome();
                return;
            }
            // This is set only after the startup wait ran out. PollOutcome reads it without the
            // lock, which is why it is volatile.
            _outcomePending = true;
            Plugin.Log.LogInfo(Tag + " still checking the Arena installation in the background " +
                               "(slow disk or unreachable path); the maps load once it is verified.");
        }

        // Every maps-request site polls this. Once a timed-out check has finished, it logs the
        // outcome. It must not throw.
        internal static void PollOutcome()
        {
            if (!_outcomePending) return;
            try
            {
                // A zero timeout keeps maps-request threads from blocking here. The flag is
                // cleared only once the result is in.
                if (!WaitForResult(TimeSpan.Zero)) return;
                _outcomePending = false;
                LogOutcome();
            }
            catch { _outcomePending = false; }
        }

        internal static bool OutcomePending { get { return _outcomePending; } }

        internal static void Start(string overridePath,
                                   Func<string, ArenaInstallationResult> detect)
        {
            int generation;
            ManualResetEventSlim done;
            lock (Sync)
            {
                // Each run gets a fresh generation and event. A run started earlier finishes
                // into its own generation and is discarded, so no later read can consume an
                // event left behind by an unrelated check.
                generation = ++_generation;
                // The thread gets its own event through the done local. Complete sets the event of
                // the run that produced the result, even if _done has since been replaced.
                _done = done = new ManualResetEventSlim(false);
                _started = true;
                _timedOut = false;
                _outcomeLogged = false;
                _outcomePending = false;
                _result = null;
                _failure = null;
            }
            Func<string, ArenaInstallationResult> probe = detect ??
                new Func<string, ArenaInstallationResult>(path => ArenaInstallation.Detect(path));
            // A null override is treated like an empty one, as automatic detection.
            string argument = overridePath ?? "";
            try
            {
                var thread = new Thread(() => Run(generation, done, argument, probe));
                // Being a background thread, it cannot keep the process alive if the game exits
                // mid-check.
                thread.IsBackground = true;
                thread.Name = "ArenaMapPort-ArenaCheck";
                thread.Start();
            }
            catch (Exception ex)
            {
                // Fail closed: thread exhaustion must not leave the gate unset forever.
                Complete(generation, done, null, "the check could not be started (" +
                         ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        private static void Run(int generation, ManualResetEventSlim done, string overridePath,
                                Func<string, ArenaInstallationResult> detect)
        {
            ArenaInstallationResult result = null;
            string failure = null;
            try
            {
                result = detect(overridePath);
                // A null result is recorded as a failure so that the state becomes CheckFailed
                // with a detail string.
                if (result == null) failure = "the check returned no result";
            }
            catch (Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; }
            Complete(generation, done, result, failure);
        }

        private static void Complete(int generation, ManualResetEventSlim done,
                                     ArenaInstallationResult result, string failure)
        {
            lock (Sync)
            {
                // A superseded run leaves the shared state alone, so a late result can never
                // overwrite a newer run's verdict.
                if (generation != _generation) return; // losing run from an earlier attempt
                _result = result;
                _failure = failure;
            }
            // The event is set only after the result and failure are stored under the lock. A
            // reader that sees IsSet under the lock therefore also sees that run's outcome.
            done.Set();
        }

        private static void Fail(string failure)
        {
            lock (Sync)
            {
                // Incrementing makes any running thread's Complete fail the generation check.
                _generation++; // orphan any startup thread already running
                // The event is created already set, so the failure reads as a finished check with
                // no result: State is CheckFailed and WaitForResult returns true at once.
                _done = new ManualResetEventSlim(true);
                _started = true;
                _timedOut = false;
                _outcomeLogged = false;
                _outcomePending = false;
                _result = null;
                _failure = failure;
            }
        }

        // Bounded wait for the outcome, from any thread. False on timeout or when no check is
        // running.
        internal static bool WaitForResult(TimeSpan timeout)
        {
            ManualResetEventSlim done;
            lock (Sync)
            {
                if (!_started) return false;
                done = _done;
            }
            // IsSet is checked first so that a finished run returns true without blocking. The
            // event is read under the lock but waited on outside it, so Complete can still take
            // the lock and set it. With TimeSpan.Zero this never blocks.
            return done.IsSet || done.Wait(timeout);
        }

        // Whether the Arena bundles may be served now. Waits once per run (bounded) for a check
        // still in flight. After a run has timed out, later calls no longer wait for it.
        internal static bool EnsureVerified()
        {
            ManualResetEventSlim snapshot;
            bool alreadyTimedOut;
            lock (Sync)
            {
                snapshot = _started ? _done : null;
                alreadyTimedOut = _timedOut;
            }
            // Only the first caller per run blocks, for up to BundleWait (30 s by default). Once
            // _timedOut is set, later calls skip the wait and get false until the run finishes.
            if (snapshot != null && !snapshot.IsSet && !alreadyTimedOut && !snapshot.Wait(BundleWait))
            {
                // Under the lock, check that the run still in flight is this snapshot's run. A
                // restart that began meanwhile must not be marked as timed out.
                lock (Sync)
                {
                    // _done is replaced on every Start, Fail and reset, so reference equality
                    // identifies the run that was waited on.
                    if (ReferenceEquals(_done, snapshot))
                        _timedOut = true;
                }
            }
            LogOutcome();
            // This is re-read after the wait and is still false while the check runs, so a timeout
            // never serves the maps.
            return Verified;
        }

        // The outcome line in tag form ("[Arena] description"); null when there is no result.
        internal static string OutcomeLine(ArenaInstallationResult result)
        {
            if (result == null) return null;
            return Tag + " " + result.Describe();
        }

        internal static string HintLine()
        {
            return Tag + " " + NotFoundHint;
        }

        // Diagnostic for a not-found outcome. When the only cause is a missing registry entry
        // for the launcher, returns the list of Uninstall candidates. Returns null in every
        // other case.
        internal static string RegistryDiagnosticLine(ArenaInstallationResult result)
        {
            // Null for a missing result, a verified one, or any cause other than NotRegistered.
            if (result == null || result.Verified ||
                result.Cause != ArenaInstallCause.NotRegistered)
                return null;
            return Tag + " no registry entry; Uninstall subkeys matching Arena or Tarkov: " +
                   result.DescribeRegistryCandidates();
        }

        // The reason line for a maps-request site that does not serve an Arena bundle.
        internal static string NotServedMessage(string bundleName)
        {
            return "[Bundles] '" + bundleName + "' not served: Escape from Tarkov: Arena not found (" +
                   Reason + ")";
        }

        // The read-only status line. Returns "Arena: found", optionally followed by the manifest
        // version; "Arena: still being checked" while the check runs; or "Arena: not found".
        // Never an empty string.
        internal static string StateSummary()
        {
            lock (Sync)
            {
                // Unlike State, the summary does not distinguish a check that never started; it
                // reads as not found.
                if (!_started) return "Arena: not found";
                if (!_done.IsSet) return "Arena: still being checked";
                if (_result != null && _result.Verified)
                    return string.IsNullOrEmpty(_result.ManifestVersion)
                        ? "Arena: found"
                        : "Arena: found " + _result.ManifestVersion;
                return "Arena: not found";
            }
        }

        internal static string MapsSummary(IEnumerable<string> mapNames)
        {
            // A null map list gives an empty names string rather than throwing.
            string names = string.Join(", ", mapNames ?? new string[0]);
            string state = StateSummary();
            // A prefix match, because a manifest version may follow "found".
            if (state.StartsWith("Arena: found", StringComparison.Ordinal))
                return "Maps: " + names + ". " + state + ".";
            if (state == "Arena: still being checked")
                return "Maps: available once Arena is verified (" + names + "). " + state + ".";
            return "Maps: none available. " + state + ".";
        }

        // Each run logs its outcome exactly once, on whichever thread decides it: startup on
        // the game thread, otherwise a maps-request thread.
        internal static void LogOutcome()
        {
            ArenaInstallationResult result;
            string failure;
            lock (Sync)
            {
                // An unfinished run logs nothing and leaves the flag clear, so a later call still
                // logs it.
                if (!_started || !_done.IsSet || _outcomeLogged) return;
                // The flag is claimed under the lock before logging. When startup and request
                // threads race, exactly one of them logs; the logging itself runs outside the
                // lock.
                _outcomeLogged = true;
                result = _result;
                failure = _failure;
            }
            bool verified = result != null && result.Verified;
            try
            {
                if (result == null)
                    Plugin.Log.LogError(Tag + " checking the Arena installation failed unexpectedly (" +
                                        failure + "); the Arena maps are not served this session.");
                else
                    Plugin.Log.LogInfo(OutcomeLine(result));
                // The hint follows every unverified outcome, including a failed check.
                if (!verified) Plugin.Log.LogInfo(HintLine());
                // If the registry entry is missing, list the likely candidates.
                string registryDiag = RegistryDiagnosticLine(result);
                if (registryDiag != null) Plugin.Log.LogInfo(registryDiag);
                // Log the full list for support at debug level only, so the default log stays
                // readable.
                if (result != null && !verified)
                    foreach (string mismatch in result.Mismatches)
                        Plugin.Log.LogDebug(Tag + " mismatch: " + mismatch);
            }
            catch { } // the gate outcome is best-effort diagnostics; never throws into a caller
        }

        internal static void ResetForTests()
        {
            lock (Sync)
            {
                // Bumping the generation means a thread from an earlier test finishes into
                // nothing.
                _generation++; // orphans any run still finishing from a previous test
                _done = new ManualResetEventSlim(false);
                _started = false;
                _timedOut = false;
                _outcomeLogged = false;
                _outcomePending = false;
                _result = null;
                _failure = null;
            }
        }
    }
}
