using System;
using System.Collections.Generic;
using EFT;
using UnityEngine;
using UnityEngine.AI;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Gives every bot zone of a hosted port map that has no patrol way one, so BotGroup.AddPoints
    /// has points to build its patrols over. With the map's AI anchors the hubs are the authored
    /// core points nearest the zone, each bound to its core point; without them the hubs are the
    /// zone's own spawn markers (or the zone itself), bound to the synthetic id-0 core point.
    /// Each hub gets up to four sub points around it on the nav mesh; a sub point the nav mesh
    /// cannot hold is left out, so every point a patrol walks to is reachable.
    /// Zones that already carry a patrol way are never touched.
    /// </summary>
    internal static class PatrolWayFallback
    {
        private const string Tag = "[RaidFix]";
        internal const string WayName = "PatrolWay(ArenaFallback)";

        /// <summary>Hubs per created way.</summary>
        private const int MaxHubs = 8;
        /// <summary>How far a hub may be moved down onto the nav mesh.</summary>
        private const float HubSnap = 2f;
        /// <summary>Sub points lie this far from their hub, on the four compass directions.</summary>
        private const float SubRadius = 2f;
        private const float SubSnap = 1f;

        private static readonly Vector3[] SubDirections =
        {
            new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, -1f), new Vector3(-1f, 0f, 0f),
        };

        internal static void EnsurePatrolWays(BotZone[] botZones, AiAnchors anchorsOrNull, out int ways, out int subPoints)
        {
            ways = 0;
            subPoints = 0;
            if (botZones == null) return;
            int kept = 0;
            foreach (BotZone zone in botZones)
            {
                if (zone == null) continue;
                if (HasWay(zone)) { kept++; continue; }
                var hubs = HubsFor(zone, anchorsOrNull);
                if (hubs.Count == 0) continue;

                var wayObject = new GameObject(WayName);
                wayObject.transform.SetParent(zone.transform, false);
                var way = wayObject.AddComponent<PatrolWay>();
                way.Points = new List<PatrolPoint>();
                for (int i = 0; i < hubs.Count; i++)
                {
                    PatrolPoint hub = NewPoint("PatrolPoint(ArenaFallback) " + i, Snap(hubs[i].Position, HubSnap), wayObject.transform);
                    hub.CorePointId = hubs[i].CorePointId;
                    hub.SubPoints = new List<PatrolPoint>();
                    foreach (Vector3 direction in SubDirections)
                    {
                        Vector3 wanted = hub.transform.position + direction * SubRadius;
                        // A sub point off the nav mesh would fail the way's reachability check.
                        if (!NavMesh.SamplePosition(wanted, out NavMeshHit hit, SubSnap, NavMesh.AllAreas)) continue;
                        PatrolPoint sub = NewPoint("SubPoint " + hub.SubPoints.Count, hit.position, hub.transform);
                        sub.CorePointId = hub.CorePointId;
                        sub.SubPoints = new List<PatrolPoint>();
                        hub.SubPoints.Add(sub);
                        subPoints++;
                    }
                    way.Points.Add(hub);
                }
                zone.PatrolWays = new[] { way };
                ways++;
            }
            if (ways > 0 && anchorsOrNull == null)
                Plugin.Log.LogDebug($"{Tag} {ways} bot zone(s) had no patrol way: created synthetic ways over their spawn markers "
                    + $"({subPoints} sub point(s), bound to core point {AICorePointFallback.FallbackId}); {kept} zone(s) kept their own");
        }

        private static bool HasWay(BotZone zone)
        {
            if (zone.PatrolWays == null) return false;
            foreach (PatrolWay way in zone.PatrolWays)
                if (way != null) return true;
            return false;
        }

        private struct Hub
        {
            internal Vector3 Position;
            internal int CorePointId;
        }

        /// <summary>
        /// The anchors' core points nearest the zone (closest first), or the zone's spawn markers,
        /// or the zone's own position; at most MaxHubs.
        /// </summary>
        private static List<Hub> HubsFor(BotZone zone, AiAnchors anchors)
        {
            var hubs = new List<Hub>();
            Vector3 origin = zone.transform.position;
            if (anchors != null && anchors.CorePoints.Count > 0)
            {
                var corePoints = new List<AiAnchors.CorePoint>(anchors.CorePoints);
                // Stable on ties, so equal distances keep the file's order.
                var order = new List<int>();
                for (int i = 0; i < corePoints.Count; i++) order.Add(i);
                order.Sort((a, b) =>
                {
                    int c = (corePoints[a].Position - origin).sqrMagnitude.CompareTo((corePoints[b].Position - origin).sqrMagnitude);
                    return c != 0 ? c : a.CompareTo(b);
                });
                for (int i = 0; i < order.Count && hubs.Count < MaxHubs; i++)
                    hubs.Add(new Hub { Position = corePoints[order[i]].Position, CorePointId = corePoints[order[i]].Id });
                return hubs;
            }
            if (zone.SpawnPointMarkers != null)
                foreach (var marker in zone.SpawnPointMarkers)
                {
                    if (marker == null) continue;
                    hubs.Add(new Hub { Position = marker.transform.position, CorePointId = AICorePointFallback.FallbackId });
                    if (hubs.Count >= MaxHubs) break;
                }
            if (hubs.Count == 0)
                hubs.Add(new Hub { Position = origin, CorePointId = AICorePointFallback.FallbackId });
            return hubs;
        }

        private static Vector3 Snap(Vector3 position, float reach)
        {
            return NavMesh.SamplePosition(position, out NavMeshHit hit, reach, NavMesh.AllAreas) ? hit.position : position;
        }

        private static PatrolPoint NewPoint(string name, Vector3 position, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go.AddComponent<PatrolPoint>();
        }
    }
}
