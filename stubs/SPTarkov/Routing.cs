// Stand-in for the game server's routing (SPTarkov.Server.Core.DI: IOnLoad, StaticRouter,
// RouteAction; SPTarkov.Server.Core.Routers: ImageRouter). The host serves what these hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Utils;

namespace SPTarkov.Server.Core.DI
{
    /// <summary>Run once by the host after it has built every injectable class.</summary>
    public partial interface IOnLoad
    {
        Task OnLoadAsync(CancellationToken cancellationToken);
    }

    /// <summary>One URL and what answers it.</summary>
    public abstract partial class RouteAction
    {
        protected RouteAction(string url)
        {
            Url = url;
        }

        public string Url { get; }

        /// <summary>Reads the request body as the route's request type and runs the action.</summary>
        public abstract ValueTask<string> InvokeAsync(JsonUtil jsonUtil, string url, string? body,
            MongoId sessionId, string? output, CancellationToken cancellationToken);
    }

    /// <summary>A route whose request body is read as <typeparamref name="T"/> (an empty body gives a new T).</summary>
    public partial class RouteAction<T> : RouteAction where T : class, new()
    {
        private readonly Func<string, T, MongoId, string?, CancellationToken, ValueTask<string>> _action;

        public RouteAction(string url, Func<string, T, MongoId, string?, CancellationToken, ValueTask<string>> action)
            : base(url)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public override ValueTask<string> InvokeAsync(JsonUtil jsonUtil, string url, string? body,
            MongoId sessionId, string? output, CancellationToken cancellationToken)
        {
            T info = string.IsNullOrWhiteSpace(body) ? new T() : jsonUtil.Deserialize<T>(body) ?? new T();
            return _action(url, info, sessionId, output, cancellationToken);
        }
    }

    /// <summary>Routes matched by exact URL (the query string is not part of the match).</summary>
    public abstract partial class StaticRouter
    {
        private readonly JsonUtil _jsonUtil;
        private readonly List<RouteAction> _actions;

        protected StaticRouter(JsonUtil jsonUtil, List<RouteAction> routes)
        {
            _jsonUtil = jsonUtil ?? throw new ArgumentNullException(nameof(jsonUtil));
            _actions = routes ?? throw new ArgumentNullException(nameof(routes));
        }

        public IReadOnlyList<RouteAction> Actions => _actions;

        public bool CanHandle(string url) => Find(url) is not null;

        /// <summary>The route's answer, or null when no route of this router matches.</summary>
        public async ValueTask<string?> HandleAsync(string url, string? body, MongoId sessionId,
            CancellationToken cancellationToken)
        {
            var action = Find(url);
            if (action is null)
                return null;
            return await action.InvokeAsync(_jsonUtil, StripQuery(url), body, sessionId, null, cancellationToken);
        }

        private RouteAction? Find(string url)
        {
            string path = StripQuery(url);
            foreach (var action in _actions)
                if (string.Equals(action.Url, path, StringComparison.OrdinalIgnoreCase))
                    return action;
            return null;
        }

        private static string StripQuery(string url)
        {
            int q = url.IndexOf('?');
            return q < 0 ? url : url[..q];
        }
    }
}

namespace SPTarkov.Server.Core.Routers
{
    /// <summary>
    /// Image routes: a route key (a URL path without extension) to a file on disk. A request for
    /// the key with any extension is answered with the file.
    /// </summary>
    public partial class ImageRouter
    {
        private readonly Dictionary<string, string> _routes = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new();

        public void AddRoute(string key, string valueToAdd)
        {
            lock (_sync)
                _routes[key] = valueToAdd;
        }

        /// <summary>Finds the file for a request URL such as /files/banners/arena_bowl.png.</summary>
        public bool TryGetImage(string url, out string filePath)
        {
            string path = url;
            int q = path.IndexOf('?');
            if (q >= 0)
                path = path[..q];
            string extension = Path.GetExtension(path);
            string key = extension.Length > 0 ? path[..^extension.Length] : path;
            lock (_sync)
            {
                if (_routes.TryGetValue(key, out var file) || _routes.TryGetValue(path, out file))
                {
                    filePath = file;
                    return true;
                }
            }
            filePath = "";
            return false;
        }
    }
}
