using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Per-map defaults for the lighting rig. Bay5, Equator, Air Pit and Bowl use the
    /// Reserve donor; other maps use the Off donor. Equator carries its own reduced
    /// reflection and ambient values.
    /// </summary>
    internal static class MapLightingDefaults
    {
        internal const string OffDonor = "Off";
        internal const string ReserveDonor = "Reserve_Base_Scripts";

        /// <summary>The rig values for one map.</summary>
        internal sealed class RigValues
        {
            /// <summary>
            /// RigValues built outside Rig start on the Off donor.
            /// </summary>
            internal string Donor = OffDonor;
            internal float ZeroLevel;
            internal float HeightFalloff;
            internal bool ReserveTextureBudget;
            internal bool UseDonorCameraPrefab;
            internal float ReflectionIntensity;
            internal float AmbientIntensity;
            internal float IndoorFloorSmoothness;
            /// <summary>
            /// A whole-number percentage: 30 for Equator, 50 for every other map.
            /// </summary>
            internal int IndoorCoverPercent;
            internal float IndoorReflectionStrength;
            /// <summary>Set for Bay5 only.</summary>
            internal bool IndoorSurfaceRepair;

            /// <summary>Cap on reflective-floor specular; reduced for Equator only.</summary>
            internal float ReflectiveSpecularCap;
        }

        internal static RigValues Rig(string mapKey)
        {
            // These four maps use the Reserve donor, the reserve texture budget, the donor camera
            // prefab and the 0.025 height falloff.
            var indoored = mapKey == ArenaMapRegistry.Bay5.Key || mapKey == ArenaMapRegistry.Equator.Key
                || mapKey == ArenaMapRegistry.AirPit.Key || mapKey == ArenaMapRegistry.Bowl.Key;
            var reserveReflectionSource = mapKey == ArenaMapRegistry.Bay5.Key;
            var equator = mapKey == ArenaMapRegistry.Equator.Key;
            var reducesTarkovFloor = mapKey == ArenaMapRegistry.AirPit.Key || mapKey == ArenaMapRegistry.Bowl.Key;
            return new RigValues
            {
                Donor = indoored ? ReserveDonor : OffDonor,
                ZeroLevel = reserveReflectionSource ? -8.2f : equator || reducesTarkovFloor ? -4.4f : 0f,
                HeightFalloff = indoored ? 0.025f : 0.029f,
                ReserveTextureBudget = indoored,
                UseDonorCameraPrefab = indoored,
                ReflectionIntensity = equator ? 0.85f : 1f,
                AmbientIntensity = equator ? 0.5f : 1f,
                IndoorFloorSmoothness = indoored ? 0.5f : 1f,
                IndoorCoverPercent = equator ? 30 : 50,
                IndoorReflectionStrength = equator ? 0.95f : 1f,
                IndoorSurfaceRepair = reserveReflectionSource,
                ReflectiveSpecularCap = equator ? 0.3f : 1f
            };
        }

        /// <summary>
        /// True when the map declares authored sun paths.
        /// </summary>
        internal static bool BindsAuthoredSunKeys(ArenaMapDescriptor map)
        {
            // Expects SunPaths to be non-null; an empty array means no authored sun keys.
            return map.SunPaths.Length != 0;
        }
    }
}
