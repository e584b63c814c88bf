/*
 * When the ArenaMode plugin is loaded, patches its presentation factory "Create" so the created
 * object's Vector2 "_target" field takes the anchorMin of the RectTransform passed to it, and then
 * its instance "Refresh" is invoked. Install must run first, since it resolves the field and
 * method that the postfix uses later.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client;

internal static class ArenaModeMapPositionIntegration
{
    internal const string PluginGuid = "com.vallerel.ArenaMode";
    
    private static FieldInfo? _target;
    private static MethodInfo? _refresh;

    internal static void Install(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
            return;

        try
        {
            var type = AccessTools.TypeByName("ArenaMode.Session.ArenaPortedMapPresentation");
            var create = type == null ? null : AccessTools.DeclaredMethod(type, "Create");
            _target = type == null ? null : AccessTools.DeclaredField(type, "_target");
            _refresh = type == null ? null : AccessTools.DeclaredMethod(type, "Refresh", Type.EmptyTypes);
            var parameters = create?.GetParameters();
            // Patching goes ahead only if Create is static, returns the type itself and takes five
            // parameters starting with a string and a RectTransform, and if the field and an
            // instance parameterless Refresh exist.
            if (create == null || !create.IsStatic || create.ReturnType != type || parameters!.Length != 5 ||
                parameters[0].ParameterType != typeof(string) || parameters[1].ParameterType != typeof(RectTransform) ||
                _target?.FieldType != typeof(Vector2) || _refresh == null || _refresh.IsStatic)
            {
                Plugin.Log.LogDebug("ArenaMode map-position integration skipped: unsupported presentation contract.");
                return;
            }

            harmony.Patch(create,
                prefix: new HarmonyMethod(typeof(ArenaModeMapPositionIntegration), nameof(CapturePosition)),
                postfix: new HarmonyMethod(typeof(ArenaModeMapPositionIntegration), nameof(RestorePosition)));
        }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning($"Could not align ArenaMode map labels: {exc.Message}");
        }
    }

    /// <summary>
    /// Harmony binds "__1" to Create's second argument by position. A null transform yields null
    /// state, so the postfix does nothing.
    /// </summary>
    private static void CapturePosition(RectTransform __1, out Vector2? __state) =>
        __state = __1 == null ? null : __1.anchorMin;

    private static void RestorePosition(object __result, Vector2? __state)
    {
        if (__result == null || __state is null)
            return;
        try
        {
            // The null-forgiving operators hold because the patch is applied only after both
            // members were resolved.
            _target!.SetValue(__result, __state.Value);
            _refresh!.Invoke(__result, null);
        }
        catch (Exception exc) { Plugin.Log.LogWarning($"Could not align an ArenaMode map label: {exc.Message}"); }
    }
}
