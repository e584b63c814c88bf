namespace ArenaMapPort.Client;

/// <summary>
/// The scoreboard values a claim holds, copied whole to readers. default is "no claim".
/// </summary>
internal struct ScoreMonitorSnapshot
{
    internal int Claim;
    internal string Owner;
    internal bool Demo;
    internal int Version;
    internal int ColorA, ColorB, TeamSize;
    internal int ScoreA, ScoreB, AliveA, AliveB;
    internal int ClockMode;
    internal float ClockSeconds;
}
