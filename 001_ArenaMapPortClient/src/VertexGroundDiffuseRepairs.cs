/*
 * Scales the diffuse layer tints of ground materials that use Custom/Vert Paint Shader Solid by a
 * multiplier set per map, for every registered map except Equator. CaptureAndApply records each
 * material's three layer colors the first time it sees the material, then applies the current
 * multiplier. A setting change reapplies the multiplier to the loaded map's materials. Unloading a
 * map's scripts scene writes the originals back and forgets that map's materials. Each tint
 * remembers the value last written, so a color changed elsewhere since then is no longer touched.
 */
namespace ArenaMapPort.Client
{
    using System;
    using System.Collections.Generic;
    using ArenaMapPort.Shared;
    using BepInEx.Configuration;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.SceneManagement;

        internal static class VertexGroundDiffuseRepairs
        {
            private const string GroundShader = "Custom/Vert Paint Shader Solid";

            private static readonly string[] LayerColors =
            {
                "_Color0",
                "_Color1",
                "_Color2"
            };

            /// <summary>
            /// Multiplier settings by map key; CaptureAndApply ignores any map missing here, such
            /// as Equator.
            /// </summary>
            private static readonly Dictionary<string, ConfigEntry<float>> Settings = new Dictionary<string, ConfigEntry<float>>();

            /// <summary>
            /// Captured materials per map key; created on first capture and removed at scene
            /// unload, so the next load captures originals again.
            /// </summary>
            private static readonly Dictionary<string, Dictionary<Material, VertexGroundDiffuseRepairs.Entry>> States = new Dictionary<string, Dictionary<Material, VertexGroundDiffuseRepairs.Entry>>();

            private static bool _installed;

            internal static void Install()
            {
                // No map participates until its first live material captures an original tint.
                // A multiplier of 1 leaves the original tints unchanged.
                if (_installed)
                    return;
                _installed = true;
                foreach (ArenaMapDescriptor map in ArenaMapRegistry.All)
                {
                    if (!object.ReferenceEquals(map, ArenaMapRegistry.Equator))
                    {
                        ConfigEntry<float> entry = Plugin.Instance.Settings.Bind<float>("Lighting (" + map.Key + ")", "VertexGroundDiffuseMultiplier", 1f, new ConfigDescription("Diffuse brightness of layered ground materials. 1 preserves the original. Changes only the RGB layer tints of " + "Custom/Vert Paint Shader Solid; leaves reflections, puddles, textures and other shader families unchanged. Live; " + "rebuilding indoor material clones may cause a brief pause. Use small increases for dark outdoor ground.", new AcceptableValueRange<float>(0.5f, 4f)));
                        Settings.Add(map.Key, entry);
                        // The handler captures its own map, so each setting reapplies only that
                        // map.
                        entry.SettingChanged += delegate
                        {
                            Reapply(map);
                        };
                    }
                }
                SceneManager.sceneUnloaded += OnSceneUnloaded;
            }

            internal static void CaptureAndApply(Material material, string shaderName, ArenaMapDescriptor map)
            {
                // Only the ground shader on a map with a setting qualifies; a null material also
                // returns early.
                if (shaderName != "Custom/Vert Paint Shader Solid" || material == null || !Settings.TryGetValue(map.Key, out ConfigEntry<float> setting))
                {
                    return;
                }
                // Materials whose name contains this marker are never captured or scaled.
                if (material.name.IndexOf("(ArenaMapPort Indoor", StringComparison.Ordinal) >= 0)
                {
                    return;
                }
                if (!States.TryGetValue(map.Key, out Dictionary<Material, VertexGroundDiffuseRepairs.Entry> materials))
                {
                    States.Add(map.Key, materials = new Dictionary<Material, VertexGroundDiffuseRepairs.Entry>());
                }
                // A material seen again keeps its first originals, so an already scaled color is
                // never recorded as an original.
                if (materials.ContainsKey(material))
                {
                    return;
                }
                Entry entry = new Entry
                {
                    Material = material
                };
                foreach (string propertyName in LayerColors)
                {
                    int index = material.shader.FindPropertyIndex(propertyName);
                    // A property counts only if the shader declares it with Color type; absent or
                    // differently typed properties are skipped.
                    if (index >= 0 && material.shader.GetPropertyType(index) == ShaderPropertyType.Color)
                    {
                        int id = Shader.PropertyToID(propertyName);
                        Color color = material.GetColor(id);
                        entry.Tints.Add(new Tint
                        {
                            Id = id,
                            Original = color,
                            Last = color
                        });
                    }
                }
                // All three tints are required; a partial material is logged but not registered,
                // so it is never scaled or restored.
                if (entry.Tints.Count != LayerColors.Length)
                {
                    Plugin.Log.LogWarning("[GroundDiffuse] map=" + map.Key + " material='" + material.name + "' missing typed layer colors; left unchanged.");
                    return;
                }
                materials.Add(material, entry);
                Apply(entry, setting.Value);
                Plugin.Log.LogDebug("[GroundDiffuse] map=" + map.Key + " material='" + material.name + "' " + $"captured 3 layer tints, multiplier={setting.Value:0.00}");
            }

            /// <summary>
            /// Returns the number of tints still owned, meaning their live color still equals the
            /// value last written or captured.
            /// </summary>
            private static int Apply(Entry entry, float multiplier)
            {
                // A destroyed Unity material compares equal to null, so it contributes nothing.
                if (entry.Material == null)
                {
                    return 0;
                }
                int owned = 0;
                foreach (Tint tint in entry.Tints)
                {
                    // A tint changed elsewhere is left alone and its Last is kept, so later calls
                    // skip it too.
                    if (!(entry.Material.GetColor(tint.Id) != tint.Last))
                    {
                        // RGB is scaled from the original, never from the current color, and alpha
                        // is kept: an original of (0.4, 0.3, 0.2, 1) at 1.5 becomes (0.6, 0.45,
                        // 0.3, 1).
                        Color color = tint.Original;
                        color.r *= multiplier;
                        color.g *= multiplier;
                        color.b *= multiplier;
                        // SetColor is skipped when nothing would change, but the tint still counts
                        // as owned.
                        if (color != tint.Last)
                        {
                            entry.Material.SetColor(tint.Id, color);
                        }
                        tint.Last = color;
                        owned++;
                    }
                }
                return owned;
            }

            private static void Reapply(ArenaMapDescriptor map)
            {
                // Only the map whose raid is loaded is updated; other maps use the new value at
                // their next capture.
                if (!ArenaMapRaid.IsLoaded() || !object.ReferenceEquals(ArenaMapRaid.CurrentMap, map) || !States.TryGetValue(map.Key, out Dictionary<Material, VertexGroundDiffuseRepairs.Entry> materials))
                {
                    return;
                }
                int applied = 0;
                float multiplier = Settings[map.Key].Value;
                foreach (Entry entry in materials.Values)
                {
                    applied += Apply(entry, multiplier);
                }
                // Once the tints have changed, IndoorFloorSmoothnessRepairs is asked to reclassify
                // the loaded map.
                IndoorFloorSmoothnessRepairs.ReclassifyIfLoaded(map);
                Plugin.Log.LogDebug($"[GroundDiffuse] map={map.Key} multiplier={multiplier:0.00} " + $"applied live to {applied} layer tint(s) in {materials.Count} material(s)");
            }

            private static void OnSceneUnloaded(Scene scene)
            {
                ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
                if (map != null && States.TryGetValue(map.Key, out Dictionary<Material, VertexGroundDiffuseRepairs.Entry> materials))
                {
                    int restored = 0;
                    foreach (Entry entry in materials.Values)
                    {
                        // A multiplier of 1 writes back the exact originals, again only for tints
                        // still owned.
                        restored += Apply(entry, 1f);
                    }
                    // Dropping the state lets the next load of this map capture fresh originals.
                    States.Remove(map.Key);
                    Plugin.Log.LogDebug($"[GroundDiffuse] map={map.Key} released {materials.Count} material(s), " + $"restored {restored} owned layer tint(s)");
                }
            }

            private sealed class Tint
            {
                internal int Id;
                internal Color Original;
                /// <summary>
                /// The value Apply last wrote, or the captured color; it is compared with the live
                /// color to detect outside changes.
                /// </summary>
                internal Color Last;
            }

            private sealed class Entry
            {
                internal Material Material;

                internal readonly List<Tint> Tints = new List<Tint>();
            }
        }
    
}
