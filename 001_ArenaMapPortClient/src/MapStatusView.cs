using System;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>A snapshot of the installation gate: its state, cause and result
    /// details, with the log and availability codes derived from them.</summary>
    internal sealed class GateSnapshot
    {
        internal GateSnapshot(GateState state, ArenaInstallCause cause, string source, string installPath,
            string manifestVersion, int mismatchCount, string reason, string failureDetail)
        {
            State = state;
            Cause = cause;
            // A null source reads as "none", so OverrideSource is false.
            Source = source ?? "none";
            InstallPath = installPath;
            ManifestVersion = manifestVersion;
            MismatchCount = mismatchCount;
            Reason = reason;
            FailureDetail = failureDetail;
        }

        internal GateState State { get; }
        /// <summary>Specific cause for a non-verified result; <see cref="ArenaInstallCause.None"/>
        /// for a verified result and for controller-side failures.</summary>
        internal ArenaInstallCause Cause { get; }
        /// <summary>Where the result came from, or "none".</summary>
        internal string Source { get; }
        internal string InstallPath { get; }
        /// <summary>The result's manifest version, else null.</summary>
        internal string ManifestVersion { get; }
        internal int MismatchCount { get; }
        /// <summary>The result's reason for a non-verified result, else null.</summary>
        internal string Reason { get; }
        /// <summary>Controller-side failure detail; null when a result is present.</summary>
        internal string FailureDetail { get; }

        /// <summary>Only <see cref="GateState.Verified"/> counts as verified.</summary>
        internal bool Verified => State == GateState.Verified;
        internal bool OverrideSource => string.Equals(Source, "override", StringComparison.Ordinal);

        /// <summary>From a gate result, or from the controller state when there is none.</summary>
        internal static GateSnapshot From(GateState state, ArenaInstallationResult result, string failureDetail)
        {
            if (result != null)
            {
                // A verified result ignores the controller state passed in. It always reports zero
                // mismatches and no reason.
                if (result.Verified)
                {
                    return new GateSnapshot(GateState.Verified, ArenaInstallCause.None, result.Source, result.InstallPath,
                        result.ManifestVersion, 0, null, null);
                }

                // A non-verified result that names no cause is reported as CheckFailed, so the
                // codes always carry a cause.
                var cause = result.Cause == ArenaInstallCause.None ? ArenaInstallCause.CheckFailed : result.Cause;
                return new GateSnapshot(GateState.NotVerified, cause, result.Source, result.InstallPath,
                    result.ManifestVersion, result.MismatchCount, result.Reason, null);
            }

            // Without a result, the controller state cannot claim Verified or NotVerified; both
            // become CheckFailed. Other states pass through.
            if (state == GateState.Verified || state == GateState.NotVerified)
            {
                state = GateState.CheckFailed;
            }

            return new GateSnapshot(state, ArenaInstallCause.None, null, null, null, 0, null, failureDetail);
        }

        /// <summary>The live gate; an exception while reading it becomes a failed check.</summary>
        internal static GateSnapshot Read()
        {
            try
            {
                var result = ArenaInstallationGate.Result;
                var failureDetail = ArenaInstallationGate.FailureDetail;
                return From(ArenaInstallationGate.State, result, failureDetail);
            }
            catch (Exception exception)
            {
                // The detail becomes the exception type name and message, e.g.
                // "InvalidOperationException: <message>".
                return From(GateState.CheckFailed, null,
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>Context code for the map load log: state plus cause.</summary>
        internal string LogCode
        {
            get
            {
                switch (State)
                {
                    case GateState.Verified:
                        return "verified:none";
                    case GateState.NotVerified:
                        return "not_verified:" + ArenaStatusContract.CauseCode(Cause);
                    case GateState.Running:
                        return "checking:none";
                    case GateState.TimedOut:
                        return "timed_out:none";
                    case GateState.CheckFailed:
                        return "check_failed:check_failed";
                    default:
                        // Covers not-started and any state not listed above.
                        return "not_started:check_failed";
                }
            }
        }

        /// <summary>Map-selection availability code.</summary>
        internal string AvailabilityCode
        {
            get
            {
                switch (State)
                {
                    case GateState.Verified:
                        return "verified";
                    case GateState.NotVerified:
                        return "not_verified:" + ArenaStatusContract.CauseCode(Cause);
                    case GateState.Running:
                    // Both still-running and timed-out checks show as pending for map selection.
                    case GateState.TimedOut:
                        return "pending";
                    default:
                        // Includes CheckFailed and any unlisted state.
                        return "failed";
                }
            }
        }
    }

    /// <summary>One server's <see cref="ArenaStatusContract"/> status probe result.</summary>
    internal sealed class ProbeView
    {
        internal ProbeView(ProbeState state, ServerStatusView status = null)
        {
            State = state;
            Status = status;
        }

        internal ProbeState State { get; }
        /// <summary>The server's status, when the probe read one.</summary>
        internal ServerStatusView Status { get; }

        /// <summary>
        /// One shared instance; ProbeView is immutable, so sharing it is harmless.
        /// </summary>
        internal static ProbeView NotAsked { get; } = new ProbeView(ProbeState.NotAsked, null);

        /// <summary>Context code for the map load log.</summary>
        internal string LogCode
        {
            get
            {
                switch (State)
                {
                    case ProbeState.NotAsked:
                        return "not_needed";
                    case ProbeState.Pending:
                        return "pending";
                    case ProbeState.Ok:
                        // With a status, e.g. "ok:" + the server's gate state + "/" + its cause
                        // code. Without one, just "ok".
                        return Status != null ? "ok:" + Status.GateState + "/" + Status.GateCauseCode : "ok";
                    case ProbeState.NotFound:
                        return "404";
                    case ProbeState.Unavailable:
                        return "no_http";
                    case ProbeState.Unreadable:
                        return "unreadable";
                    default:
                        return "failed";
                }
            }
        }
    }
}
