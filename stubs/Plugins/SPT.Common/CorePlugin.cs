// Stand-in for the SPT client core plugin ("com.SPT.core"): present so that plugins declaring it as
// a dependency load after it, and so that its assembly (with the request handler) is loaded.
using BepInEx;

namespace SPT.Core
{
    [BepInPlugin("com.SPT.core", "SPT.Core", "4.0.0")]
    public partial class CorePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Logger.LogInfo("Server address: " + SPT.Common.Http.RequestHandler.Host);
        }
    }
}
