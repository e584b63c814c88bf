/*
 * Lets an optional map-overview plugin load this plugin's own map packages from a dynamicmaps
 * folder beside the plugin assembly. DynamicMapsIntegration finds the other plugin's loader types
 * by reflection, checks their signatures and patches two of its loaders with Harmony postfixes.
 * After the loader runs for the Maps folder, the owned packages are loaded as well. After a single
 * definition is parsed, an owned one has its one ground-layer image path rewritten to an absolute
 * file, or it is rejected as null. DynamicMapAssets holds the path rules, and each warning is
 * logged once per key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ArenaMapPort.Client
{
    internal sealed class DynamicMapAssets
    {
        /// <summary>
        /// Each name gives a folder, a definition and an SVG path; for example, Bay5 gives
        /// Root/ArenaMapPort_Bay5/ArenaMapPort_Bay5.jsonc.
        /// </summary>
        internal static readonly string[] Maps = { "Equator", "Bay5", "AirPit", "Bowl" };
        internal readonly string Root;
        /// <summary>
        /// Set while LoadAdditional runs, so a load that reaches back into the patched loader does
        /// not start a second pass.
        /// </summary>
        private bool _loading;
        internal DynamicMapAssets(string pluginDirectory)
        {
            Root = Path.GetFullPath(Path.Combine(pluginDirectory, "dynamicmaps"));
        }
        internal string DirectoryFor(string map)
        {
            return Path.Combine(Root, "ArenaMapPort_" + map);
        }
        internal string DefinitionFor(string map)
        {
            return Path.Combine(DirectoryFor(map), "ArenaMapPort_" + map + ".jsonc");
        }
        internal string ImageFor(string map)
        {
            return Path.Combine(DirectoryFor(map), "Layers", "Ground.svg");
        }
        internal bool OwnsDefinition(string definition)
        {
            foreach (string map in Maps)
            {
                // The comparison is case-insensitive but on the string as given, with no
                // normalisation, so a relative path is not recognised here.
                if (string.Equals(definition, DefinitionFor(map),
                    StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        internal bool NormalizeGroundLayer(string definition, System.Collections.IDictionary layers,
            Func<object, string> read, Action<object, string> write)
        {
            // Exactly one layer is required. Any other count, a null layer, an unresolved image or
            // a missing file returns false, which the definition postfix turns into a rejection.
            if (!OwnsDefinition(definition) || layers == null || layers.Count != 1) return false;
            foreach (object layer in layers.Values)
            {
                if (layer == null) return false;
                string resolved = ResolveImage(definition, read(layer));
                if (resolved == null || !File.Exists(resolved)) return false;
                write(layer, resolved);
            }
            return true;
        }
        internal string ResolveImage(string definition, string image)
        {
            // Only a rooted definition path is considered, and it is normalised to a full path
            // before the comparison.
            if (string.IsNullOrEmpty(definition) || !Path.IsPathRooted(definition))
                return null;
            string full = Path.GetFullPath(definition);
            foreach (string map in Maps)
            {
                // The image must be exactly the package-relative form. For Bay5,
                // Maps/ArenaMapPort_Bay5/Layers/Ground.svg becomes
                // Root/ArenaMapPort_Bay5/Layers/Ground.svg; anything else yields null.
                if (string.Equals(full, DefinitionFor(map), StringComparison.OrdinalIgnoreCase) &&
                    image == "Maps/ArenaMapPort_" + map + "/Layers/Ground.svg") return ImageFor(map);
            }
            return null;
        }

        internal void LoadAdditional(string request, Action<string> load, Action<string> reportMissing)
        {
            // Only the Maps request triggers the extra packages. A package missing its definition
            // or its SVG is reported instead of loaded.
            if (_loading || request != "Maps") return;
            _loading = true;
            try
            {
                foreach (string map in Maps)
                {
                    if (File.Exists(DefinitionFor(map)) && File.Exists(ImageFor(map)))
                        load(DirectoryFor(map));
                    else reportMissing(map);
                }
            }
            finally { _loading = false; }
        }
    }

    internal static class DynamicMapsIntegration
    {
        internal const string PluginGuid = "com.mpstark.dynamicmaps";
        /// <summary>
        /// Keys already warned about; a key can be a path, a map name or a fixed tag such as api.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static DynamicMapAssets _assets;
        private static System.Reflection.MethodInfo _load;
        private static System.Reflection.PropertyInfo _layers, _image;
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Without the other plugin loaded, nothing is looked up or patched.
            if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
            {
                Plugin.Log.LogDebug("[DynamicMaps] Optional mod absent; overview integration inactive.");
                return;
            }
            Type dropdown = AccessTools.TypeByName("DynamicMaps.UI.Controls.MapSelectDropdown");
            Type mapDef = AccessTools.TypeByName("DynamicMaps.Data.MapDef");
            Type layerDef = AccessTools.TypeByName("DynamicMaps.Data.MapLayerDef");
            _load = dropdown?.GetMethod("LoadMapDefsFromPath",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.DeclaredOnly, null, new Type[] { typeof(string) }, null);
            var loader = mapDef?.GetMethod("LoadFromPath",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null,
                new Type[] { typeof(string) }, null);
            _layers = mapDef?.GetProperty("Layers", System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            _image = layerDef?.GetProperty("ImagePath", System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            // Every member the postfixes use is checked up front, including the image setter, so a
            // plugin with different members leaves the integration off.
            if (_load?.ReturnType != typeof(void) ||
                loader == null || loader.ReturnType != mapDef ||
                _layers == null || !typeof(System.Collections.IDictionary).IsAssignableFrom(_layers.PropertyType) ||
                _layers.GetGetMethod() == null ||
                _image?.PropertyType != typeof(string) || _image.GetGetMethod() == null || _image.GetSetMethod() == null)
            {
                WarnOnce("api", "DynamicMaps API differs from verified 1.2.1; optional maps integration skipped.");
                return;
            }
            _assets = new DynamicMapAssets(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location));
            try
            {
                harmony.Patch(loader, postfix: new HarmonyMethod(typeof(DynamicMapsIntegration), nameof(DefinitionPostfix)));
                harmony.Patch(_load, postfix: new HarmonyMethod(typeof(DynamicMapsIntegration), nameof(LoadPostfix)));
                Plugin.Log.LogDebug("[DynamicMaps] Optional owned map loader installed: " + _assets.Root);
            }
            catch (Exception ex)
            {
                // If either patch throws, both postfixes under this Harmony id are removed, so
                // neither is left installed alone.
                harmony.Unpatch(loader, HarmonyPatchType.Postfix, harmony.Id);
                harmony.Unpatch(_load, HarmonyPatchType.Postfix, harmony.Id);
                WarnOnce("install", "Optional map loader unavailable: " + ex.Message);
            }
        }
        private static void LoadPostfix(object __instance, string __0)
        {
            try
            {
                // Each owned package directory is passed to the same loader instance. A failure in
                // one package is warned once under its path, and the other packages still load.
                _assets.LoadAdditional(__0, path =>
                {
                    try { _load.Invoke(__instance, new object[] { path }); }
                    catch (Exception ex)
                    {
                        WarnOnce(path, "Could not load " + path + ": " + ex.GetBaseException().Message);
                    }
                }, map => WarnOnce(map, "Missing owned " + map + " map definition or SVG; package skipped."));
            }
            catch (Exception ex) { WarnOnce("load", "Could not load owned map data: " + ex.GetBaseException().Message); }
        }

        private static void DefinitionPostfix(string __0, ref object __result)
        {
            // Definitions not owned here, and ones that came back null, pass through unchanged.
            if (__result == null || !_assets.OwnsDefinition(__0)) return;
            try
            {
                if (!_assets.NormalizeGroundLayer(__0, _layers.GetValue(__result) as System.Collections.IDictionary,
                    layer => _image.GetValue(layer) as string,
                    (layer, path) => _image.SetValue(layer, path)))
                    throw new InvalidDataException("Expected one owned ground layer with its SVG present.");
            }
            catch (Exception ex)
            {
                // Replaces the parsed result with null, so the caller receives no definition for
                // this path.
                __result = null;
                WarnOnce(__0, "Rejected owned map definition " + __0 + ": " + ex.Message);
            }
        }

        private static void WarnOnce(string key, string message)
        {
            if (Reported.Add(key)) Plugin.Log.LogWarning("[DynamicMaps] " + message);
        }
    }
}
