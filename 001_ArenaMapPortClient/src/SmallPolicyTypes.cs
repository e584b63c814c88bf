using System;

namespace ArenaMapPort.Client
{
    /// <summary>Which Equator profile a raid uses; None off Equator or before a load picks one.</summary>
    internal enum EquatorProfile { None, Day, Night }

    /// <summary>How AirPit's fog-sheet quads are drawn: with the substitute shader, or not at all.</summary>
    internal enum FogSheetMode { StandIn, Hidden }

    /// <summary>The ambience mixer bus a group is routed to: indoor or outdoor.</summary>
    internal enum AmbientBus { In, Out }

    /// <summary>The acoustic class of a room, by its size and materials; Outdoor is no room.</summary>
    internal enum RoomShotClass { Outdoor, Hall, Shop, Metal }

    /// <summary>
    /// The reflective specular cap: which shaders it covers and by how much a specular color is
    /// scaled so that its strongest channel times the strength stays under the cap.
    /// </summary>
    internal static class SpecularCapPolicy
    {
        /// <summary>The p0/Reflective shader family.</summary>
        internal static bool MatchesShader(string? shaderName)
            => shaderName != null && shaderName.StartsWith("p0/Reflective", StringComparison.Ordinal);

        /// <summary>
        /// min(1, cap / (max(r, g, b) x strength)); 1 or more leaves the color alone, a cap of 0
        /// gives 0. A color or strength of 0, or a cap that is not a number, leaves the color alone.
        /// </summary>
        internal static float ColorScale(float r, float g, float b, float strength, float cap)
        {
            if (float.IsNaN(cap)) return 1f;
            if (cap <= 0f) return 0f;
            float output = Math.Max(r, Math.Max(g, b)) * strength;
            if (float.IsNaN(output) || output <= cap) return 1f;
            return Math.Min(1f, cap / output);
        }
    }
}
