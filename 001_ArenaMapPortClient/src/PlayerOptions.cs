using BepInEx.Configuration;

namespace ArenaMapPort.Client;

/// <summary>
/// The player's own choice among the public options: Equator's natural night.
/// </summary>
internal static class PlayerOptions
{
    private static ConfigEntry<bool>? _naturalEquatorNight;

    /// <summary>Read live; a raid takes the value it finds when it starts loading.</summary>
    internal static bool NaturalEquatorNight => _naturalEquatorNight?.Value == true;

    internal static void Install(ConfigFile config)
    {
        _naturalEquatorNight = config.Bind("Appearance", "NaturalEquatorNight", false,
            "Equator at 00:00 keeps the map's own look with the Day appearance settings instead of the neon "
            + "night variant. Takes effect at the next raid.");
    }
}
