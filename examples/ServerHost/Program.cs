// Example host for the server mod: does the game server's part and no more. It loads the mod
// assemblies from user/mods/<mod>/, reads each mod's metadata, builds the mod's [Injectable]
// classes from the stand-in services, runs their OnLoadAsync, and serves the static routes and
// image routes over HTTP on the configured address (127.0.0.1 by default).
//
// Settings: hostsettings.json (ip, port, serverVersion), then the arguments
// (--ip A, --port N, --exit-after SECONDS, --mods DIR). Ctrl+C stops it.
using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using SPTarkov.Common.Models.Logging;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Helpers.InRaid;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Spt.Mod;
using SPTarkov.Server.Core.Routers;
using SPTarkov.Server.Core.Servers;
using SPTarkov.Server.Core.Utils;
using SPTarkov.Server.Core.Utils.Cloners;

namespace ServerHost;

public static class Program
{
    /// <summary>
    /// Returns 2 for bad settings, 1 when the listener cannot start and 0 after a stop. Mods are
    /// loaded and OnLoadAsync has finished before listening starts, so no request reaches a router
    /// that is not built yet.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var log = new SptConsoleLogger<ModHost>();
        HostSettings settings;
        try
        {
            settings = HostSettings.Read(AppContext.BaseDirectory, args);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or IOException)
        {
            log.Error("bad settings: " + ex.Message);
            return 2;
        }

        using var stop = new CancellationTokenSource();
        // e.Cancel keeps the process alive, so the loop below can end and log "stopped"; Cancel
        // also fires the registration that stops the listener.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        if (settings.ExitAfterSeconds is { } seconds)
            stop.CancelAfter(TimeSpan.FromSeconds(seconds));

        var host = new ModHost(HostDatabase.Load(Path.Combine(AppContext.BaseDirectory, "database")));
        if (!Directory.Exists(settings.ModsDirectory))
            log.Warning("no mods folder at " + settings.ModsDirectory);
        else
            foreach (string modDir in Directory.GetDirectories(settings.ModsDirectory).Order(StringComparer.Ordinal))
                host.LoadMod(modDir, settings.ServerVersion);
        await host.OnLoadAsync(stop.Token);

        using var listener = new HttpListener();
        string prefix = $"http://{settings.Ip}:{settings.Port}/";
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            log.Error($"cannot listen on {prefix}: {ex.Message}");
            return 1;
        }
        log.Info($"listening on {prefix} ({host.RouteCount} static routes)"
                 + (settings.ExitAfterSeconds is { } s ? $"; exits after {s} s" : "; Ctrl+C stops"));

        // Stopping the listener makes the pending GetContextAsync fail. The filter turns that
        // failure into a break only once a stop was requested; any other failure leaves Main.
        using (stop.Token.Register(listener.Stop))
        {
            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                    break;
                }
                // Each request runs on the thread pool and is not awaited; ServeAsync logs its own
                // failures.
                _ = Task.Run(() => host.ServeAsync(context, stop.Token));
            }
        }
        log.Info("stopped");
        return 0;
    }
}

/// <summary>The host's settings, in rising precedence: file, arguments.</summary>
public sealed record HostSettings(string Ip, int Port, string ServerVersion, string ModsDirectory, double? ExitAfterSeconds)
{
    public static HostSettings Read(string baseDir, string[] args)
    {
        // Defaults first; the file then overrides them, and the arguments override both.
        string ip = "127.0.0.1", version = "4.1.5";
        int port = 6969;
        string mods = Path.Combine(baseDir, "user", "mods");
        double? exitAfter = null;

        string file = Path.Combine(baseDir, "hostsettings.json");
        if (File.Exists(file))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            // A JSON null keeps the current value through ??.
            if (doc.RootElement.TryGetProperty("ip", out var v)) ip = v.GetString() ?? ip;
            if (doc.RootElement.TryGetProperty("port", out v)) port = v.GetInt32();
            if (doc.RootElement.TryGetProperty("serverVersion", out v)) version = v.GetString() ?? version;
        }

        for (int i = 0; i < args.Length; i++)
        {
            // Next consumes the value, so "--port 7000" uses two arguments. A flag given last with
            // no value throws FormatException, which Main reports as bad settings.
            string Next() => i + 1 < args.Length ? args[++i] : throw new FormatException(args[i] + " needs a value");
            switch (args[i])
            {
                case "--ip": ip = Next(); break;
                case "--port": port = int.Parse(Next()); break;
                case "--exit-after": exitAfter = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture); break;
                // Relative paths resolve against the working directory, while the default mods
                // folder is under baseDir.
                case "--mods": mods = Path.GetFullPath(Next()); break;
                default: throw new FormatException("unknown argument " + args[i]);
            }
        }
        // Checked after both sources, so 0 or 70000 from either one is rejected.
        if (port is < 1 or > 65535)
            throw new FormatException("port " + port + " is out of range");
        return new HostSettings(ip, port, version, mods, exitAfter);
    }
}

/// <summary>Loads mods, builds their injectable classes, runs OnLoad and answers requests.</summary>
public sealed class ModHost
{
    private readonly SptConsoleLogger<ModHost> _log = new();
    /// <summary>
    /// Maps a type to its one instance and holds both the preset services and every built
    /// injectable.
    /// </summary>
    private readonly Dictionary<Type, object> _services = new();
    /// <summary>
    /// Filled by LoadMod and read by OnLoadAsync.
    /// </summary>
    private readonly List<(int Priority, Type Type)> _injectables = new();
    private readonly List<object> _built = new();
    private readonly List<StaticRouter> _routers = new();
    private readonly ImageRouter _imageRouter = new();
    private readonly JsonUtil _jsonUtil = new();

    public ModHost(HostDatabase database)
    {
        Add(_jsonUtil);
        // Stored under the interface type, so a constructor asking for ICloner finds it by exact
        // key.
        Add<ICloner>(new JsonCloner());
        Add(_imageRouter);
        Add(new WeatherHelper());
        Add(database.Locations);
        Add(database.Locales);
        Add(database.LocationConfig);
        Add(database.BotConfig);
        Add(database.PmcConfig);
    }

    /// <summary>
    /// Zero until OnLoadAsync has built the routers.
    /// </summary>
    public int RouteCount => _routers.Sum(router => router.Actions.Count);

    /// <summary>
    /// Keyed by the static type T; adding the same type again replaces the earlier entry.
    /// </summary>
    private void Add<T>(T service) where T : notnull => _services[typeof(T)] = service;

    /// <summary>Loads every assembly of the mod folder, checks its metadata and queues its injectables.</summary>
    public void LoadMod(string modDir, string serverVersion)
    {
        var assemblies = new List<Assembly>();
        foreach (string dll in Directory.GetFiles(modDir, "*.dll").Order(StringComparer.Ordinal))
            assemblies.Add(AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dll)));

        // The first concrete IModMetadata in assembly order is used and any others are ignored.
        // SafeTypes keeps one unloadable type from hiding the rest.
        var metadataType = assemblies.SelectMany(SafeTypes)
            .FirstOrDefault(t => typeof(IModMetadata).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false });
        if (metadataType is null)
        {
            _log.Warning($"{modDir}: no mod metadata; not loaded");
            return;
        }
        var metadata = (IModMetadata)Activator.CreateInstance(metadataType)!;
        _log.Info($"mod {metadata.Name} {metadata.Version} by {metadata.Author} ({metadata.ModGuid}, {metadata.License}) wants server {metadata.SptVersion}");
        // Checked before anything is queued, so a mod that does not support this server adds no
        // injectables.
        if (!metadata.SptVersion.IsSatisfied(serverVersion))
        {
            _log.Error($"mod {metadata.Name} does not support server {serverVersion}; not loaded");
            return;
        }

        foreach (var type in assemblies.SelectMany(SafeTypes))
            if (type is { IsAbstract: false, IsClass: true } && type.GetCustomAttribute<InjectableAttribute>() is { } injectable)
                _injectables.Add((injectable.TypePriority, type));
    }

    /// <summary>Builds the queued injectables in priority order, then runs every OnLoadAsync in that order.</summary>
    public async Task OnLoadAsync(CancellationToken cancellationToken)
    {
        // Lower priorities are built first, and OrderBy is stable, so equal priorities keep load
        // order. A constructor can only receive a preset service or a type built before it. When a
        // build fails, anything later that needs that type fails too and is logged.
        foreach (var (_, type) in _injectables.OrderBy(entry => entry.Priority))
        {
            try
            {
                var instance = Build(type);
                // Registered under its concrete type, so later constructors can take it.
                _services[type] = instance;
                _built.Add(instance);
                if (instance is StaticRouter router)
                    _routers.Add(router);
            }
            catch (Exception ex)
            {
                _log.Error($"cannot build {type.FullName}: {ex.GetBaseException().Message}");
            }
        }
        // Runs one after another in build order. A cancellation is not caught here and escapes to
        // the caller.
        foreach (var onLoad in _built.OfType<IOnLoad>())
        {
            try
            {
                await onLoad.OnLoadAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Error($"{onLoad.GetType().FullName}.OnLoadAsync failed: {ex.Message}");
            }
        }
    }

    private object Build(Type type)
    {
        // Takes the public constructor with the most parameters. A type with no public constructor
        // makes First throw, which OnLoadAsync logs.
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
        return constructor.Invoke(arguments);
    }

    /// <summary>
    /// Tries the exact type key first. An ISptLogger&lt;T&gt; then gets a new
    /// SptConsoleLogger&lt;T&gt; on every call. Failing both, the first registered instance of a
    /// compatible type is used, in dictionary order, and Build fails if none exists.
    /// </summary>
    private object Resolve(Type type)
    {
        if (_services.TryGetValue(type, out var service))
            return service;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ISptLogger<>))
            return Activator.CreateInstance(typeof(SptConsoleLogger<>).MakeGenericType(type.GetGenericArguments()))!;
        var assignable = _services.Values.FirstOrDefault(type.IsInstanceOfType);
        return assignable ?? throw new InvalidOperationException("no service for " + type.FullName);
    }

    /// <summary>Static routes first (exact URL), then image routes; anything else is 404.</summary>
    public async Task ServeAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        var request = context.Request;
        var response = context.Response;
        // AbsolutePath drops the query, so "/a?x=1" matches a route for "/a".
        string url = request.Url?.AbsolutePath ?? "/";
        try
        {
            string? body = null;
            if (request.HasEntityBody)
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                body = await reader.ReadToEndAsync(cancellationToken);
            }
            // A missing cookie gives "", which is then converted to MongoId.
            MongoId session = request.Cookies["PHPSESSID"]?.Value ?? "";
            foreach (var router in _routers)
            {
                // Routers are tried in build order; the first that accepts the URL answers.
                if (!router.CanHandle(url))
                    continue;
                // A null answer is sent as an empty 200 body.
                string answer = await router.HandleAsync(url, body, session, cancellationToken) ?? "";
                await Send(response, 200, "application/json", System.Text.Encoding.UTF8.GetBytes(answer), cancellationToken);
                _log.Debug($"{request.HttpMethod} {url} -> 200");
                return;
            }
            // The File.Exists check means a mapped image that is not on disk gets 404.
            if (_imageRouter.TryGetImage(url, out string file) && File.Exists(file))
            {
                await Send(response, 200, ContentType(file), await File.ReadAllBytesAsync(file, cancellationToken), cancellationToken);
                _log.Debug($"{request.HttpMethod} {url} -> 200 ({file})");
                return;
            }
            await Send(response, 404, "text/plain", "not found"u8.ToArray(), cancellationToken);
            _log.Debug($"{request.HttpMethod} {url} -> 404");
        }
        catch (Exception ex)
        {
            _log.Error($"{request.HttpMethod} {url} failed: {ex.Message}");
            // The response may already be closed by Send; the inner catch swallows any second
            // failure here.
            try { response.StatusCode = 500; response.Close(); } catch (Exception) { }
        }
    }

    private static async Task Send(HttpListenerResponse response, int status, string contentType, byte[] bytes,
        CancellationToken cancellationToken)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        // The length is set before the body is written; Close then ends the response.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, cancellationToken);
        response.Close();
    }

    /// <summary>
    /// Any other extension is served as application/octet-stream.
    /// </summary>
    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream",
    };

    private static IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t is not null)!; }
    }
}
