using System.Collections.Concurrent;
using ArenaMapPort.Hosting;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine, the game and the plugin are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArenaMapPort.Client.Tests;

/// <summary>
/// Starts the plugin once for the whole run, as BepInEx does (chainloaded with the stand-in
/// soft-dependency plugins, player mode), and shows the main menu. Every test class joins the
/// "client" collection and reads the log through <see cref="Client"/>.
/// </summary>
public sealed class Client : ILogListener
{
    public static readonly string Root = Directory.CreateTempSubdirectory("amp-client-").FullName;
    public static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
    public static readonly ConcurrentQueue<(LogLevel Level, string Text)> Lines = new();
    public static HostGame Host { get; }

    static Client()
    {
        Paths.SetRoot(Root);
        Logger.Listeners.Add(new Client());
        Chainloader.LoadPlugins(new[]
        {
            typeof(SPT.Common.Http.RequestHandler).Assembly, typeof(SAIN.Components.LocationClass).Assembly,
            typeof(DynamicMaps.Data.MapDef).Assembly, typeof(ArenaMode.Session.ArenaMenuSelection).Assembly,
            typeof(SmajlecLights.LightingFixer).Assembly, typeof(Plugin).Assembly,
        });
        HostGame.RunFor(0.5f);
        Host = new HostGame();
        Host.ShowMenu();
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => Lines.Enqueue((eventArgs.Level, eventArgs.Data?.ToString() ?? ""));

    public void Dispose() { }

    /// <summary>The number of lines so far: a mark for <see cref="Since"/>.</summary>
    public static int Mark => Lines.Count;

    public static IEnumerable<string> Since(int mark, LogLevel level = LogLevel.All)
        => Lines.Skip(mark).Where(l => (l.Level & level) != 0).Select(l => l.Text);

    public static bool Logged(int mark, string part, LogLevel level = LogLevel.All)
        => Since(mark, level).Any(l => l.Contains(part));

    /// <summary>Developer mode on or off, as Plugin.Awake reads it (DeveloperOptions.Install).</summary>
    internal static void DeveloperMode(bool on)
    {
        var config = new ConfigFile(Path.Combine(Root, "dev-" + on + ".cfg"), false);
        config.Bind("General", "DeveloperMode", false).Value = on;
        DeveloperOptions.Install(config);
        Assert.Equal(on, DeveloperOptions.Enabled);
    }

    /// <summary>A bound tuning setting of the plugin.</summary>
    internal static ConfigEntry<T> Setting<T>(string section, string key)
    {
        Assert.True(Plugin.Instance.Settings.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> entry), section + "/" + key);
        return entry;
    }

    /// <summary>The airdrop crate's bundle: the flare's smoke, its material and hiss.</summary>
    internal const string CrateBundle = "UnityStandInBundle 1\nasset AudioClip flare_hiss\nasset Material flare_smoke_mat\nfield shader Particles/Standard Unlit\n"
        + "asset GameObject scontainer_crate\ncomponent ParticleSystem Flare/Flare_Smoke\n"
        + "component ParticleSystemRenderer Flare/Flare_Smoke\nfield sharedMaterial flare_smoke_mat\n"
        + "component AirdropSynchronizableObject .\nfield FlareSound.Clip flare_hiss\n";

    /// <summary>Puts a bundle in the game's bundles folder, where the host's asset loader reads, for the body.</summary>
    internal static void WithGameBundle(string key, string text, Action body)
    {
        string path = Path.Combine(new EFT.AssetsManager.BundlesManager().BundlesDirectory, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        try { body(); } finally { File.Delete(path); }
    }

    /// <summary>The transform at a '/' path of a loaded scene, made where missing.</summary>
    internal static Transform Node(string scene, string path, Vector3? local = null, Vector3? euler = null)
    {
        string[] names = path.Split('/');
        Scene s = SceneManager.GetSceneByName(scene);
        Transform cur = s.GetRootGameObjects().FirstOrDefault(g => g.name == names[0])?.transform;
        if (cur == null)
        {
            cur = new GameObject(names[0]).transform;
            SceneManager.MoveGameObjectToScene(cur.gameObject, s);
        }
        foreach (string name in names.Skip(1))
        {
            Transform next = Enumerable.Range(0, cur.childCount).Select(cur.GetChild).FirstOrDefault(c => c.name == name);
            if (next == null) { next = new GameObject(name).transform; next.SetParent(cur, false); }
            cur = next;
        }
        if (local.HasValue) cur.localPosition = local.Value;
        if (euler.HasValue) cur.localEulerAngles = euler.Value;
        return cur;
    }
}

[CollectionDefinition("client")]
public sealed class ClientCollection { }
