using System;
using ArenaMapPort.Shared;
using EFT.Game.Spawning;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client
{
    internal static class SpawnInfiltrationFixPostfix
    {
        internal static void Postfix(SpawnPointsCollection __result)
        {
            ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
            // Outside an arena raid nothing is touched.
            if (__result == null || map == null)
                return;

            // The map is loaded by the time this fires, so the pre-game hooks apply.
            ArenaSpectators.Prewarm();
            SpawnColliderRepairs.EnsureAllTriggers();
            SpawnPlacementRepairs.Apply(__result);

            // A marker with no Infiltration crashes EmptyInfilFixPatch at
            // countdown end. Open the arena's own gates first, then complete
            // the rest of the table.
            try
            {
                BoothDoorRepairs.OpenAll(__result);
            }
            catch (Exception ex)
            {
                // Nothing is opened on this map then; the raid goes on without it.
                Plugin.Log.LogError($"[RaidFix] opening the spawn gates failed; the gates stay as they are: {ex}");
            }
            // Authored interactables after the gates.
            AuthoredBorderRepairs.Apply();
            // And the authored props.
            BallisticTwinRepairs.Apply();
            BarbedWireRepairs.Apply();
            PhysicsPropRepairs.Apply();

            // The crowd, instantiated after the placement repairs.
            ArenaSpectators.Create();

            int set = 0;
            foreach (var item in __result)
            {
                // Only player spawns lacking an Infiltration get the map's name; authored values
                // are kept.
                if (item is SpawnPoint sp
                    && string.IsNullOrEmpty(sp.Infiltration)
                    && (sp.Categories & ESpawnCategoryMask.Player) != 0)
                {
                    sp.Infiltration = map.InfiltrationName;
                    set++;
                }
            }
            if (set > 0)
                Plugin.Log.LogDebug($"[RaidFix] set Infiltration=\"{map.InfiltrationName}\" on {set} SpawnPointMarker(s) with no Infiltration authored " +
                                    "(prevents SPT.SinglePlayer.Patches.RaidFix.EmptyInfilFixPatch's NRE at raid-start countdown end)");
        }
    }

    /// <summary>
    /// Spawn points can sit inside a compound's SPAWN_BOUND wall. Those barrier
    /// colliders are disabled, and every spawn point that is blocked, floating or
    /// too close to another one is moved to the nearest free spot on the ground.
    /// </summary>
    internal static class SpawnPlacementRepairs
    {
        private const float CapsuleRadius = 0.35f;
        private const float CapsuleHeight = 1.8f;  // full height, for walking room

        /// How far to look for ground and free room.
        private const float MaxSearchRadius = 40f;
        private const float RingStep = 1.5f;
        private const int Directions = 16;
        private const float MinSpacing = 1.2f;

        internal static void Apply(SpawnPointsCollection spawnPoints)
        {
            int mask = PlayerCollisionMask();

            // Barriers go off before any spawn is tested, or every spawn inside a SPAWN_BOUND wall
            // would test as blocked and be moved.
            int disabled = ScanOwnedScenes();
            // Pushes pending transform changes into the physics scene so the capsule and ray
            // queries below see the current state.
            Physics.SyncTransforms();

            var placed = new System.Collections.Generic.List<Vector3>();
            var sb = new System.Text.StringBuilder();

            // Order matters: earlier spawns keep their spot and later ones are pushed at least
            // MinSpacing away from them.
            foreach (var item in spawnPoints)
            {
                if (item is not SpawnPoint sp)
                    continue;

                Vector3 was = sp.Position;
                if (IsValid(was, mask, placed))
                {
                    placed.Add(was);
                    continue;
                }

                // A spawn with no free spot is not added to placed, so later spawns may still land
                // near it.
                if (!TryFindFree(was, mask, placed, out Vector3 found))
                {
                    sb.Append($" '{sp.Name}' {was}: no free spot within {MaxSearchRadius} m, left unchanged;");
                    continue;
                }

                sp.Position = found;
                // Keep the spawn point's marker in the scene at the same place.
                if (spawnPoints._dictionary != null && spawnPoints._dictionary.TryGetValue(item, out SpawnPointMarker marker)
                    && marker != null)
                {
                    marker.transform.position = found;
                }

                placed.Add(found);
                sb.Append($" '{sp.Name}' {was} -> {found} ({Vector3.Distance(was, found):0.0} m);");
            }

            Plugin.Log.LogDebug($"[RaidFix] spawn placement: disabled {disabled} SPAWN_BOUND " +
                                "barrier collider(s);" + (sb.Length > 0 ? sb.ToString() : " all spawn points already free"));
        }

        private static int ScanOwnedScenes()
        {
            int disabled = 0;
            int scenes = UnityEngine.SceneManagement.SceneManager.sceneCount;
            for (int i = 0; i < scenes; i++)
            {
                UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || !ArenaMapRaid.IsOwnedScene(scene.name))
                    continue;

                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // Inactive children are included, so barriers stay off if their object is
                    // activated later.
                    foreach (Collider col in root.GetComponentsInChildren<Collider>(includeInactive: true))
                    {
                        // Only enabled colliders are counted, so a repeat call reports 0.
                        if (col.gameObject.name.StartsWith("SPAWN_BOUND") && col.enabled)
                        {
                            col.enabled = false;
                            disabled++;
                        }
                    }
                }
            }
            return disabled;
        }

        private static bool TryFindFree(Vector3 origin, int mask, System.Collections.Generic.List<Vector3> placed, out Vector3 position)
        {
            // Rings at 1.5, 3.0 … 39 m: 26 rings of 16 probes 22.5° apart, up to 416 probes before
            // giving up.
            for (float ring = RingStep; ring <= MaxSearchRadius; ring += RingStep)
            {
                for (int i = 0; i < Directions; i++)
                {
                    float angle = i * (360f / Directions) * Mathf.Deg2Rad;
                    Vector3 probe = origin + new Vector3(Mathf.Cos(angle) * ring, 0f, Mathf.Sin(angle) * ring);

                    // The ray starts 1.6 m above the probe height and reaches 2.4 m below it, so
                    // ground far above or below the original spot is never used.
                    if (!Physics.Raycast(probe + Vector3.up * 1.6f, Vector3.down, out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore))
                        continue;

                    // Lifted 2 cm so the floor check and capsule start clear of the surface they
                    // stand on.
                    Vector3 feet = hit.point + Vector3.up * 0.02f;
                    if (IsValid(feet, mask, placed))
                    {
                        position = feet;
                        return true;
                    }
                }
            }
            position = origin;
            return false;
        }

        private static bool IsValid(Vector3 feet, int mask, System.Collections.Generic.List<Vector3> placed)
        {
            foreach (Vector3 other in placed)
                if ((other - feet).sqrMagnitude < MinSpacing * MinSpacing)
                    return false;

            // The bottom sphere sits 0.1 m above the feet so the floor itself does not count as a
            // hit; the top reaches 1.8 m.
            Vector3 bottom = feet + Vector3.up * (CapsuleRadius + 0.1f);
            Vector3 top = feet + Vector3.up * (CapsuleHeight - CapsuleRadius);
            if (Physics.CheckCapsule(bottom, top, CapsuleRadius, mask, QueryTriggerInteraction.Ignore))
                return false;

            // And the ground there has to be a floor, not a crevice.
            return Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.down, 1f, mask, QueryTriggerInteraction.Ignore);
        }

        private static int PlayerCollisionMask()
        {
            int playerLayer = LayerMask.NameToLayer("Player");
            if (playerLayer < 0)
                return ~(1 << 2); // everything but Ignore Raycast

            int mask = 0;
            // Collects every layer the Player layer collides with, leaving out Player itself so
            // other players' colliders do not block a spot.
            for (int i = 0; i < 32; i++)
            {
                if (i == playerLayer)
                    continue;
                if (!Physics.GetIgnoreLayerCollision(playerLayer, i))
                    mask |= 1 << i;
            }
            // If Player collides with nothing, fall back to every layer but Ignore Raycast.
            return mask == 0 ? ~(1 << 2) : mask;
        }
    }
}
