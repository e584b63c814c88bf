/*
 * Logs, as a Unity coroutine, a snapshot of how the current Arena map's culling lights are faded
 * and lit. It collects the lights from every loaded scene of the map and sorts each into a 3 by 3
 * table. It logs the table, the eight closest lights and a flicker sample taken over real frames,
 * then resolves the camera again for the stack log. _running is raised at the start and lowered in
 * finally, which runs whether the iterator completes, breaks early, throws or is disposed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using EFT.Settings.Graphics;
using EFT.Visual;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    internal static partial class LightCullingProbe
    {
        /// <summary>
        /// Caps the distance log and the flicker sample at the eight closest lights.
        /// </summary>
        private const int NearestCount = 8;
        /// <summary>
        /// Measured against Time.realtimeSinceStartup, so the time scale does not stretch the
        /// sample.
        /// </summary>
        private const float FlickerSeconds = 1f;

        /// <summary>
        /// One probe run: the distance fade of every culling light of the loaded map against its
        /// intensity (Float1 is the light's cached full intensity), the nearest lights, the
        /// volumetric-light state, a one-second flicker sample of the nearest lights and the
        /// camera stack. Reads and logs only.
        /// </summary>
        private static IEnumerator Probe()
        {
            _running = true;
            try
            {
                var map = ArenaMapRaid.CurrentMap;
                var cam = ResolveActiveCamera();
                if (map == null || cam == null)
                {
                    Plugin.Log.LogDebug("[LightProbe] no Arena map or no camera; nothing probed");
                    // yield break still passes through finally, so _running is reset here as well.
                    yield break;
                }
                var lights = new List<CullingLightObject>();
                foreach (string sceneName in map.AllSceneNames)
                {
                    Scene scene = SceneManager.GetSceneByName(sceneName);
                    // Scenes of the map that are not loaded are skipped.
                    // GetComponentsInChildren(true) also counts lights on inactive objects.
                    if (!scene.IsValid() || !scene.isLoaded) continue;
                    foreach (var root in scene.GetRootGameObjects())
                        lights.AddRange(root.GetComponentsInChildren<CullingLightObject>(true));
                }

                // Zone from the object's own distance multiplier; level from live intensity / Float1.
                var counts = new int[3, 3];
                int volumetric = 0, volumetricOn = 0, prerender = 0;
                Vector3 eye = cam.transform.position;
                var near = new List<(float Distance, CullingLightObject Clo, Light Light)>();
                foreach (var clo in lights)
                {
                    if (clo == null) continue;
                    var light = clo.GetComponent<Light>();
                    if (light == null) continue;
                    float m = clo.CalculateMultiplier();
                    int zone = m >= 0.999f ? 0 : m <= 0.001f ? 2 : 1;
                    float full = Float1(clo);
                    // A disabled light counts as zero whatever its intensity field holds.
                    float live = light.enabled ? light.intensity : 0f;
                    // Without a cached value (NaN or 0) only lit / unlit can be told.
                    float ratio = full > 0f ? live / full : (live > 0f ? 1f : 0f);
                    int level = ratio >= 0.99f ? 0 : ratio <= 0.01f ? 2 : 1;
                    counts[zone, level]++;
                    var vol = light.GetComponent<VolumetricLight>();
                    if (vol != null)
                    {
                        volumetric++;
                        if (vol.enabled) volumetricOn++;
                        if (vol.NeedToPrerender) prerender++;
                    }
                    // Every light with a Light component is listed here; the list is cut down only
                    // after sorting.
                    near.Add((Vector3.Distance(eye, light.transform.position), clo, light));
                }
                string[] zones = { "inside fade start", "fade window", "beyond fade end" };
                var sb = new StringBuilder();
                sb.Append($"[LightProbe] {map.Key} {lights.Count} culling lights (full / partial / zero intensity):");
                for (int z = 0; z < 3; z++)
                    sb.Append($"\n  {zones[z]}: {counts[z, 0]} / {counts[z, 1]} / {counts[z, 2]}");
                sb.Append($"\n  volumetric lights={volumetric} enabled={volumetricOn} prerender={prerender} "
                    + $"cameraRenderer={(cam.GetComponent<VolumetricLightRenderer>() != null)}");
                Plugin.Log.LogDebug(sb.ToString());

                near.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                // Keeps only the eight smallest distances.
                if (near.Count > NearestCount) near.RemoveRange(NearestCount, near.Count - NearestCount);
                sb.Clear();
                sb.Append($"[LightProbe] {map.Key} nearest lights:");
                foreach (var n in near)
                    sb.Append($"\n  '{n.Light.name}' {F(n.Distance)}m enabled={n.Light.enabled} intensity={F(n.Light.intensity)} "
                        + $"cached={F(Float1(n.Clo))} fade={F(n.Clo.CalculateMultiplier())} range={F(n.Light.range)}");
                Plugin.Log.LogDebug(sb.ToString());

                // The flicker sample: min / max intensity of the nearest lights over one second.
                var min = new float[near.Count];
                var max = new float[near.Count];
                // The extreme starting values mean the first sample overwrites both. A light that
                // is null on every frame keeps min above max, which the report below shows as
                // gone.
                for (int i = 0; i < near.Count; i++) { min[i] = float.MaxValue; max[i] = float.MinValue; }
                int frames = 0;
                for (float until = Time.realtimeSinceStartup + FlickerSeconds; Time.realtimeSinceStartup < until; frames++)
                {
                    for (int i = 0; i < near.Count; i++)
                    {
                        if (near[i].Light == null) continue;
                        float v = near[i].Light.enabled ? near[i].Light.intensity : 0f;
                        if (v < min[i]) min[i] = v;
                        if (v > max[i]) max[i] = v;
                    }
                    // Waits one frame between samples; frames counts the samples taken.
                    yield return null;
                }
                sb.Clear();
                sb.Append($"[LightProbe] {map.Key} flicker over {frames} frames:");
                for (int i = 0; i < near.Count; i++)
                {
                    // Light?.name is used because the light may have been destroyed during the
                    // sample.
                    if (min[i] > max[i]) { sb.Append($"\n  '{near[i].Light?.name}' gone"); continue; }
                    // A spread above 0.01 is reported as flicker; for example 1.00..1.02 prints
                    // FLICKERS.
                    sb.Append($"\n  '{near[i].Light.name}' {F(min[i])}..{F(max[i])}" + (max[i] - min[i] > 0.01f ? " FLICKERS" : " steady"));
                }
                Plugin.Log.LogDebug(sb.ToString());

                // Resolved again because the camera may have changed or been destroyed during the
                // second of sampling.
                cam = ResolveActiveCamera();
                if (cam != null) LogCameraStack(map.Key, cam);
            }
            finally
            {
                _running = false;
            }
        }
    }
}
