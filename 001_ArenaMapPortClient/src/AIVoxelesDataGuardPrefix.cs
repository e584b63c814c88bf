using System.Collections.Generic;
using EFT;

namespace ArenaMapPort.Client
{
    // Gives AIVoxelesData.RestoreData on a ported map what the missing bot-nav bake leaves null:
    // an empty voxel list (the shape BSG's deserialization gives an empty bake) and an empty
    // group-point table. Without covers data there is nothing to restore into, and the call is
    // skipped. Other maps run the native code untouched.
    internal static class AIVoxelesDataGuardPrefix
    {
        private static bool _filledLogged;
        private static bool _skipLogged;

        /// <summary>
        /// A Harmony prefix that returns false skips the native call. The arguments are read
        /// through __args, in the order RestoreData declares them (group points, covers data).
        /// </summary>
        internal static bool Prefix(AIVoxelesData __instance, object[] __args)
        {
            if (!ArenaMapRaid.IsLoaded() || __instance == null) return true;
            bool filled = false;
            if (__instance.VoxelsList == null)
            {
                __instance.VoxelsList = new List<NavGraphVoxelSimple>();
                filled = true;
            }
            if (__args != null && __args.Length >= 1 && __args[0] == null)
            {
                __args[0] = new Dictionary<int, GroupPoint>();
                filled = true;
            }
            if (filled && !_filledLogged)
            {
                _filledLogged = true;
                Plugin.Log.LogDebug("[RaidFix] AIVoxelesData.RestoreData: filled the missing voxel list / group points with empty ones "
                    + "(no baked bot-nav data on this map)");
            }
            if (__args != null && __args.Length >= 2 && __args[1] == null)
            {
                if (!_skipLogged)
                {
                    _skipLogged = true;
                    Plugin.Log.LogWarning("[RaidFix] AIVoxelesData.RestoreData skipped: no AICoversData on this map to restore into");
                }
                return false;
            }
            return true;
        }
    }
}
