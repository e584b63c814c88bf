using Audio.SpatialSystem;
using UnityEngine;

namespace ArenaMapPort.Client
{
    internal static partial class NativeSpatialAudio
    {
        /// <summary>
        /// Takes the owned graph down and gives the system its own values back; every step runs on
        /// its own, so one failing step does not keep the others from running. initialized: EFT's
        /// Initialize has (or may have) run on this graph, so the system is marked uninitialized
        /// and plays unoccluded until the next initialization. A second call does nothing.
        /// </summary>
        internal static void Release(State state, bool initialized)
        {
            if (state == null || state.Released) return;
            state.Released = true;
            CleanupStep(() => { state.Cancellation?.Cancel(); state.Cancellation?.Dispose(); });
            state.Cancellation = null;
            ReleaseRoomTones(state);
            CleanupStep(() => state.IndoorBus?.Dispose());
            state.IndoorBus = null;
            // Out of OwnedGroups, the group's own OnDestroy runs normally when Root goes.
            if (state.Group != null) OwnedGroups.Remove(state.Group);
            if (state.System != null)
            {
                CleanupStep(() => state.System._locationInfo = state.PreviousInfo);
                CleanupStep(() => state.System.OcclusionSettings = state.PreviousSettings);
                CleanupStep(() => state.System.poolsConfig = state.PreviousPools);
            }
            if (initialized) CleanupStep(() => SpatialAudioSystem.Initialized = false);
            CleanupStep(() => { if (state.Root != null) UnityEngine.Object.Destroy(state.Root); });
            CleanupStep(() => { if (state.Info != null) UnityEngine.Object.Destroy(state.Info); });
            CleanupStep(() => { if (state.Settings != null) UnityEngine.Object.Destroy(state.Settings); });
            if (_state == state) _state = null;
            Plugin.Log.LogDebug($"{Tag} {state.MapKey}: owned acoustic graph released (initialized={initialized})");
        }
    }
}
