using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using ArenaMapPort.Shared;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArenaMapPort.Client
{
    // The SERVER STATUS PROBE — what the server reports about this install, obtained in one
    // GET /arenamapport/status round-trip through SPT's own HttpClient (found by reflection).
    //
    // It runs on a BACKGROUND THREAD so the request never freezes the game; it only does the
    // request and the parse.
    //
    // AT MOST ONE request per instance: Start() is a no-op after the first call.
    //
    // SCHEMA 1. No answer (404), an unsupported schema, or an unreadable body each end the
    // probe without a view.
    internal sealed class ServerStatusClient
    {
        // An infinite wait would leave the probe thread stranded when the game exits.
        internal const int TimeoutSeconds = 5;
        internal const string ThreadName = "ArenaMapPort-StatusProbe";

        readonly string _handlerTypeName;
        readonly TimeSpan _timeout;

		internal const string RequestHandlerTypeName = "SPT.Common.Http.RequestHandler";
		internal const string HttpClientMember = "HttpClient";
		internal const string CreateRequestMethod = "CreateNewHttpRequest";

		/// <summary>
		/// The default instance reaches SPT's RequestHandler with the 5-second timeout. The other
		/// constructor takes both as arguments.
		/// </summary>
		internal ServerStatusClient() : this(RequestHandlerTypeName, TimeSpan.FromSeconds(TimeoutSeconds)) { }

        volatile string _detail;
        int _started;
        /// <summary>
        /// Set once, by Finish, and never reset. Finished and Wait both read it.
        /// </summary>
        readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
        volatile ProbeView _result = ProbeView.NotAsked;

        internal ServerStatusClient(string requestHandlerTypeName, TimeSpan timeout)
        {
            _handlerTypeName = requestHandlerTypeName;
            _timeout = timeout;
        }

        // Pending until the thread finishes.
        internal ProbeView Result { get { return _result; } }
        internal string Detail { get { return _detail; } }
        internal bool Finished { get { return _done.IsSet; } }

		// Blocks until the detached probe has either answered or timed out.
		internal bool Wait(TimeSpan timeout) { return _done.Wait(timeout); }

        internal void Start()
        {
            // The atomic swap keeps two concurrent Start calls from both launching a thread.
            if (Interlocked.Exchange(ref _started, 1) != 0) return; // once, ever
            // Pending is published before the thread exists, so a reader never sees NotAsked after
            // Start has returned.
            _result = new ProbeView(ProbeState.Pending, null);
            try
            {
                new Thread(Run) { IsBackground = true, Name = ThreadName }.Start();
            }
            catch (Exception e)
            {
                // If the thread can't be created, Finish still runs, so Wait and Finished don't
                // hang.
                Finish(new ProbeView(ProbeState.Unavailable, null), Route() + " -> " + e.GetType().Name + ": " + e.Message);
            }
        }

        static string Route()
        {
            return "GET /arenamapport/status";
        }

        // Reflection wraps what it invokes; report the underlying cause.
        static Exception Unwrap(Exception e)
        {
			// Peels nested wrappers one layer at a time and stops at the first exception without
			// an inner one.
			while ((e is TargetInvocationException || e is TypeInitializationException || e is AggregateException) && e.InnerException != null)
				e = e.InnerException;
			return e;
        }

        void Finish(ProbeView result, string detail)
        {
            // writing the detail BEFORE the view, so anything that reads the view also reads the
            // reason for it
            _detail = detail;
            _result = result;
            _done.Set();
        }

        // Never throws: a thread that dies quietly would leave the probe unfinished forever.
        void Run()
        {
            try
            {
                string detail;
                // Ask reports failures through its result, and anything it throws is caught below.
                // Either way Finish runs exactly once per thread.
                Finish(Ask(out detail), detail);
            }
            catch (Exception e)
            {
                Finish(new ProbeView(ProbeState.Failed, null), Route() + " -> " + e.GetType().Name + ": " + e.Message);
            }
        }

		ProbeView Ask(out string detail)
		{
			// A missing client, member signature or HttpClient means there is simply no answer.
			object sptClient;
			MethodInfo createRequest;
			HttpClient http;
			try
			{
				var handlerType = AccessTools.TypeByName(_handlerTypeName);
				if (handlerType == null)
				{
					detail = Route() + " -> no SPT HTTP client (" + _handlerTypeName + " not found)";
					return new ProbeView(ProbeState.Unavailable, null);
				}

				// The handler's HttpClient is tried first as a static field, then as a static
				// property. The same member name is then read as an instance property on the
				// object found.
				var clientField = AccessTools.Field(handlerType, HttpClientMember);
				sptClient = clientField != null
					? clientField.GetValue(null)
					: AccessTools.Property(handlerType, HttpClientMember)?.GetValue(null);
				if (sptClient == null)
				{
					detail = Route() + " -> no SPT HTTP client (" + _handlerTypeName + "." + HttpClientMember + " is not available)";
					return new ProbeView(ProbeState.Unavailable, null);
				}
				var clientType = sptClient.GetType();
				// Only the exact (HttpMethod, string) overload is accepted.
				createRequest = AccessTools.Method(clientType, CreateRequestMethod, new[] { typeof(HttpMethod), typeof(string) });
				http = AccessTools.Property(clientType, HttpClientMember)?.GetValue(sptClient) as HttpClient;
				if (createRequest == null || http == null)
				{
					detail = Route() + " -> no SPT HTTP client (" + clientType.Name + " lacks " + CreateRequestMethod + " or " + HttpClientMember + ")";
					return new ProbeView(ProbeState.Unavailable, null);
				}
			}
			catch (Exception ex)
			{
				var cause = Unwrap(ex);
				detail = Route() + " -> no SPT HTTP client (" + cause.GetType().Name + ": " + cause.Message + ")";
				return new ProbeView(ProbeState.Unavailable, null);
			}

			// Started after the reflection lookup, so the reported milliseconds cover the request
			// alone.
			var sw = System.Diagnostics.Stopwatch.StartNew();
			try
			{
				using (var request = (HttpRequestMessage)createRequest.Invoke(sptClient, new object[] { HttpMethod.Get, "/arenamapport/status" }))
				using (var cts = new CancellationTokenSource(_timeout))
				using (var response = http.SendAsync(request, cts.Token).GetAwaiter().GetResult())
				{
					var code = (int)response.StatusCode;
					// 404 gets its own state, NotFound, apart from other non-success codes, which
					// become Failed.
					if (code == 404)
					{
						detail = Route() + " -> 404";
						return new ProbeView(ProbeState.NotFound, null);
					}
					if (!response.IsSuccessStatusCode)
					{
						detail = Route() + " -> HTTP " + code;
						return new ProbeView(ProbeState.Failed, null);
					}

					var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
					string why;
					if (!ServerStatusParser.TryParseBody(bytes, out var view, out why))
					{
						detail = Route() + " -> 200 but unreadable (" + why + ")";
						return new ProbeView(ProbeState.Unreadable, null);
					}

					detail = Route() + " -> 200 in " + sw.ElapsedMilliseconds + " ms";
					return new ProbeView(ProbeState.Ok, view);
				}
			}
			catch (OperationCanceledException)
			{
				detail = Route() + " -> timeout";
				return new ProbeView(ProbeState.Failed, null);
			}
			catch (Exception ex)
			{
				var cause = Unwrap(ex);
				if (cause is OperationCanceledException)
				{
					detail = Route() + " -> timeout";
					return new ProbeView(ProbeState.Failed, null);
				}
				detail = Route() + " -> " + cause.GetType().Name + ": " + cause.Message;
				return new ProbeView(ProbeState.Failed, null);
			}
		}
	}

	// ONE map as the SERVER saw it.
	internal sealed class ServerMapStatus
    {
        internal ServerMapStatus(string key, string state, string cause)
        {
            Key = key;
            State = state;
            Cause = cause;
        }

        internal string Key { get; }
        internal string State { get; }
        internal string Cause { get; }

        /// <summary>
        /// Exact-case ordinal match. Any other state string is neither Failed nor Registered.
        /// </summary>
        internal bool Failed { get { return string.Equals(State, "failed", StringComparison.Ordinal); } }
        internal bool Registered { get { return string.Equals(State, "registered", StringComparison.Ordinal); } }
    }

    // ONE schema-1 answer, as far as the client can tell.
    internal sealed class ServerStatusView
    {
        internal ServerStatusView(int schema, string serverVersion,
            string gateState, string gateCauseCode, string gateSource,
            string manifestVersion, int mismatchCount, string overrideFile,
            System.Collections.Generic.IReadOnlyList<ServerMapStatus> maps)
        {
            Schema = schema;
            ServerVersion = serverVersion;
            GateState = gateState;
            GateCauseCode = gateCauseCode;
            GateSource = gateSource;
            ManifestVersion = manifestVersion;
            MismatchCount = mismatchCount;
            OverrideFile = overrideFile;
            // Maps is never null, so FindMap can iterate without a check.
            Maps = maps ?? new ServerMapStatus[0];

            // An unknown code is no verdict at all. Callers check GateCauseKnown.
            ArenaInstallCause parsed;
            // GateCause holds whatever TryParseCause left even when parsing failed, so it only
            // means something when GateCauseKnown is true.
            GateCauseKnown = ArenaStatusContract.TryParseCause(gateCauseCode, out parsed);
            GateCause = parsed;
        }

        internal int Schema { get; }
        internal string ServerVersion { get; }

        internal string GateState { get; }
        internal string GateCauseCode { get; }
        internal ArenaInstallCause GateCause { get; }
        internal bool GateCauseKnown { get; }
        internal string GateSource { get; }

        internal string ManifestVersion { get; }
        internal int MismatchCount { get; }
        internal string OverrideFile { get; }

        internal System.Collections.Generic.IReadOnlyList<ServerMapStatus> Maps { get; }

        internal bool GateVerified { get { return string.Equals(GateState, "verified", StringComparison.Ordinal); } }
        internal bool GateNotRun { get { return string.Equals(GateState, "not_run", StringComparison.Ordinal); } }

        internal ServerMapStatus FindMap(string key)
        {
            // Linear scan over at most 64 rows. With duplicate keys, the first row wins.
            foreach (var map in Maps)
                if (string.Equals(map.Key, key, StringComparison.Ordinal)) return map;
            return null;
        }
    }

    internal static class ServerStatusParser
    {
        // A defence against a junk/giant body — never a limit on a real answer, which is a few
        // hundred bytes. Checked on the raw body before inflating and again while inflating.
        internal const int MaxBytes = 256 * 1024;

		/// <summary>
		/// Every string read through Text is cut to 64 characters, including serverVersion and
		/// manifestVersion.
		/// </summary>
		const int MaxCodeLength = 64;
        const int MaxMaps = 64;

        internal static bool TryParse(string json, out ServerStatusView view, out string error)
        {
            view = null;
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(json)) { error = "empty answer"; return false; }
                if (json.Length > MaxBytes) { error = "answer too large"; return false; }

				JToken root;
				// With dates left unparsed, a date-like string stays a String token. Otherwise it
				// would become a Date token, and Text would return null for it.
				using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
					root = JToken.ReadFrom(reader);
				var body = root as JObject;
				if (body == null) { error = "not a JSON object"; return false; }

				int schema;
				// The schema must be a JSON integer, so "1" as a string or 1.0 as a float fails
				// with "no schema".
				if (!TryInt(body["schema"], out schema)) { error = "no schema"; return false; }
				// An unknown schema is no answer — it is never half-read into a verdict.
                if (schema != 1) { error = "schema " + schema + " is not supported"; return false; }

				var gate = body["gate"] as JObject;
				if (gate == null) { error = "no gate"; return false; }

                var state = Text(gate["state"]);
                if (state == null) { error = "no gate state"; return false; }

				var parsedMaps = new System.Collections.Generic.List<ServerMapStatus>();
				var maps = body["maps"] as JArray;
				if (maps != null)
				{
					foreach (var item in maps)
					{
						// Rows past the 64th are dropped without an error.
						if (parsedMaps.Count >= MaxMaps)
							break;
						var map = item as JObject;
						// A row that names no map cannot be attributed to any map.
						var key = map == null ? null : Text(map["key"]);
						if (key != null)
							parsedMaps.Add(new ServerMapStatus(key,
								Text(map["state"]) ?? "", Text(map["cause"]) ?? ""));
					}
				}

                // The client never recomputes the gate state — it reports it.
                view = new ServerStatusView(schema, Text(body["serverVersion"]),
					state, Text(gate["cause"]) ?? "", Text(gate["source"]) ?? "none",
					Text(gate["manifestVersion"]), TryInt(gate["mismatchCount"], out var mismatch) ? Math.Max(0, mismatch) : 0,
					Text(gate["overrideFile"]) ?? "absent",
					parsedMaps);
                return true;
            }
            catch (Exception e)
            {
                view = null;
                error = (e is JsonException) ? "not valid JSON" : e.GetType().Name;
                return false;
            }
        }

        // For anything that only needs the object.
        internal static ServerStatusView Parse(string json)
        {
            ServerStatusView view;
            string error;
            // The error text is discarded; use TryParse when the reason matters.
            return TryParse(json, out view, out error) ? view : null;
        }

        // The body is decoded by its leading bytes:
        //
        //   zlib             deflate behind a 2-byte header whose first byte is 0x78
        //   gzip             0x1f 0x8b
        //   neither          UTF-8 text, an optional BOM skipped
        //
        // A body that can't be decoded is no answer.
        internal static bool TryParseBody(byte[] body, out ServerStatusView view, out string error)
        {
            var text = DecodeBody(body);
            if (text == null) { view = null; error = "the body could not be decoded"; return false; }
            return TryParse(text, out view, out error);
        }

        internal static string DecodeBody(byte[] body)
        {
            try
            {
                // The raw size limit is applied before any inflation, then again on the inflated
                // output in ReadLimited.
                if (body == null || body.Length == 0 || body.Length > MaxBytes) return null;

				// A zlib header is valid when CMF*256+FLG is divisible by 31. For example, 0x78
				// 0x9C gives 30876 = 31*996. DeflateStream expects raw deflate, so the 2-byte
				// header is skipped.
				if (body.Length >= 2 && body[0] == 0x78
					&& (((body[0] << 8) | body[1]) % 31) == 0)
				{
					using (var source = new MemoryStream(body, 2, body.Length - 2))
					using (var inflated = new System.IO.Compression.DeflateStream(
						source, System.IO.Compression.CompressionMode.Decompress))
						return ReadLimited(inflated);
				}

				if (body.Length >= 2 && body[0] == 0x1f && body[1] == 0x8b)
				{
					using (var source = new MemoryStream(body))
					using (var inflated = new System.IO.Compression.GZipStream(
						source, System.IO.Compression.CompressionMode.Decompress))
						return ReadLimited(inflated);
				}

				int prefix = body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF ? 3 : 0;
				// With throwOnInvalidBytes false, invalid UTF-8 becomes U+FFFD instead of
				// throwing, so bad bytes surface later as a JSON error.
				var text = new UTF8Encoding(false, false).GetString(body, prefix, body.Length - prefix);
				return text.Length > 0 ? text : null;
            }
            catch
            {
                return null;
            }
        }

		static string ReadLimited(Stream source)
		{
			var buffer = new byte[4096];
			using (var output = new MemoryStream())
			{
				int read;
				while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
				{
					// The check runs before each write. A body that inflates past 256 KiB yields
					// null, however small it was compressed.
					if (output.Length + read > ServerStatusParser.MaxBytes)
						return null;
					output.Write(buffer, 0, read);
				}
				// GetBuffer can be longer than the data written, so the length comes from
				// output.Length.
				int prefix = output.Length >= 3 && output.GetBuffer()[0] == 0xEF && output.GetBuffer()[1] == 0xBB && output.GetBuffer()[2] == 0xBF ? 3 : 0;
				var text = new UTF8Encoding(false, false).GetString(output.GetBuffer(), prefix, (int)output.Length - prefix);
				return text.Length > 0 ? text : null;
			}
		}

		static string Text(JToken token)
		{
			// Only JSON strings count; numbers and booleans are not converted to text.
			if (token == null || token.Type != JTokenType.String)
				return null;
			var text = (string)token;
			if (text == null)
				return null;
			text = text.Trim();
			return text.Length > MaxCodeLength ? text.Substring(0, MaxCodeLength) : text;
		}

		static bool TryInt(JToken token, out int value)
		{
			value = 0;
			// Only Integer tokens are accepted. A value outside the int range, such as 3000000000,
			// fails through the overflow catch.
			if (token == null || token.Type != JTokenType.Integer)
				return false;
			try
			{
				value = (int)token;
				return true;
			}
			catch (OverflowException)
			{
				return false;
			}
		}
    }
}
