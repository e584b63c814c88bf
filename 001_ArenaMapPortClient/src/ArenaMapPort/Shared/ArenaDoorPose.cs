namespace ArenaMapPort.Shared
{
    /// One triggered door's disabled-pose light state, fully resolved: the
    /// barrier node, the animated part (a child of that node), and where the
    /// part sits for an at-rest reading and after playing the named stage
    /// clip backwards for seconds 'Seconds'.
    ///
    /// 'ClosedEuler' is the part's local euler angles, 'ClosedPosition' its
    /// local position.
    public sealed class ArenaDoorPose
    {
        /// An authored stage curve drove the pose.
        public const string SourceClip = "clip";

        /// The part's DOTAnimator positions, rotations and active schedule.
        public const string SourceDotAnimator = "dotanimator";

        /// The part matches another vendor's folding-door markers.
        public const string SourceBorrowed = "borrowed";

        /// Direction-dependent named timing: smoothstep.
        public const string EaseSmoothstep = "smoothstep";

        /// Direction-dependent named timing: linear.
        public const string EaseLinear = "linear";

        /// Direction-dependent named timing: InOutQuint.
        public const string EaseInOutQuint = "inOutQuint";

        /// A sampled curve carried in 'Curve'.
        public const string EaseCurve = "curve";

        /// The same-position tolerance of an At reading, Unity distance units.
        public const float AtTolerance = 0.05f;

        /// The closed-side presented-position tolerance, metres.
        public const float ClosedPositionTolerance = 0.05f;

        /// <summary>
        /// Source defaults to a clip pose with smoothstep timing; Curve, At and the active states
        /// default to absent.
        /// </summary>
        public ArenaDoorPose(string Barrier, string Part, string Node, string Clip, float Seconds,
                             float[] ClosedPosition, float[] ClosedEuler,
                             float[] OpenPosition, float[] OpenEuler,
                             string Source = SourceClip, string Ease = EaseSmoothstep,
                             float[] Curve = null, float[] At = null,
                             bool? ClosedActive = null, bool? OpenActive = null)
        {
            this.Barrier = Barrier;
            this.Part = Part;
            this.Node = Node;
            this.Clip = Clip;
            this.Seconds = Seconds;
            this.ClosedPosition = ClosedPosition;
            this.ClosedEuler = ClosedEuler;
            this.OpenPosition = OpenPosition;
            this.OpenEuler = OpenEuler;
            this.Source = Source;
            this.Ease = Ease;
            this.Curve = Curve;
            this.At = At;
            this.ClosedActive = ClosedActive;
            this.OpenActive = OpenActive;
        }

        /// The object path of the barrier.
        public string Barrier { get; }

        /// The object path of the animated part; 'Node' is its direct parent.
        public string Part { get; }

        public string Node { get; }

        /// The exported clip's name.
        public string Clip { get; }

        /// The clip's length, seconds.
        public float Seconds { get; }

        /// The part's local position and euler angles with the stage playing
        /// backwards from rest, and with it played forwards.
        public float[] ClosedPosition { get; }

        public float[] ClosedEuler { get; }

        public float[] OpenPosition { get; }

        public float[] OpenEuler { get; }

        /// The pose's provenance: 'clip', 'dotanimator' or 'borrowed'.
        public string Source { get; }

        /// The named timing mapping the authored interval onto the exported
        /// rigid pose path: 'smoothstep', 'linear', 'inOutQuint' or 'curve'.
        public string Ease { get; }

        /// A DOTAnimator canned curve, verbatim. Null for clip and borrowed
        /// poses.
        public float[] Curve { get; }

        public int CurveKeyCount
        {
            get
            {
                // Four floats per key: 10 floats give 2 keys, and the remainder is ignored.
                return Curve == null ? 0 : Curve.Length / 4;
            }
        }

        /// When present, the pose matches only a part located at this
        /// world-space position. Null matches every instance of Barrier/Part.
        public float[] At { get; }

        /// The switch's active plan for the closed and the open state.
        public bool? ClosedActive { get; }

        public bool? OpenActive { get; }

        /// Whether this is a switch's pair: the control schedule is known.
        public bool IsSwitch { get { return ClosedActive.HasValue; } }

        public bool AppliesTo(float x, float y, float z)
        {
            // With no At, every instance of Barrier/Part matches.
            if (At == null) return true;
            float dx = At[0] - x, dy = At[1] - y, dz = At[2] - z;
            // Squared distances avoid a square root: 0.05 units becomes 0.0025.
            return dx * dx + dy * dy + dz * dz <= AtTolerance * AtTolerance;
        }
    }
}
