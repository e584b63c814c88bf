namespace ArenaMapPort.Shared
{
    /// A single score-panel Monitor, described in current Arena space: where the
    /// mount (its scene Placeholder) sits, plus which arena-type rooms show it.
    public sealed class ArenaScoreMonitor
    {
        /// The mount's world position must match the archived placeholder to
        /// within this tolerance (Unity distance units) to bind — the Door
        /// 'At' rule, and the safety belt against a repositioned panel.
        public const float AtTolerance = 0.05f;

        public ArenaScoreMonitor(string Scene, string Path, float[] At, int ArenaType, bool ActiveInScene)
        {
            this.Scene = Scene;
            this.Path = Path;
            this.At = At;
            this.ArenaType = ArenaType;
            this.ActiveInScene = ActiveInScene;
        }

        /// The mount's scene and object path, and its world position in
        /// current Unity space, Unity distance units.
        public string Scene { get; }

        public string Path { get; }

        public float[] At { get; }

        /// The lobby Arena Type this panel shows in.
        public int ArenaType { get; }

        /// Whether the scene itself leaves the panel active.
        public bool ActiveInScene { get; }

        public bool AppliesTo(float x, float y, float z)
        {
            // Unlike the door rule, At has no null fallback; it must hold at least three floats.
            float dx = At[0] - x, dy = At[1] - y, dz = At[2] - z;
            return dx * dx + dy * dy + dz * dz <= AtTolerance * AtTolerance;
        }
    }
}
