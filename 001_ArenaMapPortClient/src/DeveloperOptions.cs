/*
 * Binds the DeveloperMode switch and caches its value for the rest of the session.
 */
using BepInEx.Configuration;

namespace ArenaMapPort.Client;

internal static class DeveloperOptions
{
    internal static bool Enabled { get; private set; }

    internal static void Install(ConfigFile config)
    {
        // The value is read only here, so later changes to the entry do not update Enabled until
        // the next start.
        Enabled = config.Bind("General", "DeveloperMode", false,
            new ConfigDescription(
                "Show all supported-map tuning controls and enable diagnostic tools (F7–F10). Diagnostic output uses the Debug log level. Restart the game after changing this option. Saved presets and custom values are retained in the developer archive.",
                null,
                new ConfigurationManagerAttributes { IsAdvanced = true })).Value;
    }

    private sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdvanced = true;
    }
}
