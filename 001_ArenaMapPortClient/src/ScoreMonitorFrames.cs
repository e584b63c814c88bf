using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>One synchronized per-frame render state shared by every monitor of a face.</summary>
    internal struct ScoreMonitorFrame
    {
        internal string Minutes;
        internal string Colon;
        internal string Seconds;
        internal string ScoreA;
        internal string ScoreB;
        /// <summary>-1 default, else the 0xRRGGBB block colour.</summary>
        internal int ColorA;
        internal int ColorB;
        /// <summary>0..16 clamped dot count drawn on each alive column.</summary>
        internal int TeamSize;
        internal int LitA;
        internal int LitB;
    }

    /// <summary>
    /// The pure, synchronized monitor state: every monitor of a face renders the same
    /// frame built from one snapshot.
    /// </summary>
    internal static class ScoreMonitorFrames
    {
        /// <summary>
        /// Dots lit for an alive value over a team column: 0 when unknown (-1), else
        /// min(alive, team).
        /// </summary>
        internal static int Lit(int alive, int teamSize)
        {
            // An unknown alive count lights nothing. A negative team size clamps to 0, so nothing
            // is lit. Example: alive 7 with team size 5 lights 5, and team size 20 caps at 16.
            if (alive < 0) return 0;
            int cap = ScoreMonitorModel.ClampTeamSize(teamSize);
            return alive <= cap ? alive : cap;
        }

        /// <summary>
        /// A clockSecond of -1 still produces "00" / "00" text. The colon is always ":".
        /// </summary>
        internal static ScoreMonitorFrame Build(in ScoreMonitorSnapshot s, int clockSecond)
        {
            var frame = new ScoreMonitorFrame();
            frame.Minutes = ScoreMonitorModel.MinutesText(clockSecond);
            frame.Colon = ":";
            frame.Seconds = ScoreMonitorModel.SecondsText(clockSecond);
            frame.ScoreA = ScoreMonitorModel.ClampScore(s.ScoreA).ToString();
            frame.ScoreB = ScoreMonitorModel.ClampScore(s.ScoreB).ToString();
            frame.ColorA = ScoreMonitorModel.NormalizeColor(s.ColorA);
            frame.ColorB = ScoreMonitorModel.NormalizeColor(s.ColorB);
            frame.TeamSize = ScoreMonitorModel.ClampTeamSize(s.TeamSize);
            // The raw TeamSize is passed, and Lit clamps it the same way as frame.TeamSize, so
            // LitA and LitB never exceed TeamSize.
            frame.LitA = Lit(s.AliveA, s.TeamSize);
            frame.LitB = Lit(s.AliveB, s.TeamSize);
            return frame;
        }
    }
}
