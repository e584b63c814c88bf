using System;
using System.Collections.Generic;
using System.Linq;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Server;

/// <summary>
/// Compatibility with the APBS bot mod (a soft dependency): when it is loaded in the same server,
/// the Arena maps are named to it in the log so its bot tables can be checked against them. When it
/// is absent there is nothing to do. Never throws.
/// </summary>
public static class ApbsCompat
{
    // Matched against the simple names of the loaded assemblies, ignoring case.
    internal static readonly string[] AssemblyNames = ["APBS", "ProgressiveBotSystem"];

    /// <summary>True when APBS is loaded; false when it is absent or the check failed.</summary>
    public static bool TryInstall(IReadOnlyList<ArenaMapDescriptor> maps, Action<string> debug, Action<string> warn)
    {
        try
        {
            var apbs = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetName())
                .FirstOrDefault(name => name.Name is { } simple
                    && AssemblyNames.Any(known => simple.Contains(known, StringComparison.OrdinalIgnoreCase)));
            if (apbs is null)
            {
                debug("APBS not loaded; no compatibility needed.");
                return false;
            }
            debug("APBS " + apbs.Version + " loaded; Arena maps it will see: "
                  + string.Join(", ", maps.Select(map => map.Key)) + ".");
            return true;
        }
        catch (Exception ex)
        {
            warn("APBS compatibility check failed (" + ex.GetType().Name + ": " + ex.Message + ").");
            return false;
        }
    }
}
