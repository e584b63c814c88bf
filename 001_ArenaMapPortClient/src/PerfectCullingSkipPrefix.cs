namespace ArenaMapPort.Client
{
    // Skips PerfectCulling's cross-scene auto culling on a ported map: the map ships no baked
    // culling volumes for its scenes, so the sampler has nothing to initialise from and would
    // cull against data that is not there. Other maps run the native code.
    internal static class PerfectCullingSkipPrefix
    {
        private static bool _logged;

        /// <summary>
        /// A Harmony prefix that returns false skips the native call.
        /// </summary>
        internal static bool Prefix()
        {
            if (!ArenaMapRaid.IsLoaded()) return true;
            // Skipped on every call, logged once per session.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogDebug("[RaidFix] skipped PerfectCullingCrossSceneSampler.InitializeAutoCulling "
                    + "(no baked PerfectCulling data on this map; its renderers stay unculled by it)");
            }
            return false;
        }
    }
}
