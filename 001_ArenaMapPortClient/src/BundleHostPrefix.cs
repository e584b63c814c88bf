/*
 * Harmony prefix that passes each BundlesManager bundle name to BundleHost.TryServe first.
 */
using EFT.AssetsManager;

namespace ArenaMapPort.Client
{
    internal static class BundleHostPrefix
    {
        static void Prefix(BundlesManager __instance, string bundleName)
        {
            BundleHost.TryServe(__instance, bundleName);
        }
    }
}
