/*
 * Registers one static route, /arenamapport/status, whose handler ignores the URL, request body,
 * session and token and returns ArenaServerStatus.ToJson().
 */
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Utils;

namespace ArenaMapPort.Server;

/// <summary>
/// Static router serving the mod's status JSON at /arenamapport/status,
/// registered at type priority 400001.
/// </summary>
[Injectable(InjectionType.Scoped, 2147483647, TypePriority = 400001)]
public sealed class ArenaMapPortStatusRouter : StaticRouter
{
    /// <summary>
    /// GetRoutes is static because the route list goes to the base constructor.
    /// </summary>
    public ArenaMapPortStatusRouter(JsonUtil jsonUtil)
        : base(jsonUtil, GetRoutes())
    {
    }

    private static List<RouteAction> GetRoutes()
    {
        return [
            new RouteAction<EmptyRequestData>(
                "/arenamapport/status",
                (url, info, sessionId, output, cancellationToken) =>
                    new ValueTask<string>(ArenaServerStatus.ToJson())),
        ];
    }
}
