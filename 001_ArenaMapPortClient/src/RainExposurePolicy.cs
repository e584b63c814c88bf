/*
 * Pure rain-exposure tests: a hit height counts as overhead only when it is finite and more than
 * 0.2 above the listener.
 */
namespace ArenaMapPort.Client;

internal static class RainExposurePolicy
{
    internal static bool IsOverhead(bool nothing, float height, float listenerY) =>
        !nothing && !float.IsNaN(height) && !float.IsInfinity(height) &&
        height > listenerY + 0.2f;

    /// <summary>
    /// Needs exactly nine valid samples, and the uint cast also rejects negative counts; 6 or 7
    /// covered keeps the previous answer, and with none 7 counts as covered.
    /// </summary>
    internal static bool? Covered(int covered, int valid, bool? previous) => valid != 9 || (uint)covered > (uint)valid ? null : covered switch {
        <= 5 => false,
        >= 8 => true,
        _ => previous ?? covered >= 7
    };
}
