using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ArenaMapPort.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// The AI anchors of a map, exported from Arena's bot nav: the core points the bots'
    /// core-point graph is authored from (AICorePointFallback) and the patrol ways bind to
    /// (PatrolWayFallback). One file per map, ai/{map}.ai.json next to the plugin:
    /// <code>
    /// { "schema_version": 1, "map_key": "arena_bowl",
    ///   "core_points": [ { "id": 1, "connection_group_id": 0, "position": [x, y, z] }, ... ] }
    /// </code>
    /// A missing file is no error (the synthetic fallback serves the map); a file that cannot be
    /// used is logged once per map and read as missing.
    /// </summary>
    internal sealed class AiAnchors
    {
        private const string Tag = "[RaidFix]";
        internal const int SchemaVersion = 1;

        /// <summary>One core point: its ids and its position on the walkable floor.</summary>
        internal sealed class CorePoint
        {
            internal int Id;
            internal int ConnectionGroupId;
            internal Vector3 Position;
        }

        internal string MapKey { get; }
        internal List<CorePoint> CorePoints { get; }

        private AiAnchors(string mapKey, List<CorePoint> corePoints)
        {
            MapKey = mapKey;
            CorePoints = corePoints;
        }

        /// <summary>Maps whose unusable file was already reported, so a raid repeat stays quiet.</summary>
        private static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The anchors of the map, or null when the map is null, has no file, or its file is
        /// unusable.
        /// </summary>
        internal static AiAnchors Load(ArenaMapDescriptor map)
        {
            if (map == null) return null;
            string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".";
            string path = Path.Combine(folder, "ai", map.Key + ".ai.json");
            if (!File.Exists(path))
            {
                Plugin.Log.LogDebug($"{Tag} {map.Key}: no ai/{map.Key}.ai.json; the AI core points stay synthetic");
                return null;
            }
            try
            {
                return Parse(File.ReadAllText(path, Encoding.UTF8), map.Key);
            }
            catch (Exception ex)
            {
                if (_warned.Add(map.Key))
                    Plugin.Log.LogWarning($"{Tag} ai/{map.Key}.ai.json is unusable ({ex.GetType().Name}: {ex.Message}); "
                        + "the AI core points stay synthetic");
                return null;
            }
        }

        /// <summary>
        /// Parses an anchor file and refuses a wrong schema, another map's file, a point without
        /// a usable position and a repeated (id, group) pair.
        /// </summary>
        internal static AiAnchors Parse(string json, string expectedKey)
        {
            JObject root;
            try { root = JObject.Parse(json); }
            catch (Exception e) { throw new InvalidDataException("the AI anchor file is not valid JSON: " + e.Message); }
            if (((int?)root["schema_version"] ?? 0) != SchemaVersion)
                throw new InvalidDataException("the AI anchor file's schema is not " + SchemaVersion);
            if ((string)root["map_key"] != expectedKey)
                throw new InvalidDataException("the AI anchor file is for map " + (string)root["map_key"] + ", not " + expectedKey);

            var points = new List<CorePoint>();
            var seen = new HashSet<long>();
            foreach (JToken t in root["core_points"] as JArray ?? new JArray())
            {
                int? id = (int?)t["id"];
                if (id == null || id < 0) throw new InvalidDataException("a core point has no id");
                int group = (int?)t["connection_group_id"] ?? 0;
                var p = t["position"] as JArray;
                if (p == null || p.Count != 3) throw new InvalidDataException("core point " + id + " has no position of three numbers");
                var position = new Vector3((float)p[0], (float)p[1], (float)p[2]);
                if (!Finite(position.x) || !Finite(position.y) || !Finite(position.z))
                    throw new InvalidDataException("core point " + id + " has a position that is not finite");
                // The holder looks points up by (id, group), so a repeat would shadow its twin.
                if (!seen.Add(((long)id.Value << 32) | (uint)group))
                    throw new InvalidDataException("core point " + id + " in group " + group + " is listed twice");
                points.Add(new CorePoint { Id = id.Value, ConnectionGroupId = group, Position = position });
            }
            return new AiAnchors(expectedKey, points);
        }

        private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }
}
