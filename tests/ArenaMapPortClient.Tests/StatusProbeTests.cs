/*
 * Runs the server status probe against a local HTTP listener and checks what the probe reports and
 * which menu notice the selector derives from it. Each test instance starts its own StatusServer
 * on a free loopback port and points the static RequestHandler.Host at it, so every request
 * ServerStatusClient makes lands there; Dispose clears the host again. A test sets the listener's
 * Reply, starts a probe, waits for it, then passes the resulting ProbeView to Select, which builds
 * the input a verified client gate would give. StatusJson and Zlib produce the bodies, and
 * FreePort picks the ports.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ArenaMapPort.Shared;
using SPT.Common.Http;
using Xunit;

namespace ArenaMapPort.Client.Tests;

/// <summary>
/// Job C5: the server status probe. ServerStatusClient asks a real HTTP server on 127.0.0.1
/// through the stand-in SPT request handler (RequestHandler.Host points it there), parses the
/// answer and the menu selector maps it to its notice. The probe runs behind the client gate, so
/// it is started directly and the selector gets a verified client snapshot as its input.
/// </summary>
[Collection("client")]
public sealed class StatusProbeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own listener and
    /// port.
    /// </summary>
    private readonly StatusServer _server = new();

    /// <summary>
    /// The "client" collection keeps these tests from running in parallel with each other, which
    /// matters because RequestHandler.Host is static and shared.
    /// </summary>
    public StatusProbeTests()
    {
        // The value is discarded; the line only makes Client.Host be evaluated before the request
        // handler is pointed at the listener.
        _ = Client.Host;
        RequestHandler.Host = _server.Url;
    }

    public void Dispose()
    {
        // Resets the shared static host so a later test does not send requests to this instance's
        // stopped listener.
        RequestHandler.Host = null;
        _server.Dispose();
    }

    [Fact]
    public void C5_ProbeReadsTheServerStatusAndSelectsItsNotice()
    {
        // The server's answer for a refused server gate (ArenaServerStatus.ToJson's shape).
        _server.Reply = new Reply(200, Encoding.UTF8.GetBytes(StatusJson("not_verified", "not_registered")));
        ProbeView view = Probe(out string detail);

        Assert.Equal(ProbeState.Ok, view.State);
        // Detail begins with the method, path and status code, followed by the elapsed time.
        Assert.StartsWith("GET /arenamapport/status -> 200 in ", detail);
        Assert.Equal("ok:not_verified/not_registered", view.LogCode);
        Assert.Equal(ArenaInstallCause.NotRegistered, view.Status.GateCause);
        Assert.Equal("0.4.0", view.Status.ServerVersion);
        // Assert.Equal compares the sequences element by element, so the map keys must come back
        // in registry order.
        Assert.Equal(ArenaMapRegistry.All.Select(m => m.Key), view.Status.Maps.Select(m => m.Key));
        // Any other path would have received the listener's 404.
        Assert.Equal("/arenamapport/status", _server.LastPath);

        MapNoticePlan plan = Select(view, offered: "");
        Assert.Equal(NoticeId.ServerNoArena, plan.Id);
        Assert.Equal(NoticeWhy.ServerNotRegistered, plan.Why);
        Assert.Equal(NoticeAction.CreateOverride, plan.Action);
        Assert.Equal(ReminderGroup.ServerArena, plan.Reminder);
        string text = MapNoticeText.Compose(plan, "en").Text;
        // The install path is escaped twice, once by the C# literal and once by JSON, so the
        // composed text shows each separator as two backslashes.
        Assert.Contains("{\"installPath\": \"D:\\\\Battlestate Games\\\\Escape from Tarkov Arena\"}", text);
        Assert.EndsWith("ArenaMapPort 0.4.0 - ref SERVER_NO_ARENA, server 0.4.0", text);
    }

    /// <summary>
    /// Each row holds a label used only in failure messages, the comma-separated offered map keys,
    /// the status body, and the expected NoticeId, NoticeWhy and NoticeAction names.
    /// </summary>
    public static TheoryData<string, string, string, string, string, string> Answers => new()
    {
        // answer, offered map keys, notice, why, action
        { "override used, not an Arena folder", "", StatusJson("not_verified", "not_arena_folder", "override", "used"), "ServerNoArena", "ServerNotArena", "FixOverridePath" },
        { "override ignored, no registry", "", StatusJson("not_verified", "registry_unavailable", "none", "ignored"), "ServerNoArena", "ServerOverrideIgnored", "FixIgnored" },
        { "files mismatch", "", StatusJson("not_verified", "files_mismatch", "registry"), "ServerNoArena", "ServerFilesMismatch", "FilesMismatch" },
        { "server check error", "", StatusJson("error", "check_failed"), "ServerNoArena", "ServerCheckFailed", "CheckFailed" },
        { "verified, every map data bad", "", StatusJson("verified", "none", "registry", "absent", "failed", "base_json_parse"), "ServerAllFailed", "MapDataBad", "None" },
        { "verified, one map failed", "arena_equator,arena_airpit,arena_bowl", StatusJson("verified", "none", "registry", "absent", "failed", "registration"), "ServerSomeFailed", "RegistrationFailed", "None" },
        { "gate not run", "", StatusJson("not_run", "none"), "ServerUnknown", "None", "None" },
        { "zlib body", "", "zlib:" + StatusJson("not_verified", "not_registered"), "ServerNoArena", "ServerNotRegistered", "CreateOverride" },
    };

    [Theory]
    [MemberData(nameof(Answers))]
    public void C5_ServerAnswerSelectsItsNotice(string answer, string offered, string json, string id, string why, string action)
    {
        // A "zlib:" prefix marks a body to be served compressed. The five prefix characters are
        // cut off and the rest goes through Zlib, so the probe must accept a compressed answer as
        // well as plain JSON.
        byte[] body = json.StartsWith("zlib:") ? Zlib(json.Substring(5)) : Encoding.UTF8.GetBytes(json);
        _server.Reply = new Reply(200, body);
        ProbeView view = Probe(out string detail);
        // The row label and the probe detail go into the message, so a failing row shows which
        // answer it was and what the probe saw.
        Assert.True(view.State == ProbeState.Ok, answer + ": " + detail);

        MapNoticePlan plan = Select(view, offered);
        Assert.Equal(Enum.Parse<NoticeId>(id), plan.Id);
        Assert.Equal(Enum.Parse<NoticeWhy>(why), plan.Why);
        Assert.Equal(Enum.Parse<NoticeAction>(action), plan.Action);
        // Any plan whose German text comes out identical to its English text fails this row.
        Assert.NotEqual(MapNoticeText.Compose(plan, "en").Text, MapNoticeText.Compose(plan, "de").Text);
    }

    /// <summary>
    /// Every failure whose state is Failed selects ServerNoAnswer. NotFound, Unreadable and
    /// Unavailable all select ServerUnknown.
    /// </summary>
    public static TheoryData<string, string, string, string> Failures => new()
    {
        // case, probe state, detail, notice with nothing offered
        { "404", "NotFound", "GET /arenamapport/status -> 404", "ServerUnknown" },
        { "500", "Failed", "GET /arenamapport/status -> HTTP 500", "ServerNoAnswer" },
        { "bad body", "Unreadable", "GET /arenamapport/status -> 200 but unreadable (not valid JSON)", "ServerUnknown" },
        { "schema 2", "Unreadable", "GET /arenamapport/status -> 200 but unreadable (schema 2 is not supported)", "ServerUnknown" },
        { "no gate state", "Unreadable", "GET /arenamapport/status -> 200 but unreadable (no gate state)", "ServerUnknown" },
        { "timeout", "Failed", "GET /arenamapport/status -> timeout", "ServerNoAnswer" },
        { "nobody listening", "Failed", "GET /arenamapport/status -> HttpRequestException", "ServerNoAnswer" },
        { "no handler", "Unavailable", "GET /arenamapport/status -> no SPT HTTP client (SPT.Common.Http.NoSuchHandler not found)", "ServerUnknown" },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void C5_FailedProbeGivesItsStateAndNotice(string failure, string state, string detail, string id)
    {
        // Starts from the probe's normal handler type and timeout; only the cases that need a
        // different value replace them.
        string handler = ServerStatusClient.RequestHandlerTypeName;
        TimeSpan timeout = TimeSpan.FromSeconds(ServerStatusClient.TimeoutSeconds);
        switch (failure)
        {
            case "404": _server.Reply = new Reply(404, Encoding.UTF8.GetBytes("not found")); break;
            case "500": _server.Reply = new Reply(500, Array.Empty<byte>()); break;
            case "bad body": _server.Reply = new Reply(200, Encoding.UTF8.GetBytes("<html>SPT</html>")); break;
            // Only the schema number changes and the rest is a valid verified status, so the
            // schema check alone decides the outcome.
            case "schema 2": _server.Reply = new Reply(200, Encoding.UTF8.GetBytes(StatusJson("verified", "none").Replace("\"schema\":1", "\"schema\":2"))); break;
            // This is valid schema-1 JSON, but its gate object has a cause and no state.
            case "no gate state": _server.Reply = new Reply(200, Encoding.UTF8.GetBytes("{\"schema\":1,\"gate\":{\"cause\":\"none\"},\"maps\":[]}")); break;
            // The listener holds the answer for 3000 ms while the probe gives up after 300 ms.
            case "timeout": _server.Reply = new Reply(200, Encoding.UTF8.GetBytes(StatusJson("verified", "none")), DelayMs: 3000); timeout = TimeSpan.FromMilliseconds(300); break;
            // FreePort releases the port it found, so a connection to it is refused.
            case "nobody listening": RequestHandler.Host = "http://127.0.0.1:" + FreePort(); break;
            // This type name does not resolve, so the probe has no HTTP client to call.
            case "no handler": handler = "SPT.Common.Http.NoSuchHandler"; break;
        }
        var probe = new ServerStatusClient(handler, timeout);
        probe.Start();
        // The 20-second bound makes a hung probe fail the test instead of blocking it.
        Assert.True(probe.Wait(TimeSpan.FromSeconds(20)));

        Assert.Equal(Enum.Parse<ProbeState>(state), probe.Result.State);
        Assert.StartsWith(detail, probe.Detail);
        // A failed probe carries no status, so the selector works from the probe state alone.
        Assert.Null(probe.Result.Status);
        Assert.Equal(Enum.Parse<NoticeId>(id), Select(probe.Result, offered: "").Id);
    }

    /// <summary>
    /// Uses the default handler type and timeout, waits up to 20 seconds, and returns the probe's
    /// view along with its detail line.
    /// </summary>
    private static ProbeView Probe(out string detail)
    {
        var probe = new ServerStatusClient();
        probe.Start();
        Assert.True(probe.Wait(TimeSpan.FromSeconds(20)));
        detail = probe.Detail;
        return probe.Result;
    }

    /// <summary>The menu selection as T1 makes it once the client gate has verified.</summary>
    private static MapNoticePlan Select(ProbeView probe, string offered)
    {
        // Verified gate from the registry source with the remaining fields null or zero, so the
        // server-side notice depends only on the probe result.
        var verified = new GateSnapshot(GateState.Verified, ArenaInstallCause.None, ArenaInstallation.SourceRegistry, null, null, 0, null, null);
        // RemoveEmptyEntries makes an empty string yield no offered locations.
        var locations = offered.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(key => new OfferedLocation(key, true)).ToList();
        MapAvailabilityInput input = MapNoticeInputs.Build(verified, null, locations, new FileScan(0, null, null),
            ProbeView.NotAsked, null, "0.4.0", true);
        Assert.True(MapNoticeInputs.NeedsProbe(input));
        return MapNoticeSelector.SelectMenu(input.WithProbe(probe))!;
    }

    /// <summary>ArenaServerStatus.ToJson's shape; every map gets the same state and cause.</summary>
    private static string StatusJson(string gate, string cause, string source = "none", string overrideFile = "absent",
        string mapState = "not_registered", string mapCause = "gate")
    {
        // JsonSerializer keeps anonymous property names unchanged, and it writes compactly, which
        // the schema 2 case relies on when it replaces "schema":1. For the registration case,
        // every map except Bay5 is reported as registered with cause none, so only Bay5 stays
        // failed. Otherwise every map shares mapState and mapCause.
        return JsonSerializer.Serialize(new
        {
            schema = 1,
            serverVersion = "0.4.0",
            gate = new { state = gate, cause, source, manifestVersion = (string?)null, mismatchCount = 0, overrideFile },
            maps = ArenaMapRegistry.All.Select(m => new
            {
                key = m.Key,
                state = mapState == "failed" && m.Key != ArenaMapRegistry.Bay5.Key && mapCause == "registration" ? "registered" : mapState,
                cause = mapState == "failed" && m.Key != ArenaMapRegistry.Bay5.Key && mapCause == "registration" ? "none" : mapCause,
            }),
        });
    }

    private static byte[] Zlib(string text)
    {
        // leaveOpen keeps output usable after the zlib stream is disposed. The inner using ends
        // first, which flushes the compressed data before ToArray copies it.
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(Encoding.UTF8.GetBytes(text));
        return output.ToArray();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system pick a free loopback port, which is read
        // back and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// DelayMs holds the answer back before it is sent; only the timeout case sets it.
    /// </summary>
    private sealed record Reply(int Status, byte[] Body, int DelayMs = 0);

    /// <summary>A game server on 127.0.0.1 answering /arenamapport/status with the reply a test sets (anything else: 404).</summary>
    private sealed class StatusServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string Url;
        /// <summary>
        /// These fields are volatile because tests write Reply on their own thread, while request
        /// tasks on pool threads read Reply and write LastPath.
        /// </summary>
        public volatile Reply Reply = new(404, Array.Empty<byte>());
        public volatile string? LastPath;

        public StatusServer()
        {
            Url = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The accept loop runs in the background, and the constructor returns once the
            // listener has started.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose stops the listener, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request is answered on its own task, so a delayed reply does not hold up
                // accepting the next request.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        LastPath = context.Request.Url!.AbsolutePath;
                        // Reply is read once into a local, so a reply swapped mid-request cannot
                        // mix one reply's status with another's body.
                        Reply reply = LastPath == "/arenamapport/status" ? Reply : new Reply(404, Array.Empty<byte>());
                        if (reply.DelayMs > 0) await Task.Delay(reply.DelayMs);
                        context.Response.StatusCode = reply.Status;
                        context.Response.ContentType = "application/json";
                        // The content length is set before the body is written, so the response is
                        // sent with a fixed length.
                        context.Response.ContentLength64 = reply.Body.Length;
                        await context.Response.OutputStream.WriteAsync(reply.Body);
                        context.Response.Close();
                    }
                    catch (Exception) { }
                });
            }
        }

        public void Dispose()
        {
            // Errors during shutdown are swallowed so that the test class's Dispose does not
            // throw.
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }
}
