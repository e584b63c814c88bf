/*
 * Forces the live distant-shadow components of the current map to rebuild their cached shadow
 * geometry after a renderer changes. It reaches three private members of DistantShadow by
 * reflection and checks their types before writing any of them. Then, for each usable shadow, it
 * zeroes both pending render counts, sets the rebuild flag and empties the geometry command
 * buffer.
 */
using System;
using System.Reflection;
using UnityEngine;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    internal static class DistantShadowCache
    {
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// A lookup yields null if the name is absent, and the type check in Invalidate catches
        /// that.
        /// </summary>
        private static readonly FieldInfo ObjectsRemaining = typeof(DistantShadow).GetField("_objectsToRenderCount", Fields);
        private static readonly FieldInfo ImpostorsRemaining = typeof(DistantShadow).GetField("_impostorsToRenderCount", Fields);
        private static readonly FieldInfo GeometryCommands = typeof(DistantShadow).GetField("_renderObjectsCmdBuf", Fields);
        // Let the world keep working, but do not keep logging the same
        // optional-compatibility warning.
        private static bool _layoutWarning;

        internal static void Invalidate(ArenaMapDescriptor map, string reason)
        {
            // A call for any map other than the one in the running raid does nothing.
            if (map == null || ArenaMapRaid.CurrentMap != map) return;
            // A null FieldInfo fails its comparison through the null-conditional, so a missing or
            // retyped member stops the whole pass before any shadow is written.
            if (ObjectsRemaining?.FieldType != typeof(int) ||
                ImpostorsRemaining?.FieldType != typeof(int) ||
                GeometryCommands?.FieldType != typeof(UnityEngine.Rendering.CommandBuffer))
            {
                if (!_layoutWarning)
                {
                    _layoutWarning = true;
                    Plugin.Log.LogWarning("[DistantShadowCache] Unsupported native cache layout; could not invalidate shadow references after a live renderer change.");
                }
                return;
            }

            int invalidated = 0;
            // The true argument includes inactive objects. Shadows outside a valid loaded scene,
            // or without a master camera, are skipped.
            foreach (DistantShadow shadow in UnityEngine.Object.FindObjectsOfType<DistantShadow>(true))
            {
                if (shadow == null || !shadow.gameObject.scene.IsValid() ||
                    !shadow.gameObject.scene.isLoaded || shadow.MasterCamera == null)
                    continue;
                // A failure on one shadow is logged, and the loop goes on to the next.
                try
                {
                    ObjectsRemaining.SetValue(shadow, 0);
                    ImpostorsRemaining.SetValue(shadow, 0);
                    shadow.InvalidateRenderersOnNextUpdate = true;
                    if (GeometryCommands.GetValue(shadow) is UnityEngine.Rendering.CommandBuffer commands)
                        commands.Clear();
                    invalidated++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[DistantShadowCache] map={map.Key} {reason}: {ex.GetType().Name}: {ex.Message}");
                }
            }
            if (invalidated > 0)
                Plugin.Log.LogDebug($"[DistantShadowCache] map={map.Key} {reason}: " +
                    $"invalidated={invalidated}; native shadow cache rebuild queued.");
        }
    }
}
