/*
 * Swaps the footstep surface reported for a player to the puddle sound when their feet stand on a
 * visible water decal that the shader would draw as water at that spot. A Harmony postfix on the
 * native surface query checks the per-map toggle and whether the native ground may be replaced. It
 * then lazily builds a cache of water-decal triangles and red-channel masks from the loaded
 * scenes, with rebuilds throttled and capped by a shared PuddleCacheGate. Each query revalidates
 * the cached entries, tests the triangles under the feet, samples the mask and keeps the best
 * coverage. Scene loads and unloads, map switches and toggle changes all clear the cache through
 * Reset, so the next query rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using ArenaMapPort.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    // Native footsteps inside original Shoreline-style puddles. Unity renders these decals with
    // Decal/Water Deferred Decal, not the deferred water shader, so GBuffer's water tag is absent.
    // Native movement reports the blended ground material instead. Keep that value unless this
    // player's own position lies within a WaterMask triangle and Unity's sRGB-authored red mask
    // reaches the shader's exact threshold of ten percent coverage. Oil, dry/faded edges, elevated
    // surfaces and all other materials remain native.
    internal static class PuddleFootstepRepairs
    {
        private const string Tag = "[PuddleFootsteps] ";
        // Exact puddle material shader. Decals use this; ordinary water/waterfalls use
        // "Shader Graphs/Water_Deferred", which the GBuffer pass still tags.
        private const string ShaderName = "Decal/Water Deferred Decal";
        /// <summary>
        /// Coverage must be at least this for a match to count. FindMatch reports its best triangle
        /// even at zero coverage, so AfterSurface checks this value itself.
        /// </summary>
        internal const float MinimumCoverage = 0.1f;
        /// <summary>
        /// In metres. It is used twice: to widen the renderer bounds vertically in FindMatch, and
        /// as the limit on the signed foot-to-plane height in TryFootTriangle.
        /// </summary>
        internal const float MaximumFootPlaneDistance = 0.16f;

        /// <summary>
        /// Shared across maps. Reset rewinds it, so each new map or scene load gets a fresh
        /// throttle, scan count and one-time missing-scene report.
        /// </summary>
        private static readonly PuddleCacheGate Gate = new PuddleCacheGate();
        private static bool _installed;
        private static bool _warned;
        // Per-map on/off flags.
        private static readonly Dictionary<string, ConfigEntry<bool>> Enabled = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// True while the cache still needs a full scene scan. It starts true so the first eligible
        /// step triggers one.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// The map the cached Entries were built for. EnsureCache resets everything when the raid
        /// map differs from it.
        /// </summary>
        private static ArenaMapDescriptor _cacheMap;
        /// <summary>
        /// Memo key for _extraSurfaces. Reset does not clear it, so a map's parsed list is reused
        /// until another map is seen.
        /// </summary>
        private static ArenaMapDescriptor _extraMap;
        // Extra Native-mapped ground names to replace alongside the water (e.g. the decals sit
        // directly on the flat asphalt / matted floor; both map to Generic).
        private static BaseBallistic.ESurfaceSound[] _extraSurfaces = new BaseBallistic.ESurfaceSound[0];
        /// <summary>
        /// Last decision for the local player only. Probe reads its native value.
        /// </summary>
        private static Observation _last;
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Keyed by source texture, so decals that share a mask texture read it back from the GPU
        /// only once per cache build.
        /// </summary>
        private static readonly Dictionary<Texture2D, Mask> Masks = new Dictionary<Texture2D, Mask>();
        /// <summary>
        /// Reused buffer for GetSharedMaterials, so per-step checks avoid allocating a new array.
        /// </summary>
        private static readonly List<Material> CurrentMaterials = new List<Material>();

        internal static void Install(Harmony harmony)
        {
            // If the method lookup below fails, _installed stays false and a later call tries
            // again.
            if (_installed) return;
            MethodInfo surface = AccessTools.Method(typeof(Player), "CalculateMovementSurface");
            if (surface == null)
            {
                Plugin.Log.LogWarning(Tag + "native surface query unavailable; puddle translation disabled.");
                return;
            }

            // One toggle per puddle-capable map (any that declares water-material names).
            foreach (ArenaMapDescriptor candidate in ArenaMapRegistry.All)
            {
                // Maps without water material names get no toggle. PuddleMap also filters them
                // out, so the TryGetValue in AfterSurface always finds an entry for a map that
                // reaches it.
                if (candidate.PuddleWaterMaterialNames.Length == 0) continue;
                ConfigEntry<bool> toggle = Plugin.Instance.Settings.Bind(
                    "Water (" + candidate.Key + ")", "PuddleFootsteps", true,
                    "Use native puddle footsteps on " + (candidate.Key == ArenaMapRegistry.Bay5.Key ? "Bay5's" : "this map's") +
                    " original water decals. Matches mesh triangles and the shader's red texture mask " +
                    "(at least 10% coverage), within 16 cm of the feet. Oil, dry/faded edges, elevated " +
                    "surfaces and other ground materials stay unchanged. Live." +
                    (candidate.PuddleExtraSurfaces.Length != 0
                        ? " Also replaces " + string.Join(", ", candidate.PuddleExtraSurfaces) + " ground under the decals."
                        : ""));
                // Changing the setting takes effect immediately.
                toggle.SettingChanged += delegate { Reset(); };
                // Indexer assignment, so a duplicate key replaces the earlier toggle instead of
                // throwing.
                Enabled[candidate.Key] = toggle;
            }

            // A postfix runs after the native classification, so __result already holds the native
            // (flag, sound) pair that this code may rewrite.
            harmony.Patch(surface,
                postfix: new HarmonyMethod(typeof(PuddleFootstepRepairs), nameof(AfterSurface)));
            // Only this mod's own scenes invalidate the cache. Loading unrelated scenes keeps the
            // built entries.
            SceneManager.sceneLoaded += delegate(Scene scene, LoadSceneMode _)
            {
                if (ArenaMapRaid.IsOwnedScene(scene.name)) Reset();
            };
            SceneManager.sceneUnloaded += delegate(Scene scene)
            {
                if (ArenaMapRaid.IsOwnedScene(scene.name)) Reset();
            };
            _installed = true;
        }

        // The raid's map, but only if it declares puddle materials.
        private static ArenaMapDescriptor PuddleMap()
        {
            ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
            // A map that lists no water material names is treated like no map, so the postfix
            // returns immediately.
            return map != null && map.PuddleWaterMaterialNames.Length != 0 ? map : null;
        }

        /// <summary>
        /// Clears every cached surface and mask and marks the cache dirty. _cacheMap is cleared so
        /// EnsureCache rebinds it on the next query. _warned is re-armed so a new failure is logged
        /// again.
        /// </summary>
        private static void Reset()
        {
            Entries.Clear();
            Masks.Clear();
            CurrentMaterials.Clear();
            _dirty = true;
            _cacheMap = null;
            Gate.Reset();
            _warned = false;
            _last = default(Observation);
        }

        /// <summary>
        /// Tests run in order: toggle, Eligible, EnsureCache, FindMatch. Each later, costlier step
        /// runs only if the earlier ones pass. Only the sound changes; the native flag in Item1 is
        /// copied through unchanged.
        /// </summary>
        private static void AfterSurface(Player __instance, ref ValueTuple<bool, BaseBallistic.ESurfaceSound> __result)
        {
            ArenaMapDescriptor map = PuddleMap();
            if (map == null || __instance == null) return;
            ValueTuple<bool, BaseBallistic.ESurfaceSound> native = __result;
            // Default Match has a null Entry, so a skipped or failed inspection records "no match"
            // in _last.
            Match match = new Match();
            try
            {
                ConfigEntry<bool> enabled;
                if (Enabled.TryGetValue(map.Key, out enabled) && enabled.Value && Eligible(map, native) && EnsureCache(map))
                {
                    match = FindMatch(__instance.Position);
                    if (match.Entry != null && match.Coverage >= MinimumCoverage)
                    {
                        __result = new ValueTuple<bool, BaseBallistic.ESurfaceSound>(native.Item1, BaseBallistic.ESurfaceSound.WaterPuddle);
                        if (NoiseProbe.Armed)
                            NoiseProbe.NoteAt(NoiseEv.Step, __instance.Position,
                                __instance.IsYourPlayer ? "you" : "bot");
                    }
                }
            }
            catch (Exception exception)
            {
                // Drop the cache instead of reusing surfaces that may belong to the wrong mesh.
                Entries.Clear();
                // With _dirty false and no Entries, EnsureCache returns true without rescanning
                // and FindMatch finds nothing. Native surfaces therefore stand until the next
                // Reset from a scene event, a map switch or a toggle change.
                Masks.Clear();
                _dirty = false;
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning(Tag + "keeping native surface after inspection failure: " + exception);
                }
            }
            // Recorded after any rewrite, so Result shows what the sound path actually received.
            if (__instance.IsYourPlayer)
                _last = new Observation { Player = __instance, Native = native, Result = __result, Match = match };
        }

        // A native-mapped ground covering the puddle is replaced with this map's puddle footstep;
        // hard surfaces, treated wood and the like are never overridden.
        private static bool Eligible(ArenaMapDescriptor map, ValueTuple<bool, BaseBallistic.ESurfaceSound> result)
        {
            // A false first item means the native query found no ground, so there is nothing to
            // replace.
            if (!result.Item1) return false;
            if (result.Item2 == BaseBallistic.ESurfaceSound.HMGConcrete || result.Item2 == BaseBallistic.ESurfaceSound.Generic) return true;
            foreach (BaseBallistic.ESurfaceSound sound in ExtraSurfaces(map))
            {
                if (sound == result.Item2) return true;
            }
            return false;
        }

        private static BaseBallistic.ESurfaceSound[] ExtraSurfaces(ArenaMapDescriptor map)
        {
            // Reference comparison: the list is parsed once per map, and invalid names are warned
            // about only when the map changes.
            if (ReferenceEquals(_extraMap, map)) return _extraSurfaces;
            List<BaseBallistic.ESurfaceSound> sounds = new List<BaseBallistic.ESurfaceSound>();
            foreach (string name in map.PuddleExtraSurfaces)
            {
                BaseBallistic.ESurfaceSound sound;
                // TryParse accepts any numeric value of the enum, not just named members;
                // a typo'd 999 would silently replace every footstep. Require a defined name.
                if (Enum.TryParse(name, false, out sound) && Enum.IsDefined(typeof(BaseBallistic.ESurfaceSound), sound)) sounds.Add(sound);
                else Plugin.Log.LogWarning(Tag + map.Key + ": '" + name + "' in PuddleExtraSurfaces is not a ground surface; ignored.");
            }
            // An empty or fully invalid list gives an empty array, which leaves only HMGConcrete
            // and Generic eligible.
            _extraSurfaces = sounds.ToArray();
            _extraMap = map;
            return _extraSurfaces;
        }

        private static bool EnsureCache(ArenaMapDescriptor map)
        {
            // A map switch discards the previous map's entries before any scan, so surfaces from
            // another map are never reused.
            if (!ReferenceEquals(_cacheMap, map)) { Reset(); _cacheMap = map; }
            if (!_dirty) return true;
            // At most one scan attempt per second of unscaled time, so pausing or time scaling
            // does not stall retries.
            if (!Gate.TryBegin(Time.unscaledTime)) return false;

            // Every scene of the pack must be loaded; background scenes are only skipped when scanning.
            foreach (string sceneName in map.AllSceneNames)
            {
                // GetSceneByName returns an invalid scene for a name that is not loaded. Any such
                // scene aborts this attempt, and the throttle allows the next one a second later.
                Scene scene = SceneManager.GetSceneByName(sceneName);
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    if (Gate.ReportScenesMissing())
                        Plugin.Log.LogDebug(Tag + "water cache of " + map.Key + " not built: scene '" + sceneName + "' is not loaded.");
                    return false;
                }
            }

            // Cleared before each scan so a retry rebuilds the list rather than appending
            // duplicates. Masks persist across retries.
            Entries.Clear();
            bool waitingForRebind = false;
            int invalidWaterSlots = 0;
            foreach (string sceneName in map.AllSceneNames)
            {
                // Background scenes must be loaded but are not scanned for decals.
                if (map.IsBackgroundScene(sceneName)) continue;
                foreach (GameObject root in SceneManager.GetSceneByName(sceneName).GetRootGameObjects())
                    foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (!Rendered(renderer)) continue;
                        Material[] materials = renderer.sharedMaterials;
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        Mesh mesh = filter != null ? filter.sharedMesh : null;
                        // Triangles and UVs are read from the CPU copy, so unreadable meshes are
                        // skipped. The material count must equal the submesh count so that a slot
                        // index names both a material and its triangles.
                        if (mesh == null || !mesh.isReadable || materials.Length != mesh.subMeshCount) continue;
                        for (int slot = 0; slot < materials.Length; slot++)
                        {
                            Material material = materials[slot];
                            if (material == null || !IsWaterMaterial(map, material)) continue;
                            // A listed water material with another shader counts as not yet
                            // rebound. This flags the scan for retry and is counted for the
                            // give-up log.
                            if (material.shader == null || material.shader.name != ShaderName)
                            {
                                waitingForRebind = true;
                                invalidWaterSlots++;
                                continue;
                            }
                            // The red channel of _MainTex is the puddle mask. Materials without a
                            // 2D main texture are skipped.
                            Texture2D source = material.GetTexture("_MainTex") as Texture2D;
                            if (source == null) continue;
                            Mask mask;
                            if (!Masks.TryGetValue(source, out mask))
                            {
                                mask = ReadMask(source);
                                Masks.Add(source, mask);
                            }
                            Vector3[] vertices = mesh.vertices;
                            Vector2[] uv = mesh.uv;
                            // Without one UV per vertex the barycentric blend in FindMatch would
                            // index out of step, and only triangle lists can be read three indices
                            // at a time.
                            if (uv.Length != vertices.Length || mesh.GetTopology(slot) != MeshTopology.Triangles) continue;
                            Entries.Add(new Entry
                            {
                                Renderer = renderer,
                                Filter = filter,
                                Mesh = mesh,
                                Material = material,
                                Mask = mask,
                                // Separate meshes can be sheared. Transform each combined triangle before
                                // containment/interpolation rather than interpolating transformed vertices.
                                Vertices = vertices,
                                UV = uv,
                                Colors = mesh.colors,
                                Triangles = mesh.GetTriangles(slot),
                                Submesh = slot
                            });
                        }
                    }
            }

            // Ready or GaveUp leave the cache clean. Retry keeps it dirty, returns false, and lets
            // a later step scan again.
            PuddleScanResult result = Gate.AfterFullScan(waitingForRebind);
            // Example: with MaxFullScans 5, a scan that still finds unbound slots returns Retry
            // for scans one to four and GaveUp on the fifth. The cache then keeps only the
            // surfaces that had the right shader.
            _dirty = result == PuddleScanResult.Retry;
            if (result == PuddleScanResult.GaveUp)
                Plugin.Log.LogDebug(Tag + "water cache of " + map.Key + ": " + invalidWaterSlots +
                    " listed water material slot(s) still lack shader '" + ShaderName +
                    "' after " + Gate.FullScans + " scans; keeping the " + Entries.Count + " surfaces that have it.");
            // Logged once per build, when the cache becomes usable.
            if (!_dirty)
                Plugin.Log.LogDebug(Tag + "cached water surfaces=" + Entries.Count + " masks=" + Masks.Count +
                    " colorSpace=" + QualitySettings.activeColorSpace +
                    " minimumShaderCoverage=" + F(MinimumCoverage) +
                    " maximumFootPlaneDistance=" + F(MaximumFootPlaneDistance));
            // False means "not ready yet". The caller then keeps the native sound for this step.
            return !_dirty;
        }

        private static bool IsWaterMaterial(ArenaMapDescriptor map, Material material)
        {
            foreach (string name in map.PuddleWaterMaterialNames)
            {
                // Also accepts the " (Instance)" suffix that Unity appends to material copies made
                // at runtime.
                if (material.name == name || material.name == name + " (Instance)") return true;
            }
            return false;
        }

        /// <summary>
        /// Hidden, disabled or force-hidden renderers are excluded both at scan time and on every
        /// query.
        /// </summary>
        private static bool Rendered(MeshRenderer renderer) =>
            renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && !renderer.forceRenderingOff;

        /// <summary>
        /// Returns the highest-coverage triangle among all cached entries whose plane lies within
        /// tolerance of the feet. The result is not filtered by MinimumCoverage.
        /// </summary>
        private static Match FindMatch(Vector3 feet)
        {
            Match best = new Match();
            foreach (Entry entry in Entries)
            {
                // Cached data can go stale after the scan: renderers toggle, meshes or materials
                // get swapped, or shaders change. Each such entry is skipped rather than trusted.
                if (!Rendered(entry.Renderer) || entry.Filter == null || entry.Filter.sharedMesh != entry.Mesh || entry.Material == null || entry.Material.shader == null || entry.Material.shader.name != ShaderName)
                    continue;
                // Cheap rejection: the world-space bounds, padded vertically by the foot
                // tolerance, must contain the feet before any triangle is transformed.
                Bounds bounds = entry.Renderer.bounds;
                if (feet.x < bounds.min.x || feet.x > bounds.max.x || feet.z < bounds.min.z || feet.z > bounds.max.z ||
                    feet.y < bounds.min.y - MaximumFootPlaneDistance || feet.y > bounds.max.y + MaximumFootPlaneDistance)
                    continue;
                CurrentMaterials.Clear();
                entry.Renderer.GetSharedMaterials(CurrentMaterials);
                // The slot must still hold the cached material, and that material must still use
                // the texture the mask was read from, or the sampled red would be wrong.
                if (entry.Submesh >= CurrentMaterials.Count || CurrentMaterials[entry.Submesh] != entry.Material || entry.Material.GetTexture("_MainTex") != entry.Mask.Source)
                    continue;
                // The current matrix is read on every query, so moved decals are tested where they
                // now are.
                Matrix4x4 l2w = entry.Renderer.localToWorldMatrix;
                for (int offset = 0; offset < entry.Triangles.Length; offset += 3)
                {
                    int a = entry.Triangles[offset];
                    int b = entry.Triangles[offset + 1];
                    int c = entry.Triangles[offset + 2];
                    Vector3 v0 = l2w.MultiplyPoint3x4(entry.Vertices[a]);
                    Vector3 v1 = l2w.MultiplyPoint3x4(entry.Vertices[b]);
                    Vector3 v2 = l2w.MultiplyPoint3x4(entry.Vertices[c]);
                    Vector3 weights;
                    float height;
                    if (!TryFootTriangle(feet, v0, v1, v2, out weights, out height))
                        continue;
                    // The same barycentric weights interpolate UV and vertex alpha, matching how
                    // the rasterizer interpolates them across the triangle.
                    Vector2 uv = entry.UV[a] * weights.x + entry.UV[b] * weights.y + entry.UV[c] * weights.z;
                    float vertexAlpha = entry.Colors.Length == entry.Vertices.Length
                        ? entry.Colors[a].a * weights.x + entry.Colors[b].a * weights.y + entry.Colors[c].a * weights.z
                        : 1f; // meshes without vertex colours count as full alpha
                    Vector2 tiling = entry.Material.GetTextureScale("_MainTex");
                    // Applies the material's tiling and offset as the shader does before sampling.
                    // The result may fall outside 0..1, which Sample wraps.
                    uv = Vector2.Scale(uv, tiling) + entry.Material.GetTextureOffset("_MainTex");
                    float red = Sample(entry.Mask, uv);
                    // With the USERAIN keyword the level follows the global _WaterLevel; otherwise
                    // the material's own _EditorWaterLevel is used.
                    float level = entry.Material.IsKeywordEnabled("USERAIN") ? Shader.GetGlobalFloat("_WaterLevel") : entry.Material.GetFloat("_EditorWaterLevel");
                    float coverage = Coverage(red, vertexAlpha, level, entry.Material.GetFloat("_FadeStrength"));
                    // The first contained triangle is taken even at zero coverage, so Probe can
                    // report a near miss.
                    if (best.Entry == null || coverage > best.Coverage)
                        best = new Match { Entry = entry, Coverage = coverage, UV = uv, Red = red, PlaneDistance = height };
                }
            }
            return best;
        }

        // Barycentric containment on the horizontal plane, then the signed vertical distance
        // to the triangle's plane.
        internal static bool TryFootTriangle(Vector3 feet, Vector3 a, Vector3 b, Vector3 c, out Vector3 weights, out float height)
        {
            // Outputs are set before any early return, as out parameters require.
            weights = default(Vector3);
            height = 0f;
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 p = feet - a;
            // The 2D cross product of the edges on the XZ plane, which is twice the projected
            // triangle's signed area.
            float determinant = e1.x * e2.z - e1.z * e2.x;
            // Reject degenerate and vertical triangles.
            if (Mathf.Abs(determinant) < 0.000001f) return false;
            // Example: a=(0,0,0), b=(1,0,0), c=(0,0,1), feet=(0.25,0.1,0.25) gives determinant 1,
            // beta 0.25, gamma 0.25 and weights (0.5,0.25,0.25). The plane height is 0, so height
            // is 0.1, within 0.16, and the test passes.
            float beta = (p.x * e2.z - p.z * e2.x) / determinant;
            float gamma = (e1.x * p.z - e1.z * p.x) / determinant;
            // Points on an edge (a weight of exactly zero) count as inside.
            if (beta < 0f || gamma < 0f || beta + gamma > 1f) return false;
            weights = new Vector3(1f - beta - gamma, beta, gamma);
            // The plane's height under the feet, from the same weights applied to the vertex
            // heights. Positive height means the feet are above the surface.
            float plane = a.y * weights.x + b.y * weights.y + c.y * weights.z;
            height = feet.y - plane;
            return Mathf.Abs(height) <= MaximumFootPlaneDistance;
        }

        /// <summary>
        /// Example: red 0.6, alpha 1, level 0.5 and fade 2 give (0.6+0.5-1)*2 = 0.2, which passes
        /// the 0.1 minimum. Red 0.5 gives 0, which fails.
        /// </summary>
        internal static float Coverage(float red, float vertexAlpha, float waterLevel, float fadeStrength) =>
            Mathf.Clamp01((red + vertexAlpha * waterLevel - 1f) * fadeStrength);

        /// <summary>
        /// Reads the texture through the GPU, so even a texture that is not CPU-readable or is
        /// compressed yields red values as the shader samples them.
        /// </summary>
        private static Mask ReadMask(Texture2D source)
        {
            RenderTexture previous = RenderTexture.active;
            bool previousSrgb = GL.sRGBWrite;
            RenderTexture temporary = null;
            Texture2D readable = null;
            try
            {
                // A linear float target with sRGB writes off keeps the sampled values unconverted
                // and unquantized on their way back to the CPU.
                temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                GL.sRGBWrite = false;
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                readable = new Texture2D(source.width, source.height, TextureFormat.RGBAFloat, false, true);
                // Reads from RenderTexture.active, which is why the blit target is made active
                // first.
                readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                readable.Apply(false, false);
                Color[] pixels = readable.GetPixels();
                float[] red = new float[pixels.Length];
                // Only red is kept, stored row-major from the bottom row, as Sample indexes it.
                for (int i = 0; i < pixels.Length; i++) red[i] = pixels[i].r;
                return new Mask { Width = source.width, Height = source.height, Red = red, Source = source };
            }
            finally
            {
                // The previous render target and sRGB state are restored, and the temporaries
                // freed, even when a step throws.
                RenderTexture.active = previous;
                GL.sRGBWrite = previousSrgb;
                if (readable != null) UnityEngine.Object.Destroy(readable);
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Bilinear filtering at texel centres. Example: width 4 and uv.x 0.5 give x 1.5, so texels
        /// 1 and 2 are blended half and half.
        /// </summary>
        private static float Sample(Mask mask, Vector2 uv)
        {
            float x = uv.x * mask.Width - 0.5f;
            float y = uv.y * mask.Height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float tx = x - x0, ty = y - y0;
            int xa = Wrap(x0, mask.Width, mask.Source.wrapModeU);
            int xb = Wrap(x0 + 1, mask.Width, mask.Source.wrapModeU);
            int ya = Wrap(y0, mask.Height, mask.Source.wrapModeV);
            int yb = Wrap(y0 + 1, mask.Height, mask.Source.wrapModeV);
            float bottom = Mathf.Lerp(mask.Red[ya * mask.Width + xa], mask.Red[ya * mask.Width + xb], tx);
            float top = Mathf.Lerp(mask.Red[yb * mask.Width + xa], mask.Red[yb * mask.Width + xb], tx);
            return Mathf.Lerp(bottom, top, ty);
        }

        /// <summary>
        /// Maps a texel index into 0..size-1 following the texture's wrap mode. Modes not named
        /// here use repeat.
        /// </summary>
        private static int Wrap(int value, int size, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp) return Mathf.Clamp(value, 0, size - 1);
            // MirrorOnce reflects once around zero and then clamps. Example: size 4 gives -1 to 0,
            // -2 to 1, and 5 to 3.
            if (mode == TextureWrapMode.MirrorOnce) return Mathf.Clamp(value < 0 ? -value - 1 : value, 0, size - 1);
            if (mode == TextureWrapMode.Mirror)
            {
                // Mirror repeats with period 2*size and reflects the second half. Example: size 4
                // gives 5 to 2, and -1 gives period 7 and then 0.
                int period = (value % (size * 2) + size * 2) % (size * 2);
                return period < size ? period : size * 2 - period - 1;
            }
            // Repeat adds size after the modulo so negative values land in range. Example: -1 with
            // size 4 gives 3.
            return (value % size + size) % size;
        }

        // Reads this player's local footing and reports the same classifier decision that the movement
        // postfix grants to the sound path. Developer-only diagnostic.
        internal static void Probe()
        {
            // Gated on the developer switch, since a probe may force a full cache scan outside the
            // normal throttle path.
            if (!DeveloperOptions.Enabled) return;
            ArenaMapDescriptor map = PuddleMap();
            if (!_installed || map == null) return;
            try
            {
                Player player = Singleton<GameWorld>.Instantiated ? Singleton<GameWorld>.Instance.MainPlayer : null;
                if (player == null) return;
                // This call goes through the patched method, so now already includes any puddle
                // rewrite. For the local player it also refreshes _last before _last.Native is
                // logged.
                ValueTuple<bool, BaseBallistic.ESurfaceSound> now = player.CalculateMovementSurface();
                // Honours the same throttle and give-up rules as a footstep, so a not-yet-built
                // cache reports no match.
                Match match = EnsureCache(map) ? FindMatch(player.Position) : new Match();
                ConfigEntry<bool> enabled;
                Plugin.Log.LogDebug(Tag + "map=" + map.Key +
                    " enabled=" + (Enabled.TryGetValue(map.Key, out enabled) && enabled.Value) +
                    " cached=" + Entries.Count +
                    " native=" + _last.Native.Item1 + "/" + _last.Native.Item2 +
                    " result=" + now.Item1 + "/" + now.Item2 +
                    " feet=" + player.Position.ToString("F3") +
                    " matched=" + (match.Entry != null) +
                    " coverage=" + F(match.Coverage) + " minimum=" + F(MinimumCoverage) + " red=" + F(match.Red) + " uv=" + match.UV.ToString("F4") + " planeDistance=" + F(match.PlaneDistance) +
                    " path='" + (match.Entry != null ? Path(match.Entry.Renderer.transform) : "<none>") + "'");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(Tag + "probe failed: " + exception);
            }
        }

        /// <summary>
        /// Invariant culture with up to four decimals, so logs always use a dot separator. Example:
        /// 0.1 prints as "0.1".
        /// </summary>
        private static string F(float value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds the root-to-leaf hierarchy path by walking parents upward and prepending each
        /// name.
        /// </summary>
        private static string Path(Transform value)
        {
            string path = value.name;
            while (value.parent != null)
            {
                value = value.parent;
                path = value.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// One water material slot of one renderer. Geometry stays in mesh local space and is
        /// transformed on every query.
        /// </summary>
        private sealed class Entry
        {
            internal MeshRenderer Renderer;
            internal MeshFilter Filter;
            internal Mesh Mesh;
            internal Material Material;
            internal Mask Mask;
            internal Vector3[] Vertices;
            internal Vector2[] UV;
            /// <summary>
            /// May be empty. FindMatch then treats vertex alpha as 1.
            /// </summary>
            internal Color[] Colors;
            /// <summary>
            /// Indices for this submesh only, three per triangle.
            /// </summary>
            internal int[] Triangles;
            internal int Submesh;
        }

        /// <summary>
        /// CPU copy of one texture's red channel: Width*Height floats, indexed y*Width+x.
        /// </summary>
        private sealed class Mask
        {
            internal int Width, Height;
            internal float[] Red;
            internal Texture2D Source;
        }

        /// <summary>
        /// Default value means no match: null Entry and zero coverage, UV and distances.
        /// </summary>
        private struct Match
        {
            internal Entry Entry;
            internal float Coverage;
            internal float PlaneDistance;
            internal float Red;
            internal Vector2 UV;
        }

        /// <summary>
        /// Snapshot of the local player's last classification, kept for diagnostics only.
        /// </summary>
        private struct Observation
        {
            internal Player Player;
            internal ValueTuple<bool, BaseBallistic.ESurfaceSound> Native;
            internal ValueTuple<bool, BaseBallistic.ESurfaceSound> Result;
            internal Match Match;
        }
    }
}
