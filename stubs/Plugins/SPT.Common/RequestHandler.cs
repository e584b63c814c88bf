// Stand-in for the SPT client's HTTP request handler (SPT.Common.Http.RequestHandler), which the
// client reaches by type name: a static HttpClient member whose object offers
// CreateNewHttpRequest(HttpMethod, string) and an HttpClient. Requests are real HTTP to the game
// server; its address is a setting: RequestHandler.Host (set by a host), else the environment
// variable ARENAMAPPORT_SERVER_URL, else http://127.0.0.1:6969.
using System;
using System.Net.Http;

namespace SPT.Common.Http
{
    public static partial class RequestHandler
    {
        public const string ServerUrlVariable = "ARENAMAPPORT_SERVER_URL";
        public const string DefaultHost = "http://127.0.0.1:6969";

        private static readonly object Gate = new object();
        private static string _host;
        private static Client _client;

        /// <summary>
        /// The game server's base address. Setting it replaces the client, so later requests go to
        /// the new address.
        /// </summary>
        public static string Host
        {
            get
            {
                lock (Gate) return _host ?? (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(ServerUrlVariable))
                    ? DefaultHost : Environment.GetEnvironmentVariable(ServerUrlVariable).Trim());
            }
            set
            {
                lock (Gate)
                {
                    _host = value;
                    _client = null;
                }
            }
        }

        /// <summary>The client for the current Host, created on first use.</summary>
        public static Client HttpClient
        {
            get
            {
                string host = Host;
                lock (Gate)
                {
                    if (_client == null || _client.Host != host) _client = new Client(host);
                    return _client;
                }
            }
        }
    }

    /// <summary>One HttpClient bound to the server's address; builds requests for server-relative paths.</summary>
    public partial class Client
    {
        public Client(string host)
        {
            var baseAddress = new Uri(host.EndsWith("/", StringComparison.Ordinal) ? host : host + "/", UriKind.Absolute);
            Host = host;
            HttpClient = new HttpClient { BaseAddress = baseAddress };
        }

        public string Host { get; }

        public HttpClient HttpClient { get; }

        /// <summary>A request for <paramref name="path"/> ("/route" or "route") on the server.</summary>
        public HttpRequestMessage CreateNewHttpRequest(HttpMethod method, string path)
        {
            var uri = new Uri(HttpClient.BaseAddress, (path ?? "").TrimStart('/'));
            var request = new HttpRequestMessage(method, uri);
            request.Headers.Accept.ParseAdd("application/json");
            return request;
        }
    }
}
