// Example host for the client plugin: does BepInEx's part (chainloads BepInEx/plugins from this
// program's folder) and the game's part (HostGame: frames, the main menu, a raid on the map named
// on the command line, then back to the menu). Scenes hold no art: engine scenes are not written.
using System;
using System.Linq;
using ArenaMapPort.Hosting;
using ArenaMapPort.Shared;
using BepInEx;
using BepInEx.Bootstrap;
using EFT.Communications;
using UnityEngine;

string mapKey = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "arena_equator";
float raidSeconds = args.SkipWhile(a => a != "--seconds").Skip(1).Select(float.Parse).FirstOrDefault(5f);
ArenaMapDescriptor map = ArenaMapRegistry.All.FirstOrDefault(m => m.Key == mapKey)
    ?? throw new ArgumentException("unknown map '" + mapKey + "'; known: "
        + string.Join(", ", ArenaMapRegistry.All.Select(m => m.Key)));

Paths.SetRoot(AppContext.BaseDirectory);
Chainloader.Start();
HostGame.RunFor(0.5f);

var host = new HostGame();
int toasts = 0;
// What the player sees of the plugin's notices: new toasts, and an open message window (then OK).
void ShowNotices()
{
    foreach (string toast in NotificationManager.Shown.Skip(toasts)) Console.WriteLine("[ClientHost] toast: " + toast);
    toasts = NotificationManager.Shown.Count;
    if (!host.MessageWindow.gameObject.activeSelf) return;
    Console.WriteLine("[ClientHost] message: " + host.MessageWindow.Caption + "\n" + host.MessageWindow._message.text);
    host.MessageWindow.AcceptAction?.Invoke();
    host.MessageWindow.gameObject.SetActive(false);
}

host.ShowMenu();
ShowNotices();
Console.WriteLine("[ClientHost] raid on " + map.Key);
host.StartRaid(map);
HostGame.RunFor(raidSeconds);
ShowNotices();
host.EndRaid();
ShowNotices();
Console.WriteLine("[ClientHost] back in the menu after " + Time.frameCount + " frames");
