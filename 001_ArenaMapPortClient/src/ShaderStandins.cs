using System;
using System.Collections.Generic;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// AirPit stand-in / fog-sheet handling, and all their config.
    /// </summary>
    internal static class ShaderStandins
    {
        // --- config ------------------------------------------------------------
        private static ConfigEntry<bool> _airPitStandins;
        private static ConfigEntry<bool> _bowlStandins;
        private static ConfigEntry<FogSheetMode> _fogSheetMode;
        private static ConfigEntry<float> _fogSheetOpacity;

        internal static bool AirPitStandinsEnabled => _airPitStandins == null || _airPitStandins.Value;
        internal static bool BowlStandinsEnabled => _bowlStandins == null || _bowlStandins.Value;
        internal static FogSheetMode FogMode => _fogSheetMode == null ? FogSheetMode.StandIn : _fogSheetMode.Value;

        internal static void BindConfig()
        {
            // Plugin.Instance must already be set when this runs, or this line throws.
            var cfgFile = Plugin.Instance.Settings;
            _airPitStandins = cfgFile.Bind("MaterialFixes", "AirPitShaderStandins", true,
                "AirPit only (arena_airpit). Arena's cloth (tarps, signs, fences), mountain-rock and fog-sheet materials use shaders SPT does not ship. " +
                "true = substitute SPT shaders (cloth: p0/Cutout/Bumped Diffuse, rock: MK4/Rock, fog sheet: Unlit/Transparent Colored with a generated soft texture); " +
                "false = leave them on the magenta stand-in. The substitutes are inferred and not verified against Arena's look. The map bundle keeps rebound materials cached: restart EFT after switching this back to false.");
            _bowlStandins = cfgFile.Bind("MaterialFixes", "BowlShaderStandins", true,
                "Bowl only (arena_bowl). The tarp tunnel's Arena shader (p0/Reflective/Bumped Specular_TwoSided, 12 renderers) is not shipped by SPT. " +
                "true = substitute Legacy Shaders/Transparent/Cutout/Bumped Diffuse 2 side (draws both sides; a stand-in not verified against Arena's look); " +
                "false = leave it on the magenta stand-in. The map bundle keeps rebound materials cached: restart EFT after switching this back to false.");
            _fogSheetMode = cfgFile.Bind("MaterialFixes", "AirPitFogSheets", FogSheetMode.StandIn,
                "AirPit only. StandIn = fog-sheet quads use the substitute shader (needs AirPitShaderStandins = true, otherwise they stay magenta). " +
                "Hidden = their renderers are disabled at raid start, whatever AirPitShaderStandins says. Takes effect on the next raid, in both directions, without restarting EFT.");
            _fogSheetOpacity = cfgFile.Bind("MaterialFixes", "AirPitFogSheetOpacity", ShaderStandinPolicy.FogSheetOpacityDefault,
                new ConfigDescription("AirPit only, AirPitFogSheets = StandIn. Multiplies the alpha of the generated fog-sheet texture " +
                    "(peak alpha = colour alpha x authored OpacityIntensity x 2 x this value). 0 = invisible, 4 = four times the default. Live. " +
                    "No effect when EFT's own copy of the fog-sheet shader is loaded (the usual case on 0.16.9.5: the log says 'resolved to EFT's own loaded shader' and the sheets render natively).",
                    new AcceptableValueRange<float>(ShaderStandinPolicy.FogSheetOpacityMin, ShaderStandinPolicy.FogSheetOpacityMax)));
            // The opacity entry is live: a change re-bakes existing fog textures at once, instead
            // of waiting for the next swap.
            _fogSheetOpacity.SettingChanged += (_, __) => RefreshFogTextures();
        }

        // --- shader lookup + substitution --------------------------------------
        private static string FogStandinName => "Hidden/ArenaMapPort/Custom/Billboard_FogSheet_Simple";

        /// <summary>Snapshot of what a stand-in material carried before SwapShaders touched it.</summary>
        internal sealed class Captured
        {
            /// <summary>
            /// Each item keeps the target slot name with the source texture reference, scale and
            /// offset, not a copy of the pixels.
            /// </summary>
            internal readonly List<TextureCopy> Textures = new List<TextureCopy>();
            internal bool IsFogSheet;
            /// <summary>
            /// White and 0.1 are the values used when the source material lacks _Color or
            /// _OpacityIntensity.
            /// </summary>
            internal Color FogColor = Color.white;
            internal float FogOpacityIntensity = 0.1f;
        }

        internal struct TextureCopy { internal string To; internal Texture Texture; internal Vector2 Scale; internal Vector2 Offset; }

        /// <summary>
        /// Reads the source material's texture slots named by
        /// <see cref="ShaderStandinPolicy.FixFor"/>, and for fog sheets their
        /// colour and opacity. <b>Not a copy</b>: the returned record only
        /// remembers where each source slot pointed.
        /// </summary>
        internal static Captured Capture(Material material, string originalName, ArenaMapDescriptor map)
        {
            var captured = new Captured();
            // FixFor gives the per-map, per-shader rule: texture remaps (From to To) read here and
            // float overrides used in ApplyAfterSwap.
            var fix = ShaderStandinPolicy.FixFor(map.Key, originalName);
            for (int i = 0; i < fix.Textures.Length; i++)
            {
                var remap = fix.Textures[i];
                // HasProperty checks the material's current shader, so a slot of the original
                // shader is only found before the swap.
                if (!material.HasProperty(remap.From)) continue;
                var tex = material.GetTexture(remap.From);
                if (tex == null) continue;
                captured.Textures.Add(new TextureCopy { To = remap.To, Texture = tex, Scale = material.GetTextureScale(remap.From), Offset = material.GetTextureOffset(remap.From) });
            }
            // Only an exact match on the original shader name marks a material as a fog sheet.
            if (originalName == "Custom/Billboard_FogSheet_Simple")
            {
                captured.IsFogSheet = true;
                if (material.HasProperty("_Color")) captured.FogColor = material.GetColor("_Color");
                if (material.HasProperty("_OpacityIntensity")) captured.FogOpacityIntensity = material.GetFloat("_OpacityIntensity");
            }
            return captured;
        }

        /// <summary>
        /// Reapplies the captured values after SwapShaders, applies the float
        /// overrides and, for fog sheets, a generated texture.
        /// </summary>
        internal static void ApplyAfterSwap(Material material, Captured captured, string originalName, ArenaMapDescriptor map)
        {
            var fix = ShaderStandinPolicy.FixFor(map.Key, originalName);
            int overridesApplied = 0;
            int texturesApplied = 0;
            // Slots that the new shader lacks are skipped; only applied slots are counted for the
            // log.
            for (int i = 0; i < captured.Textures.Count; i++)
            {
                var copy = captured.Textures[i];
                if (!material.HasProperty(copy.To)) continue;
                material.SetTexture(copy.To, copy.Texture);
                material.SetTextureScale(copy.To, copy.Scale);
                material.SetTextureOffset(copy.To, copy.Offset);
                texturesApplied++;
            }
            // Float values come from the policy, not from the source material, and are set after
            // the textures.
            for (int i = 0; i < fix.Floats.Length; i++)
            {
                if (!material.HasProperty(fix.Floats[i].Name)) continue;
                material.SetFloat(fix.Floats[i].Name, fix.Floats[i].Value);
                overridesApplied++;
            }

            string fogNote = string.Empty;
            // The generated texture goes into _MainTex after the copy loop, so it replaces any
            // texture remapped into _MainTex. Scale one and offset zero make it cover the quad
            // whatever tiling the source used.
            if (captured.IsFogSheet && material.HasProperty("_MainTex"))
            {
                // Creating the entry also registers it in Fog, which makes the material count as a
                // fog sheet for IsFogSheetMaterial from now on.
                var entry = CreateFogEntry(material, captured);
                FillFogTexture(entry, UserOpacity());
                material.SetTexture("_MainTex", entry.Texture);
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
                // The logged peak alpha comes from the same inputs FillFogTexture just used.
                fogNote = $", fog texture colour=({captured.FogColor.r:0.00},{captured.FogColor.g:0.00},{captured.FogColor.b:0.00}) " +
                          $"peak alpha={ShaderStandinPolicy.FogSheetPeakAlpha(captured.FogColor.a, captured.FogOpacityIntensity, UserOpacity()):0.000}";
            }
            Plugin.Log.LogDebug($"[RebindShaders] {map.Key}: '{material.name}' ({originalName}) -> " +
                                $"'{material.shader.name}': {texturesApplied} texture slot(s) copied, {overridesApplied} float override(s){fogNote}");
        }

        // --- fog-sheet hiding ---------------------------------------------------
        /// <summary>
        /// Disables a renderer whose only materials are fog-sheet materials.
        /// Returns false when the map does not hide fog sheets, when a
        /// non-null material is not a fog sheet, or when it has no material.
        /// </summary>
        internal static bool TryHideFogSheet(Renderer renderer, ArenaMapDescriptor map)
        {
            // The policy decides from the map key and mode; on any other map or mode the renderer
            // is left untouched.
            if (!ShaderStandinPolicy.HidesFogSheets(map.Key, FogMode)) return false;
            var mats = renderer.sharedMaterials;
            bool any = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (mat == null) continue;
                // A single non-fog material stops hiding, so mixed renderers stay visible; null
                // slots are ignored. Example: [fog, null] is hidden, [fog, rock] returns false,
                // and [null] or [] return false through 'any'.
                if (!IsFogSheetMaterial(mat)) return false;
                any = true;
            }
            if (!any) return false;
            // A renderer that is already disabled still returns true but is not counted again, so
            // the counter only counts renderers this method turned off.
            if (renderer.enabled)
            {
                renderer.enabled = false;
                _hiddenThisRaid++;
            }
            return true;
        }

        private static int _hiddenThisRaid;

        /// <summary>
        /// A fog-sheet material: it carries a fog-sheet shader, or it has a
        /// generated fog-sheet texture.
        /// </summary>
        private static bool IsFogSheetMaterial(Material material)
        {
            return (material.shader != null && ShaderStandinPolicy.IsFogSheetShaderName(material.shader.name, "Hidden/ArenaMapPort/")) ||
                   Fog.ContainsKey(material.GetInstanceID());
        }

        // --- generated fog-sheet textures ---------------------------------------
        // Keyed by material instance ID.
        private static readonly Dictionary<int, FogEntry> Fog = new Dictionary<int, FogEntry>();

        private sealed class FogEntry
        {
            internal Material Material;
            internal Texture2D Texture;
            internal Color Color;
            internal float OpacityIntensity;
        }

        private static float UserOpacity()
        {
            // 1 means no scaling while the entry is unbound.
            return _fogSheetOpacity == null ? 1f : _fogSheetOpacity.Value;
        }

        private static FogEntry CreateFogEntry(Material material, Captured captured)
        {
            // The texture is RGBA32 without mipmaps, and Clamp keeps the edges from wrapping.
            // DontUnloadUnusedAsset stops Unity's unused-asset unloading from freeing it, so its
            // lifetime is owned here: PurgeDeadFog destroys it.
            var texture = new Texture2D(ShaderStandinPolicy.FogTextureSize, ShaderStandinPolicy.FogTextureSize, TextureFormat.RGBA32, false, false)
            {
                name = "ArenaMapPort_FogSheet_" + material.name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var entry = new FogEntry { Material = material, Texture = texture, Color = captured.FogColor, OpacityIntensity = captured.FogOpacityIntensity };
            // The indexer overwrites any earlier entry for the same material instead of throwing.
            Fog[material.GetInstanceID()] = entry;
            return entry;
        }

        private static void FillFogTexture(FogEntry entry, float userOpacity)
        {
            float peak = ShaderStandinPolicy.FogSheetPeakAlpha(entry.Color.a, entry.OpacityIntensity, userOpacity);
            var pixels = ShaderStandinPolicy.BuildFogSheetPixels(ShaderStandinPolicy.FogTextureSize, entry.Color.r, entry.Color.g, entry.Color.b, peak);
            // The raw data must match size x size x 4 bytes for RGBA32. Apply uploads without
            // mipmaps and keeps the texture readable, so later refreshes can reload it.
            entry.Texture.LoadRawTextureData(pixels);
            entry.Texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        /// <summary>
        /// Re-bakes every living fog-sheet texture at the current setting.
        /// </summary>
        private static void RefreshFogTextures()
        {
            // Purging first avoids re-baking textures whose material has already been destroyed.
            PurgeDeadFog();
            float userOpacity = UserOpacity();
            foreach (var entry in Fog.Values) FillFogTexture(entry, userOpacity);
            Plugin.Log.LogDebug($"[RebindShaders] fog-sheet opacity {userOpacity:0.00}: {Fog.Count} generated texture(s) refreshed");
        }

        /// <summary>
        /// Drops entries whose material or texture is gone, destroying any
        /// texture that is still alive.
        /// </summary>
        private static void PurgeDeadFog()
        {
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws. The list is allocated only when a dead entry exists.
            List<int> dead = null;
            foreach (var kv in Fog)
            {
                // Unity's overloaded == treats destroyed objects as null, so this also catches
                // materials unloaded with their scene.
                if (kv.Value.Material != null && kv.Value.Texture != null) continue;
                (dead ?? (dead = new List<int>())).Add(kv.Key);
            }
            if (dead == null) return;
            for (int i = 0; i < dead.Count; i++)
            {
                var entry = Fog[dead[i]];
                Fog.Remove(dead[i]);
                // The texture can outlive its material; it is destroyed here because nothing else
                // unloads it.
                if (entry.Texture != null) UnityEngine.Object.Destroy(entry.Texture);
            }
        }

        /// <summary>
        /// Raid-start reset: the hidden counter, and dead fog-sheet entries.
        /// </summary>
        internal static void ResetRaid()
        {
            // After this, HiddenFogSheetRenderers counts only the current raid.
            _hiddenThisRaid = 0;
            PurgeDeadFog();
        }

        /// <summary>Number of renderers hidden by <see cref="FogSheetMode.Hidden"/> this raid.</summary>
        internal static int HiddenFogSheetRenderers => _hiddenThisRaid;
    }
}
