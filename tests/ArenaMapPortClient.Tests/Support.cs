using System.Collections.Concurrent;
using ArenaMapPort.Hosting;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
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
}

[CollectionDefinition("client")]
public sealed class ClientCollection { }
