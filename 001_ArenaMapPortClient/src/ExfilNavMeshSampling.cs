using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>Shared whole-NavMesh extraction discovery, independent of Unity state.</summary>
    internal static class ExfilNavMeshSampling
    {
        internal const float NearRadius = 1f;
        internal const float FallbackRadius = 6f;

        internal delegate bool Sampler<T>(float radius, out T hit);

        /// <summary>Preserve a compatible near hit; use the wider source-marker fallback only on miss.</summary>
        internal static bool TrySample<T>(Sampler<T> sample, out T hit, out float sampleRadius)
        {
            sampleRadius = NearRadius;
            if (sample(sampleRadius, out hit)) return true;
            sampleRadius = FallbackRadius;
            return sample(sampleRadius, out hit);
        }
    }
}
