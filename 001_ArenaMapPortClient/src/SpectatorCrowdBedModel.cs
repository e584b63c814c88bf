using System;
using System.Collections.Generic;
using System.Text;

namespace ArenaMapPort.Client
{
    /// <summary>One witness seat, in Unity world space. A plain value so the placement and the watcher can be tested without Unity's type initializer.</summary>
    internal struct BedPoint
    {
        public float X, Y, Z;
        public BedPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
    }
    /// <summary>One murmur source: its centroid, how many witness seats it stands for, their own full-volume radius, and the 3D roll-off it plays back with.</summary>
    internal sealed class BedStand
    {
        /// <summary>Left to right along X; merely a stable label for the log.</summary>
        public int Index;
        public int Members;
        public float X, Y, Z;
        /// <summary>How far the furthest witness seat in the stand sits from its centre, metres.</summary>
        public float Radius;

        /// <summary>Unity's distance at which the murmur is at its full level: the stand's radius, clamped to 8..60 m.</summary>
        public float MinDistance;

        /// <summary>Unity's distance at which it is silent: the minimum distance plus the reach beyond it.</summary>
        public float MaxDistance;

        /// <summary>Each stand begins at its own share of the clip, so the stands are not in phase. Deterministic, not a RNG: the same plan for every session of a map.</summary>
        public float StartFraction;

        /// <summary>1.0 for a single stand; otherwise spread over 0.98..1.02 so neighbouring stands do not beat.</summary>
        public float Pitch;
    }

    /// <summary>
    /// The crowd murmur's placement and level, with no Unity type in it, so the hearing
    /// model is pinned by the test project without loading the game.
    /// </summary>
    internal static class SpectatorCrowdBedModel
    {
        /// <summary>The cap on stands.</summary>
        internal const int MaxStands = 6;
        /// <summary>Lloyd restarts, each from an evenly spread first centroid; the lowest error wins.</summary>
        internal const int Restarts = 12;
        internal const int MaxIterations = 100;

        /// <summary>One stand's speaker cloud, metres; widen further and a second stand is called for.</summary>
        internal const float MaxStandRadius = 25f;
        internal const float MinDistanceFloor = 8f;
        internal const float MinDistanceCeiling = 60f;

        /// <summary>How far beyond a stand's own radius its murmur dies; the developer "CrowdBedReach" value overrides it.</summary>
        internal const float DefaultReach = 60f;
        internal const float MinReach = 10f;
        internal const float MaxReach = 150f;

        /// <summary>The default murmur level; the developer "CrowdBedVolume" value overrides it.</summary>
        internal const float DefaultVolume = 1f;
        internal const float MaxVolume = 2f;

        /// <summary>The clip is uploaded this much louder than its samples; the source volume divides it back out.</summary>
        internal const float ClipGain = 3.2f;

        /// <summary>Past this fraction of its reach the murmur tapers from the 1/distance gain to silence at the ceiling, so it never cuts off hard.</summary>
        internal const float TaperStart = 0.6f;
        /// <summary>
        /// Sampled points on the curve; a key at distance zero is added to make 25 keys.
        /// </summary>
        internal const int RolloffSamples = 24;

        /// <summary>Spread in pitch so neighbouring fans are not a beat.</summary>
        internal const float PitchLow = 0.98f;
        /// <summary>
        /// With 6 stands the pitches are 0.98, 0.988, 0.996, 1.004, 1.012 and 1.02.
        /// </summary>
        internal const float PitchSpan = 0.04f;

        /// <summary>A reach outside the band is clamped into it; NaN becomes the default rather than crashing the bed or silencing it.</summary>
        internal static float ClampReach(float reach)
        {
            // Infinities clamp to the band's ends; only NaN falls back to the default.
            return float.IsNaN(reach) ? DefaultReach : Math.Max(MinReach, Math.Min(MaxReach, reach));
        }

        internal static float ClampVolume(float volume)
        {
            return float.IsNaN(volume) ? DefaultVolume : Math.Max(0f, Math.Min(MaxVolume, volume));
        }

        /// <summary>Splits the witness seats into source stands and works each stand's hearing band out from how wide it is.</summary>
        internal static BedStand[] Plan(IReadOnlyList<BedPoint> points, float reach)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            var zs = new List<double>();
            if (points != null)
            {
                foreach (BedPoint bp in points)
                {
                    // A non-finite seat is dropped, so n counts only seats with finite
                    // coordinates.
                    if (float.IsNaN(bp.X) || float.IsInfinity(bp.X) || float.IsNaN(bp.Y) || float.IsInfinity(bp.Y)
                        || float.IsNaN(bp.Z) || float.IsInfinity(bp.Z))
                    {
                        continue;
                    }

                    xs.Add(bp.X);
                    ys.Add(bp.Y);
                    zs.Add(bp.Z);
                }
            }

            int n = xs.Count;
            if (n == 0)
            {
                return new BedStand[0];
            }

            reach = ClampReach(reach);
            var x = xs.ToArray();
            var y = ys.ToArray();
            var z = zs.ToArray();

            // Start at two stands (one for a single seat) and add one while the widest
            // stand is wider than MaxStandRadius.
            int k = Math.Min(2, n);
            BedStand[] stands;
            for (; ; )
            {
                int[] label = Cluster(x, z, k);
                stands = Build(x, y, z, label);
                if (k >= MaxStands || k >= n || LargestRadius(stands) <= MaxStandRadius)
                {
                    break;
                }

                k++;
            }

            for (int i = 0; i < stands.Length; i++)
            {
                BedStand s = stands[i];
                s.Index = i;
                // For example, radius 3 m gives min 8 m and, at reach 60, max 68 m; radius 30 m
                // gives 30 m and 90 m.
                s.MinDistance = Math.Max(MinDistanceFloor, Math.Min(MinDistanceCeiling, s.Radius));
                s.MaxDistance = s.MinDistance + reach;
                // For 4 stands: 0, 0.25, 0.5 and 0.75, always below 1.
                s.StartFraction = (float)i / stands.Length;
                s.Pitch = stands.Length <= 1 ? 1f : PitchLow + PitchSpan * i / (stands.Length - 1);
            }

            return stands;
        }

        internal static float LargestRadius(BedStand[] stands)
        {
            float r = 0f;
            foreach (BedStand s in stands)
            {
                r = Math.Max(r, s.Radius);
            }

            return r;
        }

        /// <summary>
        /// k-means in the floor plane with farthest-point seeding. The restarts are fixed
        /// and their first centroids evenly spaced through the seats, so a crowd plans the
        /// same over again.
        /// </summary>
        private static int[] Cluster(double[] x, double[] z, int k)
        {
            int n = x.Length;
            // With 30 seats the restarts begin at seats 0, 2, 5, 7 and so on; the long product
            // cannot overflow for large n.
            int starts = Math.Min(Restarts, n);
            int[] best = null;
            double bestError = double.MaxValue;
            for (int r = 0; r < starts; r++)
            {
                int[] label = Lloyd(x, z, k, (int)((long)r * n / starts), out double error);
                // Only a gain larger than float noise replaces the best, so equal errors keep the
                // earlier restart and the result is repeatable.
                if (best == null || error < bestError - 1e-9)
                {
                    best = label;
                    bestError = error;
                }
            }

            return best;
        }

        private static int[] Lloyd(double[] x, double[] z, int k, int first, out double error)
        {
            int n = x.Length;
            var cx = new double[k];
            var cz = new double[k];
            var taken = new bool[n];
            cx[0] = x[first];
            cz[0] = z[first];
            taken[first] = true;

            // Farthest-point seeding: each further centroid is the seat furthest from the ones
            // already chosen, so the witness rows split rather than one being left alone.
            for (int c = 1; c < k; c++)
            {
                int pick = -1;
                double bestGap = -1;
                for (int i = 0; i < n; i++)
                {
                    if (taken[i])
                    {
                        continue;
                    }

                    double gap = double.MaxValue;
                    for (int j = 0; j < c; j++)
                    {
                        gap = Math.Min(gap, Sq(x[i] - cx[j]) + Sq(z[i] - cz[j]));
                    }

                    // The strict comparison gives a tie to the lowest seat index.
                    if (gap > bestGap)
                    {
                        bestGap = gap;
                        pick = i;
                    }
                }

                // Reached only if k exceeds the number of seats; the spare centroid then shares
                // the first one's place.
                if (pick < 0)
                {
                    cx[c] = cx[0];
                    cz[c] = cz[0];
                    continue;
                }

                cx[c] = x[pick];
                cz[c] = z[pick];
                taken[pick] = true;
            }

            var label = new int[n];
            for (int i = 0; i < n; i++)
            {
                // -1 matches no centroid, so the first pass always counts as moved.
                label[i] = -1;
            }

            for (int iter = 0; iter < MaxIterations; iter++)
            {
                bool moved = false;
                for (int i = 0; i < n; i++)
                {
                    // A seat equidistant from two centroids goes to the lower index.
                    int nearest = 0;
                    double gap = double.MaxValue;
                    for (int c = 0; c < k; c++)
                    {
                        double g = Sq(x[i] - cx[c]) + Sq(z[i] - cz[c]);
                        if (g < gap)
                        {
                            gap = g;
                            nearest = c;
                        }
                    }

                    if (label[i] != nearest)
                    {
                        label[i] = nearest;
                        moved = true;
                    }
                }

                var sumx = new double[k];
                var sumz = new double[k];
                var size = new int[k];
                for (int i = 0; i < n; i++)
                {
                    sumx[label[i]] += x[i];
                    sumz[label[i]] += z[i];
                    size[label[i]]++;
                }

                for (int c = 0; c < k; c++)
                {
                    // An empty cluster keeps its last centroid and can win seats back on the next
                    // pass.
                    if (size[c] > 0)
                    {
                        cx[c] = sumx[c] / size[c];
                        cz[c] = sumz[c] / size[c];
                    }
                }

                // The centroids are recomputed before the test, so the error below uses centroids
                // that match the final labels.
                if (!moved)
                {
                    break;
                }
            }

            error = 0;
            for (int i = 0; i < n; i++)
            {
                error += Sq(x[i] - cx[label[i]]) + Sq(z[i] - cz[label[i]]);
            }

            return label;
        }

        private static double Sq(double v) { return v * v; }

        /// <summary>The stand of each seat, summed in seat order so the centroids do not depend on a map's or a set's iteration.</summary>
        private static BedStand[] Build(double[] x, double[] y, double[] z, int[] label)
        {
            // Labels can skip an index when a cluster is empty; those are dropped below.
            int clusters = 0;
            foreach (int l in label)
            {
                clusters = Math.Max(clusters, l + 1);
            }

            var sumx = new double[clusters];
            var sumy = new double[clusters];
            var sumz = new double[clusters];
            var size = new int[clusters];
            for (int i = 0; i < label.Length; i++)
            {
                sumx[label[i]] += x[i];
                sumy[label[i]] += y[i];
                sumz[label[i]] += z[i];
                size[label[i]]++;
            }

            var stands = new List<BedStand>();
            for (int c = 0; c < clusters; c++)
            {
                if (size[c] == 0)
                {
                    continue; // a restart that lost a centroid into an emptier cluster
                }

                double cx = sumx[c] / size[c];
                double cz = sumz[c] / size[c];
                // The radius is measured in the floor plane only; height is averaged but not part
                // of it.
                double radius = 0;
                for (int i = 0; i < label.Length; i++)
                {
                    if (label[i] == c)
                    {
                        radius = Math.Max(radius, Math.Sqrt(Sq(x[i] - cx) + Sq(z[i] - cz)));
                    }
                }

                stands.Add(new BedStand
                {
                    Members = size[c],
                    X = (float)cx,
                    Y = (float)(sumy[c] / size[c]),
                    Z = (float)cz,
                    Radius = (float)radius,
                });
            }

            // Stand order, so the evidence reads the same order every session; ties by the
            // next axis and then by insertion order, so never by a hash
            var ordered = new List<BedStand>(stands);
            // List.Sort is not stable, hence the final tie-break by position in the unsorted list.
            ordered.Sort((a, b) =>
            {
                int cmp = a.X.CompareTo(b.X);
                if (cmp == 0) cmp = a.Z.CompareTo(b.Z);
                if (cmp == 0) cmp = a.Y.CompareTo(b.Y);
                return cmp != 0 ? cmp : stands.IndexOf(a).CompareTo(stands.IndexOf(b));
            });
            return ordered.ToArray();
        }

        internal static string Describe(BedStand[] stands)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture; // a decimal point the log's number grammar reads
            var sb = new StringBuilder();
            sb.Append(stands.Length.ToString(invariant)).Append(stands.Length == 1 ? " stand (radius " : " stands (radii ");
            for (int i = 0; i < stands.Length; i++)
            {
                sb.Append(i > 0 ? "/" : "").Append(stands[i].Radius.ToString("0.0", invariant));
            }

            sb.Append(" m, ").Append(stands.Length == 1 ? "centre " : "centres ");
            for (int i = 0; i < stands.Length; i++)
            {
                sb.Append(i > 0 ? " " : "").Append('(')
                  .Append(stands[i].X.ToString("0", invariant)).Append(',')
                  .Append(stands[i].Y.ToString("0", invariant)).Append(',')
                  .Append(stands[i].Z.ToString("0", invariant)).Append(')');
            }

            return sb.Append(')').ToString();
        }

        /// <summary>
        /// The gain a roll-off curve applies at a distance: full inside min, 1/distance
        /// beyond it with a smooth taper to silence at max; pure, so a test can sample a
        /// curve with no Unity type in it.
        /// </summary>
        internal static float RolloffGain(float distance, float min, float max)
        {
            // The negated test also sends a NaN distance to full level.
            if (!(distance > min))
            {
                return 1f;
            }

            if (distance >= max)
            {
                return 0f;
            }

            float progress = (distance - min) / (max - min);
            float taper = 1f;
            if (progress > TaperStart)
            {
                float t = (progress - TaperStart) / (1f - TaperStart);
                // A smoothstep over the last 40 percent. With min 8 and max 68: at 44 m, progress
                // 0.6 gives 8/44 ≈ 0.18; at 56 m, t = 0.5 halves 8/56, giving ≈ 0.071.
                taper = 1f - t * t * (3f - 2f * t);
            }

            return min / distance * taper;
        }

        /// <summary>
        /// The keys a stand's custom roll-off curve is built from, generated rather than
        /// hand-edited so the closed form above and the Unity curve are the same arithmetic.
        /// Distances are normalised to the curve's own domain (x = distance / maxDistance),
        /// with a full-level key at zero and samples denser near the stand.
        /// </summary>
        internal static void RolloffKeys(float min, float max, out float[] times, out float[] gains)
        {
            times = new float[RolloffSamples + 1];
            gains = new float[RolloffSamples + 1];
            times[0] = 0f;
            gains[0] = 1f;
            for (int k = 0; k < RolloffSamples; k++)
            {
                // The 1.6 power packs samples near min, where the gain changes fastest; with min 8
                // and max 68 the second sample is about 8.4 m.
                float f = (float)Math.Pow(k / (double)(RolloffSamples - 1), 1.6);
                // The last sample is pinned to max so float rounding cannot leave the final key
                // short of 1.0 and silence.
                float d = k == RolloffSamples - 1 ? max : min + f * (max - min);
                times[k + 1] = d / max;
                gains[k + 1] = RolloffGain(d, min, max);
            }
        }

        /// <summary>
        /// The source volume for a level and an excitement factor: the clamped level times
        /// the factor, divided by the clip's gain and capped at 1.
        /// </summary>
        internal static float SourceVolume(float volume, float factor)
        {
            volume = ClampVolume(volume);
            if (float.IsNaN(factor))
            {
                factor = 1f;
            }

            // The factor can only raise the level, never below the set volume.
            factor = Math.Max(1f, Math.Min(CrowdExcitement.MaxFactor, factor));
            return Math.Min(1f, volume * factor / ClipGain);
        }

        /// <summary>The clip uploads as floats; each short is scaled to [-1, 1] and then by ClipGain.</summary>
        internal static float[] ToClipFloats(short[] samples)
        {
            float[] result = new float[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                // Dividing by 32768 maps -32768 to exactly -1, before the clip gain.
                result[i] = samples[i] / 32768f * ClipGain;
            }

            return result;
        }
    }

    /// <summary>
    /// The crowd bed's response to the match: a target level 0..1, and a current level
    /// that eases towards it with a time constant. The factor it yields scales the
    /// murmur from 1.0 up to MaxFactor.
    /// </summary>
    internal sealed class CrowdExcitement
    {
        internal const float TimeConstant = 2f;
        internal const float MaxFactor = 1.6f;

        private float _target;
        private float _current;

        internal float Target => _target;
        internal float Current => _current;
        /// <summary>
        /// A current level of 0 gives 1.0, 0.5 gives 1.3 and 1 gives 1.6.
        /// </summary>
        internal float Factor => 1f + (MaxFactor - 1f) * _current;

        /// <summary>NaN is no excitement at all, not a NaN that poisons the whole murmur.</summary>
        internal static float Sanitize(float level)
        {
            return float.IsNaN(level) ? 0f : Math.Max(0f, Math.Min(1f, level));
        }

        internal void SetTarget(float level)
        {
            _target = Sanitize(level);
        }

        /// <summary>At once, for when there is nothing to fade from: a fresh session.</summary>
        internal void Snap()
        {
            _current = _target;
        }

        internal void Reset()
        {
            _target = 0f;
            _current = 0f;
        }

        /// <summary>
        /// Moves the level towards the target; true only while it is actually moving.
        /// </summary>
        internal bool Step(float seconds)
        {
            // The negated test also rejects zero, negative and NaN steps.
            if (!(seconds > 0f) || _current == _target)
            {
                return false;
            }

            if (float.IsInfinity(seconds))
            {
                // An hour is far more than the time constant, so nothing is left of the old level
                seconds = 3600f;
            }

            float before = _current;
            // Exponential easing: at 60 fps a step covers about 0.83 percent of the remaining gap,
            // and after 2 s about 63 percent.
            _current += (_target - _current) * (1f - (float)Math.Exp(-seconds / TimeConstant));
            // Snapping the last 0.0001 makes the level reach the target exactly, so later steps
            // return false.
            if (Math.Abs(_target - _current) < 0.0001f)
            {
                _current = _target;
            }

            return _current != before;
        }
    }

    /// <summary>
    /// What is published for the crowd's own source to read: an excitement level 0..1,
    /// and whether that source exists at all. Both are volatile, as writer and reader
    /// may differ.
    /// </summary>
    internal sealed class CrowdBedState
    {
        private volatile float _excitement;
        private volatile bool _available;

        internal float Excitement => _excitement;
        internal bool Available { get => _available; set => _available = value; }

        internal void SetExcitement(float level01)
        {
            _excitement = CrowdExcitement.Sanitize(level01);
        }

        internal void Reset()
        {
            _excitement = 0f;
            _available = false;
        }
    }
}
