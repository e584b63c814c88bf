/*
 * Immutable record of one dust descriptor: scene and path, time speed, size, quad tile-set side,
 * UV padding, center and extent.
 */
namespace ArenaMapPort.Shared;

public sealed record ArenaDustDescriptor(
    string Scene,
    string Path,
    float TimeSpeed,
    float Size,
    int QuadTileSetSide,
    float UvTilePadding,
    float CenterX,
    float CenterY,
    float CenterZ,
    float ExtentX,
    float ExtentY,
    float ExtentZ);
