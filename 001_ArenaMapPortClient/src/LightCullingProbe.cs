/*
 * Binds a keyboard shortcut and, only when developer options are on, attaches a Runner component
 * to the plugin's GameObject. Runner's Update starts the Probe coroutine when the hotkey goes down
 * during a loaded Arena map raid and no probe is running. The helpers read CullingLightObject's
 * private float_1 through a reflection lookup cached after the first call, pick the active camera,
 * format floats, and log the camera's components, its PrismEffects bloom and exposure values, and
 * the public scalar fields of its bloom behaviours.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using EFT.CameraControl;
using EFT.Visual;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The light-culling probe. On the developer hotkey, in an Arena map raid, it logs the
    /// culling-light and camera post-processing state. It only reads and logs; it changes nothing.
    /// </summary>
    internal static partial class LightCullingProbe
    {
        /// <summary>
        /// Bound on every Install, even when developer options are off, so the setting always
        /// exists in the config. Runner reads its current Value each frame, which is why a change
        /// takes effect at once.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> _hotkey;

        internal static void Install()
        {
            _hotkey = Plugin.Instance.Settings.Bind("Diagnostics", "LightCullingProbeHotkey",
                new KeyboardShortcut(KeyCode.F7),
                "PLAN-TWO-MAPS item 7 diagnostic: logs the distance fade of every culling light of the loaded " +
                "Arena map (inside fade start / fade window / beyond fade end vs. full / partial / zero intensity), " +
                "the nearest lights, the volumetric-light state and a one-second flicker sample. Read-only, only in " +
                "an Arena raid. Takes effect at once.");
            // Without developer options no Runner is attached, so pressing the hotkey does
            // nothing.
            if (!DeveloperOptions.Enabled)
            {
                return;
            }
            Plugin.Instance.gameObject.AddComponent<Runner>();
        }

        private static FieldInfo _float1;
        private static bool _float1Resolved;

        /// <summary>
        /// CullingLightObject's float_1 is private, so the field is resolved once by reflection; NaN if it is missing.
        /// </summary>
        private static float Float1(CullingLightObject clo)
        {
            if (!_float1Resolved)
            {
                // Set before the lookup, so a missing field is searched for and warned about only
                // once; every later call then returns NaN.
                _float1Resolved = true;
                _float1 = typeof(CullingLightObject).GetField("float_1", BindingFlags.Instance | BindingFlags.NonPublic);
                if (_float1 == null)
                {
                    Plugin.Log.LogWarning("[LightProbe] CullingLightObject.float_1 not found via reflection — reporting NaN");
                }
            }
            // GetValue returns a boxed object, and the cast unboxes it as a float.
            return _float1 != null ? (float)_float1.GetValue(clo) : float.NaN;
        }

        /// <summary>
        /// Prefers the camera of EFT.CameraControl.CameraManager.Instance and falls back to Camera.main.
        /// </summary>
        private static Camera ResolveActiveCamera()
        {
            try
            {
                var resolved = CameraManager.Instance?.Camera;
                if (resolved != null)
                {
                    return resolved;
                }
            }
            catch
            {
                // No usable CameraManager — Camera.main below covers that.
            }
            // Camera.main is null when no enabled camera is tagged MainCamera, and that null is
            // returned to the caller.
            return Camera.main;
        }

        private static string F(float v)
        {
            // Invariant culture keeps a dot as the decimal separator on every locale; for example
            // 1.5f becomes "1.50".
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Logs the camera's behaviour stack, the PrismEffects bloom and exposure settings, and the public scalar
        /// fields of any UltimateBloom / BloomAndFlares behaviour on it.
        /// </summary>
        private static void LogCameraStack(string mapKey, Camera cam)
        {
            var stack = new System.Text.StringBuilder();
            stack.Append($"[LightProbe] {mapKey} camera stack '{cam.name}' hdr={cam.allowHDR} path={cam.actualRenderingPath}:");
            foreach (var behaviour in cam.GetComponents<Behaviour>())
            {
                if (behaviour != null)
                {
                    stack.Append(" " + behaviour.GetType().Name + (behaviour.enabled ? "" : "(off)"));
                }
            }
            Plugin.Log.LogDebug(stack.ToString());
            // The builder is reused for the exposure line once the stack line has been logged.
            stack.Clear();
            stack.Append("[LightProbe] " + mapKey + " camera exposure:");
            var prism = cam.GetComponent<PrismEffects>();
            if (prism != null)
            {
                stack.Append($"\n  PrismEffects enabled={prism.enabled} useBloom={prism.useBloom} bloomType={prism.bloomType} "
                    + "intensity=" + F(prism.bloomIntensity) + " threshold=" + F(prism.bloomThreshold) + " "
                    + $"downsample={prism.bloomDownsample} blurPasses={prism.bloomBlurPasses} "
                    + $"screenBlend={prism.bloomUseScreenBlend} stability={prism.useBloomStability} "
                    + $"lensDirt={prism.useLensDirt}/{F(prism.dirtIntensity)}"
                    + $"\n  exposure use={prism.useExposure} middleGrey={F(prism.exposureMiddleGrey)} "
                    + "limits=" + F(prism.exposureLowerLimit) + ".." + F(prism.exposureUpperLimit) + " speed=" + F(prism.exposureSpeed) + " "
                    + $"tonemap={prism.useTonemap}");
            }
            else
            {
                stack.Append("\n  PrismEffects: none");
            }
            Plugin.Log.LogDebug(stack.ToString());
            // A second pass over the components that matches bloom behaviours by type-name string,
            // so no compile-time reference to those types is needed.
            foreach (var behaviour in cam.GetComponents<Behaviour>())
            {
                if (behaviour == null)
                {
                    continue;
                }
                var typeName = behaviour.GetType().Name;
                if (typeName == "UltimateBloom" || typeName == "BloomAndFlares")
                {
                    Plugin.Log.LogDebug($"[LightProbe] {mapKey} {typeName}{(behaviour.enabled ? "" : "(off)")}:{ScalarFields(behaviour)}");
                }
            }
        }

        private static string ScalarFields(object o)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var t = f.FieldType;
                // Fields whose names start with m_UiShow are skipped before their type is checked.
                if (f.Name.StartsWith("m_UiShow", StringComparison.Ordinal))
                {
                    continue;
                }
                // Only float, int, bool and enum fields are printed; floats go through F for two
                // decimals, and the rest use ToString.
                if (t == typeof(float) || t == typeof(int) || t == typeof(bool) || t.IsEnum)
                {
                    var v = f.GetValue(o);
                    sb.Append(' ').Append(f.Name).Append('=')
                        .Append(v is float fv ? F(fv) : v?.ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Update starts a probe only while this is false.
        /// </summary>
        private static bool _running;

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                try
                {
                    // The hotkey is tested before ArenaMapRaid.IsLoaded, so the raid check runs
                    // only on the frame the key goes down.
                    if (!_running && _hotkey != null)
                    {
                        if (_hotkey.Value.IsDown() && ArenaMapRaid.IsLoaded())
                        {
                            StartCoroutine(Probe());
                        }
                    }
                }
                catch (Exception e)
                {
                    // The whole exception, stack trace included, is logged and then swallowed, so
                    // Update keeps running on later frames.
                    Plugin.Log.LogWarning($"[LightProbe] hotkey Update threw: {e}");
                }
            }
        }
    }
}
