// Example host for the client plugin: does BepInEx's part (chainloads BepInEx/plugins from this
// program's folder) and the game's part (HostGame: frames, the main menu, a raid on the map named
// on the command line, then back to the menu; --language sets the game's language setting).
// Scenes hold no art: engine scenes are not written.
using System;
using System.Linq;
using ArenaMapPort.Hosting;
using ArenaMapPort.Shared;
using BepInEx;
using BepInEx.Bootstrap;
using EFT.Communications;
using EFT.UI;
using UnityEngine;

string mapKey = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).FirstOrDefault("arena_equator");
float raidSeconds = args.SkipWhile(a => a != "--seconds").Skip(1).Select(float.Parse).FirstOrDefault(5f);
string language = args.SkipWhile(a => a != "--language").Skip(1).FirstOrDefault("en");
ArenaMapDescriptor map = ArenaMapRegistry.All.FirstOrDefault(m => m.Key == mapKey);
if (map == null)
{
    Console.Error.WriteLine("[ClientHost] unknown map '" + mapKey + "'; known: " + string.Join(", ", ArenaMapRegistry.All.Select(m => m.Key)));
    return 1;
}

Paths.SetRoot(AppContext.BaseDirectory);
Chainloader.Start();
HostGame.RunFor(0.5f);

var host = new HostGame();
host.Settings.Game.Settings.Language.Value = language;
int toasts = 0;
// What the player sees of the plugin's notices: new toasts, and an open message window (then OK).
void ShowNotices()
{
    foreach (string toast in NotificationManager.Shown.Skip(toasts)) Console.WriteLine("[ClientHost] toast: " + toast);
    toasts = NotificationManager.Shown.Count;
    foreach (MessageWindow window in new[] { host.MessageWindow, host.ScrolledMessageWindow })
    {
        if (!window.gameObject.activeSelf) continue;
        Console.WriteLine("[ClientHost] message: " + window.Caption + "\n" + window._message.text);
        window.AcceptAction?.Invoke();
        window.gameObject.SetActive(false);
    }
}

host.ShowMenu();
// The player stays in the menu a while: the notices wait for it to settle.
HostGame.RunFor(3f);
ShowNotices();
Console.WriteLine("[ClientHost] raid on " + map.Key);
host.StartRaid(map);
HostGame.RunFor(raidSeconds);
ShowNotices();
host.EndRaid();
ShowNotices();
Console.WriteLine("[ClientHost] back in the menu after " + Time.frameCount + " frames");
return 0;
