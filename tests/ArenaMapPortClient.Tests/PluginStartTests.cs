using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace ArenaMapPort.Client.Tests;

[Collection("client")]
public class PluginStartTests
{
    [Fact]
    public void AwakeRunsEveryInstallAndLoadsBehindTheRefusingGate()
    {
        _ = Client.Host;
        string[] start = Client.Since(0).ToArray();
        Assert.Contains(start, l => l.StartsWith("Version 0.4.0 loaded. Maps: none available. Arena: not found."));
        Assert.DoesNotContain(Client.Since(0, LogLevel.Error | LogLevel.Fatal), l => true);
        // The first and the last Harmony installs of Awake both patched their targets.
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EFT.TarkovApplication), "LoadMapAndData"))!.Owners);
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EFT.Player), "CalculateMovementSurface"))!.Owners);
    }
}
