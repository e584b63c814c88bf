/*
 * Carries one load attempt's failure records and status flags into SelectAttempt, which turns them
 * into at most one notice. Values are set once and never change; Gate may stay null, and
 * SelectAttempt then falls back to a NotStarted snapshot.
 */
using System.Collections.Generic;

namespace ArenaMapPort.Client
{
    /// <summary>한 번의 로드 시도가 남긴 실패 기록과 상태를 담아 선택에 넘긴다.</summary>
    internal sealed class AttemptFailureInput
    {
        internal AttemptFailureInput(string mapKey, string mapName, IReadOnlyList<MapLoadFailure> records,
            GateSnapshot gate, bool canceledByPlayer, bool reachedStarted, string clientVersion,
            bool nativeErrorReported = false)
        {
            MapKey = mapKey;
            MapName = mapName;
            // A null list becomes an empty array, so the selection loop can iterate without a null
            // check.
            Records = records ?? new MapLoadFailure[0];
            Gate = gate;
            CanceledByPlayer = canceledByPlayer;
            ReachedStarted = reachedStarted;
            ClientVersion = clientVersion;
            NativeErrorReported = nativeErrorReported;
        }

        internal string MapKey { get; }
        internal string MapName { get; }
        internal IReadOnlyList<MapLoadFailure> Records { get; }
        internal GateSnapshot Gate { get; }
        internal bool CanceledByPlayer { get; }
        internal bool ReachedStarted { get; }
        internal string ClientVersion { get; }
        internal bool NativeErrorReported { get; }
    }
}
