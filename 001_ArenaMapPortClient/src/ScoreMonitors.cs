using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Public scene-independent score-monitor consumer facade, loaded by plugins as
    /// ArenaMapPort.Client.ScoreMonitors. Claim one monitor, then drive score, clock,
    /// teams, and owner cleanup. Every method catches unexpected facade failures so optional
    /// consumers can never be broken by the adapter.
    /// </summary>
    public static class ScoreMonitors
    {
        /// <summary>Incremented only for incompatible contract changes.</summary>
        public static int ContractVersion { get { return 1; } }

        /// <summary>True while the Hub has usable built monitors (claims may succeed).</summary>
        public static bool IsAvailable
        {
            // Any exception from the hub reads as "not available" rather than reaching the
            // consumer.
            get { try { return Hub.IsAvailable; } catch { return false; } }
        }

        /// <summary>True while any claim is live.</summary>
        public static bool IsClaimed
        {
            get { try { return Hub.IsClaimed; } catch { return false; } }
        }

        /// <summary>Usable built monitors on the active map (claimed or not).</summary>
        public static int Count
        {
            get { try { return Hub.BuiltCount; } catch { return 0; } }
        }

        /// <summary>Claims the first unclaimed built monitor; 0 on failure or no capacity.</summary>
        public static int Claim(string owner)
        {
            // A failure inside the hub returns 0, the same as having no free monitor, so 0 is
            // never a usable claim.
            try { return Hub.Claim(owner, false); } catch { return 0; }
        }

        /// <summary>Releases the claim; false for 0/stale/mismatched claims.</summary>
        public static bool Release(int claim)
        {
            try { return Hub.Release(claim); } catch { return false; }
        }

        /// <summary>Per side: 0xRRGGBB = custom block color, negative = arena-type default,
        /// teamSize 0..16 = column capacity; change reported.</summary>
        public static bool SetSides(int claim, int colorA, int colorB, int teamSize)
        {
            // Every setter returns false on an exception, which consumers cannot tell apart from
            // "nothing changed".
            try { return Hub.SetSides(claim, colorA, colorB, teamSize); } catch { return false; }
        }

        /// <summary>Scores and alive counts per side (alive: -1 unknown or 0..16 lit dots);
        /// change reported.</summary>
        public static bool SetScore(int claim, int scoreA, int scoreB, int aliveA, int aliveB)
        {
            try { return Hub.SetScore(claim, scoreA, scoreB, aliveA, aliveB); } catch { return false; }
        }

        /// <summary>Clock mode: 0 removes it, 1 frozen, 2 counts down to seconds,
        /// 3 counts up from seconds; change reported.</summary>
        public static bool SetClock(int claim, int mode, float seconds)
        {
            try { return Hub.SetClock(claim, mode, seconds); } catch { return false; }
        }

        /// <summary>
        /// Every public member reads this field on each call, so assigning a new hub takes effect
        /// on the next call. A null hub throws inside the try blocks and so produces the neutral
        /// results.
        /// </summary>
        internal static ScoreMonitorHub Hub = new ScoreMonitorHub(() => false, () => 0, () => false);
    }
}
