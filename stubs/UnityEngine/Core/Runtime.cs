// Stand-in for the Unity engine's runtime services: Debug (to the console), Application, Random,
// Screen, SystemInfo, Resources, LayerMask, KeyCode, AnimationCurve/Keyframe (real Hermite
// evaluation), and the serialization attributes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity's LogType also has Assert = 1, which this stub leaves out.
    /// </summary>
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static partial class Debug
    {
        /// <summary>Where log lines go; the host may replace it (for example to collect them in a test).</summary>
        public static Action<LogType, string> StandInSink = (type, text) =>
        {
            if (type == LogType.Log) Console.Out.WriteLine("[Unity] " + text);
            else Console.Error.WriteLine("[Unity " + type + "] " + text);
        };

        public static void LogWarning(object message) => StandInSink(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => StandInSink(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => StandInSink(LogType.Exception, exception?.ToString() ?? "Null");
    }

    public static partial class Application
    {
        /// <summary>
        /// This and isBatchMode are settable here so the host can choose them. In Unity both are
        /// read-only and report the real player state.
        /// </summary>
        public static bool isFocused { get; set; } = true;
        /// <summary>The game client runs as a windowed player, not in batch mode.</summary>
        public static bool isBatchMode { get; set; } = false;
    }

    public static partial class Random
    {
        /// <summary>
        /// The fixed seed makes every run produce the same sequence. Unity seeds its generator
        /// differently at each startup.
        /// </summary>
        private static System.Random s_Random = new System.Random(12345);

        /// <summary>
        /// NextDouble never returns 1, so value stays below 1 and Range stays below maxInclusive.
        /// Unity's value and float Range can return their upper bound.
        /// </summary>
        public static float value => (float)s_Random.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static partial class Screen
    {
        /// <summary>
        /// These are fixed, settable defaults. Unity's Screen.width and Screen.height are read-only
        /// and report the current window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAllLive(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAllLive(type);

        /// <summary>Assets under a Resources path: the host registers them with StandIn.ResourceStore.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
            => StandIn.ResourceStore.Under(path).OfType<T>().Where(o => o != null).ToArray();

        public static T Load<T>(string path) where T : Object => StandIn.ResourceStore.At(path) as T;
    }

    public partial struct LayerMask
    {
        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>Layer names as set up by the host (StandIn.Layers); the engine's built-in ones are preset.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? StandIn.Layers.Names[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < 32; i++)
                if (StandIn.Layers.Names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l != -1) mask |= 1 << l;
            }
            return mask;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Clear = 12,
        Pause = 19,
        N = 110, R = 114,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        Mouse3 = 326, Mouse4 = 327
    }

    public enum WrapMode
    {
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8
    }

    public enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2
    }

    public partial struct Keyframe
    {
        private float m_Time, m_Value, m_InTangent, m_OutTangent, m_InWeight, m_OutWeight;
        private int m_WeightedMode;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f, 1f / 3f, 1f / 3f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value, inTangent, outTangent, 1f / 3f, 1f / 3f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
            m_InWeight = inWeight; m_OutWeight = outWeight; m_WeightedMode = 0;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
    }

    public partial class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve() { m_Keys = Array.Empty<Keyframe>(); }

        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray();
        }

        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        /// <summary>Sets key index's in and out tangent from its neighbours' slopes; weight -1..1 leans to the left or right slope.</summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Length) return;
            Keyframe k = m_Keys[index];
            bool hasPrev = index > 0, hasNext = index < m_Keys.Length - 1;
            float left = hasPrev ? Slope(m_Keys[index - 1], k) : 0f;
            float right = hasNext ? Slope(k, m_Keys[index + 1]) : 0f;
            float tangent;
            if (hasPrev && hasNext) tangent = (1f + weight) * 0.5f * left + (1f - weight) * 0.5f * right;
            else tangent = hasPrev ? left : right;
            k.inTangent = tangent;
            k.outTangent = tangent;
            m_Keys[index] = k;
        }

        private static float Slope(Keyframe a, Keyframe b)
        {
            float dx = b.time - a.time;
            return Mathf.Abs(dx) < 1E-12f ? 0f : (b.value - a.value) / dx;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        /// <summary>Cubic Hermite between keys (weighted keys use the Bezier form), clamped outside.</summary>
        public float Evaluate(float time)
        {
            Keyframe[] k = m_Keys;
            if (k.Length == 0) return 0f;
            if (k.Length == 1) return k[0].value;
            float first = k[0].time, last = k[k.Length - 1].time;
            time = Wrap(time, first, last);
            if (time <= first) return k[0].value;
            if (time >= last) return k[k.Length - 1].value;
            int i = 0;
            while (i < k.Length - 2 && time >= k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            bool weighted = (a.weightedMode & WeightedMode.Out) != 0 || (b.weightedMode & WeightedMode.In) != 0;
            if (weighted) return EvaluateWeighted(a, b, time);
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        private float Wrap(float time, float first, float last)
        {
            float len = last - first;
            if (len <= 0f) return time;
            if (time > last && postWrapMode == WrapMode.Loop) return first + Mathf.Repeat(time - first, len);
            if (time < first && preWrapMode == WrapMode.Loop) return first + Mathf.Repeat(time - first, len);
            if (time > last && postWrapMode == WrapMode.PingPong) return first + Mathf.PingPong(time - first, len);
            if (time < first && preWrapMode == WrapMode.PingPong) return first + Mathf.PingPong(time - first, len);
            return time;
        }

        private static float EvaluateWeighted(Keyframe a, Keyframe b, float time)
        {
            float dt = b.time - a.time;
            float wOut = (a.weightedMode & WeightedMode.Out) != 0 ? a.outWeight : 1f / 3f;
            float wIn = (b.weightedMode & WeightedMode.In) != 0 ? b.inWeight : 1f / 3f;
            // Bezier control points in (time, value).
            float x0 = a.time, y0 = a.value;
            float x1 = a.time + wOut * dt, y1 = a.value + wOut * dt * a.outTangent;
            float x2 = b.time - wIn * dt, y2 = b.value - wIn * dt * b.inTangent;
            float x3 = b.time, y3 = b.value;
            // Solve x(s) = time by bisection (x is monotonic for weights in [0, 1]).
            float lo = 0f, hi = 1f, s = 0.5f;
            for (int iter = 0; iter < 40; iter++)
            {
                s = (lo + hi) * 0.5f;
                float x = Bezier(x0, x1, x2, x3, s);
                if (x < time) lo = s; else hi = s;
            }
            return Bezier(y0, y1, y2, y3, s);
        }

        private static float Bezier(float p0, float p1, float p2, float p3, float s)
        {
            float u = 1f - s;
            return u * u * u * p0 + 3f * u * u * s * p1 + 3f * u * s * s * p2 + s * s * s * p3;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only one required type is kept. Unity's attribute also has constructors that take two or
        /// three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

}

namespace UnityEngine.StandIn
{
    /// <summary>Layer names (LayerMask.NameToLayer / LayerToName); the engine's built-in ones are preset.</summary>
    public static partial class Layers
    {
        public static readonly string[] Names = new string[32];

        static Layers()
        {
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
        }

        public static void Set(int layer, string name) => Names[layer] = name;
    }

    /// <summary>What Resources.Load/LoadAll find: the host adds objects under a path.</summary>
    public static partial class ResourceStore
    {
        private static readonly List<(string path, Object obj)> s_Items = new List<(string, Object)>();

        public static void Add(string path, Object obj) => s_Items.Add((Normalize(path), obj));

        internal static IEnumerable<Object> Under(string path)
        {
            string p = Normalize(path);
            return s_Items.Where(i => i.path == p || i.path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase) || p.Length == 0)
                .Select(i => i.obj).ToList();
        }

        internal static Object At(string path)
        {
            string p = Normalize(path);
            return s_Items.Where(i => string.Equals(i.path, p, StringComparison.OrdinalIgnoreCase)).Select(i => i.obj).FirstOrDefault(o => o != null);
        }

        private static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');
    }
}
