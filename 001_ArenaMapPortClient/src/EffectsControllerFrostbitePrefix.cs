using UnityEngine;
using EFT;
using EFT.PostEffects;

namespace ArenaMapPort.Client
{
    // Gives a map camera that lacks a FrostbiteEffect one before
    // EffectsController.Init looks it up.
    internal static class EffectsControllerFrostbitePrefix
    {
        /// <summary>
        /// Runs before EffectsController.Init, and only while an arena map is loaded. Only the
        /// component's presence is ensured here.
        /// </summary>
        internal static void Prefix(EffectsController __instance)
        {
            if (!ArenaMapRaid.IsLoaded()) return;
            if (__instance.GetComponent<FrostbiteEffect>() == null)
            {
                __instance.gameObject.AddComponent<FrostbiteEffect>();
                Plugin.Log.LogDebug("[RaidFix] added missing FrostbiteEffect to fallback camera (Cam2 predates it; EffectsController.Init disables it again immediately)");
            }
        }
    }
}
