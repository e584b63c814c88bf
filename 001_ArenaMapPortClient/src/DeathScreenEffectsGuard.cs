using System.Reflection;
using HarmonyLib;

namespace ArenaMapPort.Client;

/// Guards `EffectsController.OnHealthDied` on ported maps. When the controller's `_blur`
/// (FastBlur) or `_deathFade` (DeathFade) field is null, the original method would call into
/// the null field and crash. If both fields are populated the original runs unchanged;
/// otherwise whichever effect exists is played and the original is skipped.
internal static class DeathScreenEffectsGuard
{
    /// <summary>
    /// Set by the first skipped call and never cleared, so the debug line below is written once per
    /// game session, not once per death.
    /// </summary>
    private static bool _logged;
    
    private static readonly FieldInfo BlurField = AccessTools.Field(typeof(EffectsController), "_blur");
    private static readonly FieldInfo DeathFadeField = AccessTools.Field(typeof(EffectsController), "_deathFade");

    /// <summary>
    /// Harmony prefix. Returning true runs the original OnHealthDied and returning false skips it.
    /// Maps that are not ported always get the original.
    /// </summary>
    internal static bool Prefix(EffectsController __instance)
    {
        if (!ArenaMapRaid.IsLoaded())
            return true;
        
        if (BlurField == null || DeathFadeField == null)
            return true; // reflection failed to find a field — unexpected, but don't change behaviour

        // The `as` casts also turn a value of an unexpected type into null, which is then handled
        // like a missing effect.
        var blur = BlurField.GetValue(__instance) as FastBlur;
        var deathFade = DeathFadeField.GetValue(__instance) as DeathFade;

        if (blur != null && deathFade != null)
            return true; // both populated here — vanilla path works, do not interfere with the fade

        if (!__instance.enabled || !__instance.gameObject.activeInHierarchy)
            return false; // intent unknown; never touch an inactive controller

        // Play the fade and blur that exist on this controller, without the original's delay.
        if (deathFade != null)
        {
            deathFade.enabled = true; // recovers a disabled component
            deathFade.EnableEffect();
        }
        if (blur != null)
        {
            blur.enabled = true; // recovers a disabled component
            blur.Die();
        }
        if (!_logged)
        {
            _logged = true;
            Plugin.Log.LogDebug($"[RaidFix] EffectsController.OnHealthDied on Cam2 — death fade {(deathFade != null ? "played" : "missing")}, death blur {(blur != null ? "played" : "missing")} (stage 1, EffectsController.cs:1488-1497)");
        }
        return false; // skip the original — it would crash on the null field
    }
}
