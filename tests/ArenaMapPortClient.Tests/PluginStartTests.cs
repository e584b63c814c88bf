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
        // Awake's lines: from the start to its closing summary; no install in them failed.
        var awake = Client.Lines.TakeWhile(l => !l.Text.StartsWith("Version 0.4.0 loaded.")).ToArray();
        Assert.Contains(Client.Lines, l => l.Text.StartsWith("Version 0.4.0 loaded. Maps: none available. Arena: not found."));
        Assert.DoesNotContain(awake, l => (l.Level & (LogLevel.Error | LogLevel.Fatal)) != 0);
        // The first and the last Harmony installs of Awake both patched their targets.
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EFT.TarkovApplication), "LoadMapAndData"))!.Owners);
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EFT.Player), "CalculateMovementSurface"))!.Owners);
    }
}
