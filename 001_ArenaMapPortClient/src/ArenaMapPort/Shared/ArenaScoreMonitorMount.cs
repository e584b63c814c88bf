namespace ArenaMapPort.Shared
{
    /// The one score-panel mount recipe, shared by both sides: the mount is a
    /// scene Placeholder, the panel a 1930 x 1163 world-space Monitor at scale
    /// Scale, placed at Position with rotation Rotation under its mount.
    public static class ArenaScoreMonitorMount
    {
        /// <summary>
        /// The panel spans 1930 × 0.00054 = 1.0422 by 1163 × 0.00054 ≈ 0.628 units.
        /// </summary>
        public const float Scale = 0.00054f;

        public const float Width = 1930f;

        public const float Height = 1163f;

        /// <summary>
        /// The pivot is the panel centre on both axes.
        /// </summary>
        public const float PivotX = 0.5f;

        public const float PivotY = 0.5f;

        public static readonly float[] Position = { 0f, 0f, 0.369285f };

        /// <summary>
        /// Every component is ±0.5, so the quaternion has unit length.
        /// </summary>
        public static readonly float[] Rotation = { -0.5f, 0.5f, 0.5f, -0.5f };
    }
}
