// Stand-in for the game's assembly (Assembly-CSharp): EFT.Game.Spawning, the scene's spawn point
// markers, the spawn points built from them, and the spawn system that picks bot spawn points.
// Only the members the ArenaMapPort client calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EFT.Game.Spawning
{
    [Flags]
    public enum ESpawnCategoryMask { None = 0, Player = 1, Bot = 2, Group = 16 }

    [Flags]
    public enum EPlayerSideMask { None = 0, All = 7 }

    public partial interface ISpawnPoint
    {
        string Name { get; }
        Vector3 Position { get; set; }
        EPlayerSideMask Sides { get; }
        ESpawnCategoryMask Categories { get; }
        float DelayToCanSpawnSec { get; }
        float NextBornTime { get; set; }
    }

    public partial class SpawnPoint : ISpawnPoint
    {
        public string Name { get; set; }
        public Vector3 Position { get; set; }
        public EPlayerSideMask Sides { get; set; } = EPlayerSideMask.All;
        public ESpawnCategoryMask Categories { get; set; }
        public string Infiltration;
        public float DelayToCanSpawnSec { get; set; } = 4f;
        public float NextBornTime { get; set; }
    }

    /// <summary>A marker placed in the scene; it carries one spawn point and its trigger collider.</summary>
    public partial class SpawnPointMarker : MonoBehaviour
    {
        public SpawnPoint SpawnPoint;
        public Collider _collider;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (_collider == null) _collider = GetComponent<Collider>();
            if (SpawnPoint != null) SpawnPoint.Position = transform.position;
        }
    }

    /// <summary>The raid's spawn points, built from the markers of the loaded scenes.</summary>
    public partial class SpawnPointsCollection : IEnumerable<ISpawnPoint>
    {
        public Dictionary<ISpawnPoint, SpawnPointMarker> _dictionary = new Dictionary<ISpawnPoint, SpawnPointMarker>();
        private readonly List<ISpawnPoint> _points = new List<ISpawnPoint>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SpawnPointsCollection CreateFromScene()
        {
            var collection = new SpawnPointsCollection();
            foreach (var marker in UnityEngine.Object.FindObjectsOfType<SpawnPointMarker>())
            {
                if (marker == null || marker.SpawnPoint == null) continue;
                marker.SpawnPoint.Position = marker.transform.position;
                collection._points.Add(marker.SpawnPoint);
                collection._dictionary[marker.SpawnPoint] = marker;
            }
            return collection;
        }

        public IEnumerator<ISpawnPoint> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial interface ISpawnSystem
    {
        bool IsValidSpawn(ISpawnPoint point, BotCreationData data, float time);
    }

    /// <summary>Picks spawn points: a point is valid once its born delay has passed.</summary>
    public partial class SpawnSystem : ISpawnSystem
    {
        public bool IsValidSpawn(ISpawnPoint point, BotCreationData data, float time)
            => point != null && time >= point.NextBornTime && (point.Categories & ESpawnCategoryMask.Bot) != 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ISpawnPoint> SelectAISpawnPoints(BotCreationData profileData, BotZone zone, int maxCount, float time)
        {
            var result = new List<ISpawnPoint>();
            if (zone?.SpawnPoints == null) return result;
            foreach (var point in zone.SpawnPoints)
            {
                if (result.Count >= maxCount) break;
                if (IsValidSpawn(point, profileData, time)) result.Add(point);
            }
            return result;
        }
    }
}
