using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The pure part of the gate sounds, free of Unity and of the game classes: the keys a gate part
    /// carries, the manifest rows and the clips they play, the gain, the falloff, and the cut a clip's
    /// body is fitted with.
    /// </summary>
    internal static class GateSoundModel
    {
        internal const int SchemaVersion = 1;

        // --- identity keys ---

        /// <summary>Both keys of a gate part.</summary>
        internal static PartKey KeyOf(string barrier, string part, float[] at, float x, float y, float z)
        {
            return new PartKey(barrier, part, at, new[] { x, y, z });
        }

        /// <summary>Both keys: `at`, the placement, and `closed_local`, the part's local position.</summary>
        internal readonly struct PartKey
        {
            internal readonly string Barrier, Part;
            internal readonly float[] At, ClosedLocal;
            internal PartKey(string barrier, string part, float[] at, float[] closedLocal)
            {
                Barrier = barrier;
                Part = part ?? "";
                At = at;
                ClosedLocal = closedLocal;
            }
        }

        // --- manifest ---

        /// <summary>
        /// One source sound on one part, with the volume and the falloff it plays at.
        /// </summary>
        internal sealed class Row
        {
            internal string Barrier;
            internal string Part;
            internal string Clip;
            internal string Origin;            // named in error messages
            internal float[] At;
            /// <summary>The part's closed-and-unfitted position, local to its node.</summary>
            internal float[] ClosedPosition;
            internal float[] Emitter;
            internal float SourceVolume, PlayerVolume, MinDistance, MaxDistance, MixerDb;
        }

        /// <summary>One seam in one clip: the frames a cut removes.</summary>
        internal sealed class Seam
        {
            internal double RemoveS;
            internal int C0, C1;
            internal float RampDb;
            internal bool Ok;
        }

        /// <summary>The cut a clip's body is fitted with.</summary>
        internal sealed class Fit
        {
            internal string Mode = FitAsIs;
            internal double EventS;
            internal int BodyFrom, BodyTo, XfadeFrames;
            internal Seam[] Seams = new Seam[0];
        }

        internal sealed class ClipInfo
        {
            internal string Id, File;
            internal int Channels, SampleRate, Frames, Bytes;
            internal bool PitchBaked;
            internal Fit Fit = new Fit();
        }

        internal sealed class Manifest
        {
            internal string MapKey;
            internal Row[] Rows;
            internal ClipInfo[] Clips;

            internal ClipInfo ClipOf(string id)
            {
                // This returns null when no clip has the id. Parse keeps ids unique, so the first
                // match is the only one.
                foreach (var c in Clips) if (c.Id == id) return c;
                return null;
            }
        }

        internal const string FitBodyCut = "body_cut", FitAsIs = "as_is";

        /// <summary>
        /// Parse the manifest, and refuse a wrong schema, another map's file, or a row whose clip is not
        /// in the file.
        /// </summary>
        internal static Manifest Parse(string json, string expectedKey)
        {
            JObject root;
            try { root = JObject.Parse(json); }
            catch (Exception e) { throw new InvalidDataException("gate sound manifest is not valid JSON: " + e.Message); }

            // A missing schema_version reads as 0 and is refused.
            if (((int?)root["schema_version"] ?? 0) != SchemaVersion)
                throw new InvalidDataException("gate sound manifest schema is not " + SchemaVersion);
            if ((string)root["map_key"] != expectedKey)
                throw new InvalidDataException("gate sound manifest is for map " + (string)root["map_key"] + ", not " + expectedKey);

            // Clips are read before rows so each row's clip can be checked against the known ids.
            var clips = new List<ClipInfo>();
            var ids = new HashSet<string>();
            foreach (var c in root["clips"] as JArray ?? new JArray())
            {
                var clip = ParseClip(c);
                if (!ids.Add(clip.Id)) throw new InvalidDataException("gate sound manifest lists the clip " + clip.Id + " twice");
                clips.Add(clip);
            }

            var rows = new List<Row>();
            foreach (var r in root["rows"] as JArray ?? new JArray())
                rows.Add(ParseRow(r, ids));

            // An empty list is refused only after both are parsed, so an unknown clip is reported
            // first.
            if (rows.Count == 0 || clips.Count == 0)
                throw new InvalidDataException("gate sound manifest has no rows or no clips");

            return new Manifest { MapKey = expectedKey, Rows = rows.ToArray(), Clips = clips.ToArray() };
        }

        private static Row ParseRow(JToken t, HashSet<string> clipIds)
        {
            var row = new Row
            {
                Barrier = (string)t["barrier"],
                Part = t["part"] == null || t["part"].Type == JTokenType.Null ? null : (string)t["part"],
                Clip = (string)t["clip"],
                Origin = (string)t["origin"] ?? "",
                At = Vec3(t["at"], true, "at"),
                ClosedPosition = Vec3(t["closed_position"], true, "closed_position"),
                Emitter = Vec3(t["emitter"], false, "emitter"),
                SourceVolume = Number(t["source_volume"], "source_volume"),
                PlayerVolume = Number(t["player_volume"], "player_volume"),
                MinDistance = Number(t["min_distance"], "min_distance"),
                MaxDistance = Number(t["max_distance"], "max_distance"),
                MixerDb = Number(t["mixer_db"], "mixer_db"),
            };
            if (string.IsNullOrEmpty(row.Barrier)) throw new InvalidDataException("a gate sound row has no barrier");
            if (!clipIds.Contains(row.Clip ?? ""))
                throw new InvalidDataException("gate sound row " + row.Origin + " names the unknown clip " + row.Clip);
            // pitch must be present and exactly 1.
            if (Number(t["pitch"], "pitch") != 1f)
                throw new InvalidDataException("gate sound row " + row.Origin + " asks for a pitch other than 1: the clip carries its pitch");
            if (row.SourceVolume < 0 || row.SourceVolume > 2 || row.PlayerVolume < 0 || row.PlayerVolume > 2)
                throw new InvalidDataException("gate sound row " + row.Origin + " has a volume outside 0..2");
            // The negated form also refuses NaN. A zero minimum, or a maximum not above the
            // minimum, is refused.
            if (!(row.MinDistance > 0) || !(row.MaxDistance > row.MinDistance))
                throw new InvalidDataException("gate sound row " + row.Origin + " has no usable distances");
            if (row.MixerDb < -80 || row.MixerDb > 20)
                throw new InvalidDataException("gate sound row " + row.Origin + " has an implausible mixer level");
            return row;
        }

        /// <summary>Parse one clip with its format, its fit header and its seams, and refuse what does not fit the clip.</summary>
        private static ClipInfo ParseClip(JToken t)
        {
            var clip = new ClipInfo
            {
                Id = (string)t["id"],
                File = (string)t["file"],
                Channels = (int?)t["channels"] ?? 0,
                SampleRate = (int?)t["sampleRate"] ?? 0,
                Frames = (int?)t["frames"] ?? 0,
                Bytes = (int?)t["bytes"] ?? 0,
                PitchBaked = (bool?)t["pitch_baked"] ?? false,
            };
            if (string.IsNullOrEmpty(clip.Id) || !IsLeafName(clip.File))
                throw new InvalidDataException("a gate sound clip has no id or a file name that is not a plain name");
            if (clip.Channels < 1 || clip.Channels > 2 || clip.SampleRate < 8000 || clip.SampleRate > 192000 || clip.Frames < 1)
                throw new InvalidDataException("gate sound clip " + clip.Id + " has no usable format");
            // Clips are 16-bit samples, 2 bytes each, behind a 44-byte header. For 1000 stereo
            // frames that is 44 + 4000 = 4044 bytes.
            if (clip.Bytes != 44 + clip.Frames * clip.Channels * 2)
                throw new InvalidDataException("gate sound clip " + clip.Id + ": the recorded size is no 44-byte header plus its samples");
            var fit = t["fit"];
            if (fit == null) throw new InvalidDataException("gate sound clip " + clip.Id + " has no fit block");
            string mode = (string)fit["mode"];
            // An as_is clip keeps the default Fit, and any other fit fields are ignored.
            if (mode == FitAsIs) return clip;
            if (mode != FitBodyCut)
                throw new InvalidDataException("gate sound clip " + clip.Id + " has the unknown fit mode " + mode);

            var body = fit["body_f"] as JArray;
            var seams = new List<Seam>();
            clip.Fit = new Fit
            {
                Mode = FitBodyCut,
                EventS = (double?)fit["event_s"] ?? 0,
                XfadeFrames = (int?)fit["xfade_f"] ?? 0,
                BodyFrom = body != null && body.Count == 2 ? (int)body[0] : -1,
                BodyTo = body != null && body.Count == 2 ? (int)body[1] : -1,
            };
            if (!(clip.Fit.EventS > 0) || clip.Fit.XfadeFrames < 1
                || clip.Fit.BodyFrom < 0 || clip.Fit.BodyTo <= clip.Fit.BodyFrom || clip.Fit.BodyTo > clip.Frames)
                throw new InvalidDataException("gate sound clip " + clip.Id + " has an unusable fit header");
            foreach (var s in fit["seams"] as JArray ?? new JArray())
            {
                var seam = new Seam
                {
                    RemoveS = (double?)s["remove_s"] ?? 0,
                    C0 = (int?)s["c0f"] ?? -1, C1 = (int?)s["c1f"] ?? -1,
                    RampDb = (float?)s["ramp_db"] ?? 0, Ok = (bool?)s["ok"] ?? false,
                };
                // The seam must leave room for the crossfade before c0, start inside the body and
                // end within the clip. ApplyCut checks the same thing again.
                if (seam.C0 - clip.Fit.XfadeFrames < 0 || seam.C0 <= clip.Fit.BodyFrom || seam.C1 <= seam.C0 || seam.C1 > clip.Frames)
                    throw new InvalidDataException("gate sound clip " + clip.Id + " has a seam outside the clip");
                // At 48000 Hz, c1-c0 = 24000 frames is 0.5 s. remove_s may differ by at most 2 ms.
                if (Math.Abs((seam.C1 - seam.C0) / (double)clip.SampleRate - seam.RemoveS) > 0.002)
                    throw new InvalidDataException("gate sound clip " + clip.Id + " has a seam whose frames and seconds disagree");
                seams.Add(seam);
            }
            clip.Fit.Seams = seams.ToArray();
            return clip;
        }

        private static float[] Vec3(JToken t, bool nullable, string what)
        {
            if (t == null || t.Type == JTokenType.Null)
            {
                if (nullable) return null;
                throw new InvalidDataException("gate sound row lacks " + what);
            }
            var a = t as JArray;
            if (a == null || a.Count != 3) throw new InvalidDataException("gate sound row " + what + " is not three numbers");
            float[] v = { (float)a[0], (float)a[1], (float)a[2] };
            foreach (float f in v) if (float.IsNaN(f) || float.IsInfinity(f))
                throw new InvalidDataException("gate sound row " + what + " is not finite");
            return v;
        }

        private static float Number(JToken t, string what)
        {
            if (t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer))
                throw new InvalidDataException("gate sound row lacks the number " + what);
            float f = (float)t;
            if (float.IsNaN(f) || float.IsInfinity(f)) throw new InvalidDataException("gate sound row " + what + " is not finite");
            return f;
        }

        /// <summary>A name that cannot escape the sounds directory.</summary>
        internal static bool IsLeafName(string name) =>
            !string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
            && name != "." && name != ".." && !name.Contains("..");

        // --- matching ---

        /// <summary>
        /// Whether a row plays on a gate part: the same barrier, the same part when the row names one,
        /// and `at` and `closed_local` within 0.05 of the row's when the row gives them.
        /// </summary>
        internal static bool RowApplies(Row row, PartKey key)
        {
            if (!string.Equals(row.Barrier, key.Barrier, StringComparison.Ordinal)) return false;
            // A row without a part matches any part. KeyOf turns a null part into "", so only a
            // row naming "" matches it.
            if (row.Part != null && !string.Equals(row.Part, key.Part, StringComparison.Ordinal)) return false;
            if (row.At != null && !Within(row.At, key.At, 0.05f)) return false;
            if (row.ClosedPosition != null && !Within(row.ClosedPosition, key.ClosedLocal, 0.05f)) return false;
            return true;
        }

        private static bool Within(float[] a, float[] b, float tolerance)
        {
            // A key without a position never matches a row that gives one.
            if (a == null || b == null) return false;
            float dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            return dx * dx + dy * dy + dz * dz <= tolerance * tolerance;
        }

        /// <summary>The rows a set of gate parts plays, once each, in manifest order.</summary>
        internal static List<int> RowsFor(Row[] rows, IList<PartKey> keys)
        {
            var matched = new SortedSet<int>();
            foreach (var key in keys)
                for (int i = 0; i < rows.Length; i++)
                    if (RowApplies(rows[i], key)) matched.Add(i);
            return new List<int>(matched);
        }

        // --- gain, falloff, fit ---

        internal static float DbToLinear(float db) => (float)Math.Pow(10.0, db / 20.0);

        /// <summary>
        /// The final gain of one source: source_volume times player_volume times the mixer level times
        /// the user's volume. The user's multiplier is clamped, so a settings file cannot overdrive it.
        /// </summary>
        internal static float Gain(Row row, float userVolume)
        {
            // NaN becomes 1. Infinity and negative values are clamped to 8 and 0.
            if (float.IsNaN(userVolume)) userVolume = 1f;
            userVolume = Math.Max(0f, Math.Min(MaxUserVolume, userVolume));
            // With source 0.8, player 1, mixer -6 dB (about 0.501) and user 2, the gain is about
            // 0.80.
            return row.SourceVolume * row.PlayerVolume * DbToLinear(row.MixerDb) * userVolume;
        }
        internal const float MaxUserVolume = 8f;

        /// <summary>
        /// The rolloff range for the user's scale: the captured max_distance times the scale, rounded,
        /// and at least 1. An unusable scale counts as 1.
        /// </summary>
        internal static int Rolloff(Row row, float scale)
        {
            if (float.IsNaN(scale) || scale <= 0) scale = 1f;
            // Math.Round rounds halves to even. With max_distance 40 and scale 0.5 this gives 20.
            // With scale 0.01 it gives 0.4, which rounds to 0 and is lifted to 1.
            return Math.Max(1, (int)Math.Round(row.MaxDistance * scale));
        }

        /// <summary>The user's scale, clamped to 0.1..1; NaN gives 0.5.</summary>
        internal static float ClampScale(float scale)
        {
            // Infinity is clamped to 1 and negative values to 0.1.
            if (float.IsNaN(scale)) return 0.5f;
            return Math.Max(0.1f, Math.Min(1f, scale));
        }

        /// <summary>
        /// The seam a body is fitted with, or -1 for the unfitted clip: of the seams that passed, the one
        /// removing the most while remove_s stays within (1-scale)*event_s. From
        /// <see cref="FitOffFromScale"/> up the clip plays unfitted.
        /// </summary>
        internal static int PickSeam(Fit fit, float scale)
        {
            // An as_is clip keeps the default empty seam list, so it always plays unfitted.
            if (fit == null || fit.Mode != FitBodyCut || fit.Seams.Length == 0) return -1;
            scale = ClampScale(scale);
            // At 0.95 and above, and so at the default top of 1, no seam is cut.
            if (scale >= FitOffFromScale) return -1;
            // With scale 0.6 and event_s 2.0 the budget is 0.8 s. Of passed seams removing 0.5,
            // 0.7 and 0.9 s, the 0.7 s seam wins. On equal RemoveS the earlier seam is kept.
            double budget = (1.0 - scale) * fit.EventS + RemovalSlack;
            int best = -1;
            for (int i = 0; i < fit.Seams.Length; i++)
            {
                var s = fit.Seams[i];
                if (!s.Ok || s.RemoveS > budget) continue;
                if (best < 0 || s.RemoveS > fit.Seams[best].RemoveS) best = i;
            }
            return best;
        }

        internal const float FitOffFromScale = 0.95f;

        /// <summary>Rounding slack on the budget.</summary>
        internal const double RemovalSlack = 1e-6;

        /// <summary>When the event lands in the clip once the seam is cut out.</summary>
        internal static double EventLandsAt(Fit fit, int seam) => fit.EventS - (seam < 0 ? 0 : fit.Seams[seam].RemoveS);

        // --- the fit ---

        /// <summary>
        /// Cut the interval between a seam and its mate out of interleaved samples, and join what is
        /// left with the even-power (constant-power) crossfade: y = x0cos(theta) + x1sin(theta), theta =
        /// (pi/2) n/N, n = 0..N-1. When the seam carries a ramp, the body from its start up to the seam
        /// is ramped in dB first.
        /// </summary>
        /// <param name="channels">1 or 2.</param>
        internal static float[] ApplyCut(float[] source, int channels, Fit fit, Seam seam)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (channels < 1 || source.Length % channels != 0) throw new ArgumentException("samples are no whole number of frames");
            int frames = source.Length / channels;
            int n = fit.XfadeFrames;
            int c0 = seam.C0, c1 = seam.C1, from = fit.BodyFrom;
            // The blend reads n frames before c0, so c0 must be at least n. The ramp runs from the
            // body start up to c0, so the start must lie before it.
            if (n < 1 || c0 - n < 0 || c0 >= c1 || c1 > frames || from < 0 || from >= c0)
                throw new ArgumentException("the seam does not fit the clip");

            float[] body = source;
            if (seam.RampDb != 0f)
            {
                // The ramp works on a copy, so the caller's array is never changed. Without a ramp
                // the source is only read.
                body = (float[])source.Clone();
                int span = c0 - from;
                for (int i = 0; i < span; i++)
                {
                    // Per-frame in log-gain.
                    double db = span > 1 ? seam.RampDb * (double)i / (span - 1) : 0.0;
                    float gain = (float)Math.Pow(10.0, db / 20.0);
                    for (int c = 0; c < channels; c++) body[(from + i) * channels + c] *= gain;
                }
            }

            // The output drops the c1-c0 removed frames. With 1000 frames, c0 400, c1 600 and n 50
            // it holds 800 frames: 0..349 copied, 350..399 blended, and source 600..999 landing at
            // 400..799.
            var output = new float[(frames - (c1 - c0)) * channels];
            Array.Copy(body, 0, output, 0, (c0 - n) * channels);
            for (int i = 0; i < n; i++)
            {
                // At i = 0 the gain pair is (1, 0), and theta never reaches pi/2 because i stops
                // at n-1. The frames before the cut fade out while the n frames before c1 fade in,
                // at a power sum of 1.
                double theta = (Math.PI / 2.0) * i / n;
                float a = (float)Math.Cos(theta), b = (float)Math.Sin(theta);
                for (int c = 0; c < channels; c++)
                    output[(c0 - n + i) * channels + c] = body[(c0 - n + i) * channels + c] * a + body[(c1 - n + i) * channels + c] * b;
            }
            // The tail from c1 on shifts back by c1-c0 frames, so it starts right after the blend
            // that ends at c0.
            Array.Copy(body, c1 * channels, output, c0 * channels, (frames - c1) * channels);
            return output;
        }
    }
}
