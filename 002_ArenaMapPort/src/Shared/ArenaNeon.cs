/*
 * Holds fixed neon fixture and accent placements for the Equator map, plus pure functions deciding
 * when and how strongly the neon shows. ArenaNeonPolicy gates everything on an enabled flag, the
 * "arena_equator" key and the Equator's fixed night hour. ArenaNeonFlicker turns elapsed time and
 * a fixture's seed into a brightness multiplier. The distance fades and the wet-floor smoothness
 * scale the effect. No state is shared, and every method returns the same value for the same
 * inputs.
 */
namespace ArenaMapPort.Shared;

public sealed record ArenaNeonFixture
{
    public ArenaNeonFixture(string name, bool magenta, float x, float bottom, float z, float height, float normalX,
        float normalZ, float range, float intensity, int flickerSeed = 0)
    {
        Name = name;
        Magenta = magenta;
        X = x;
        Bottom = bottom;
        Z = z;
        Height = height;
        NormalX = normalX;
        NormalZ = normalZ;
        Range = range;
        Intensity = intensity;
        FlickerSeed = flickerSeed;
    }

    public string Name { get; }
    public bool Magenta { get; }
    public float X { get; }
    public float Bottom { get; }
    public float Z { get; }
    public float Height { get; }
    public float NormalX { get; }
    public float NormalZ { get; }
    public float Range { get; }
    public float Intensity { get; }
    public int FlickerSeed { get; }
}

public static class ArenaNeonLayout
{
    /// <summary>
    /// Only three fixtures pass a flicker seed (47, 11, 29). The rest default to 0, which Evaluate
    /// treats as steady light.
    /// </summary>
    public static readonly ArenaNeonFixture[] Equator =
    [
        new("south-sign-left", true, -1.15f, 3.40f, -19.33f, 6.40f, 0, 1, 12f, 1.8f, 47),
        new("south-sign-right", true, 0.58f, 3.40f, -19.33f, 6.40f, 0, 1, 12f, 1.8f),
        new("north-sign-left", true, -1.18f, 3.40f, 25.69f, 6.40f, 0, -1, 12f, 1.8f),
        new("north-sign-right", true, 0.55f, 3.40f, 25.69f, 6.40f, 0, -1, 12f, 1.8f),
        new("south-column-west", false, -9.115f, 0.65f, -21.44f, 3.40f, 0, 1, 9f, 3f),
        new("south-column-east", false, 8.522f, 0.65f, -21.44f, 3.40f, 0, 1, 9f, 3f),
        new("north-column-west", false, -9.784f, 0.65f, 26.67f, 3.40f, 0, -1, 9f, 3f, 11),
        new("north-column-east", false, 8.856f, 0.65f, 26.79f, 3.40f, 0, -1, 9f, 3f),
        new("techlight-left", true, 9.71f, 0.45f, 34.38f, 2.50f, -1, 0, 7f, 2.4f),
        new("techlight-right", true, 9.71f, 0.45f, 38.66f, 2.50f, -1, 0, 7f, 2.4f, 29),
        new("side-column-west", false, -21.51f, 0.65f, 7.041f, 3.40f, 1, 0, 9f, 3f),
        new("side-column-east", false, 20.82f, 0.65f, 5.978f, 3.40f, -1, 0, 9f, 3f),
    ];

    public static readonly ArenaNightAccent[] EquatorAccents =
    [
        new("south-west", AccentColor.Amber, -17.00f, -7.72f, -76f),
        new("south-east", AccentColor.Green, 16.95f, -8.42f, 0f),
        new("north-west", AccentColor.Magenta, -18.00f, 14f, 0f),
        new("north-east", AccentColor.Amber, 21.00f, 14.5f, 90f),
        new("west-lane", AccentColor.Magenta, -21.8f, -16.8f, 90f),
        new("atrium-south", AccentColor.Cyan, 3.1f, -13.6f, -30f),
        new("west-cover", AccentColor.Green, -12.5f, 4f, 10f),
        new("east-cover", AccentColor.Cyan, 11.47f, -4f, 90f),
        new("techlight", AccentColor.Amber, 8.3f, 34.12f, 0f)
    ];
}

public sealed record ArenaNightAccent
{
    public ArenaNightAccent(string name, AccentColor color, float x, float z, float yaw)
    {
        Name = name;
        Color = color;
        X = x;
        Z = z;
        Yaw = yaw;
    }

    public string Name { get; }
    public AccentColor Color { get; }
    public float X { get; }
    public float Z { get; }
    public float Yaw { get; }
}

public static class ArenaNeonFlicker
{
    public static float Evaluate(double elapsedSeconds, int seed, float strength, float frequency)
    {
        // A seed of zero or below, the first four seconds, or any non-finite or non-positive input
        // gives full brightness 1.
        if (seed <= 0 || elapsedSeconds < 4 || double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) ||
            strength <= 0 || frequency <= 0 || float.IsNaN(strength) || float.IsInfinity(strength) ||
            float.IsNaN(frequency) || float.IsInfinity(frequency))
            return 1;

        var depth = Math.Min(strength, 1);
        // Cycle length is 20 seconds divided by frequency capped at 3. Frequency 1 gives 20 s, and
        // frequency 5 gives about 6.67 s.
        var cycle = 20 / Math.Min(frequency, 3);
        var local = elapsedSeconds - 4;
        // The index wraps modulo 2^32 before the cast, so very long run times still fit in a uint.
        var cycleIndex = (uint)(Math.Floor(local / cycle) % 4294967296.0);
        // Each cycle hashes its own state from the seed and the cycle index. The pattern therefore
        // changes per cycle but repeats exactly for the same seed and time.
        var state = Mix((uint)seed + cycleIndex * 0x9e3779b9u);
        // At frequency 1 the dip starts 2 to 16 s into the cycle. Even with the second dip,
        // everything ends before 20 s at any frequency.
        var start = (2 + 14 * Unit(state)) / Math.Min(frequency, 3);
        var phase = local % cycle - start;
        // The first dip lasts 0.12 to 0.22 s.
        var length = 0.12 + 0.10 * Unit(Mix(state + 1));
        var brightness = Pulse(phase, length);
        // An odd state adds a weaker second dip at 50–85% strength. It starts 0.07–0.15 s after
        // the first and lasts 0.07–0.16 s.
        if ((state & 1) != 0)
        {
            var gap = 0.07 + 0.08 * Unit(Mix(state + 2));
            var secondLength = 0.07 + 0.09 * Unit(Mix(state + 3));
            var secondBrightness = 0.50 + 0.35 * Unit(Mix(state + 4));
            brightness = Math.Max(brightness, secondBrightness * Pulse(phase - length - gap, secondLength));
        }

        // Brightness scaled by depth is subtracted. Strength 1 at the pulse peak returns 0, and
        // strength 0.5 returns 0.5.
        return (float)(1 - depth * brightness);
    }

    private static double Pulse(double phase, double length)
    {
        if (phase <= 0 || phase >= length) return 0;
        // Smoothstep edges ramp over 0.018 s, so a pulse shorter than 0.036 s never peaks.
        // Example: phase 0.009 in a 0.2 s pulse gives edge 0.5 and result 0.5.
        var edge = Math.Min(1.0, Math.Min(phase, length - phase) / 0.018);
        return edge * edge * (3 - 2 * edge);
    }

    /// <summary>
    /// Keeps the low 24 bits and scales them to 0..1 inclusive.
    /// </summary>
    private static double Unit(uint value) => (value & 0xffffff) / 16777215.0;

    /// <summary>
    /// Integer hash of xor-shifts and multiplies that relies on unchecked uint wraparound.
    /// </summary>
    private static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x7feb352dU;
        value ^= value >> 15;
        value *= 0x846ca68bU;
        return value ^ value >> 16;
    }
}

public static class ArenaNeonPolicy
{
    /// <summary>
    /// Active only when enabled, on the exact, case-sensitive key "arena_equator", and at the
    /// Equator's fixed night hour.
    /// </summary>
    public static bool IsActive(bool enabled, string mapKey, int? selectedHour) =>
        enabled && mapKey == "arena_equator" && selectedHour.HasValue &&
        selectedHour == ArenaMapRegistry.Equator.FixedNightHour;

    public static bool RequestsRain(bool enabled, bool rain, string mapKey, int? selectedHour) =>
        rain && IsActive(enabled, mapKey, selectedHour);

    // Keep neon contained to the Equator instead of washing across the whole map.
    public static float DistanceFade(float distance)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance)) return 0;
        // Full strength within 35 units, falling linearly to 0 at 50. Example: distance 42.5 gives
        // 0.5.
        return Math.Clamp((50 - distance) / 15, 0, 1);
    }

    public static float AccentDistanceFade(float distance)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance)) return 0;
        // Full strength within 20 units, 0 at 30. Example: distance 25 gives 0.5.
        return Math.Clamp((30 - distance) / 10, 0, 1);
    }

    /// <summary>
    /// Case-insensitive substring match on the renderer name. A null name gives false.
    /// </summary>
    public static bool IsFloorRenderer(string name) =>
        name is not null && (name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("asphalt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("parquet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("lounge", StringComparison.OrdinalIgnoreCase) >= 0);

    public static float WetFloorSmoothness(bool enabled, string mapKey, int? hour, float configured, float strength)
    {
        if (!IsActive(enabled, mapKey, hour) || float.IsNaN(configured) || float.IsInfinity(configured) ||
            float.IsNaN(strength) || float.IsInfinity(strength) || strength <= 0) return configured;
        // Moves smoothness toward at least 2.2 by strength capped at 1. Example: configured 1.0 at
        // strength 0.5 gives 1.6. Values already at or above 2.2 are unchanged.
        return configured + (Math.Max(configured, 2.2f) - configured) * Math.Min(strength, 1);
    }
}
