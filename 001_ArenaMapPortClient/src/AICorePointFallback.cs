using System;
using System.Collections.Generic;
using System.Reflection;
using ArenaMapPort.Shared;
using EFT;
using EFT.Game.Spawning;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Gives a hosted port map an AI core-point graph BSG never authored, so the bot
    /// pipeline activates instead of every AI system NRE-ing on a null point.
    ///
    /// On a BSG map the AI authored-data holders
    /// arrive populated: each map scene carries a MapSettings (inheriting MapTransit)
    /// which, on <c>MapTransit.Start</c>, drags in every required component type — among
    /// them <see cref="AIVoxelesData"/> and the five map-data components (AICoversData,
    /// AIDangerPlacesHolder, AIPatrolsData, AIPlaceInfoHolder, AIMinesPositionsHolder).
    /// Their <c>Awake</c> deserializes the baked bot nav
    /// (<c>MainVoxelesData.daat</c>, <c>MainUnsafeVoxelesData.daat</c>, <c>NavMeshData.bin</c>
    /// inside <c>nav_data_nextgenHD.assetbundle</c>) on a background thread and fills them.
    /// AMP's loose maps have none of it ("No 'AI Main Data' bundle found at …") and neither
    /// does the ALPA map-content port, so every one of those holders is null at
    /// <c>EnterQuickPlay</c>. This is the root the whole pipeline hangs from:
    /// <c>BotsController.Init</c> calls <c>AICorePointHolder.GetCorePoint()</c> (NRE inside
    /// the <c>Result</c> static constructor — also defeating the on-demand load path via
    /// <c>ObjectPool.Get&lt;Result&gt;(null)</c> and the pool's type-init race on
    /// <c>LootingManager.CreateAllResults</c>),
    /// <c>BotOwner.Create</c>'s spiritual-group patches call the same on a null list, and a
    /// null <c>StartCorePoint</c> breaks <c>CoverData</c>/<c>ZonePathData</c>/
    /// <c>HidingSpotData.Init</c>.
    ///
    /// Four runtime fixes, modeled on what the stock author pipeline does:
    ///  1. <c>BotsController.Init</c> prefix (additional, runs after MapTransit.Init has
    ///     dragged the holders onto the scene) initializes every null <c>List</c>/array
    ///     instance field on each of the eight holder components to empty, so the many
    ///     <c>foreach</c> loops over them are no-ops rather than NREs (the on-demand loading
    ///     request is overwritten by the pool getters only AFTER Init, and the inline setter
    ///     only fires the request at cold type-init).
    ///  2. It ensures at least one authored <see cref="AICorePoint"/> and one connection
    ///     group in the holder (<c>AuthorNewCorePoint()</c> functionality, minimal), built
    ///     from AI anchors in the map's <c>ai/&lt;map&gt;.ai.json</c>: real core points on
    ///     walkable floor (so patrol subpoints are nav-complete for
    ///     <c>PatrolWay.IsAllGood</c>), patrol-hub bindings, and an alias at
    ///     <c>(CorePointId 0, CorePointConnectionGroupId 0)</c> — what
    ///     <c>SpawnPointParams.CorePointId</c>/<c>CorePointGroupId</c> defaults make
    ///     <c>GetCorePoint</c> look up, and where <c>GetDefaultCorePoint</c> always sends
    ///     zone-less bots. Without the core points <c>BotGroup.AddPoints</c> builds its
    ///     PatrolWays over null core-point neighbors (PatrolWayCornerPoint.GetPoints() NRE).
    ///  3. <c>BotOwner.Create</c> postfix: any bot whose spawn point could not supply a
    ///     <c>StartCorePoint</c> (invalid CorePointId, predicate miss) gets the map's
    ///     nearest core point by position.
    ///  4. <c>AIVoxelesData.VoxelsList</c> is null like the other holders and the stock bot
    ///     maps have an empty-but-present list — so the port authors the same SHAPE BSG's
    ///     own deserialization gives an empty bake: a small empty voxel grid (uniform
    ///     CellXZ x CellY x CellXZ cells over the spawn-marker bounds, NavGraphVoxelSimple
    ///     with HaveNavMesh and an empty DoorLinks list, ids 1..N like
    ///     VoxeizerToolEditor.ProcessNodes). Bot map-legality reads voxels only through
    ///     BotVoxelesPersonalData.GetVoxelSafe/GetVoxelSafeSilent, which bounds-check
    ///     against MaxVoxelsX/Y/Z/GetMaxVoxeles and return null outside the grid — the
    ///     empty grid turns "data missing" into the designed-for empty answer.
    /// </summary>
    internal static class AICorePointFallback
    {
        /// <summary>
        /// Prefix on every log line from this class, so its messages can be filtered together.
        /// </summary>
        const string Tag = "[RaidFix]";

        // `ArenaMapRaid.IsLoaded()` gates all three patches.
        private static readonly Type[] HolderTypes =
        {
            typeof(AIManualPointsHolder), // touched by BotGame.Create's EST grid
            typeof(AICorePointHolder),
            typeof(AIMinesPositionsHolder),
            typeof(AIDangerPlacesHolder),
            typeof(AIPlaceInfoHolder),
            typeof(AIPatrolsData),
            typeof(AIVoxelesData),
            typeof(AICoversData),
        };

        /// <summary>
        /// Same name EnsureCoversHolders gives a created AICorePointHolder, so both creation paths
        /// leave one recognisable object.
        /// </summary>
        internal const string HolderName = "AICorePointHolder(ArenaFallback)";
        internal const int FallbackId = 0; // GetCorePoint() default key (id 0, group 0)
        internal const int FallbackGroup = 0;

        // Grid margin around the marker bounds and the per-axis size caps keep the authored
        // grid small: GetVoxelSafe misses (and every map-legality answer with them) become
        // "outside the grid".
        private static readonly Vector3 GridMargin = new Vector3(60f, 20f, 60f);
        /// <summary>
        /// With these sizes and caps the grid spans at most 400 m across and 80 m vertically, and
        /// never exceeds 40 x 16 x 40 = 25600 cells.
        /// </summary>
        private const float CellXZ = 10f;
        private const float CellY = 5f;
        private const int MaxCellsXZ = 40;
        private const int MaxCellsY = 16;

        /// <summary>
        /// All three targets are resolved before any patch is applied, so either all three patches
        /// go in or none do.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            var botsInit = AccessTools.Method(typeof(BotsController), "Init");
            var create = AccessTools.Method(typeof(BotOwner), "Create");
            var getCorePoint = AccessTools.Method(typeof(AICorePointHolder), "GetCorePoint");
            if (botsInit == null || create == null || getCorePoint == null)
            {
                Plugin.Log.LogError(Tag + " AICorePointFallback: target missing (BotsController.Init=" + (botsInit != null)
                    + " BotOwner.Create=" + (create != null) + " AICorePointHolder.GetCorePoint=" + (getCorePoint != null)
                    + ") — bots on ported maps will silently fail to activate (null CorePoints).");
                return;
            }

            // A plain HarmonyMethod argument registers a prefix; the Init prefix returns void, so
            // the original Init always runs after it.
            harmony.Patch(botsInit, new HarmonyMethod(
                AccessTools.Method(typeof(AICorePointFallback), nameof(InitPrefix))));
            harmony.Patch(getCorePoint, new HarmonyMethod(
                AccessTools.Method(typeof(AICorePointFallback), nameof(GetCorePointPrefix))));
            harmony.Patch(create, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(AICorePointFallback), nameof(CreatePostfix))));

            Plugin.Log.LogDebug("[Harmony] patched BotsController.Init (core-point fallback, additional prefix), "
                + "AICorePointHolder.GetCorePoint (null-list guard), BotOwner.Create (StartCorePoint fallback) — "
                + "bots-stage1");
        }

        // BotsController.Init declares its parameters exactly (Harmony copies only ones
        // that exist on the target). Neither the bake-data-driven core-point survey nor the
        // authored spawn markers are live yet, so the fallback derives its point from the same
        // transform survey the marker setup uses: Bot-category marker centroid, else the
        // first BotZone.
        private static void InitPrefix(BotZone[] botZones)
        {
            // Maps that are not hosted ports are never touched.
            if (!ArenaMapPort.Client.ArenaMapRaid.IsLoaded()) return;
            try
            {
                // Order matters. The marker bounds feed the voxel grid. EnsureCoversHolders must
                // run before EnsureVoxelGrid because it creates a missing AIVoxelesData and gives
                // it an empty VoxelsList, which lets the grid be authored.
                SurveyMarkers(botZones, out Vector3 anchor, out Bounds markerBounds, out string basis);
                EnsureCoversHolders();
                EnsureVoxelGrid(markerBounds);

                // Authored nav net (ai/<map>.ai.json): real core points bound to the walkable
                // floor at terrace altitudes, patrol-hub bindings, all connected. Runs BEFORE
                // patrol authoring so authored subpoint binds land on nav-complete points.
                var map = ArenaMapPort.Client.ArenaMapRaid.CurrentMap;
                Client.AiAnchors anchors = Client.AiAnchors.Load(map);
                // Anchors go to patrol authoring only when the real core points were authored from
                // them, so patrol binds never name points that do not exist.
                bool authored = EnsureCorePoint(anchor, basis, anchors, out int realCount);
                PatrolWayFallback.EnsurePatrolWays(botZones, authored ? anchors : null,
                    out int ways, out int subPoints);

                if (authored) Plugin.Log.LogDebug(Tag + " " + map.Key + ": authored " + realCount
                    + " real AI core point(s), " + ways + " patrol hub(s), " + subPoints
                    + " sub point(s) from ai/" + anchors.MapKey + ".ai.json, plus the synthetic id-0/group-0 "
                    + "alias (SpawnPointParams.CorePointId is always 0)");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed so BotsController.Init still runs with
                // whatever was set up before the throw.
                Plugin.Log.LogError(Tag + " core-point fallback failed: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Creates any of the holder components that Awake didn't (no baked bot-nav
        /// data on a flat map) and initializes every null List/Dictionary/array instance
        /// field on all eight components to empty.
        /// </summary>
        internal static void EnsureCoversHolders()
        {
            var created = new List<string>();
            var filled = new List<string>();
            foreach (var type in HolderTypes)
            {
                var holder = UnityEngine.Object.FindObjectOfType(type) as Component;
                if (holder == null)
                {
                    holder = new GameObject(type.Name + "(ArenaFallback)").AddComponent(type);
                    created.Add(type.Name);
                }
                // Each holder gets its own try, so one holder that fails reflection does not stop
                // the others from being filled.
                try { FillNullCollections(holder, filled); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(Tag + " could not initialize null collections on " + type.Name + ": " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            if (created.Count > 0 || filled.Count > 0)
                Plugin.Log.LogDebug(Tag + " AI covers holders: created " + created.Count
                    + " missing component(s) [" + string.Join(", ", created) + "]; initialized " + filled.Count
                    + " null collection field(s) [" + string.Join(", ", filled) + "] — no baked bot-nav "
                    + "data on this map, empty holders are the authored-but-empty shape BSG's own "
                    + "deserialization would give");
        }

        /// <summary>
        /// Sets every null array / generic List / Dictionary instance field on the
        /// component (public and non-public) to a freshly created empty collection and
        /// records each one in <paramref name="filled"/>.
        /// </summary>
        internal static void FillNullCollections(object component, List<string> filled)
        {
            if (component == null) return;
            var type = component.GetType();
            // GetFields with these flags skips private fields declared on base classes, so only
            // fields the component's own type declares or inherits as non-private get filled.
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ft = field.FieldType;
                if (ft.IsArray)
                {
                    if (field.GetValue(component) != null) continue;
                    // Zero length in every dimension of the field's rank.
                    field.SetValue(component, Array.CreateInstance(ft.GetElementType(), new int[ft.GetArrayRank()]));
                    filled.Add(type.Name + "." + field.Name);
                }
                else if (ft.IsGenericType && !ft.IsAbstract
                    && (ft.GetGenericTypeDefinition() == typeof(List<>) || ft.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
                {
                    if (field.GetValue(component) != null) continue;
                    // Calls the parameterless constructor of the closed generic type, giving an
                    // empty collection.
                    field.SetValue(component, Activator.CreateInstance(ft));
                    filled.Add(type.Name + "." + field.Name);
                }
            }
        }

        /// <summary>
        /// Makes sure the scene's core-point holder has core points. Returns true when it
        /// authored the real core points from <paramref name="anchors"/> (the caller logs);
        /// false when the map already had core points or only the synthetic one was added.
        /// </summary>
        internal static bool EnsureCorePoint(Vector3 position, string basis, Client.AiAnchors anchors,
            out int realCorePointCount)
        {
            realCorePointCount = 0;
            // Returns true only on the real-authoring path. Callers use that to decide whether to
            // pass the anchors on.
            var holder = UnityEngine.Object.FindObjectOfType<AICorePointHolder>();
            bool createdHolder = false;
            if (holder == null)
            {
                holder = new GameObject(HolderName).AddComponent<AICorePointHolder>();
                createdHolder = true;
            }
            // CreatePostfix reads the points through the covers data's holder.
            var covers = UnityEngine.Object.FindObjectOfType<AICoversData>();
            if (covers != null && covers.AICorePointsHolder == null) covers.AICorePointsHolder = holder;

            if (holder.CorePoints == null) holder.CorePoints = new List<AICorePoint>(); // GetCorePoint() iterates it
            if (holder.CorePoints.Count > 0)
            {
                if (createdHolder) Plugin.Log.LogDebug(Tag + " created AICorePointHolder(ArenaFallback) (scene had none)");
                return false; // the map authored core points — never touch them
            }

            // Author the AI nav export (`ai/<map>.ai.json`) as real core points.
            if (anchors != null && anchors.CorePoints.Count > 0)
            {
                try
                {
                    foreach (var cp in anchors.CorePoints)
                    {
                        var go = new GameObject("AICorePoint(Arena) " + cp.Id);
                        go.transform.position = cp.Position;
                        var point = go.AddComponent<AICorePoint>();
                        point.ClearConnections(); // Connections is EMPTY IN INSPECTOR (BSG's own authored points)
                        point.SetIds(cp.Id, cp.ConnectionGroupId);
                        holder.AddCorePoint(point);
                    }
                    // The alias comes after the real points. If the anchors already contain id 0,
                    // the alias is skipped and that real point serves the default lookup.
                    AddAlias(holder, position, out bool aliasAdded);
                    realCorePointCount = anchors.CorePoints.Count;
                    return true;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(Tag + " " + anchors.MapKey + ": authoring the real AI core-point net from ai/" + anchors.MapKey + ".ai.json failed ("
                        + ex.GetType().Name + ": " + ex.Message + ") — falling back to the single synthetic core point");
                    // Roll back the partial authoring; the synthetic path re-checks Count == 0.
                    foreach (Transform child in holder.transform) UnityEngine.Object.Destroy(child.gameObject);
                    holder.CorePoints.Clear();
                }
            }

            // Reached when there are no anchors, the anchors hold no core points, or authoring
            // them threw.
            AddAlias(holder, position, out bool added);
            if (added)
                Plugin.Log.LogDebug(Tag + " AICorePointHolder had no core points (no baked bot-nav data for this map) — added "
                    + "synthetic AICore " + string.Format("ID:{0} CG:{1}", FallbackId, FallbackGroup) + " at " + position.ToString("F1") + " (" + basis + "); "
                    + "GetCorePoint(0) now resolves and BotOwner.StartCorePoint is never null"
                    + (createdHolder ? " (holder AICorePointHolder(ArenaFallback) created as well)" : ""));
            // The synthetic path always returns false, even when the alias was added, so callers
            // treat it as "nothing authored".
            return false;
        }

        // The id-0/group-0 alias: what every SpawnPointParams.CorePointId default yields.
        private static void AddAlias(AICorePointHolder holder, Vector3 position, out bool added)
        {
            added = false;
            // Any existing point with id 0 counts, whatever its group, so a second id-0 point is
            // never added.
            foreach (var cp in holder.CorePoints)
                if (cp != null && cp.Id == FallbackId) return;
            var go = new GameObject("AICorePoint(ArenaFallback)");
            go.transform.position = position;
            var alias = go.AddComponent<AICorePoint>();
            alias.ClearConnections(); // ClearConnections(): Connections is EMPTY IN INSPECTOR
            alias.SetIds(FallbackId, FallbackGroup);
            holder.AddCorePoint(alias);
            added = true;
        }

        /// <summary>Centroid of spawn-marker world positions (Bot category preferred), with BotZone fallback.</summary>
        private static void SurveyMarkers(BotZone[] botZones, out Vector3 anchor, out Bounds bounds, out string basis)
        {
            Vector3 sum = Vector3.zero;
            int botCount = 0, allCount = 0;
            bounds = default; // built incrementally — Bounds.Encapsulate on a zero bounds would take in the origin
            foreach (var marker in UnityEngine.Object.FindObjectsOfType<EFT.Game.Spawning.SpawnPointMarker>())
            {
                var p = marker?.SpawnPoint;
                if (p == null) continue;
                Vector3 pos = marker.transform.position;
                // The first marker seeds a zero-size bounds at its own position; later ones grow
                // it.
                bounds = allCount == 0 ? new Bounds(pos, Vector3.zero) : Encapsulate(bounds, pos);
                allCount++;
                // Bounds cover every marker, but the anchor averages only Bot-category markers.
                // For example, Bot markers at (0,0,0) and (10,0,0) give the anchor (5,0,0).
                if ((p.Categories & ESpawnCategoryMask.Bot) != 0) { sum += pos; botCount++; }
            }
            if (botCount > 0) { anchor = sum / botCount; basis = "centroid of " + botCount + " Bot spawn marker(s)"; return; }

            if (botZones != null)
            {
                foreach (var zone in botZones)
                {
                    // When markers existed but none were Bot, the bounds keep the marker extent
                    // and are not widened to include the zone anchor.
                    if (zone != null) { anchor = zone.transform.position; basis = "BotZone '" + zone.name + "' transform"; if (allCount == 0) bounds = new Bounds(anchor, Vector3.zero); return; }
                }
            }
            // With no markers and no zones, the bounds are a point at the origin. The grid is then
            // margin only: 13 x 9 x 13 = 1521 cells.
            anchor = Vector3.zero; basis = "origin (no markers, no zones)";
            if (allCount == 0) bounds = new Bounds(anchor, Vector3.zero);
        }

        /// <summary>
        /// Bounds is a struct, so Encapsulate changes this local copy, which is then returned.
        /// </summary>
        private static Bounds Encapsulate(Bounds b, Vector3 p) { b.Encapsulate(p); return b; }

        /// <summary>
        /// Gives GetVoxelSafe a coordinate system when BSG's deserialization authored none
        /// (VoxelsList null/empty on a flat bake-less map). The cell numbering mirrors
        /// <c>VoxeizerToolEditor.ProcessNodes</c> (count = (max - min) / size + 1, id = step + 1).
        /// </summary>
        internal static void EnsureVoxelGrid(Bounds markerBounds)
        {
            var voxeles = UnityEngine.Object.FindObjectOfType<AIVoxelesData>();
            // EnsureCoversHolders runs first and creates this component when missing, so this
            // return covers only a failure there.
            if (voxeles == null) return;
            if (voxeles.VoxelsList == null) voxeles.VoxelsList = new List<NavGraphVoxelSimple>();
            if (voxeles.VoxelsList.Count > 0) return; // the map authored a real voxel set

            Vector3 min = markerBounds.min - GridMargin;
            Vector3 max = markerBounds.max + GridMargin;
            // Example: a 100 m marker span plus 2 x 60 m margin is 220 m, giving ceil(220 / 10) +
            // 1 = 23 cells. Spans over 390 m clamp to 40 cells, and the grid then stops short of
            // max.
            int nx = Mathf.Clamp(Mathf.CeilToInt((max.x - min.x) / CellXZ) + 1, 1, MaxCellsXZ);
            int ny = Mathf.Clamp(Mathf.CeilToInt((max.y - min.y) / CellY) + 1, 1, MaxCellsY);
            int nz = Mathf.Clamp(Mathf.CeilToInt((max.z - min.z) / CellXZ) + 1, 1, MaxCellsXZ);

            voxeles.MinVoxelesValues = min;
            // Takes the cell counts per axis, not world coordinates.
            voxeles.SetMaxValues(new Vector3(nx, ny, nz));

            // Ids run 1..N with x outermost and z innermost: id = x*ny*nz + y*nz + z + 1.
            int step = 1;
            for (int x = 0; x < nx; x++)
                for (int y = 0; y < ny; y++)
                    for (int z = 0; z < nz; z++)
                    {
                        voxeles.VoxelsList.Add(new NavGraphVoxelSimple(
                            min + new Vector3((x + 0.5f) * CellXZ, (y + 0.5f) * CellY, (z + 0.5f) * CellXZ),
                            x, y, z, step++)
                        {
                            HaveNavMesh = true, // bots treat the cells as NavMesh-backed
                            DoorLinks = new List<NavMeshDoorLink>(), // GetAllDoorLinks()/GetClosestDoorLink() dereference it
                        });
                    }
            Plugin.Log.LogDebug(Tag + " AIVoxelesData had no voxels (no baked bot-nav data) — authored an empty " + nx + "×" + ny + "×" + nz
                + " grid (" + voxeles.VoxelsList.Count + " cells of " + CellXZ + "×" + CellY + "×" + CellXZ + " m) from min="
                + min.ToString("F1") + " over the spawn markers' bounds " + markerBounds.min.ToString("F0") + ".." + markerBounds.max.ToString("F0")
                + " + margin " + GridMargin + "; BotVoxelesPersonalData.GetVoxelSafe now resolves for every position instead of indexing a 0×0×0 array");
        }

        /// <summary>
        /// Runs on every GetCorePoint call; it acts only while CorePoints is still null on a hosted
        /// map.
        /// </summary>
        private static void GetCorePointPrefix(AICorePointHolder __instance)
        {
            // Defensive: if the Init prefix didn't run first (ordering), initialize here.
            if (__instance != null && __instance.CorePoints == null && ArenaMapPort.Client.ArenaMapRaid.IsLoaded())
            {
                __instance.CorePoints = new List<AICorePoint>();
                Plugin.Log.LogWarning(Tag + " AICorePointHolder.CorePoints was still null at GetCorePoint — initialized empty (the Init prefix did not run first?)");
            }
        }

        private static void CreatePostfix(BotOwner __result)
        {
            if (!ArenaMapPort.Client.ArenaMapRaid.IsLoaded() || __result == null) return;
            // Bots whose spawn point already resolved a core point keep it.
            if (__result.StartCorePoint != null) return;
            try
            {
                // Reads the core points through the holder that AICoversData references, not
                // through a scene search for AICorePointHolder.
                var covers = UnityEngine.Object.FindObjectOfType<AICoversData>();
                var points = covers != null && covers.AICorePointsHolder != null ? covers.AICorePointsHolder.CorePoints : null;
                if (points == null || points.Count == 0)
                {
                    Plugin.Log.LogWarning(Tag + " '" + __result.name + "' has no StartCorePoint and the map has no core points at all — cover/path code will NRE; the Init prefix should have added one.");
                    return;
                }
                var player = __result.GetPlayer;
                // Without a player, distances are measured from the first point, so that point
                // wins at distance zero.
                Vector3 from = player != null ? player.Transform.position : points[0].Position;
                AICorePoint best = null;
                float bestSq = float.MaxValue;
                foreach (var p in points)
                {
                    if (p == null) continue;
                    float sq = (p.Position - from).sqrMagnitude;
                    // A strict less-than keeps the earlier point on ties; null entries are
                    // skipped.
                    if (sq < bestSq) { bestSq = sq; best = p; }
                }
                __result.StartCorePoint = best;
                Plugin.Log.LogDebug(Tag + " assigned StartCorePoint " + best?.Id + " to '" + __result.name + "' (" + Mathf.Sqrt(bestSq).ToString("F1")
                    + " m away) — its spawn point carried a CorePointId the holder does not know");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " StartCorePoint fallback failed for '" + __result.name + "': " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
