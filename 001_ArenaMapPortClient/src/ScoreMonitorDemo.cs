using UnityEngine;

namespace ArenaMapPort.Client;

/// <summary>
/// The developer demo's playback, as a pure function of time since the demo started — kept apart
/// from the class that drives it.
///
/// One cycle:
///   0s-10s   the decimal digits alone, one score per two seconds — 0, 9, 99, 999, 9999 — with
///            the timer and alive counts stepping alongside.
///   then a 5v5 match (25s) in the default colours.
///   then a 16v16 match (25s), cyan vs red.
///   then a result (10s): 16v16, cyan vs red, the final match scores, everyone alive, timer at 0.
/// Then it starts over.
/// </summary>
internal static class ScoreMonitorDemo
{
    internal const float DigitsSeconds = 10f;
    internal const float DigitSlotSeconds = 2f;
    internal const float Match5Seconds = 25f;
    internal const float Match16Seconds = 25f;
    internal const float ResultSeconds = 10f;
    /// <summary>
    /// 10 + 25 + 25 + 10 = 70 seconds per cycle.
    /// </summary>
    internal const float CycleSeconds = DigitsSeconds + Match5Seconds + Match16Seconds + ResultSeconds;

    // The port's two team colours.
    internal const int HudCyan = 0x7FDBFF;
    /// <summary>
    /// Packed as 0xRRGGBB integers, the same form Step.ColorA and ColorB carry.
    /// </summary>
    internal const int HudRed = 0xFF6B6B;

    // Seconds per point, per side.
    private const float kPerKillAlpha = 1.4f;
    private const float kPerKillBravo = 2.1f;

    /// <summary>One frame of the demo's face.</summary>
    internal struct Step
    {
        /// <summary>Side colours, or -1 for the default.</summary>
        internal int ColorA, ColorB;
        internal int TeamSize;
        internal int ScoreA, ScoreB;
        internal int AliveA, AliveB;
        internal int ClockMode;
        internal float ClockSeconds;
    }

    /// <summary>
    /// These five arrays are indexed together by digit slot and must stay the same length. Slot
    /// length times count must equal DigitsSeconds (2 × 5 = 10).
    /// </summary>
    internal static readonly int[] DigitScores = { 0, 9, 99, 999, 9999 };
    internal static readonly int[] DigitScoresB = { 0, 7, 88, 777, 9999 };
    internal static readonly int[] DigitAliveA = { 5, 4, 2, 0, -1 };        // -1: not shown
    internal static readonly int[] DigitAliveB = { 5, 3, 5, 1, -1 };
    /// <summary>
    /// In seconds: 0, 59, 600, 7200 and 3599.
    /// </summary>
    internal static readonly int[] DigitClocks = { 0, 59, 10 * 60, 2 * 3600, 59 * 60 + 59 };

    internal static Step Cycle(float elapsed, float demoStart)
    {
        // NaN, infinite or negative time is treated as the start of the cycle, so the pass count n
        // is never negative or unbounded.
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed < 0f) elapsed = 0f;

        // Example: elapsed 150 gives n = 2 and t = 10, which is the first second of the 5v5 match.
        var n = (int)System.Math.Floor(elapsed / CycleSeconds);
        var t = elapsed - n * CycleSeconds;

        // Start time of the current pass through the cycle.
        var origin = demoStart + n * CycleSeconds;
        var phase = Phase(t, out var t0);

        if (phase == 0)
            return Digits(t0);

        switch (phase)
        {
            // The clock value is on the same time base as demoStart. With demoStart 100 on the
            // second pass, origin is 170 and the value is 205.
            case 1: return Match(t0, 5, -1, -1, MonitorClockMode.CountDown, origin + DigitsSeconds + Match5Seconds);
            case 2: return Match(t0, 16, HudCyan, HudRed, MonitorClockMode.CountUp, origin + DigitsSeconds + Match5Seconds);
            default: return new Step            // the result, timer at 0
            {
                ColorA = HudCyan, ColorB = HudRed, TeamSize = 16,
                ScoreA = FinalScore(Match16Seconds, kPerKillAlpha),
                ScoreB = FinalScore(Match16Seconds, kPerKillBravo),
                AliveA = 16, AliveB = 16, ClockMode = MonitorClockMode.Frozen, ClockSeconds = 0f,
            };
        }
    }

    // The score reached after the given seconds at one point per perKillSeconds.
    private static int FinalScore(float seconds, float perKillSeconds) =>
        (int)(seconds / perKillSeconds);

    // A match played from its match-local t: scores tick up at each side's own interval, and the
    // alive counts drop in a four-step cycle (alpha every 4s, bravo every 3s).
    private static Step Match(float t, int teamSize, int colorA, int colorB, int clockMode, float clockSeconds) =>
        new Step
        {
            ColorA = colorA, ColorB = colorB, TeamSize = teamSize,
            ScoreA = FinalScore(t, kPerKillAlpha), ScoreB = FinalScore(t, kPerKillBravo),
            AliveA = System.Math.Max(0, teamSize - (int)(t / 4f) % 4),
            AliveB = System.Math.Max(0, teamSize - (int)(t / 3f) % 4),
            ClockMode = clockMode, ClockSeconds = clockSeconds,
        };

    private static int Phase(float t, out float t0)
    {
        // The bounds are half-open: t exactly 10 is already the 5v5 match.
        if (t < DigitsSeconds) { t0 = t; return 0; }
        t -= DigitsSeconds;
        if (t < Match5Seconds) { t0 = t; return 1; }
        t -= Match5Seconds;
        if (t < Match16Seconds) { t0 = t; return 2; }
        t -= Match16Seconds;
        t0 = t;  // a result, timer at rest
        return 3;
    }

    // One score per two seconds up the decimal ladder, both teams driven, with the alive counts
    // and the timer taken from the same slot.
    private static Step Digits(float t)
    {
        // Min keeps the index in range if t rounds to the end of the digits phase. At t = 9.99 the
        // index is 4.
        var i = System.Math.Min(DigitScores.Length - 1, (int)(t / DigitSlotSeconds));
        return new Step
        {
            ColorA = -1, ColorB = -1, TeamSize = 5,
            ScoreA = DigitScores[i], ScoreB = DigitScoresB[i],
            AliveA = DigitAliveA[i], AliveB = DigitAliveB[i],
            ClockMode = MonitorClockMode.Frozen, ClockSeconds = DigitClocks[i],
        };
    }
}
