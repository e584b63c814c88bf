using System;
using System.Collections.Generic;
using System.Text;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>The arena clock sources a stock score monitor supports.</summary>
    internal static class MonitorClockMode
    {
        internal const int None = 0;
        /// <summary>frozen at the snapshot second</summary>
        internal const int Frozen = 1;
        /// <summary>counts down to the deadline</summary>
        internal const int CountDown = 2;
        /// <summary>counts up from the start time</summary>
        internal const int CountUp = 3;

        internal static bool IsValid(int mode)
        {
            // The modes are a contiguous 0..3 range, so a new mode only validates if it extends
            // past CountUp.
            return mode >= None && mode <= CountUp;
        }
    }

    /// <summary>
    /// Pure value rules for the score-monitor facade: the copy-safe owner name, the
    /// score/team/clock clamps, and the snapshot-driven arena clock. No Unity, no I/O.
    /// </summary>
    internal static class ScoreMonitorModel
    {
        /// <summary>
        /// 9999 keeps scores to four digits. 5999 seconds is 99:59, the most two minute digits can
        /// show.
        /// </summary>
        internal const int MaxScore = 9999;
        internal const int MaxTeamSize = 16;
        internal const int DefaultTeamSize = 5;
        internal const int MaxClockSeconds = 5999;
        internal const int OwnerMax = 40;

        /// <summary>
        /// Copy-safe owner: null for blank input; leading/trailing whitespace trimmed,
        /// at most 40 characters, and non-printable-ASCII characters replaced with '?'.
        /// </summary>
        internal static string CleanOwner(string owner)
        {
            if (string.IsNullOrWhiteSpace(owner)) return null;
            // The limit is counted after trimming, so the first 40 characters from the first
            // non-space character are kept.
            var clean = new StringBuilder(Math.Min(owner.Length, OwnerMax));
            string trimmed = owner.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (clean.Length >= OwnerMax) break;
                // Printable ASCII passes; all other characters become '?'.
                clean.Append(c >= ' ' && c <= '~' ? c : '?');
            }
            // TrimEnd drops a space left at the cut. Example: 39 letters, a space, then more text
            // returns just the 39 letters.
            return clean.Length == 0 ? null : clean.ToString().TrimEnd();
        }

        internal static int ClampScore(int value)
        {
            if (value < 0) return 0;
            return value > MaxScore ? MaxScore : value;
        }

        /// <summary>0..16.</summary>
        internal static int ClampTeamSize(int value)
        {
            if (value < 0) return 0;
            return value > MaxTeamSize ? MaxTeamSize : value;
        }

        /// <summary>-1 unknown, else 0..16.</summary>
        internal static int ClampAlive(int value)
        {
            // Any negative value collapses to -1 so "unknown" has a single representation.
            if (value < 0) return -1;
            return value > MaxTeamSize ? MaxTeamSize : value;
        }

        /// <summary>-1 default; else the 0xRRGGBB block colour.</summary>
        internal static int NormalizeColor(int rgb)
        {
            return rgb < 0 || rgb > 0xFFFFFF ? -1 : rgb;
        }

        /// <summary>
        /// Whole-second displayed value from the snapshot clock. -1 = this mode
        /// draws nothing.
        /// </summary>
        internal static int ClockSecond(int mode, float seconds, float now)
        {
            // NaN and infinities count as 0 so the clock never shows garbage.
            double secs = Finite(seconds);
            switch (mode)
            {
                case MonitorClockMode.Frozen:
                    // Ceiling makes 2.1 show as 3. CountDown example: deadline 100 at now 58.3
                    // gives ceil(41.7) = 42, shown as 00:42, and it stays at 0 once the deadline
                    // passes.
                    return ClampClock(Math.Ceiling(secs));
                case MonitorClockMode.CountDown:
                    return ClampClock(Math.Ceiling(secs - now));
                case MonitorClockMode.CountUp:
                    // CountUp floors, so 12.9 seconds elapsed shows 12.
                    return ClampClock(Math.Floor(now - secs));
                default:
                    return -1;
            }
        }

        private static double Finite(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) ? 0d : v;
        }

        private static int ClampClock(double seconds)
        {
            // The clamp happens while the value is still a double, so huge values never reach the
            // int cast.
            if (seconds <= 0d) return 0;
            return seconds >= MaxClockSeconds ? MaxClockSeconds : (int)seconds;
        }

        /// <summary>mm as %02d over the clamped whole seconds (5999 → 99:59).</summary>
        internal static string MinutesText(int clockSecond)
        {
            // A -1 ("draws nothing") still formats as "00" here.
            int s = clockSecond < 0 ? 0 : clockSecond;
            return Two(s / 60);
        }

        internal static string SecondsText(int clockSecond)
        {
            int s = clockSecond < 0 ? 0 : clockSecond;
            return Two(s % 60);
        }

        private static string Two(int v)
        {
            // Only single digits are padded. The 5999 clamp keeps minutes at 99 or below.
            return v >= 10 ? v.ToString() : "0" + v;
        }

        /// <summary>
        /// Rows the Hub monitors: an explicit snapshot-active flag AND an arena type with
        /// a stock face.
        /// </summary>
        internal static ArenaScoreMonitor[] UsableRows(ArenaScoreMonitor[] rows)
        {
            // A null input or an all-filtered input returns an empty array, never null.
            var usable = new List<ArenaScoreMonitor>();
            if (rows != null)
            {
                foreach (var row in rows)
                {
                    if (row == null || !row.ActiveInScene) continue;
                    if (ScoreMonitorLayout.FaceOf(row.ArenaType) == ScoreMonitorFace.None) continue;
                    usable.Add(row);
                }
            }
            return usable.ToArray();
        }
    }
}
