using System;

namespace ArenaMapPort.Client;

/// <summary>
/// Pure logic for the arena's spawn gates (Door_Sliding_Respawn_L/_R). Takes no Unity references;
/// callers read the values they need off the Unity objects first.
/// </summary>
internal static class SpawnGateModel
{
    /// <summary>Gate leaf names begin with this.</summary>
    internal const string DoorPrefix = "Door_Sliding_Respawn";

    /// <summary>Distance a leaf slides when opening.</summary>
    internal const float SlideDistance = 1.38f;

    internal const float CarveMargin = 0.2f;
    internal const float CarveHeightMargin = 0.5f;

    internal const float ProbeReach = 1.5f;

    internal const float ProbeSampleRadius = 1.5f;

    /// <summary>NavMeshPathStatus.PathComplete is the enum's zero value; anything else reads as sealed.</summary>
    internal const int PathComplete = 0;

    /// <summary>
    /// Slide direction for a leaf part: +1 for the left leaf, -1 for the right leaf, 0 for anything else.
    /// </summary>
    internal static int SlideDirection(string partName)
    {
        // Names must match exactly, so any other suffix gets 0 and does not slide.
        if (partName == DoorPrefix + "_L") return 1;
        if (partName == DoorPrefix + "_R") return -1;
        return 0;
    }

    internal static bool ShouldHold(bool featureEnabled, bool requested, bool testHold) =>
        featureEnabled && (requested || testHold);

    internal static bool HeldGateStaysClosed(bool featureEnabled, bool carveEnabled, bool openedThisRaid) =>
        featureEnabled && carveEnabled && !openedThisRaid;

    /// <summary>
    /// A zero or negative hold time never auto-releases.
    /// </summary>
    internal static bool AutoReleaseDue(float secondsSinceStarted, float holdSeconds) =>
        holdSeconds > 0f && secondsSinceStarted >= holdSeconds;

    /// <summary>
    /// Box over the given bounds, widened by <see cref="CarveMargin"/> on each side along X and Z and
    /// raised by <see cref="CarveHeightMargin"/>, with its bottom at <paramref name="minY"/>.
    /// </summary>
    internal static void CarverBox(
        float minX, float minY, float minZ, float maxX, float maxY, float maxZ,
        out float centreX, out float centreY, out float centreZ,
        out float sizeX, out float sizeY, out float sizeZ)
    {
        // Zero-size bounds pass this check, and the box still gets its margins.
        if (maxX < minX || maxY < minY || maxZ < minZ) throw new ArgumentException("inverted bounds");
        // For bounds X 0..2, Y 0..3 and Z 0..0.1, size is 2.4 × 3.5 × 0.5 and centreY is 1.75, so
        // the height margin only extends upward.
        const float margin = 2f * CarveMargin;
        sizeX = maxX - minX + margin;
        sizeZ = maxZ - minZ + margin;
        sizeY = maxY - minY + CarveHeightMargin;
        centreX = (minX + maxX) * 0.5f;
        centreZ = (minZ + maxZ) * 0.5f;
        centreY = minY + sizeY * 0.5f;
    }

    /// <summary>Thinner axis of a carver box (x=0, z=2); x on a tie.</summary>
    internal static int ThinAxis(float sizeX, float sizeZ) => sizeX <= sizeZ ? 0 : 2;

    /// <summary>
    /// If a seal is expected, it only counts as a contradiction when some doorway was probed and
    /// none sealed, so zero probes never contradict. If no seal is expected, any sealed doorway
    /// contradicts.
    /// </summary>
    internal static bool EnclosureContradicts(bool expectSealed, int probedDoorways, int sealedDoorways)
        => expectSealed ? probedDoorways > 0 && sealedDoorways == 0 : sealedDoorways > 0;

    internal static bool Sealed(int pathStatus) => pathStatus != PathComplete;

    /// <summary>
    /// Every condition must hold, so a gate that is held or still opening reads as not open.
    /// </summary>
    internal static bool GatesOpen(bool installed, bool navMeshReady, int registeredParts, bool held, bool opening)
        => installed && navMeshReady && registeredParts > 0 && !held && !opening;

    /// <summary>Remaining transition time of the longest leaf; negative clamps to 0.</summary>
    internal static float OpeningSecondsRemaining(float longestSeconds, float elapsedSeconds)
    {
        var remaining = longestSeconds - elapsedSeconds;
        return remaining > 0f ? remaining : 0f;
    }
}
