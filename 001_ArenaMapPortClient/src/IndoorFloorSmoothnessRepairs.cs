/*
 * Finds large indoor floor renderers in the loaded gameplay scenes while the roof depth capture is
 * the chosen rain cover mode. It swaps their materials for clones whose smoothness and reflection
 * values are scaled by per-map settings, and restores the originals when the pass is redone or the
 * scene unloads. Install hooks scene events and settings. OnSceneLoaded creates an empty per-map
 * state, and InitializeForCurrentRaid or ReclassifyIfLoaded first restore and then run Classify.
 * Classify tests size, shader and roof cover, then calls CloneAndScale, which caches baselines so
 * ReapplyIfLoaded can rescale without rescanning. Every clone is also tracked in a shared set
 * exposed through IsOwnedMaterial.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client;

internal static class IndoorFloorSmoothnessRepairs
{
    /// <summary>
    /// Name hints passed to LightingLab.DiscoverSmoothnessProps for each clone; whatever float
    /// properties it returns are treated as smoothness and scaled by the smoothness multiplier.
    /// </summary>
    private static readonly string[] IndoorSmoothnessHints = { "Smoothness", "Glossness", "Gloss" };
    /// <summary>
    /// IDs are used for Get/Set calls, while the matching name constants below are needed because
    /// shader property lookups in HasColorProperty and HasFloatProperty search by name string.
    /// </summary>
    private static readonly int ReflectColorId = Shader.PropertyToID("_ReflectColor");
    private static readonly int SpecColorId = Shader.PropertyToID("_SpecColor");
    private static readonly int SpecularnessId = Shader.PropertyToID("_Specularness");
    private const string ReflectColorName = "_ReflectColor";
    private const string SpecColorName = "_SpecColor";
    private const string SpecularnessName = "_Specularness";
    /// <summary>
    /// Side of the square sampling grid laid over a footprint; CoverGridSamples must stay equal to
    /// CoverGrid * CoverGrid (5 x 5 = 25), because the cover test and reject log divide by it.
    /// </summary>
    private const int CoverGrid = 5;
    private const int CoverGridSamples = 25;

    /// <summary>
    /// Makes Install idempotent so scene and setting handlers are subscribed only once.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// One renderer whose material array was replaced; it keeps what RestoreEntries needs to undo
    /// the swap and what ReapplyIfLoaded needs to rescale without re-reading already-scaled values.
    /// </summary>
    private sealed class IndoorFloorEntry
    {
        internal Renderer Renderer;
        /// <summary>
        /// The renderer's own sharedMaterials array, assigned back on restore; for surface entries
        /// it can differ in length from ClonedMaterials.
        /// </summary>
        internal Material[] OriginalMaterials;
        /// <summary>
        /// The array actually assigned to the renderer: clones in processed slots, the source
        /// material (shared or from the surface split) in the rest.
        /// </summary>
        internal Material[] ClonedMaterials;
        /// <summary>
        /// Non-null only for renderers handled by the surface split path; it selects the surface
        /// multipliers and excludes _Specularness scaling.
        /// </summary>
        internal IndoorSurfaceMesh.Split Surface;
        /// <summary>
        /// Passed to NeonWetFloor.Effective both when cloning and on reapply, so the same policy
        /// input is used each time.
        /// </summary>
        internal bool NightFloor;
        /// <summary>
        /// Slot, property ID and unscaled baseline per smoothness property; reapply writes baseline
        /// * multiplier, never a product of earlier writes.
        /// </summary>
        internal List<(int Slot, int PropId, float Baseline)> Props;
        /// <summary>
        /// Unscaled colors for _ReflectColor and _SpecColor per slot, rescaled from these on
        /// reapply.
        /// </summary>
        internal List<(int Slot, int PropId, Color Original)> ColorProps;
        internal List<(int Slot, int PropId, float Original)> ReflectionFloatProps;
        /// <summary>
        /// Only the clones this entry created; RestoreEntries destroys exactly these and leaves the
        /// source materials alone.
        /// </summary>
        internal readonly List<Material> OwnedMaterials = new List<Material>();
    }

    /// <summary>
    /// Per-map classification state; Done becomes true only after a Classify pass runs to its end,
    /// and stays false after early exits or exceptions.
    /// </summary>
    private sealed class IndoorFloorState
    {
        internal bool Done;
        internal readonly List<IndoorFloorEntry> Entries = new List<IndoorFloorEntry>();
    }

    /// <summary>
    /// Keyed by map.Key; a map has an entry only if the roof depth cover mode was active when its
    /// scripts scene loaded, so the other entry points do nothing for maps without one.
    /// </summary>
    private static readonly Dictionary<string, IndoorFloorState> _states = new Dictionary<string, IndoorFloorState>();
    /// <summary>
    /// Union of every clone across all entries, so outside code can recognise these materials
    /// through IsOwnedMaterial; entries are removed in RestoreEntries.
    /// </summary>
    private static readonly HashSet<Material> _ownedMaterials = new HashSet<Material>();

    /// <summary>
    /// Lookup into the shared clone set; false for source materials and for clones already
    /// restored.
    /// </summary>
    internal static bool IsOwnedMaterial(Material material)
    {
        return _ownedMaterials.Contains(material);
    }

    /// <summary>
    /// Subscribes once to scene load and unload and, for each registered map, to its settings.
    /// Settings that change which renderers qualify trigger a full reclassify, and multiplier
    /// settings trigger only a reapply. Each handler captures its map and does nothing unless that
    /// map is current.
    /// </summary>
    internal static void Install()
    {
        if (_installed) return;
        _installed = true;

        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;

        foreach (var map in ArenaMapRegistry.All)
        {
            var floorEntry = WeatherRig.IndoorFloorSmoothnessEntry(map);
            var coverEntry = WeatherRig.IndoorCoverPercentEntry(map);
            if (coverEntry != null)
            {
                // Cover percent changes the acceptance threshold, so existing clones are dropped
                // and the scan is rerun instead of rescaled.
                coverEntry.SettingChanged += (_, _) => ReclassifyIfLoaded(map);
            }
            if (floorEntry != null)
            {
                // Smoothness multiplier changes only rewrite values on existing clones through
                // their cached baselines.
                EquatorProfiles.Subscribe(floorEntry, delegate { ReapplyIfLoaded(map); });
            }

            var legacyReflectionEntry = WeatherRig.IndoorReflectionStrengthEntry(map);
            if (legacyReflectionEntry != null)
            {
                EquatorProfiles.Subscribe(legacyReflectionEntry, delegate { ReapplyIfLoaded(map); });
            }

            var surfaceRepairEntry = WeatherRig.IndoorSurfaceRepairEntry(map);
            if (surfaceRepairEntry != null)
            {
                // Toggling surface repair moves renderers between the split-mesh and
                // whole-renderer paths, so it needs a full reclassify.
                surfaceRepairEntry.SettingChanged += (_, _) => ReclassifyIfLoaded(map);
            }

            var surfaceFloorEntry = WeatherRig.IndoorSurfaceSmoothnessEntry(map);
            if (surfaceFloorEntry != null)
            {
                EquatorProfiles.Subscribe(surfaceFloorEntry, delegate { ReapplyIfLoaded(map); });
            }

            var surfaceReflectionEntry = WeatherRig.IndoorSurfaceReflectionStrengthEntry(map);
            if (surfaceReflectionEntry != null)
            {
                EquatorProfiles.Subscribe(surfaceReflectionEntry, delegate { ReapplyIfLoaded(map); });
            }

            // Live hook for the "include glass" toggle: the roof photograph is re-captured and Classify()
            // re-run (which restores + destroys every clone first), so the change takes effect without
            // losing the floor-smoothness settings.
            var coverIncludesGlassEntry = WeatherRig.CoverIncludesGlassEntry(map);
            if (coverIncludesGlassEntry != null)
            {
                coverIncludesGlassEntry.SettingChanged += (_, _) =>
                {
                    // Deliberately NOT gated on IndoorFloorState.Done (unlike ReclassifyIfLoaded): the roof
                    // re-render below doesn't need _states to have any entry at all, and Classify() itself
                    // is still safe against a state that hasn't populated yet.
                    if (ArenaMapRaid.CurrentMap != map) return;
                    // Only the roof photograph (and this pass's clones of it) need refreshing here.
                    if (RainCoverRepairs.RescanAndRerender("CoverIncludesGlass changed", false))
                    {
                        // Reclassify runs only after a successful re-render, because Classify
                        // measures the roof capture and would otherwise read the old one.
                        ReclassifyIfLoaded(map);
                    }
                    else
                    {
                        // The roof wasn't re-rendered, so the already-applied floor clones keep the old
                        // classification until another trigger refreshes it.
                        Plugin.Log.LogWarning($"[IndoorFloorSmoothness] map={map.Key} CoverIncludesGlass changed but the roof photo did not re-render — classification left as is (toggle again, or nudge IndoorCoverPercent, to retry).");
                    }
                };
            }
        }
    }

    /// <summary>
    /// Resolves the scene to a map through its scripts scene name; scenes with no map are ignored.
    /// Classification is not started here; the new state starts with Done false and waits for
    /// InitializeForCurrentRaid.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        var map = ArenaMapRaid.MapForScriptsScene(scene.name);
        if (map == null) return;
        if (!WeatherRig.IsActiveForCurrentMap() ||
            WeatherRig.RainCoverForCurrentMap() != WeatherRig.RainCoverMode.RoofDepthBlack)
        {
            // Only when the roof depth-capture is actually the chosen cover mode — otherwise no capture
            // runs and Classify() would rightly find nothing to grease.
            _states.Remove(map.Key);
            return;
        }

        // A fresh state replaces any earlier one for this map.
        _states[map.Key] = new IndoorFloorState();
    }

    /// <summary>
    /// Redoes a completed pass: restore originals, clear Done, classify again. If Classify returns
    /// early, Done stays false, and later reclassify triggers are ignored until
    /// InitializeForCurrentRaid completes a pass.
    /// </summary>
    internal static void ReclassifyIfLoaded(ArenaMapDescriptor map)
    {
        if (!ArenaMapRaid.IsLoaded() ||
            !WeatherRig.IsActiveForCurrentMap() ||
            ArenaMapRaid.CurrentMap != map ||
            !_states.TryGetValue(map.Key, out var state) ||
            !state.Done)
        {
            return;
        }

        // Held until the method returns, so it spans both the restore and the new classification.
        using var reflectiveSuspend = ReflectiveSpecularRepairs.Suspend(map);
        // Restore must come before Classify; Classify appends to state.Entries, so old clones
        // would otherwise stay on the renderers alongside new ones.
        RestoreEntries(map, state, out int restoredRenderers, out int destroyedClones);
        Plugin.Log.LogDebug($"[IndoorFloorSmoothness] map={map.Key} re-classifying: restored {restoredRenderers} " +
                            $"renderer(s), destroyed {destroyedClones} clone(s)");
        state.Done = false;
        try
        {
            Classify(map);
        }
        catch
        {
            // A half-applied pass would orphan material clones outside the shared ownership set.
            RestoreEntries(map, state, out _, out _);
            throw;
        }
    }

    /// <summary>
    /// Assigns original arrays back to renderers that still exist, releases any split mesh, removes
    /// clones from the shared set and destroys those not already destroyed, then empties the list.
    /// The distant shadow cache is invalidated only if there was something to undo. Counts are
    /// returned for logging.
    /// </summary>
    private static void RestoreEntries(ArenaMapDescriptor map, IndoorFloorState state, out int restoredRenderers, out int destroyedClones)
    {
        bool hadEntries = state.Entries.Count > 0;
        restoredRenderers = 0;
        destroyedClones = 0;

        foreach (var entry in state.Entries)
        {
            if (entry.Renderer != null)
            {
                entry.Renderer.materials = entry.OriginalMaterials;
                restoredRenderers++;
            }

            IndoorSurfaceMesh.Release(entry.Surface);
            foreach (var material in entry.OwnedMaterials)
            {
                // Removed before the null check so the shared set loses even clones that Unity
                // already destroyed.
                _ownedMaterials.Remove(material);
                if (material != null)
                {
                    Material.Destroy(material);
                    destroyedClones++;
                }
            }
        }

        state.Entries.Clear();
        if (hadEntries)
        {
            DistantShadowCache.Invalidate(map, "indoor materials/mesh restore");
        }
    }

    /// <summary>
    /// Undoes the map's swaps when its scripts scene unloads. The state object is kept with Done
    /// reset, and maps without state are ignored.
    /// </summary>
    private static void OnSceneUnloaded(Scene scene)
    {
        var map = ArenaMapRaid.MapForScriptsScene(scene.name);
        if (map == null || !_states.TryGetValue(map.Key, out var state)) return;

        ReflectiveSpecularRepairs.Clear();
        RestoreEntries(map, state, out int restoredRenderers, out int destroyedClones);
        state.Done = false;
        // Logs only when something was actually undone.
        if (restoredRenderers > 0 || destroyedClones > 0)
        {
            Plugin.Log.LogDebug($"[IndoorFloorSmoothness] {map.Key}: raid ended — restored " +
                                $"{restoredRenderers} renderer(s), destroyed {destroyedClones} clone(s).");
        }
    }

    /// <summary>
    /// Bootstrap for a raid: true at once if a pass is already done, false if preconditions fail or
    /// the roof re-render fails. Otherwise it clears leftovers, requests a roof rescan and
    /// re-render, classifies, and returns Done. That is false when Classify exited early, which
    /// lets the caller retry later.
    /// </summary>
    internal static bool InitializeForCurrentRaid(ArenaMapDescriptor map)
    {
        if (!ArenaMapRaid.IsLoaded() || !WeatherRig.IsActiveForCurrentMap() ||
            ArenaMapRaid.CurrentMap != map ||
            WeatherRig.RainCoverForCurrentMap() != WeatherRig.RainCoverMode.RoofDepthBlack ||
            !_states.TryGetValue(map.Key, out var state))
        {
            return false;
        }

        if (state.Done) return true;

        using var reflectiveSuspend = ReflectiveSpecularRepairs.Suspend(map);
        RestoreEntries(map, state, out _, out _);
        if (!RainCoverRepairs.RescanAndRerender("automatic raid bootstrap", true))
        {
            return false;
        }

        // Same cleanup-on-failure rule as ReclassifyIfLoaded: no partial entries survive an
        // exception.
        try { Classify(map); }
        catch { RestoreEntries(map, state, out _, out _); throw; }
        return state.Done;
    }

    /// <summary>
    /// Scans every MeshRenderer in loaded gameplay scenes and clones materials for qualifying
    /// floors. Preconditions are checked again because settings callbacks reach it directly. A
    /// renderer that is at least 4 m across goes through the surface split path or the shader and
    /// cover tests. Small flat floor details are collected separately and cloned only if the
    /// accepted floors' faces support them.
    /// </summary>
    private static void Classify(ArenaMapDescriptor map)
    {
        if (!ArenaMapRaid.IsLoaded() || !WeatherRig.IsActiveForCurrentMap() ||
            ArenaMapRaid.CurrentMap != map ||
            WeatherRig.RainCoverForCurrentMap() != WeatherRig.RainCoverMode.RoofDepthBlack) return;

        // This pass measures the roof depth capture, so it must wait until one exists.
        if (WeatherRig.DepthPhotographerForCurrentMap()?._depthRT == null) return;

        if (!_states.TryGetValue(map.Key, out var state)) return;

        // The stopwatch and counters below feed only the debug logs.
        var stopwatch = Stopwatch.StartNew();
        int accepted = 0;
        int floorLikeCount = 0;
        int cloneCount = 0;
        int surfaceCount = 0;
        int surfaceTriangles = 0;
        using var reflectiveSuspend = ReflectiveSpecularRepairs.Suspend(map);
        var scenesScanned = new List<string>();
        var acceptedNames = new List<string>();
        var rejects = new List<string>();
        // Small floor detail meshes are inherited only after a separate support scan.
        var floorDetails = new List<MeshRenderer>();
        // A 1x1 float texture used by CountCoveredSamples to read live depth when there is no
        // snapshot; destroyed in the finally block.
        Texture2D scratch = null;
        RainCoverRepairs.DepthSnapshot roofDepth = null;
        try
        {
        scratch = new Texture2D(1, 1, TextureFormat.RFloat, false, linear: true);
        int waterLayer = LayerMask.NameToLayer("Water");
        int skyLayer = LayerMask.NameToLayer("Sky");
        int coverPercent = WeatherRig.IndoorCoverPercentForCurrentMap();
        float floorScale = WeatherRig.IndoorFloorSmoothnessForCurrentMap();
        float reflectionScale = WeatherRig.IndoorReflectionStrengthForCurrentMap();
        bool surfaceRepairEnabled = WeatherRig.IndoorSurfaceRepairForCurrentMap();
        if (surfaceRepairEnabled)
        {
            // A snapshot is taken only with surface repair on; without one, cover sampling falls
            // back to live reads through the scratch texture.
            roofDepth = RainCoverRepairs.CaptureDepthSnapshot(map);
            // Without a snapshot, return and let a later capture retry.
            if (roofDepth == null) return;
        }

        // Memoises roof samples per XZ point, keyed after narrowing to float, since many vertices
        // share positions. A point is a roof candidate when the sample is valid, not near the
        // cutoff, and 2.5 to 60 m above it. For example, a point at Y=10 accepts a roof depth of
        // 12.5 to 70. roofCandidate is only called when surface repair is on, which is when
        // roofDepth is set.
        var roofSamples = new Dictionary<(float X, float Z), (bool Valid, float Depth)>();
        bool roofCandidate(IndoorSurfaceGeometry.Point point)
        {
            var key = ((float)point.X, (float)point.Z);
            if (!roofSamples.TryGetValue(key, out var sample))
            {
                bool valid = roofDepth.TrySample(key.Item1, key.Item2,
                    out bool nearCutoff, out float depth);
                sample = (valid && !nearCutoff, depth);
                roofSamples.Add(key, sample);
            }
            return sample.Valid && sample.Depth >= point.Y + 2.5 && sample.Depth <= point.Y + 60;
        }

        int sceneCount = SceneManager.sceneCount;
        for (int s = 0; s < sceneCount; s++)
        {
            var scene = SceneManager.GetSceneAt(s);
            // Unloaded and non-gameplay scenes are skipped.
            if (!scene.isLoaded || !ArenaMapRaid.IsGameplayScene(scene.name)) continue;

            var roots = scene.GetRootGameObjects();
            int renderersScanned = 0;
            foreach (var root in roots)
            {
                // Inactive children are included so that inactive indoor-named renderers can be
                // logged as rejects before being skipped.
                var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
                renderersScanned += renderers.Length;

                for (int r = 0; r < renderers.Length; r++)
                {
                    var renderer = renderers[r];
                    if (renderer == null) continue;
                    var bounds = renderer.bounds;
                    // Inactive roofs, shells, and shadow casters stay inactive. Disabled floors are
                    // sometimes the LOD0 half of an enabled/disabled LOD pair; keep only the floor-specific
                    // mesh work alive instead of enabling the renderer itself.
                    if (!renderer.gameObject.activeInHierarchy ||
                        (!renderer.enabled && !surfaceRepairEnabled && !map.InheritIndoorFloorDetails))
                    {
                        // Only names containing "indoor" but not "puddle" reach the reject log
                        // here.
                        if (renderer.gameObject.name.IndexOf("indoor", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            renderer.gameObject.name.IndexOf("puddle", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            Reject(large: true, rejects, renderer, bounds,
                                renderer.enabled ? "inactive" : "disabled");
                        }
                        continue;
                    }
                    int layer = renderer.gameObject.layer;
                    // LayerMask.NameToLayer returns -1 for an undefined layer, and no object uses
                    // layer -1, so a missing layer simply filters nothing.
                    if (layer == waterLayer || layer == skyLayer) continue;
                    // Skip anything that belongs to a player.
                    if (renderer.GetComponentInParent<EFT.Player>() != null) continue;

                    var name = renderer.gameObject.name;
                    // Details are diverted before the enabled check, so disabled LOD halves can
                    // still be inherited when detail inheritance is on.
                    if (map.InheritIndoorFloorDetails && IsSmallFloorDetail(renderer, bounds))
                    { floorDetails.Add(renderer); continue; }
                    // Disabled renderers continue only when surface repair could still take them.
                    if (!renderer.enabled && !surfaceRepairEnabled) continue;

                    // Catch "Indoor", "indoors", "IndoorFloor".
                    bool indoorContext = name.IndexOf("puddle", StringComparison.OrdinalIgnoreCase) < 0 &&
                        (name.IndexOf("indoor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("asphalt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("lounge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("parquet", StringComparison.OrdinalIgnoreCase) >= 0);

                    // Anything taller than 12 m is dropped as a shell rather than a floor.
                    if (bounds.size.y > 12f) { Reject(large: indoorContext, rejects, renderer, bounds, "size.y"); continue; }
                    // Only footprints of at least 4 m are considered here.
                    if (Mathf.Max(bounds.size.x, bounds.size.z) >= 4f)
                    {
                        // Classification and cloning must see the real material slots; an extra placeholder
                        // beyond the mesh would desynchronize the MeshRenderer's submesh/slot association.
                        var originalMats = renderer.sharedMaterials;
                        // When TryPrepare returns true the renderer leaves the whole-renderer
                        // path; if it also gave no surface, the renderer is left unchanged.
                        if (surfaceRepairEnabled &&
                            IndoorSurfaceMesh.TryPrepare(renderer, originalMats, roofCandidate, out var surface))
                        {
                            if (surface != null)
                            {
                                var surfaceEntry = CloneAndScale(renderer, originalMats,
                                    WeatherRig.IndoorSurfaceSmoothnessForCurrentMap(),
                                    WeatherRig.IndoorSurfaceReflectionStrengthForCurrentMap(), state, surface);
                                surfaceCount++;
                                surfaceTriangles += surface.Triangles;
                                cloneCount += surfaceEntry.OwnedMaterials.Count;
                                if (DeveloperOptions.Enabled)
                                {
                                    Plugin.Log.LogDebug($"[IndoorSurface] map={map.Key} renderer='{name}' " +
                                                        $"triangles={surface.Triangles} floorSlots={surfaceEntry.OwnedMaterials.Count} " +
                                                        $"materials={originalMats.Length}->{surfaceEntry.ClonedMaterials.Length} " +
                                                        $"vertices={surface.Original.vertexCount}->{surface.Copy.vertexCount}");
                                }
                            }
                            continue;
                        }
                        // A disabled renderer that the surface path did not claim stops here; only
                        // enabled ones get whole-renderer clones.
                        if (!renderer.enabled) continue;
                        // At least one material must have a floor-like shader, and none may be a
                        // decal shader.
                        if (!HasFloorLikeShader(originalMats) || HasDecalShader(originalMats))
                        { Reject(large: indoorContext, rejects, renderer, bounds, HasDecalShader(originalMats) ? "decal" : "shader"); continue; }
                        bool nameIndoor = indoorContext;

                        // Cover check on the roof depth photo — grid over the footprint's XZ
                        floorLikeCount++;
                        int covered = CountCoveredSamples(map, scratch, bounds, roofDepth);
                        // Integer form of covered/25 >= coverPercent/100. With coverPercent 60,
                        // covered*100 must reach 1500, so at least 15 of the 25 samples must hit a
                        // roof.
                        if (covered * 100 < coverPercent * CoverGridSamples)
                        {
                            Reject(large: indoorContext, rejects, renderer, bounds, "cover", covered);
                            continue;
                        }

                        accepted++;
                        if (DeveloperOptions.Enabled && acceptedNames.Count < 20)
                        {
                            acceptedNames.Add(renderer.gameObject.name);
                        };

                        // Developer-mode log only: indoor-named acceptances are recorded through
                        // the reject list.
                        if (nameIndoor) Reject(large: true, rejects, renderer, bounds, "ACCEPTED", covered);
                        // Uniform whole-renderer scaling, clone-only; the source material is left intact for
                        // destroy / map unload.
                        var entry = CloneAndScale(renderer, originalMats, floorScale, reflectionScale, state);
                        cloneCount += entry.OwnedMaterials.Count;
                    }
                }
            }

            if (DeveloperOptions.Enabled)
            {
                scenesScanned.Add($"{scene.name}={renderersScanned}");
            }
        }

        // Only whole-renderer entries with floor-like names and at most 0.5 m height supply
        // support faces; this loop finishes before detail clones are appended to state.Entries.
        if (map.InheritIndoorFloorDetails)
        {
            // Support faces come from the accepted flat floor entries; a detail is cloned only when
            // those faces support it.
            var support = new FloorDetailSupport();
            foreach (var entry in state.Entries)
            {
                if (entry.Surface == null && IsFloorName(entry.Renderer.name) &&
                    entry.Renderer.bounds.size.y <= 0.5f)
                {
                    foreach (var face in ReadFloorFaces(entry.Renderer)) support.Add(face);
                }
            }
            int inherited = 0;
            // Set form of the details, so LOD members can be matched quickly.
            var detailRenderers = new HashSet<MeshRenderer>(floorDetails);
            // Caches one verdict per LOD group, so every detail under the same group is inherited
            // or skipped together.
            var parentSupport = new Dictionary<LODGroup, bool>();
            foreach (var detail in floorDetails)
            {
                bool supported;
                var parent = detail.GetComponentInParent<LODGroup>();
                if (parent == null)
                {
                    supported = support.Supports(ReadFloorFaces(detail));
                }
                else if (!parentSupport.TryGetValue(parent, out supported))
                {
                    // A LOD group is judged once, preferring one of its own candidate renderers.
                    var supportSample = detail;
                    bool preferred = false;
                    // LOD levels are searched in order, and the first renderer that is also a
                    // collected detail is measured instead of the current one.
                    foreach (var lod in parent.GetLODs())
                    {
                        foreach (var candidate in lod.renderers)
                        {
                            if (candidate is MeshRenderer candidateRenderer && detailRenderers.Contains(candidateRenderer))
                            {
                                supportSample = candidateRenderer;
                                preferred = true;
                                break;
                            }
                        }
                        if (preferred) break;
                    }
                    supported = support.Supports(ReadFloorFaces(supportSample));
                    parentSupport.Add(parent, supported);
                }
                // Unsupported details keep their original materials and get no entry.
                if (!supported) continue;
                var clone = CloneAndScale(detail, detail.sharedMaterials,
                    floorScale, reflectionScale, state);
                cloneCount += clone.OwnedMaterials.Count;
                accepted++;
                inherited++;
            }
            Plugin.Log.LogDebug($"[FloorDetails] map={map.Key} candidates={floorDetails.Count} " +
                                $"inherited={inherited} supportTriangles={support.Count} " +
                                $"smoothness={floorScale:0.00} " +
                                $"reflection={reflectionScale:0.00}; source textures and " +
                                "authored material differences retained.");
        }
        }
        finally
        {
            // Runs on early returns and exceptions too. After an exception the entries already
            // added stay in place until the caller's catch restores them.
            roofDepth?.Dispose();
            if (scratch != null)
            {
                UnityEngine.Object.Destroy(scratch);
            }
            if (state.Entries.Count > 0)
            {
                DistantShadowCache.Invalidate(map, "indoor materials/mesh apply");
            }
        }
        // Reached only when the body completed, which is the one place Done becomes true.
        state.Done = true;
        Plugin.Log.LogDebug($"[IndoorSurface] map={map.Key} enabled={WeatherRig.IndoorSurfaceRepairForCurrentMap()} " +
                            $"meshes={surfaceCount} triangles={surfaceTriangles} " +
                            $"smoothness={WeatherRig.IndoorSurfaceSmoothnessForCurrentMap():0.00} " +
                            $"reflection={WeatherRig.IndoorSurfaceReflectionStrengthForCurrentMap():0.00} " +
                            $"elapsedMs={stopwatch.ElapsedMilliseconds}");

        if (DeveloperOptions.Enabled)
        {
            // Reject strings exist only in developer mode and are capped at RejectLogCap.
            for (int i = 0; i < rejects.Count; i++)
                Plugin.Log.LogDebug($"[IndoorFloorSmoothness] map={map.Key} rejected large candidate: {rejects[i]}");
            Plugin.Log.LogDebug($"[IndoorFloorSmoothness] map={map.Key} scanned scenes (MeshRenderers): " +
                       $"{string.Join(", ", scenesScanned)}");
        }

        Plugin.Log.LogDebug($"[IndoorFloorSmoothness] map={map.Key} classified: floorLike={floorLikeCount} " +
                   $"indoor={accepted} materialClones={cloneCount} multiplier={WeatherRig.IndoorFloorSmoothnessForCurrentMap():0.00} " +
                   $"reflection={WeatherRig.IndoorReflectionStrengthForCurrentMap():0.00} " +
                   $"coverPercent={WeatherRig.IndoorCoverPercentForCurrentMap()} grid={CoverGrid}x{CoverGrid}");
        if (DeveloperOptions.Enabled && accepted > 0)
        {
            Plugin.Log.LogDebug($"[IndoorFloorSmoothness] map={map.Key} indoor renderer(s) " +
                       $"(showing {acceptedNames.Count} of {accepted}): {string.Join(", ", acceptedNames)}");
        }
    }

    /// <summary>
    /// A narrower list than indoorContext; used for detail candidates and support sources.
    /// </summary>
    private static bool IsFloorName(string name)
    {
        return name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("asphalt", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A detail must have a floor-like name, be at most 0.5 m tall and under 4 m across, which is
    /// the complement of the main path's size cut. It must also have at least one material, no
    /// decal shader, and every material floor-like. That is stricter than the main path, which
    /// needs just one. A null material fails the per-material test.
    /// </summary>
    private static bool IsSmallFloorDetail(MeshRenderer renderer, Bounds bounds)
    {
        if (!IsFloorName(renderer.name) || bounds.size.y > 0.5f ||
            Mathf.Max(bounds.size.x, bounds.size.z) >= 4f) return false;
        var materials = renderer.sharedMaterials;
        if (materials.Length == 0 || HasDecalShader(materials)) return false;
        foreach (var material in materials)
        {
            if (!HasFloorLikeShader(new[] { material })) return false;
        }
        return true;
    }

    /// <summary>
    /// Collects world-space triangles from submeshes whose own material is floor-like and not a
    /// decal. It returns no faces when the mesh is missing, unreadable or has blend shapes, or when
    /// the submesh count differs from the material count, since then slots cannot be paired with
    /// submeshes.
    /// </summary>
    private static List<FloorDetailSupport.Face> ReadFloorFaces(Renderer renderer)
    {
        var faces = new List<FloorDetailSupport.Face>();
        var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null || !mesh.isReadable || mesh.blendShapeCount != 0) return faces;
        var materials = renderer.sharedMaterials;
        if (mesh.subMeshCount != materials.Length) return faces;

        var vertices = mesh.vertices;
        var world = new IndoorSurfaceGeometry.Point[vertices.Length];
        var matrix = renderer.localToWorldMatrix;
        for (int i = 0; i < vertices.Length; i++)
        {
            // MultiplyPoint3x4 applies the full affine transform; the renderer matrix has no
            // projective part.
            var v = matrix.MultiplyPoint3x4(vertices[i]);
            world[i] = new IndoorSurfaceGeometry.Point(v.x, v.y, v.z);
        }
        for (int slot = 0; slot < materials.Length; slot++)
        {
            var slotMats = new[] { materials[slot] };
            if (!HasFloorLikeShader(slotMats) || HasDecalShader(slotMats) ||
                mesh.GetTopology(slot) != MeshTopology.Triangles) continue;
            var triangles = mesh.GetTriangles(slot);
            // Steps by whole triangles, so a trailing incomplete index group is ignored;
            // FloorDetailSupport.TryFace decides which triangles become faces.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                if (FloorDetailSupport.TryFace(world[triangles[i]], world[triangles[i + 1]],
                    world[triangles[i + 2]], out var face)) faces.Add(face);
            }
        }
        return faces;
    }

    /// <summary>
    /// True if any non-null material's shader name contains the first pattern (any case) or begins
    /// with the second (exact case); null materials and shaders are skipped.
    /// </summary>
    private static bool HasFloorLikeShader(Material[] mats)
    {
        for (int i = 0; i < mats.Length; i++)
        {
            var sh = mats[i]?.shader;
            if (sh == null) continue;
            if (sh.name.IndexOf("Vert Paint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sh.name.StartsWith("p0/Reflective", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True if any material's shader name contains "Decal" in any case.
    /// </summary>
    private static bool HasDecalShader(Material[] mats)
    {
        for (int i = 0; i < mats.Length; i++)
        {
            var sh = mats[i]?.shader;
            if (sh != null && sh.name.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    // Rejects are short-lived, capped log strings gated on DeveloperOptions.
    private static void Reject(bool large, List<string> rejects, Renderer r, Bounds b, string reason, int covered = -1)
    {
        // Logging only: outside developer mode, for small candidates, or past the cap, nothing is
        // recorded.
        if (!DeveloperOptions.Enabled || !large || rejects.Count >= RejectLogCap) return;
        var t = r.transform;
        // The parent name is prepended to tell apart children that share a generic name.
        var name = t.parent != null ? t.parent.name + "/" + t.name : t.name;
        rejects.Add($"'{name}' reason={reason}" + (covered >= 0 ? $"({covered}/{CoverGridSamples})" : "") +
                    $" center={b.center:F1} size={b.size:F1} scene={r.gameObject.scene.name}");
    }

    private const int RejectLogCap = 40;

    /// <summary>
    /// Counts how many of 25 grid points over the footprint see a roof. The grid is inset 10% from
    /// each edge: a box from x=0 to x=10 samples x = 1, 3, 5, 7, 9, and likewise on z. A hit needs
    /// a valid, non-cutoff depth from 2.5 m to 60 m above the bounds' bottom. It uses the snapshot
    /// when given, otherwise live reads through the scratch texture.
    /// </summary>
    private static int CountCoveredSamples(ArenaMapDescriptor map, Texture2D scratch, Bounds b,
        RainCoverRepairs.DepthSnapshot roof = null)
    {
        const float band = 2.5f;
        float insetX = (b.max.x - b.min.x) * 0.10f;
        float insetZ = (b.max.z - b.min.z) * 0.10f;
        float x0 = b.min.x + insetX, x1 = b.max.x - insetX;
        float z0 = b.min.z + insetZ, z1 = b.max.z - insetZ;
        float topBand = b.min.y + band;
        float topLimit = b.min.y + 60f; // a "cover" hit must be within 60 m ABOVE the floor

        int covered = 0;
        for (int i = 0; i < CoverGrid; i++)
        {
            // i / (CoverGrid - 1) runs 0 to 1, so both inset edges are sampled.
            float x = Mathf.Lerp(x0, x1, i / (float)(CoverGrid - 1));
            for (int j = 0; j < CoverGrid; j++)
            {
                float z = Mathf.Lerp(z0, z1, j / (float)(CoverGrid - 1));
                bool ok = roof != null
                    ? roof.TrySample(x, z, out bool nearCutoff, out float y)
                    : RainCoverRepairs.TrySampleDepthAtWorldPoint(map, scratch, x, z, out nearCutoff, out y);
                if (ok && !nearCutoff && y >= topBand && y <= topLimit) covered++;
            }
        }
        return covered;
    }

    // SharedMaterials are never edited: Unity gives MeshRenderer.materials an instance copy, and creating
    // one copy per floor entry multiplies that duplicate-material cost only for this weather-active case.
    // Destroy(renderer) does not destroy those Material assets.
    private static IndoorFloorEntry CloneAndScale(Renderer renderer, Material[] original,
        float multiplier, float reflection, IndoorFloorState state, IndoorSurfaceMesh.Split surface = null)
    {
        // The surface path renders with its split material array; OriginalMaterials still holds
        // the renderer's own array, so restore returns the exact earlier layout.
        var renderMaterials = surface?.Materials ?? original;
        // A shallow copy: slots that are skipped keep the source material.
        var cloned = (Material[])renderMaterials.Clone();

        var props = new List<(int Slot, int PropId, float Baseline)>();
        var colorProps = new List<(int Slot, int PropId, Color Original)>();
        var reflectionFloatProps = new List<(int Slot, int PropId, float Original)>();
        var entry = new IndoorFloorEntry
        {
            Renderer = renderer,
            OriginalMaterials = original,
            ClonedMaterials = cloned,
            Surface = surface,
            NightFloor = surface == null
                ? ArenaMapPort.Shared.ArenaNeonPolicy.IsFloorRenderer(renderer.name) || renderer is MeshRenderer m && IsSmallFloorDetail(m, renderer.bounds)
                : false,
            Props = props,
            ColorProps = colorProps,
            ReflectionFloatProps = reflectionFloatProps
        };
        // Registered before any clone exists, so if a later step throws, RestoreEntries still
        // finds and destroys every clone made so far.
        state.Entries.Add(entry);

        for (int i = 0; i < renderMaterials.Length; i++)
        {
            var src = renderMaterials[i];
            if (src == null) continue;
            // On the surface path only slots the split marked as selected are cloned.
            if (surface != null && !surface.Selected[i]) continue;

            var mat = new Material(src) { name = src.name + (surface == null
                ? " (ArenaMapPort IndoorFloorSmoothness clone)" : " (ArenaMapPort IndoorSurface clone)") };
            entry.OwnedMaterials.Add(mat);
            _ownedMaterials.Add(mat);
            cloned[i] = mat;

            // Baselines come from the source material, not the clone. For example, a baseline of
            // 0.4 with multiplier 1.5 writes 0.6, and a later reapply at 0.5 writes 0.2.
            var discovered = LightingLab.DiscoverSmoothnessProps(mat, IndoorSmoothnessHints);
            for (int p = 0; p < discovered.Count; p++)
            {
                // Clone-only write: see the note above — the map's shared source material is never edited.
                float baseline = LightingLab.GetGroundBaseline(src, discovered[p].Id, discovered[p].Original);
                props.Add((i, discovered[p].Id, baseline));
                mat.SetFloat(discovered[p].Id, baseline * multiplier);
            }

            // RGB is scaled and alpha kept: (0.5, 0.4, 0.2, 1) at 0.5 becomes (0.25, 0.2, 0.1, 1).
            if (HasColorProperty(mat.shader, ReflectColorName))
            {
                var reflectColor = mat.GetColor(ReflectColorId);
                colorProps.Add((i, ReflectColorId, reflectColor));
                mat.SetColor(ReflectColorId, ScaleRgb(reflectColor, reflection));
            }

            if (HasColorProperty(mat.shader, SpecColorName))
            {
                var specColor = mat.GetColor(SpecColorId);
                colorProps.Add((i, SpecColorId, specColor));
                mat.SetColor(SpecColorId, ScaleRgb(specColor, reflection));
            }

            // Only whole-renderer floors scale `_Specularness`, through the wet-floor policy.
            if (surface == null && HasFloatProperty(mat.shader, SpecularnessName))
            {
                var specularness = mat.GetFloat(SpecularnessId);
                reflectionFloatProps.Add((i, SpecularnessId, specularness));
                // The scaled value passes through NeonWetFloor.Effective with this entry's
                // NightFloor flag before it is written.
                mat.SetFloat(SpecularnessId, NeonWetFloor
                    .Effective(mat, specularness * reflection, entry.NightFloor));
            }
        }

        // The array holds clones and unchanged sources together; RestoreEntries reassigns
        // OriginalMaterials.
        renderer.materials = cloned;
        if (surface != null)
        {
            // Publish only after material association and SetFloat succeeded; restore reverses both.
            surface.Filter.sharedMesh = surface.Copy;
        }

        return entry;
    }

    /// <summary>
    /// Float and Range properties both count; a missing name or any exception from the shader query
    /// gives false.
    /// </summary>
    private static bool HasFloatProperty(Shader shader, string name)
    {
        if (shader == null) return false;
        try
        {
            int index = shader.FindPropertyIndex(name);
            if (index < 0) return false;
            var type = shader.GetPropertyType(index);
            return type == ShaderPropertyType.Float || type == ShaderPropertyType.Range;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only Color-typed properties count; exceptions give false.
    /// </summary>
    private static bool HasColorProperty(Shader shader, string name)
    {
        if (shader == null) return false;
        try
        {
            int index = shader.FindPropertyIndex(name);
            return index >= 0 && shader.GetPropertyType(index) == ShaderPropertyType.Color;
        }
        catch { return false; }
    }

    /// <summary>
    /// No clamping, so multipliers above 1 can push channels past 1.
    /// </summary>
    private static Color ScaleRgb(Color c, float m)
    {
        return new Color(c.r * m, c.g * m, c.b * m, c.a);
    }

    /// <summary>
    /// Rewrites values on existing clones from cached originals without rescanning or re-cloning.
    /// Done is not required; any existing entries are enough. Whole-renderer and surface entries
    /// each use their own pair of multipliers.
    /// </summary>
    internal static void ReapplyIfLoaded(ArenaMapDescriptor map)
    {
        if (ArenaMapRaid.CurrentMap != map || !_states.TryGetValue(map.Key, out var state) || state.Entries.Count == 0)
        {
            return;
        }

        using var reflectiveSuspend = ReflectiveSpecularRepairs.Suspend(map);
        float floorMultiplier = WeatherRig.IndoorFloorSmoothnessForCurrentMap();
        float reflectionMultiplier = WeatherRig.IndoorReflectionStrengthForCurrentMap();
        int appliedFloorCount = 0;
        int appliedReflectionCount = 0;

        foreach (var entry in state.Entries)
        {
            // The values read before the loop are replaced per entry, depending on whether it came
            // from the surface path.
            floorMultiplier = entry.Surface == null
                ? WeatherRig.IndoorFloorSmoothnessForCurrentMap()
                : WeatherRig.IndoorSurfaceSmoothnessForCurrentMap();
            reflectionMultiplier = entry.Surface == null
                ? WeatherRig.IndoorReflectionStrengthForCurrentMap()
                : WeatherRig.IndoorSurfaceReflectionStrengthForCurrentMap();
            // Each clone is rescaled from its cached baseline, so a new multiplier replaces the previous
            // one instead of stacking onto the value it already wrote.
            foreach (var capture in entry.Props)
            {
                int slot = capture.Slot;
                int propId = capture.PropId;
                float baseline = capture.Baseline;
                var mat = entry.ClonedMaterials[slot];
                // Slots are only recorded for cloned materials, so null here means the clone was
                // destroyed elsewhere.
                if (mat == null) continue;
                mat.SetFloat(propId, baseline * floorMultiplier);
                appliedFloorCount++;
            }

            if (entry.ColorProps == null)
            {
                continue;
            }
            foreach (var capture in entry.ColorProps)
            {
                int slot = capture.Slot;
                int propId = capture.PropId;
                var original = capture.Original;
                var mat = entry.ClonedMaterials[slot];
                if (mat == null) continue;
                mat.SetColor(propId, ScaleRgb(original, reflectionMultiplier));
                appliedReflectionCount++;
            }

            if (entry.ReflectionFloatProps == null)
            {
                continue;
            }
            foreach (var capture in entry.ReflectionFloatProps)
            {
                int slot = capture.Slot;
                int propId = capture.PropId;
                var original = capture.Original;
                var mat = entry.ClonedMaterials[slot];
                if (mat == null) continue;
                // Uses the same NightFloor flag as CloneAndScale, so reapplying at the original
                // multiplier reproduces the first write.
                mat.SetFloat(propId, NeonWetFloor.Effective(mat,
                    original * reflectionMultiplier, entry.NightFloor));
                appliedReflectionCount++;
            }
            // Developer-only diagnostic for surface entries: the largest _SpecColor channel times
            // _Specularness (1 if absent), plus _Glossness or NaN when the property is missing.
            if (DeveloperOptions.Enabled && entry.Surface != null)
            {
                var uncapped = new List<string>();
                foreach (var mat in entry.OwnedMaterials)
                {
                    if (mat == null || !HasColorProperty(mat.shader, SpecColorName)) continue;
                    var color = mat.GetColor(SpecColorId);
                    float spec = HasFloatProperty(mat.shader, SpecularnessName)
                        ? mat.GetFloat(SpecularnessId) : 1f;
                    float gloss = mat.HasProperty("_Glossness") ? mat.GetFloat("_Glossness") : float.NaN;
                    uncapped.Add($"spec={Mathf.Max(color.r, Mathf.Max(color.g, color.b)) * spec:0.0000}/gloss={gloss:0.0000}");
                }
                Plugin.Log.LogDebug($"[IndoorSurface] renderer='{entry.Renderer?.name}' uncapped floor values: {string.Join(", ", uncapped)}");
            }
        }

        Plugin.Log.LogDebug($"[IndoorFloorSmoothness] map={map.Key} legacySmoothness={WeatherRig.IndoorFloorSmoothnessForCurrentMap():0.00} " +
                   $"legacyReflection={WeatherRig.IndoorReflectionStrengthForCurrentMap():0.00} " +
                   $"surfaceSmoothness={WeatherRig.IndoorSurfaceSmoothnessForCurrentMap():0.00} " +
                   $"surfaceReflection={WeatherRig.IndoorSurfaceReflectionStrengthForCurrentMap():0.00} " +
                   $"reapplied live to {appliedFloorCount} cloned smoothness value(s) + {appliedReflectionCount} " +
                   $"reflection value(s) (_ReflectColor/_SpecColor/_Specularness) across {state.Entries.Count} indoor renderer(s).");
    }

    // Developer/QA read path only — no mutation. Counts are cheap, fixed loops over already-cloned state.
    internal static string SnapshotLine()
    {
        // Reads only; returns n/a when there is no current map or no state for it.
        var map = ArenaMapRaid.CurrentMap;
        if (map == null || !_states.TryGetValue(map.Key, out var state))
        {
            return "§19 IndoorFloorSmoothness: n/a (no state for this map — no rig, or RainCoverMethod != RoofDepthBlack)";
        }
        int materialClones = 0, meshCount = 0, meshTriangles = 0;
        // Sums clones over all entries and counts entries with a split mesh along with their
        // triangles.
        foreach (var entry in state.Entries)
        {
            materialClones += entry.OwnedMaterials.Count;
            if (entry.Surface != null) { meshCount++; meshTriangles += entry.Surface.Triangles; }
        }
        return $"§19 IndoorFloorSmoothness: multiplier={WeatherRig.IndoorFloorSmoothnessForCurrentMap():0.00} " +
               $"reflection={WeatherRig.IndoorReflectionStrengthForCurrentMap():0.00} " +
               $"coverIncludesGlass={WeatherRig.CoverIncludesGlassForCurrentMap()} " +
               $"coverPercent={WeatherRig.IndoorCoverPercentForCurrentMap()} done={state.Done} " +
               $"indoor={state.Entries.Count} materialClones={materialClones} " +
               $"surfaceRepair={WeatherRig.IndoorSurfaceRepairForCurrentMap()} " +
               $"surfaceMeshes={meshCount} surfaceTriangles={meshTriangles} " +
               $"surfaceSmoothness={WeatherRig.IndoorSurfaceSmoothnessForCurrentMap():0.00} " +
               $"surfaceReflection={WeatherRig.IndoorSurfaceReflectionStrengthForCurrentMap():0.00}";
    }
}
