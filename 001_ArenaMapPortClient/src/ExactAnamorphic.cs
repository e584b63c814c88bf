/*
 * Removes muzzle flashes from the BloomAndFlares flare seed and rebuilds a map's deferred decals
 * with a renderer the code owns. For the flare, Install rewrites the render method so the single
 * seed blit goes through FilterSeed, and only then hooks the muzzle shot and particle-play
 * methods. Those hooks record shots and particle containers in static lists, and MaskSeed reads
 * the lists each frame to draw black quads over their screen regions in the seed target. For
 * decals, a scene-load handler creates one Runner at a time, which polls every half second until
 * all the map's scenes are loaded. It then starts or stops a StaticDeferredDecalRenderer to follow
 * a per-map toggle, collecting the renderer's materials and command buffers so StopRenderer can
 * destroy and dispose them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Comfort.Common;
using HarmonyLib;
using Newtonsoft.Json;
using Systems.Effects;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandardAssets.ImageEffects;

namespace ArenaMapPort.Client
{
    // Masks muzzle flashes out of the BloomAndFlares flare seed right after the native
    // seed blit, binding the masked geometry to the muzzle effect's lifetime.
    internal static class MuzzleFlareMask
    {
        /// <summary>
        /// Accessor for the manager's private jet array, bound in Install before the transpiler
        /// runs, so it is set whenever Active can be true.
        /// </summary>
        private static AccessTools.FieldRef<MuzzleManager, MuzzleJet[]> Jets;
        /// <summary>
        /// Colored material created lazily on the first masked frame and destroyed in Release.
        /// </summary>
        private static Material _mask;
        /// <summary>
        /// Set when a mask pass throws; keeps Active false until Release resets it.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Set by Transpile once it has rewritten the seed blit; gates the postfixes and Active.
        /// </summary>
        private static bool _installed;

        /// <summary>
        /// One entry per muzzle manager: Started is the time of its latest shot, and Until is when
        /// its jet geometry stops being masked.
        /// </summary>
        private sealed class Shot { internal MuzzleManager Manager; internal float Started; internal float Until; }
        private static readonly List<Shot> Shots = new List<Shot>();
        /// <summary>
        /// Containers whose pivot was played; MaskSeed drops each one once its root system is no
        /// longer alive.
        /// </summary>
        private static readonly List<MuzzleParticleContainer> Particles = new List<MuzzleParticleContainer>();
        // Diagnostics for the muzzle mask.
        internal static int MaskPasses;
        /// <summary>
        /// Number of quads drawn in the latest mask pass; reset at the start of each pass.
        /// </summary>
        internal static int LastMaskedRegions;
        /// <summary>
        /// Largest viewport-space quad area seen since Release; for example, a quad spanning 0.4 to
        /// 0.6 on both axes gives 0.04.
        /// </summary>
        internal static float LargestRegionArea;

        /// <summary>
        /// Resolves the shot method, the explicit IMuzzleParticlePivot.Play implementation and the
        /// jets field. If any of them is missing or has another type, nothing is patched at all.
        /// The render transpiler is applied first because the postfixes depend on _installed, which
        /// the transpiler sets.
        /// </summary>
        internal static void Install(Harmony harmony, System.Reflection.MethodInfo render)
        {
            var shot = AccessTools.Method(typeof(MuzzleManager), "Shot",
                new[] { typeof(bool), typeof(float) });
            var muzzleParticles = AccessTools.Method(typeof(MuzzleManager), "IMuzzleParticlePivot.Play",
                new[] { typeof(EMuzzleParticlePivot), typeof(Transform) });
            var jetBinding = AccessTools.Field(typeof(MuzzleManager), "__muzzleJets");
            if (!HarmonyPatches.Verify(shot, typeof(MuzzleManager), "Shot") ||
                !HarmonyPatches.Verify(muzzleParticles, typeof(MuzzleManager), "IMuzzleParticlePivot.Play") ||
                jetBinding == null || jetBinding.FieldType != typeof(MuzzleJet[]))
            {
                Plugin.Log.LogWarning("[Flare] muzzle bindings unavailable; exclusion disabled");
                return;
            }
            Jets = AccessTools.FieldRefAccess<MuzzleManager, MuzzleJet[]>(jetBinding);

            // The muzzle postfixes are only installed once the transpiler found the flare seed.
            harmony.Patch(render, transpiler:
                new HarmonyMethod(typeof(MuzzleFlareMask), nameof(Transpile)));
            // Harmony runs the transpiler inside Patch, so _installed is known here; without a
            // seed match, shots and particles are never tracked.
            if (!_installed) return;
            harmony.Patch(shot, postfix: new HarmonyMethod(typeof(MuzzleFlareMask), nameof(AfterShot)));
            harmony.Patch(muzzleParticles, postfix: new HarmonyMethod(typeof(MuzzleFlareMask), nameof(AfterParticles)));
        }

        /// <summary>
        /// Looks for a blit call whose two preceding instructions load hollywoodFlaresMaterial and
        /// the constant 2 as its material and pass arguments.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> input)
        {
            var code = new List<CodeInstruction>(input);
            var seedField = AccessTools.Field(typeof(BloomAndFlares), "hollywoodFlaresMaterial");
            var blit = AccessTools.Method(typeof(EFT.BlitDebug.DebugGraphics), "Blit",
                new[] { typeof(Texture), typeof(RenderTexture), typeof(Material), typeof(int) });
            int seedBlit = -1; int count = 0;
            // Starting at 2 keeps both look-behind indices in range.
            for (int i = 2; i < code.Count; i++)
            {
                if (code[i].Calls(blit) && code[i - 1].opcode == System.Reflection.Emit.OpCodes.Ldc_I4_2 &&
                    code[i - 2].LoadsField(seedField))
                { seedBlit = i; count++; }
            }
            // Zero matches or several matches leave the method unchanged and _installed false, so
            // no other part of the mask runs.
            if (count != 1)
            {
                Plugin.Log.LogWarning($"[Flare] expected one native flare seed, found {count}; muzzle exclusion disabled");
                return code;
            }
            // Push the effect before the seed blit and redirect the call to FilterSeed;
            // the blit's labels and exception blocks move to the inserted load.
            var loadEffect = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            // Moving the labels makes jumps that targeted the blit land on the inserted load, so
            // the effect is pushed on every path into the call.
            loadEffect.labels.AddRange(code[seedBlit].labels); loadEffect.blocks.AddRange(code[seedBlit].blocks);
            code[seedBlit].labels.Clear(); code[seedBlit].blocks.Clear();
            // FilterSeed takes the blit's four parameters plus the effect; Ldarg_0, the patched
            // method's instance, is pushed right before the call and so becomes the fifth
            // argument.
            code[seedBlit].operand = AccessTools.Method(typeof(MuzzleFlareMask), nameof(FilterSeed));
            code.Insert(seedBlit, loadEffect);
            _installed = true;
            Plugin.Log.LogDebug("[Flare] muzzle mask bound to native flare seed before stretching");
            return code;
        }

        /// <summary>
        /// The mask works only while the seed blit is bound, no pass has failed, and
        /// AnamorphicFlareTuning reports a restored camera.
        /// </summary>
        private static bool Active => _installed && !_failed && AnamorphicFlareTuning.HasRestoredCamera;

        /// <summary>
        /// A curve's length is the time of its last key, clamped to be non-negative; a null or
        /// empty curve gives 0.
        /// </summary>
        private static float Duration(AnimationCurve curve) =>
            curve == null || curve.length <= 0 ? 0f : Mathf.Max(0f, curve[curve.length - 1].time);

        /// <summary>
        /// Records or refreshes a manager's shot window. Example: ShotLength 0.1, a move curve
        /// ending at 1 and a light curve ending at 2 give a duration of 0.2, so the jets are masked
        /// from now until now+0.2.
        /// </summary>
        private static void AfterShot(MuzzleManager __instance)
        {
            if (!Active || __instance == null || __instance.JetMaterial == null) return;
            var jets = Jets(__instance);
            if (jets == null || jets.Length == 0) return;
            float now = Time.time;
            // The shot lasts as long as the longer of the move and light curves.
            float duration = __instance.ShotLength * Mathf.Max(Duration(__instance.MoveCurve), Duration(__instance.JetLightCurve));
            // A zero or non-finite window would never mask anything, so no entry is made.
            if (float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f) return;
            // The scan runs backward so RemoveAt can drop stale entries without skipping any. It
            // stops at the manager's own entry, which leaves earlier entries for MaskSeed to
            // prune.
            for (int i = Shots.Count - 1; i >= 0; i--)
            {
                var old = Shots[i];
                if (old.Manager == __instance)
                {
                    // Reusing the entry keeps one Shot per manager and restarts its drift curve
                    // from zero.
                    old.Started = now;
                    old.Until = now + duration;
                    return;
                }
                if (old.Manager == null || old.Until < now) Shots.RemoveAt(i);
            }
            Shots.Add(new Shot { Manager = __instance, Started = now, Until = now + duration });
        }

        /// <summary>
        /// Adds each common muzzle container whose pivot matches the played pivot, once each. The
        /// playing manager is not recorded, so every container on that pivot is tracked until its
        /// system dies.
        /// </summary>
        private static void AfterParticles(EMuzzleParticlePivot pivot)
        {
            if (!Active) return;
            var effects = Singleton<Effects>.Instance;
            var containers = effects != null ? effects.MuzzleEffect.CommonSystems : null;
            if (containers == null) return;
            for (int i = 0; i < containers.Length; i++)
            {
                var container = containers[i];
                if (container != null && container.Pivot == pivot && !Particles.Contains(container)) Particles.Add(container);
            }
        }

        // Runs the native seed blit, then masks the tracked muzzle regions in its target.
        // A failed mask disables the exclusion.
        private static void FilterSeed(Texture source, RenderTexture target, Material material, int pass, BloomAndFlares effect)
        {
            // The native blit always runs first, so the seed is unchanged whenever masking is
            // skipped.
            EFT.BlitDebug.DebugGraphics.Blit(source, target, material, pass);
            // IsRestored is checked per effect, so only an effect that AnamorphicFlareTuning
            // restored is masked; with nothing tracked there is nothing to draw.
            if (!Active || !AnamorphicFlareTuning.IsRestored(effect) ||
                (Shots.Count == 0 && Particles.Count == 0)) return;
            try { MaskSeed(effect, target); }
            catch (Exception ex)
            {
                // The flag stays set until Release, so a throwing pass is not retried every frame.
                _failed = true;
                Plugin.Log.LogWarning("[Flare] muzzle exclusion failed and is disabled for this raid: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws black quads into the seed target, in viewport coordinates through GL, over each
        /// live shot's jet particles and each live container's renderers. The previous render
        /// target, sRGB write state and matrix are restored afterwards.
        /// </summary>
        private static void MaskSeed(BloomAndFlares effect, RenderTexture target)
        {
            var camera = effect.GetComponent<Camera>();
            if (camera == null || target == null) return;
            if (_mask == null)
            {
                // The built-in colored shader reads its blend, cull and depth states from these
                // properties; One/Zero blending overwrites the seed with plain black.
                var shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("native mask shader unavailable");
                _mask = new Material(shader)
                {
                    name = "ArenaMapPort muzzle flare mask", hideFlags = HideFlags.HideAndDontSave
                };
                _mask.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                _mask.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                _mask.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _mask.SetInt("_ZWrite", (int)UnityEngine.Rendering.CompareFunction.Disabled);
                _mask.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            var previous = RenderTexture.active;
            // The sRGB write state is saved because the pass switches it off; the finally block
            // restores it.
            bool sRGB = GL.sRGBWrite;
            GL.PushMatrix();
            try
            {
                // LoadOrtho maps 0..1 onto the target, so the viewport coordinates from
                // DrawCameraBounds are used directly as vertices.
                RenderTexture.active = target; GL.sRGBWrite = false; GL.LoadOrtho();
                if (!_mask.SetPass(0)) throw new InvalidOperationException("native mask pass unavailable");
                // Count only regions that actually survive the camera/screen
                // tests. MaskPasses counts only frames that did write geometry
                // into the mask.
                LastMaskedRegions = 0;

                float now = Time.time;
                // The padding is 4 texels on each side, plus vertical padding that grows with
                // sepBlurSpread. Example: a 1024x512 target with a spread of 2.56 gives 0.0039
                // horizontally and 0.0078+0.01 vertically.
                Vector2 pad = new Vector2(4f / target.width, 4f / target.height + effect.sepBlurSpread / 256f);
                for (int i = Shots.Count - 1; i >= 0; i--)
                {
                    var shot = Shots[i];
                    // Checked every frame: a deactivated manager or an expired shot is dropped.
                    if (shot.Manager == null || !shot.Manager.isActiveAndEnabled || now > shot.Until)
                    {
                        Shots.RemoveAt(i); continue;
                    }
                    var jets = Jets(shot.Manager);
                    if (jets == null) continue;
                    foreach (var jet in jets)
                    {
                        if (jet == null || !jet.gameObject.activeInHierarchy || jet.Chance <= 0f || jet.Particles == null) continue;
                        foreach (var particle in jet.Particles)
                        {
                            // The radius is the particle Size times 1.414, plus its axis and
                            // random shifts, plus the jet bounds span scaled by the move curve at
                            // the shot's normalized age. Example: size 0.05, shifts 0.03, span 0.3
                            // and drift 0.5 give 0.0707+0.03+0.15, about 0.25.
                            float shifts = Mathf.Abs(particle.AxisShift) + particle.RandomShift.magnitude;
                            // Age is normalized by ShotLength, which was positive when AfterShot
                            // accepted the shot, because its duration had to be above zero.
                            float drift = Mathf.Abs(shot.Manager.MoveCurve.Evaluate((now - shot.Started) / shot.Manager.ShotLength));
                            float radius = Mathf.Abs(particle.Size) * 1.41421356f + shifts +
                                           Mathf.Abs(jet.JetBounds.z - jet.JetBounds.y) * drift;
                            // Each particle sits Position units along the jet's local down axis.
                            Vector3 center = jet.transform.TransformPoint(Vector3.down * particle.Position);
                            var scale = jet.transform.lossyScale;
                            // The radius grows by the largest absolute axis of the jet's world
                            // scale.
                            radius *= Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                            DrawRegion(camera, center, radius, pad);
                        }
                    }
                }

                // Mask the renderer bounds of the live muzzle particle systems.
                for (int i = Particles.Count - 1; i >= 0; i--)
                {
                    var container = Particles[i];
                    // A null container, a missing root system or a dead root system ends tracking
                    // for that container.
                    if (container == null || container.RootParticleSystem == null || !container.RootParticleSystem.IsAlive(true))
                    { Particles.RemoveAt(i); continue; }
                    var particleData = container.MuzzleParticleData;
                    if (particleData == null) continue;
                    foreach (var item in particleData)
                    {
                        // Subsystems with no particles are skipped, so an idle renderer's bounds
                        // mark nothing.
                        if (item.System == null || item.Renderer == null || item.System.particleCount == 0) continue;
                        DrawBounds(camera, item.Renderer.bounds, pad);
                    }
                }
                // A pass is counted only if at least one quad survived the near-plane and screen
                // tests.
                if (LastMaskedRegions > 0) MaskPasses++;
            }
            finally
            {
                // Restores the matrix, the sRGB state and the render target even when a draw
                // throws.
                GL.PopMatrix(); GL.sRGBWrite = sRGB; RenderTexture.active = previous;
            }
        }

        // Clipping the bounds to the near plane keeps the mark at its real screen
        // location instead of clamping the whole geometry to an edge.
        private static void DrawRegion(Camera camera, Vector3 center, float radius, Vector2 padding)
        {
            // Treats the particle sphere as a camera-space cube with half-size radius; a NaN,
            // infinite or non-positive radius draws nothing.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f) return;
            DrawCameraBounds(camera, camera.transform.InverseTransformPoint(center), Vector3.one * radius, padding);
        }

        /// <summary>
        /// Turns a world-space box into a camera-space box that encloses it. Each camera-axis
        /// half-extent sums the absolute components of the three transformed world half-axes; for
        /// example, extents (1,0,0) seen by a camera yawed 90° become (0,0,1).
        /// </summary>
        private static void DrawBounds(Camera camera, Bounds bounds, Vector2 padding)
        {
            Matrix4x4 worldToCamera = camera.transform.worldToLocalMatrix;
            var extent = bounds.extents;
            var cameraRight = worldToCamera.MultiplyVector(new Vector3(extent.x, 0f, 0f));
            var cameraUp = worldToCamera.MultiplyVector(new Vector3(0f, extent.y, 0f));
            var cameraForward = worldToCamera.MultiplyVector(new Vector3(0f, 0f, extent.z));
            var local = new Vector3(
                Mathf.Abs(cameraRight.x) + Mathf.Abs(cameraUp.x) + Mathf.Abs(cameraForward.x),
                Mathf.Abs(cameraRight.y) + Mathf.Abs(cameraUp.y) + Mathf.Abs(cameraForward.y),
                Mathf.Abs(cameraRight.z) + Mathf.Abs(cameraUp.z) + Mathf.Abs(cameraForward.z));
            DrawCameraBounds(camera, worldToCamera.MultiplyPoint3x4(bounds.center), local, padding);
        }

        /// <summary>
        /// Projects a camera-space box to a viewport rectangle. The depth range is clipped to start
        /// at the near plane, then the eight corners at the clipped near and far depths go back to
        /// world space and through the camera projection, and their x and y minima and maxima are
        /// kept.
        /// </summary>
        private static void DrawCameraBounds(Camera camera, Vector3 local, Vector3 extent, Vector2 padding)
        {
            // A box lying entirely at or before the near plane draws nothing.
            if (local.z + extent.z <= camera.nearClipPlane) return;
            // Example: near plane 0.3 and a box at z 0.5 with extent 1 give depths 0.3 to 1.5
            // rather than -0.5 to 1.5, so no corner is projected from behind the camera.
            float nearZ = Mathf.Max(camera.nearClipPlane, local.z - extent.z);
            float farZ = Mathf.Max(nearZ, local.z + extent.z);
            float xMin = float.PositiveInfinity, yMin = xMin;
            float xMax = float.NegativeInfinity, yMax = xMax;
            for (int depth = 0; depth < 2; depth++)
                for (int y = -1; y <= 1; y += 2)
                    for (int x = -1; x <= 1; x += 2)
                    {
                        var viewport = camera.WorldToViewportPoint(camera.transform.TransformPoint(
                            new Vector3(local.x + x * extent.x, local.y + y * extent.y, depth == 0 ? nearZ : farZ)));
                        xMin = Mathf.Min(xMin, viewport.x); xMax = Mathf.Max(xMax, viewport.x);
                        yMin = Mathf.Min(yMin, viewport.y); yMax = Mathf.Max(yMax, viewport.y);
                    }

            // Padding widens the quad and clamping keeps it inside 0..1; a box fully off one side
            // collapses to an empty range and is skipped by the next test.
            xMin = Mathf.Clamp01(xMin - padding.x); xMax = Mathf.Clamp01(xMax + padding.x);
            yMin = Mathf.Clamp01(yMin - padding.y); yMax = Mathf.Clamp01(yMax + padding.y);
            if (!(xMax > xMin && yMax > yMin)) return;
            LargestRegionArea = Mathf.Max(LargestRegionArea, (xMax - xMin) * (yMax - yMin));
            GL.Begin(GL.QUADS);
            try
            {
                GL.Color(Color.black);
                GL.Vertex3(xMin, yMin, 0f); GL.Vertex3(xMax, yMin, 0f);
                GL.Vertex3(xMax, yMax, 0f); GL.Vertex3(xMin, yMax, 0f);
            }
            finally { GL.End(); }
            // Counted only after the quad has been emitted, which is what MaskPasses relies on.
            LastMaskedRegions++;
        }

        /// <summary>
        /// Clears the tracked shots and containers, destroys the mask material, and resets the
        /// failure flag and diagnostics, so a later pass can mask again.
        /// </summary>
        internal static void Release()
        {
            Shots.Clear(); Particles.Clear();
            if (_mask != null) UnityEngine.Object.Destroy(_mask);
            _mask = null; _failed = false; MaskPasses = LastMaskedRegions = 0; LargestRegionArea = 0f;
        }
    }

    // Per-map native decals: an owned renderer rebuilds the deferred decals (graffiti,
    // dirt/dust projections, markings) once all of the map's scenes are loaded.
    // Failures are logged and leave the map without the rebuilt decals.
    internal static class NativeDecalRepairs
    {
        /// <summary>
        /// Every active source decal must use this shader, or StartRenderer throws.
        /// </summary>
        internal const string ShaderName = "Decal/DeferredDecalDiffuseNormalsDynamicEditor";
        /// <summary>
        /// The single live Runner. Scene loads do nothing while it exists, and its OnDestroy clears
        /// it.
        /// </summary>
        private static Runner _runner;
        // Keyed by map; value is the player-facing toggle.
        private static readonly Dictionary<string, ConfigEntry<bool>> Settings =
            new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>
        /// Binds an enabled-by-default toggle for each of the four listed maps in a per-map
        /// section, then listens for scene loads and unloads.
        /// </summary>
        internal static void Install()
        {
            foreach (var map in new[]
                     {
                         ArenaMapPort.Shared.ArenaMapRegistry.Equator, ArenaMapPort.Shared.ArenaMapRegistry.Bay5,
                         ArenaMapPort.Shared.ArenaMapRegistry.AirPit, ArenaMapPort.Shared.ArenaMapRegistry.Bowl
                     })
                Settings[map.Key] = Plugin.Instance.Settings.Bind(
                    "Decals (" + map.Key + ")",
                    "Enabled", true,
                    "Render original Arena projection decals (graffiti, dirt, markings). " +
                    "Live comparison toggle; preserves source inactive objects.");
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        /// <summary>
        /// Starts a Runner only when MapForScriptsScene resolves the scene to a configured map and
        /// no Runner exists; the Runner's object is moved into that scene.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var map = ArenaMapRaid.MapForScriptsScene(scene.name);
            if (map == null || !Settings.ContainsKey(map.Key) || _runner != null) return;
            var go = new GameObject("ArenaMapPort Native Decals");
            SceneManager.MoveGameObjectToScene(go, scene);
            _runner = go.AddComponent<Runner>();
            _runner.Map = map;
            _runner.StartCoroutine(_runner.Run());
        }

        /// <summary>
        /// Unloading any of the runner's map scenes destroys it immediately, which runs OnDestroy
        /// and therefore StopRenderer.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            if (_runner != null && Array.IndexOf(_runner.Map.AllSceneNames, scene.name) >= 0)
                UnityEngine.Object.DestroyImmediate(_runner.gameObject);
        }

        // Private renderer fields, read to collect the resources released with the renderer.
        private static readonly System.Reflection.FieldInfo GroupsField =
            typeof(StaticDeferredDecalRenderer).GetField("_decals",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Both fields are null if the renderer's private members are renamed; StartRenderer then
        /// throws before creating anything.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CamerasField =
            typeof(StaticDeferredDecalRenderer).GetField("_cameras",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Owns at most one StaticDeferredDecalRenderer and remembers every material and command
        /// buffer it has seen, so they can still be released after the renderer is gone.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            internal ArenaMapPort.Shared.ArenaMapDescriptor Map;
            private StaticDeferredDecalRenderer _owned;
            private bool _failed;
            private bool _ready;
            /// <summary>
            /// Sets let repeated captures record each resource only once.
            /// </summary>
            private readonly HashSet<Material> _materials = new HashSet<Material>();
            private readonly HashSet<UnityEngine.Rendering.CommandBuffer> _buffers =
                new HashSet<UnityEngine.Rendering.CommandBuffer>();

            internal System.Collections.IEnumerator Run()
            {
                // A fixed real-time delay comes before the first check, and real-time waits keep
                // polling independent of time scale.
                yield return new WaitForSecondsRealtime(4f);
                while (true)
                {
                    // Once every scene has been seen loaded, _ready stays true and the scenes are
                    // not checked again; unloading one destroys this Runner instead.
                    if (!_ready)
                    {
                        _ready = true;
                        foreach (string name in Map.AllSceneNames)
                        {
                            var loaded = SceneManager.GetSceneByName(name);
                            if (!loaded.IsValid() || !loaded.isLoaded) { _ready = false; break; }
                        }
                    }
                    if (_ready)
                    {
                        // The toggle is read on every poll, so changing it starts or stops the
                        // renderer live.
                        bool enabled = Settings[Map.Key].Value;
                        // Capture the renderer's resources before any disable.
                        if (_owned != null) CaptureResources();
                        if (!enabled && _owned != null) StopRenderer();
                        // After a failure, no start is retried while this Runner lives, even if
                        // the toggle is flipped.
                        if (enabled && _owned == null && !_failed)
                        {
                            try { StartRenderer(); }
                            catch (Exception e)
                            {
                                // StopRenderer releases whatever part of the renderer was created
                                // before the throw.
                                _failed = true; StopRenderer();
                                Plugin.Log.LogError($"[NativeDecals] map={Map.Key} initialization failed: {e}");
                            }
                        }
                    }
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }

            /// <summary>
            /// Checks the reflected fields and that no other renderer exists, counts all source
            /// decals and validates the active ones. It then builds the renderer on an inactive
            /// child object and requires that the renderer registered exactly the active count. Any
            /// throw reaches Run, which marks the runner failed.
            /// </summary>
            private void StartRenderer()
            {
                if (GroupsField == null || CamerasField == null)
                    throw new MissingFieldException("Native decal cleanup fields changed");
                // Refuse to run alongside another native decal renderer.
                if (StaticDeferredDecalRenderer.Instance != null ||
                    UnityEngine.Object.FindObjectOfType<StaticDeferredDecalRenderer>() != null)
                    throw new InvalidOperationException("Another native decal renderer already exists; refusing a second manager");
                int sourceTotal = 0, activeTotal = 0;
                var activeMaterials = new HashSet<Material>();
                foreach (string sceneName in Map.AllSceneNames)
                {
                    var scene = SceneManager.GetSceneByName(sceneName);
                    foreach (var root in scene.GetRootGameObjects())
                        foreach (var decal in root.GetComponentsInChildren<StaticDeferredDecal>(true))
                        {
                            // Disabled or inactive decals count as source data but are neither
                            // validated nor expected in the renderer.
                            sourceTotal++;
                            if (!decal.enabled || !decal.gameObject.activeInHierarchy) continue;
                            var material = decal._material;
                            if (material == null || material.shader == null ||
                                material.shader.name != ShaderName ||
                                !(material.GetTexture("_MainTex") is Texture2D))
                                throw new InvalidOperationException("Unresolved original material on " + sceneName + "/" + decal.name);
                            activeTotal++;
                            activeMaterials.Add(material);
                        }
                }
                // Finding no decals at all is a failure without an exception, so no renderer is
                // created and none is retried.
                if (sourceTotal == 0)
                {
                    _failed = true; Plugin.Log.LogWarning(
                        $"[NativeDecals] {Map.LocaleName}: decal data is missing; reinstall the complete map package.");
                    return;
                }
                // Release the CPU copy of each readable compressed normal map once,
                // before the atlas is built.
                var normals = new HashSet<Texture2D>();
                foreach (var material in activeMaterials)
                {
                    if (!material.HasProperty("_BumpMap")) continue;
                    var normal = material.GetTexture("_BumpMap") as Texture2D;
                    // Only readable compressed normal maps are released, once each through the
                    // set; Apply(false, true) skips mipmap updates and drops the CPU copy.
                    if (normal != null && normal.isReadable &&
                        UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsCompressedFormat(normal.graphicsFormat) &&
                        normals.Add(normal)) normal.Apply(false, true);
                }
                Plugin.Log.LogDebug($"[NativeDecals] map={Map.Key} released {normals.Count} compressed source CPU copies before atlas creation");
                var go = new GameObject("ArenaMapPort StaticDeferredDecalRenderer");
                // Starting inactive lets the quad-tree flags and the BeforeUnload helper be set
                // before the renderer's enable callbacks run.
                go.SetActive(false);
                go.transform.SetParent(transform, false);
                try
                {
                    _owned = go.AddComponent<StaticDeferredDecalRenderer>();
                    _owned.UseQuadTreeRenderInPlayMode = false;
                    _owned.UseTexturesQuadTreeInPlayMode = false;
                    go.AddComponent<BeforeUnload>().Owner = this;
                    go.SetActive(true);
                    _owned.UpdateInstancesBuffers();
                    CaptureResources();
                    var groups = _owned.GetDecalDrawInstancesArray();
                    int registered = 0;
                    foreach (var group in groups) registered += group.Count;
                    // A mismatch, for example 120 registered against 118 active, means the
                    // renderer picked up a different set than the one counted above, so the start
                    // fails.
                    if (registered != activeTotal)
                        throw new InvalidOperationException($"Native decal census {registered} differs from owned active set {activeTotal}");
                    Plugin.Log.LogDebug(
                        $"[NativeDecals] map={Map.Key} enabled: source={sourceTotal} active={activeTotal} " +
                        $"registered={registered} materials={activeMaterials.Count} groups={groups.Length} " +
                        $"nativeEnabled={EFTHardSettings.Instance.STATIC_DEFERRED_DECALS_ENABLED} " +
                        $"camera={Camera.main?.actualRenderingPath} renderer={_owned.GetInstanceID()}");
                }
                catch
                {
                    // If AddComponent succeeded, _owned is kept so the caller's StopRenderer
                    // destroys the object and its resources; otherwise the bare object is
                    // destroyed here.
                    if (_owned == null) _owned = go.GetComponent<StaticDeferredDecalRenderer>();
                    if (_owned == null) UnityEngine.Object.DestroyImmediate(go);
                    throw;
                }
            }

            // Collect the owned renderer's materials and command buffers for release.
            internal void CaptureResources()
            {
                if (_owned == null) return;
                var groups = (DictionaryListHydra<string,
                    StaticDeferredDecalRenderer.DecalsData>)GroupsField.GetValue(_owned);
                for (int i = 0; i < groups.Count; i++)
                    _materials.Add(groups.GetByIndex(i).OwnMaterial);
                foreach (var group in _owned.GetDecalDrawInstancesArray())
                    if (group.CommandBuffer != null) _buffers.Add(group.CommandBuffer);
                var cameras = (System.Collections.Generic.Dictionary<Camera,
                    StaticDeferredDecalRenderer.CameraDecalsCommandBuffers>)CamerasField.GetValue(_owned);
                foreach (var pair in cameras.Values)
                {
                    if (pair.BeginCB != null) _buffers.Add(pair.BeginCB);
                    if (pair.EndCB != null) _buffers.Add(pair.EndCB);
                }
            }

            /// <summary>
            /// Captures resources once more, then destroys the renderer object, destroys every
            /// captured material, disposes every captured buffer and empties the sets. It also
            /// works when _owned is already null.
            /// </summary>
            private void StopRenderer()
            {
                CaptureResources();
                if (_owned != null)
                {
                    // Clearing the static instance lets a later StartRenderer pass its check for
                    // an existing renderer.
                    if (StaticDeferredDecalRenderer.Instance == _owned)
                        StaticDeferredDecalRenderer.Instance = null;
                    UnityEngine.Object.DestroyImmediate(_owned.gameObject);
                }
                _owned = null;
                foreach (var material in _materials)
                    if (material != null) UnityEngine.Object.DestroyImmediate(material);
                foreach (var buffer in _buffers)
                    buffer.Dispose();
                Plugin.Log.LogDebug($"[NativeDecals] map={Map.Key} renderer removed; " +
                    $"released {_materials.Count} material(s), {_buffers.Count} command buffer(s) and native callbacks");
                _materials.Clear(); _buffers.Clear();
            }

            /// <summary>
            /// Stopping first releases the captured resources, and clearing _runner lets a later
            /// scene load start a new Runner.
            /// </summary>
            private void OnDestroy()
            {
                StopRenderer();
                if (_runner == this) _runner = null;
            }
        }

        /// <summary>
        /// Sits on the renderer's object so that disabling it, including when it is destroyed,
        /// triggers one last capture into the owning Runner.
        /// </summary>
        private sealed class BeforeUnload : MonoBehaviour
        {
            internal Runner Owner;
            private void OnDisable() { if (Owner != null) Owner.CaptureResources(); }
        }

    }
}
