// Stand-in for the DynamicMaps plugin ("com.mpstark.dynamicmaps"): the map dropdown loads every map
// definition (*.json / *.jsonc) below a folder, one MapDef per file, through MapDef.LoadFromPath.
// The client patches both by name (MapSelectDropdown.LoadMapDefsFromPath(string),
// MapDef.LoadFromPath(string), MapDef.Layers, MapLayerDef.ImagePath).
//
// Definition file format of this stand-in (comments and trailing commas allowed, names case-insensitive):
//   { "displayName": "Bay 5",
//     "layers": { "Ground": { "imagePath": "Maps/ArenaMapPort_Bay5/Layers/Ground.svg" } } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using DynamicMaps.UI.Controls;

namespace DynamicMaps
{
    [BepInPlugin("com.mpstark.dynamicmaps", "DynamicMaps", "1.2.1")]
    public partial class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log { get; private set; }
        /// <summary>The folder holding this plugin's assembly; relative map folders are taken from here.</summary>
        internal static string Folder { get; private set; }

        private void Awake()
        {
            Log = Logger;
            Folder = Path.GetDirectoryName(Path.GetFullPath(Info.Location ?? typeof(Plugin).Assembly.Location));
            // The dropdown loads its maps in Start, i.e. after every plugin's Awake has run.
            var dropdown = new UnityEngine.GameObject("DynamicMaps_MapSelectDropdown");
            UnityEngine.Object.DontDestroyOnLoad(dropdown);
            dropdown.AddComponent<MapSelectDropdown>();
        }
    }
}

namespace DynamicMaps.UI.Controls
{
    using DynamicMaps.Data;

    /// <summary>The list of selectable maps.</summary>
    public partial class MapSelectDropdown : UnityEngine.MonoBehaviour
    {
        private readonly List<MapDef> _mapDefs = new List<MapDef>();

        /// <summary>The loaded definitions, in load order.</summary>
        public IReadOnlyList<MapDef> MapDefs => _mapDefs;

        private void Start()
        {
            LoadMapDefsFromPath("Maps");
        }

        /// <summary>
        /// Adds the definition of every *.json / *.jsonc file below <paramref name="relPath"/> (a
        /// relative path is taken inside the plugin's folder). Files that do not load are skipped.
        /// </summary>
        public void LoadMapDefsFromPath(string relPath)
        {
            string folder = Path.GetFullPath(Path.IsPathRooted(relPath) ? relPath : Path.Combine(Plugin.Folder ?? AppContext.BaseDirectory, relPath));
            if (!Directory.Exists(folder))
            {
                Plugin.Log?.LogWarning("Map definition folder not found: " + folder);
                return;
            }
            var files = Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(folder, "*.jsonc", SearchOption.AllDirectories))
                .OrderBy(f => f, StringComparer.Ordinal);
            foreach (string file in files)
            {
                var mapDef = MapDef.LoadFromPath(file);
                if (mapDef != null) _mapDefs.Add(mapDef);
            }
        }
    }
}

namespace DynamicMaps.Data
{
    public partial class MapDef
    {
        public string DisplayName { get; set; }

        /// <summary>The map's layers by name.</summary>
        public Dictionary<string, MapLayerDef> Layers { get; set; } = new Dictionary<string, MapLayerDef>();

        /// <summary>Reads one definition file; null (and a logged warning) when it cannot be read.</summary>
        public static MapDef LoadFromPath(string absolutePath)
        {
            try
            {
                var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
                using var document = JsonDocument.Parse(File.ReadAllText(absolutePath), options);
                var root = document.RootElement;
                var mapDef = new MapDef { DisplayName = Get(root, "displayName")?.GetString() ?? Path.GetFileNameWithoutExtension(absolutePath) };
                if (Get(root, "layers") is JsonElement layers && layers.ValueKind == JsonValueKind.Object)
                {
                    foreach (var layer in layers.EnumerateObject())
                        mapDef.Layers[layer.Name] = new MapLayerDef { ImagePath = Get(layer.Value, "imagePath")?.GetString() };
                }
                return mapDef;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Could not load map definition " + absolutePath + ": " + e.Message);
                return null;
            }
        }

        private static JsonElement? Get(JsonElement element, string name)
        {
            if (element.ValueKind != JsonValueKind.Object) return null;
            foreach (var property in element.EnumerateObject())
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) return property.Value;
            return null;
        }
    }

    public partial class MapLayerDef
    {
        /// <summary>The layer's image, relative to the plugin's folder or absolute.</summary>
        public string ImagePath { get; set; }
    }
}
