/*
 * Lets players tune automatic exposure and tonemapping per arena map by adjusting a Prism image
 * effect's fields around its own shader upload. Bind creates the per-map config entries, and
 * Install patches the effect's render and upload methods with Harmony. For the owned camera
 * component, each render opens a pooled RenderScope. Just before the upload, the native fields are
 * replaced by adjusted values, and they are put back right after it, so the effect's serialized
 * state is left as it was found. When the render ends, global tone keywords are re-synced, and a
 * diagnostic snapshot may be kept. A ConfigurationManager drawer edits the raw tone vectors on a
 * cubic slider with an exact number box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using HarmonyLib;
using Prism;
using Prism.Utils;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Static hook set, shared across all maps; the only per-map state lives in Configs, and the
    /// rest tracks the one owned component and its open render scopes.
    /// </summary>
    internal static class HdrImageTuning
    {
        /// <summary>
        /// Original keeps the component's own tone state, Off turns tonemapping off, and the three
        /// explicit profiles pick a native tonemap type and preset.
        /// </summary>
        internal enum ToneProfile { Original, Filmic, RomB, ACES, Off }

        /// <summary>
        /// Bundles one map's config entries; Bind fills it, and Adjust and the curve drawer read
        /// it, passing each entry through EquatorProfiles first.
        /// </summary>
        private sealed class Settings
        {
            /// <summary>
            /// Exposure stops, the limit scale and the adaptation speed multiplier, each checked
            /// again against its range in Adjust before use.
            /// </summary>
            internal ConfigEntry<float> Compensation, Range, Speed;
            internal ConfigEntry<ToneProfile> Tone;
            internal ConfigEntry<bool> CustomCurve;
            /// <summary>
            /// Raw primary and secondary tone vectors, used only when CustomCurve is on and an
            /// explicit profile is chosen.
            /// </summary>
            internal ConfigEntry<Vector3> Curve, SecondaryCurve;
        }
        /// <summary>
        /// ConfigurationManager reads these fields by name through reflection, so the field names
        /// must stay as they are.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public Action<ConfigEntryBase> CustomDrawer;
            /// <summary>
            /// Marks the entry as advanced, so it shows only when advanced settings are displayed.
            /// </summary>
            public bool? IsAdvanced = true;
        }

        // ConfigurationManager draws every compact coefficient as a centre-zero cubic
        // axis plus the saved native single-precision value. The axis control owns no
        // state: it renders the clamped current value and normalises successful input
        // modifications back into the linked configuration entry. Motion is finer
        // around zero for small native coefficients; direct entry remains exact.
        private sealed class CurveDrawer
        {
            /// <summary>
            /// Map key for the Configs lookup, the section this drawer serves (null for the root
            /// drawer) and a prefix that makes each text box's control name unique.
            /// </summary>
            private readonly string _map, _section, _controlPrefix;
            private readonly bool _secondary;
            /// <summary>
            /// Used only by the root drawer: one child drawer per config section, so the typed text
            /// of different sections never mixes.
            /// </summary>
            private readonly Dictionary<string, CurveDrawer> _sectionDrawers = new Dictionary<string, CurveDrawer>();
            /// <summary>
            /// Text held for each axis box, kept between frames so half-typed or invalid input
            /// survives until focus leaves the box.
            /// </summary>
            private readonly string[] _text = new string[3];
            /// <summary>
            /// The vector seen on the last draw, used to spot changes made from outside, such as
            /// Reset or the preset button, that must refresh the text.
            /// </summary>
            private Vector3 _observed;
            private bool _initialized;

            /// <summary>
            /// A control prefix of section or map, then Primary or Secondary, gives each of the six
            /// boxes per section a distinct name for the focus checks.
            /// </summary>
            internal CurveDrawer(string map, bool secondary, string section = null)
            { _map = map; _secondary = secondary; _section = section; _controlPrefix = "ArenaMapPort.Tone." + (section ?? map) + (secondary ? ".Secondary." : ".Primary."); }

            internal void Draw(ConfigEntryBase entry)
            {
                // Entries that are not a Vector3, or maps that were never bound, are not drawn at
                // all.
                ConfigEntry<Vector3> curve = entry as ConfigEntry<Vector3>; Settings config;
                if (curve == null || !Configs.TryGetValue(_map, out config)) return;
                // The root drawer passed to Bind forwards each call to a child keyed by the
                // entry's own section, so one delegate can serve several sections.
                if (_section == null)
                {
                    string section = entry.Definition.Section; CurveDrawer drawer;
                    if (!_sectionDrawers.TryGetValue(section, out drawer)) _sectionDrawers[section] = drawer = new CurveDrawer(_map, _secondary, section);
                    drawer.Draw(entry); return;
                }
                // The profile, switch and both vectors are looked up for the drawn section, so the
                // status line and preset button agree with the vector being edited.
                ConfigEntry<ToneProfile> tone = EquatorProfiles.ForSection(config.Tone, _section);
                ConfigEntry<bool> custom = EquatorProfiles.ForSection(config.CustomCurve, _section);
                ConfigEntry<Vector3> primary = EquatorProfiles.ForSection(config.Curve, _section), secondary = EquatorProfiles.ForSection(config.SecondaryCurve, _section);
                Vector3 value = curve.Value;
                // An axis's text is rebuilt only on the first draw or when its value changed
                // outside this drawer, so in-progress typing is not overwritten every frame.
                for (int axis = 0; axis < 3; axis++) if (!_initialized || !value[axis].Equals(_observed[axis])) _text[axis] = Number(value[axis]);
                _initialized = true;
                GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
                try
                {
                    // Each axis returns its possibly edited value. Slider and text edits land in
                    // the local copy first.
                    for (int axis = 0; axis < 3; axis++) value[axis] = DrawAxis(axis, value[axis]);
                    // The entry is written only on a real change, so plain redraws do not raise
                    // SettingChanged and ask for a new sample every frame.
                    if (!value.Equals(curve.Value)) curve.Value = value;
                    // The stored value is recorded so the next frame's check at the top does not
                    // treat this drawer's own write as an outside change.
                    _observed = value;
                    bool explicitProfile = IsExplicitProfile(tone.Value);
                    // Only the primary vector shows the preset button, since one click sets both
                    // vectors.
                    if (!_secondary)
                    {
                        // The button is disabled unless Filmic, RomB or ACES is chosen. The
                        // previous enabled state is restored in finally so later controls are not
                        // affected.
                        bool enabled = GUI.enabled; GUI.enabled = enabled && explicitProfile;
                        try
                        {
                            string name = explicitProfile ? tone.Value.ToString() : "selected profile";
                            if (GUILayout.Button(new GUIContent("Use " + name + " preset",
                                "Replace BOTH saved vectors with this profile's native preset and enable TonemapCustomCurve. The standard Reset button resets only this vector to this map's config default.")))
                            {
                                // SetTonePreset fills a scratch Values, and its curve pair then
                                // overwrites both entries and turns on the custom switch. Clearing
                                // focus lets the text boxes show the new numbers, because an
                                // unfocused valid box is rebuilt from the changed value.
                                Values preset = new Values(); SetTonePreset(ref preset, tone.Value);
                                primary.Value = preset.Curve; secondary.Value = preset.SecondaryCurve; custom.Value = true; GUI.FocusControl(null);
                            }
                        }
                        finally { GUI.enabled = enabled; }
                    }
                    // The status line mirrors the rule in Adjust: the vectors apply only with an
                    // explicit profile and the custom switch on.
                    GUILayout.Label(!explicitProfile ? "Inactive: select Filmic, RomB or ACES." : custom.Value ? "Custom curve active." : "Inactive: enable TonemapCustomCurve.");
                }
                finally { GUILayout.EndVertical(); }
            }

            /// <summary>
            /// Draws one axis as a centred cubic slider plus a text box and returns the axis value
            /// after any edit from either control.
            /// </summary>
            private float DrawAxis(int axis, float value)
            {
                GUILayout.BeginHorizontal();
                try
                {
                    // The labels X, Y and Z come from adding the axis index to the character 'X'.
                    char label = (char)('X' + axis);
                    GUILayout.Label(new GUIContent(label.ToString(), "Raw native coefficient, -16 to 16. Slider movement is finer near zero; the number box accepts exact values. Meanings depend on the selected profile."), GUILayout.Width(18f));
                    // NaN and infinity are shown as 0, and other values are clamped to the ±16
                    // that the slider covers. The saved value itself is left alone.
                    float clamped = Finite(value) ? Mathf.Clamp(value, -16f, 16f) : 0f;
                    // The cube root of value/16 gives the slider position. For example, 2 becomes
                    // 0.125, whose cube root is 0.5, and -16 becomes -1.
                    float inputPosition = (float)(Math.Sign(clamped) * Math.Pow(Math.Abs(clamped) / 16.0, 1.0 / 3.0));
                    // GUI.changed is saved and cleared so that only this slider's change is
                    // detected, then OR-ed back so callers still see earlier changes in the frame.
                    bool previousChange = GUI.changed;
                    GUI.changed = false;
                    float input = GUILayout.HorizontalSlider(inputPosition, -1f, 1f, GUILayout.ExpandWidth(true));
                    bool completed = GUI.changed;
                    GUI.changed |= previousChange;
                    // A moved slider maps back by cubing. Position 0.5 gives 16 × 0.125 = 2, and
                    // 0.25 gives 0.25, so motion near zero is finer. The text is refreshed to
                    // match.
                    if (completed && !input.Equals(inputPosition)) { value = Mathf.Clamp(16f * input * input * input, -16f, 16f); _text[axis] = Number(value); }

                    string controlName = _controlPrefix + axis;
                    Color previous = GUI.color;
                    // Text that does not parse as a coefficient in range tints the box red while
                    // it is drawn. The colour is restored in finally.
                    if (!TryCoefficient(_text[axis], out _)) GUI.color = new Color(1f, 0.55f, 0.55f, previous.a);
                    GUI.SetNextControlName(controlName);
                    string text;
                    try { text = GUILayout.TextField(_text[axis], GUILayout.Width(85f)); }
                    finally { GUI.color = previous; }
                    if (text != _text[axis])
                    {
                        _text[axis] = text;
                        // Typed text always replaces the held text, but the value changes only
                        // when the text parses within ±16. Otherwise the last good value stays.
                        if (TryCoefficient(text, out float parsed)) value = parsed;
                    }
                    // Once focus leaves an invalid box, its text falls back to the current value,
                    // so a rejected entry does not linger.
                    if (GUI.GetNameOfFocusedControl() != controlName && !TryCoefficient(_text[axis], out _)) _text[axis] = Number(value);
                }
                finally { GUILayout.EndHorizontal(); }
                return value;
            }

            /// <summary>
            /// G7 with the invariant culture gives a round-trippable float that uses a dot as the
            /// decimal point.
            /// </summary>
            private static string Number(float value) { return value.ToString("G7", CultureInfo.InvariantCulture); }
            /// <summary>
            /// The invariant culture is tried first and then the current one. NumberStyles.Float
            /// allows no thousands separator, so "1,5" fails the first parse and can then be read
            /// as 1.5 in a comma-decimal culture. The result must be finite and within [-16, 16].
            /// </summary>
            private static bool TryCoefficient(string text, out float value)
            {
                return (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                        float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) &&
                       Finite(value) && value >= -16f && value <= 16f;
            }
        }
        /// <summary>
        /// Per-map settings keyed by map key. Bind fills it at install, and every hook ignores maps
        /// that have no entry.
        /// </summary>
        private static readonly Dictionary<string,Settings> Configs = new Dictionary<string,Settings>();
        /// <summary>
        /// The one PrismEffects component currently owned, with its camera. Release clears both,
        /// and RebindCurrent sets them again.
        /// </summary>
        private static PrismEffects _effect;
        private static Camera _camera;
        /// <summary>
        /// The innermost render scope still open. Scopes link through Parent, so nested renders
        /// form a stack.
        /// </summary>
        private static RenderScope _active;
        private static DiagnosticSample _last;
        /// <summary>
        /// _sampleRequested starts true so the first upload after start-up is sampled. Settings
        /// changes, Release and LogDiagnostics set it again.
        /// </summary>
        private static bool _installed, _failureLogged, _hasLast, _sampleRequested = true;
        /// <summary>
        /// The next unscaled time when a periodic diagnostic sample is taken even without a
        /// request.
        /// </summary>
        private static float _nextSampleTime;

        // These are Prism's own native image-property IDs, not decorative custom names.
        private static readonly string[] ToneKeywords = { "PRISM_FILMIC_TONEMAP", "PRISM_ROMB_TONEMAP", "PRISM_ACES_TONEMAP" };
        /// <summary>
        /// Shader property IDs, read back from the effect's materials only to confirm which values
        /// were uploaded.
        /// </summary>
        private static readonly int GreyProperty = Shader.PropertyToID("_ExposureMiddleGrey"),
                                     LowerProperty = Shader.PropertyToID("_ExposureLowerLimit"),
                                     UpperProperty = Shader.PropertyToID("_ExposureUpperLimit"),
                                     SpeedProperty = Shader.PropertyToID("_ExposureSpeed"),
                                     CurveProperty = Shader.PropertyToID("_ToneParams"),
                                     SecondaryProperty = Shader.PropertyToID("_SecondaryToneParams");

        /// <summary>
        /// Binds configuration for every registered map, then patches render and upload with
        /// prefix, postfix and finalizer. Harmony runs finalizers whether or not the original
        /// throws.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // Repeated calls after a successful install do nothing.
            if (_installed) return;
            // Bind first so a member/signature inspection failure still leaves the
            // configuration entries in place.
            foreach (ArenaMapDescriptor map in ArenaMapRegistry.All) Bind(map);
            // Both targets are looked up by exact parameter list. A failed verification returns
            // early and leaves _installed false.
            MethodInfo render = AccessTools.Method(typeof(PrismEffects), "OnRenderImageInternal", new[] { typeof(RenderTexture), typeof(RenderTexture) });
            MethodInfo upload = AccessTools.Method(typeof(PrismEffects), "UpdateShaderValues", Type.EmptyTypes);
            if (!HarmonyPatches.Verify(render, typeof(PrismEffects), "OnRenderImageInternal") ||
                !HarmonyPatches.Verify(upload, typeof(PrismEffects), "UpdateShaderValues")) return;
            // The hooks assume instance methods that return void, because __instance and a plain
            // postfix depend on that shape.
            if (render.ReturnType != typeof(void) || upload.ReturnType != typeof(void) ||
                render.IsStatic || upload.IsStatic)
            {
                Plugin.Log.LogError("[HDR] unexpected native render/upload signature; image tuning disabled");
                return;
            }
            harmony.Patch(render,
                prefix: new HarmonyMethod(typeof(HdrImageTuning), nameof(BeforeRender)),
                postfix: new HarmonyMethod(typeof(HdrImageTuning), nameof(AfterRender)),
                finalizer: new HarmonyMethod(typeof(HdrImageTuning), nameof(FinalizeRender)));
            harmony.Patch(upload,
                prefix: new HarmonyMethod(typeof(HdrImageTuning), nameof(BeforeUpload)),
                postfix: new HarmonyMethod(typeof(HdrImageTuning), nameof(AfterUpload)),
                finalizer: new HarmonyMethod(typeof(HdrImageTuning), nameof(FinalizeUpload)));
            // Set only after both patches are applied, and BeforeRender checks it, so a half
            // install never starts adjusting.
            _installed = true;
            Plugin.Log.LogDebug("[HDR] per-map exposure/tone controls installed after native environment overwrite; Equator defaults to custom Filmic, Bay5, AirPit and Bowl preserve native tone");
        }

        /// <summary>
        /// Creates a map's seven tuning entries in its own Lighting section, runs the one-time
        /// Equator default migration and links every entry to a sample request.
        /// </summary>
        private static void Bind(ArenaMapDescriptor map)
        {
            string section = "Lighting (" + map.Key + ")";
            ConfigFile config = Plugin.Instance.Settings;
            // Equator differs only in its defaults: the Filmic profile with the custom switch and
            // custom vectors on. The other maps default to Original, with RomB's preset vectors
            // stored.
            bool equator = map.Key == ArenaMapRegistry.Equator.Key;
            Configs[map.Key] = new Settings
            {
                Compensation = config.Bind(section, "ExposureCompensationEV", 0f,
                    new ConfigDescription("Target brightness relative to native automatic exposure, in stops. +1 doubles the live middle-grey target; -1 halves it. 0 preserves native indoor/outdoor adaptation. Does not enable exposure. Live.",
                        new AcceptableValueRange<float>(-4f, 4f))),
                Range = config.Bind(section, "ExposureRangeMultiplier", 1f,
                    new ConfigDescription("Scale both native exposure limits about zero. 1 preserves the camera range; lower values reduce the limits, higher values increase them. Native intervals spanning zero retain a positive upper limit. Does not enable exposure. Live.",
                        new AcceptableValueRange<float>(0.25f, 2f))),
                Speed = config.Bind(section, "ExposureSpeedMultiplier", 1f,
                    new ConfigDescription("Multiply the live native exposure adaptation speed. 1 preserves indoor/outdoor behavior; higher values adapt faster. Does not enable exposure. Live.",
                        new AcceptableValueRange<float>(0.1f, 4f))),
                Tone = config.Bind(section, "TonemapProfile", equator ? ToneProfile.Filmic : ToneProfile.Original,
                    "Original preserves native tonemapping and its current parameters. Filmic, RomB and ACES enable that native profile, using its native preset unless TonemapCustomCurve is on. Equator defaults to the accepted custom Filmic curve; Bay5, AirPit and Bowl keep Original. Off disables tonemapping. Live."),
                CustomCurve = config.Bind(section, "TonemapCustomCurve", equator,
                    new ConfigDescription("Use the two advanced raw native parameter vectors. Requires an explicit Filmic, RomB or ACES profile; Original and Off ignore them. Invalid or out-of-range vectors fall back to that profile. Live.",
                        null, new ConfigurationManagerAttributes())),
                Curve = config.Bind(section, "TonemapCurve", equator ? new Vector3(7f, .35f, .7f) : new Vector3(-1f, 2.72f, .15f),
                    new ConfigDescription("Raw Prism toneValues (x, y, z); meanings depend on the selected native shader profile. Sliders cover [-16,16] with finer movement near zero; number boxes allow exact values. Used only with TonemapCustomCurve and an explicit profile. Use the preset button to copy both native vectors and enable custom tuning. Live.",
                        null, new ConfigurationManagerAttributes { CustomDrawer = new CurveDrawer(map.Key, false).Draw })),
                SecondaryCurve = config.Bind(section, "TonemapSecondaryCurve", equator ? new Vector3(-.02f, .18f, 0f) : Vector3.zero,
                    new ConfigDescription("Raw Prism secondaryToneValues (x, y, z); meanings depend on the selected native shader profile. Sliders cover [-16,16] with finer movement near zero; number boxes allow exact values. Used only with TonemapCustomCurve and an explicit profile. Live.",
                        null, new ConfigurationManagerAttributes { CustomDrawer = new CurveDrawer(map.Key, true).Draw }))
            };
            Settings values = Configs[map.Key];
            if (equator)
            {
                // A hidden revision counter, so the migration below runs at most once for each
                // config file.
                ConfigEntry<int> migration = config.Bind(section, "HdrDefaultsRevision", 0,
                    new ConfigDescription("Internal — once-only Equator tonemap default migration. Leave it alone.",
                        null, BrowsableAttribute.No));
                if (migration.Value < 1)
                {
                    // Untouched means the saved tuple still equals the non-Equator defaults:
                    // Original, custom off, RomB's preset vector and a zero secondary vector.
                    bool untouched = values.Tone.Value == ToneProfile.Original &&
                                     !values.CustomCurve.Value &&
                                     values.Curve.Value.Equals(new Vector3(-1f, 2.72f, .15f)) &&
                                     values.SecondaryCurve.Value.Equals(Vector3.zero);
                    // The neutral-tone tuple is an atomic candidate unit: record the
                    // migration with that candidate rather than preserving partial or
                    // invalid earlier state.
                    bool moved = untouched;
                    if (moved)
                    {
                        // All four tone entries are re-seeded together from their Equator
                        // defaults, so a mix of old and new values never appears.
                        values.Tone.Value = (ToneProfile)values.Tone.DefaultValue;
                        values.CustomCurve.Value = (bool)values.CustomCurve.DefaultValue;
                        values.Curve.Value = (Vector3)values.Curve.DefaultValue;
                        values.SecondaryCurve.Value = (Vector3)values.SecondaryCurve.DefaultValue;
                    }
                    // The revision is recorded even when nothing moved, so tone settings the user
                    // changed are never checked again.
                    migration.Value = 1;
                    Plugin.Log.LogDebug("[HDR] " + map.Key + ": config re-seeded to HDR defaults revision 1 " +
                        string.Format("(complete neutral tone tuple moved={0}; profile={1}, custom={2})",
                            moved, values.Tone.Value, values.CustomCurve.Value));
                }
            }
            // Any live change to these entries asks for a fresh diagnostic sample on the next
            // upload.
            EquatorProfiles.Subscribe(values.Compensation, RequestSample);
            EquatorProfiles.Subscribe(values.Range, RequestSample);
            EquatorProfiles.Subscribe(values.Speed, RequestSample);
            EquatorProfiles.Subscribe(values.Tone, RequestSample);
            EquatorProfiles.Subscribe(values.CustomCurve, RequestSample);
            EquatorProfiles.Subscribe(values.Curve, RequestSample);
            EquatorProfiles.Subscribe(values.SecondaryCurve, RequestSample);
        }

        /// <summary>
        /// Event handler for the subscriptions above. It only raises the flag, and AfterUpload does
        /// the work.
        /// </summary>
        private static void RequestSample(object sender, EventArgs args) { _sampleRequested = true; }

        // Any rebind clears the prior owner and evaluates the exact current component.
        internal static void OnCameraChanged() { Release(); RebindCurrent(); }

        /// <summary>
        /// Owns the PrismEffects found on the current game camera, but only when a configured map
        /// is active. Otherwise both fields stay as Release left them.
        /// </summary>
        private static void RebindCurrent()
        {
            ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
            if (map == null || !Configs.ContainsKey(map.Key) || !CameraManager.Exist) return;
            _camera = CameraManager.Instance.Camera;
            // GetComponent returns the first PrismEffects on the camera object, which may not be
            // the instance being rendered. BeforeRender checks this afterwards.
            if (_camera != null) _effect = _camera.GetComponent<PrismEffects>();
        }

        /// <summary>
        /// Closes any open scopes, then drops ownership and the last sample, so the next render
        /// starts fresh and samples at once.
        /// </summary>
        internal static void Release()
        {
            // Normally zero. If a native body throws, the Harmony finalizer has already
            // restored fields, finished the transaction and stepped to its parent. Drain
            // any remaining chain defensively before dropping current native ownership.
            for (int step = 0; _active != null && step < 64; step++)
            {
                // FinishRender normally pops the scope. If it was already finished, it does not,
                // and the scope is stepped past by hand so the loop keeps moving.
                RenderScope scope = _active;
                FinishRender(scope);
                if (ReferenceEquals(_active, scope))
                {
                    Plugin.Log.LogDebug("[HDR] release stepped past an already-finished render scope");
                    _active = scope.Parent;
                }
            }
            // A chain still left after 64 steps is dropped whole, so a cycle in Parent links
            // cannot hang the release.
            if (_active != null)
            {
                Plugin.Log.LogWarning("[HDR] render scope chain did not drain within 64 steps (cycle or overlong chain); dropping the rest");
                _active = null;
            }
            _effect = null; _camera = null; _last = default(DiagnosticSample); _hasLast = false;
            _sampleRequested = true;
        }

        /// <summary>
        /// Render prefix. It opens a scope only for the owning component of the active game camera
        /// on a configured map while a main player exists. Otherwise __state stays null, and every
        /// later hook does nothing.
        /// </summary>
        private static void BeforeRender(PrismEffects __instance, out RenderScope __state)
        {
            __state = null;
            try
            {
                // No adjustment happens outside a live raid with a main player, or before install.
                if (!_installed || !CameraManager.Exist || !Singleton<GameWorld>.Instantiated || Singleton<GameWorld>.Instance.MainPlayer == null) return;
                ArenaMapDescriptor map = ArenaMapRaid.CurrentMap; Camera rendering = CameraManager.Instance.Camera;
                // Child Prism instances and components that take exposure from a master effect are
                // skipped, as are components on other objects, so only one component is adjusted.
                if (map == null || !Configs.ContainsKey(map.Key) || rendering == null ||
                    rendering.cameraType != CameraType.Game || !rendering.isActiveAndEnabled ||
                    __instance == null || !__instance.isActiveAndEnabled || __instance.isChildPrism ||
                    // Publish only the exact native component owner on the rendering camera.
                    __instance.m_MasterEffectExposure != null ||
                    __instance.gameObject != rendering.gameObject) return;
                // A change of camera or component releases the old ownership and owns again, which
                // also closes any scopes still open.
                if (_camera != rendering || _effect != __instance) OnCameraChanged();
                // If rebinding chose a different PrismEffects on the same camera, this render is
                // left alone.
                if (!ReferenceEquals(_effect, __instance)) return;
                // Scopes are reused from the pool, so every flag and value is reset here before
                // use.
                __state = ScopePool.Count > 0 ? ScopePool.Pop() : new RenderScope();
                // Parent records the enclosing open scope, so nested renders can restore correctly
                // and close in order.
                __state.Effect = __instance; __state.Parent = _active; __state.Map = map.Key;
                __state.Frame = Time.frameCount;
                __state.Native = default(Values); __state.Adjusted = default(Values);
                __state.Staged = __state.FieldsActive = __state.ToneChanged = __state.Uploaded = false;
                __state.Finished = __state.InvalidInput = __state.InPool = false;
                // This scope becomes the innermost one. BeforeUpload uses it to recognise the
                // matching upload.
                _active = __state;
            }
            catch (Exception e) { ReportFailure(e); }
        }

        /// <summary>
        /// Upload prefix. For the innermost open, unstaged scope of this same component, it saves
        /// the native fields, works out the adjusted ones and writes only the differences, so the
        /// native upload sends the adjusted values.
        /// </summary>
        private static void BeforeUpload(PrismEffects __instance, out RenderScope __state)
        {
            __state = null;
            RenderScope scope = _active;
            // Staged lets a scope adjust only once. Any later upload in the same render runs with
            // native values.
            if (scope == null || scope.Finished || scope.Staged || !ReferenceEquals(scope.Effect, __instance)) return;
            try
            {
                scope.Native = Values.Read(__instance);
                // InvalidInput records whether any setting or native value was rejected and
                // replaced by a fallback.
                scope.Adjusted = Adjust(scope.Native, Configs[scope.Map], out scope.InvalidInput);
                scope.Staged = true;
                scope.ToneChanged = scope.Native.Tonemap != scope.Adjusted.Tonemap || scope.Native.Type != scope.Adjusted.Type;
                // FieldsActive is set before the write, so a failed or partial write can still be
                // undone by RestoreFields.
                scope.FieldsActive = true;
                // __state is handed back only after staging, so the upload postfix and finalizer
                // restore only scopes this prefix changed.
                __state = scope;
                WriteChanged(__instance, scope.Native, scope.Adjusted);
            }
            catch (Exception e) { RestoreFields(scope); ReportFailure(e); }
        }

        /// <summary>
        /// Works out adjusted values from a native snapshot. Exposure changes apply only if the
        /// component already uses exposure, and tone handling follows the chosen profile. Each
        /// rejected input sets invalid and keeps the native or fallback value.
        /// </summary>
        private static Values Adjust(Values value, Settings config, out bool invalid)
        {
            invalid = false;
            // Each multiplier is checked against its range again, so a bad stored value falls back
            // to neutral: 0 stops, or a factor of 1.
            float ev = Setting(EquatorProfiles.Value(config.Compensation), -4f, 4f, 0f, ref invalid);
            float range = Setting(EquatorProfiles.Value(config.Range), .25f, 2f, 1f, ref invalid);
            float speed = Setting(EquatorProfiles.Value(config.Speed), .1f, 4f, 1f, ref invalid);
            if (value.Exposure)
            {
                if (ev != 0f)
                {
                    // Native exposureMiddleGrey is a positive scalar, not a composite
                    // exposure value; exposure time physically scales it geometrically.
                    // Never pass a negative/NaN target to Mathf.Log.
                    if (Finite(value.Grey) && value.Grey >= 0f)
                    {
                        // Middle grey scales by 2^ev. For example, 0.18 at +1 gives 0.36, and at
                        // +4 it gives 2.88. The result is capped at 64, and the product is worked
                        // in double precision.
                        value.Grey = (float)Math.Min(64.0, (double)value.Grey * Math.Pow(2.0, ev));
                    }
                    else invalid = true;
                }
                if (speed != 1f)
                {
                    // Speed is multiplied and capped at 128. A negative or non-finite native speed
                    // is left alone and marked invalid.
                    if (Finite(value.Speed) && value.Speed >= 0f) value.Speed = (float)Math.Min(128.0, (double)value.Speed * speed);
                    else invalid = true;
                }
                if (range != 1f)
                {
                    // A malformed native interval is not an acceptable denominator.
                    if (Finite(value.Lower) && Finite(value.Upper) && value.Lower < value.Upper)
                    {
                        // Both limits scale about zero and are clamped to ±32. For example, [-2,
                        // 3] at 0.5 becomes [-1, 1.5].
                        float lower = (float)Math.Max(-32.0, Math.Min(32.0, (double)value.Lower * range));
                        float upper = (float)Math.Max(-32.0, Math.Min(32.0, (double)value.Upper * range));
                        // An underflowed restriction (for example zero about zero) is
                        // alternatively rejected so the valid native EV range survives.
                        if (lower < upper) { value.Lower = lower; value.Upper = upper; }
                        else invalid = true;
                    }
                    else invalid = true;
                }
            }
            ToneProfile selected = EquatorProfiles.Value(config.Tone);
            // An enum value outside the declared range counts as Original and is marked invalid.
            if (selected < ToneProfile.Original || selected > ToneProfile.Off) { invalid = true; selected = ToneProfile.Original; }
            // Original leaves the native tone fields untouched. Off changes only the on/off
            // switch.
            if (selected == ToneProfile.Original) return value;
            if (selected == ToneProfile.Off) { value.Tonemap = false; return value; }
            // An explicit profile switches tonemapping on and first loads that profile's native
            // preset, so a rejected custom curve falls back to the preset.
            value.Tonemap = true; SetTonePreset(ref value, selected);
            if (EquatorProfiles.Value(config.CustomCurve))
            {
                // Both custom vectors must be finite and within ±16. Otherwise neither is used, so
                // the primary and secondary vectors never mix.
                if (ValidVector(EquatorProfiles.Value(config.Curve)) && ValidVector(EquatorProfiles.Value(config.SecondaryCurve)))
                { value.Curve = EquatorProfiles.Value(config.Curve); value.SecondaryCurve = EquatorProfiles.Value(config.SecondaryCurve); }
                else invalid = true;
            }
            return value;
        }

        /// <summary>
        /// True only for the profiles that map to a native tonemap type, the same set the drawer
        /// needs before its button and status apply.
        /// </summary>
        private static bool IsExplicitProfile(ToneProfile tone) { return tone == ToneProfile.Filmic || tone == ToneProfile.RomB || tone == ToneProfile.ACES; }
        /// <summary>
        /// Sets the native tonemap type and its two preset vectors. Any profile other than Filmic
        /// or ACES takes the RomB branch.
        /// </summary>
        private static void SetTonePreset(ref Values value, ToneProfile tone)
        {
            switch (tone)
            {
                case ToneProfile.Filmic: value.Type = TonemapType.Filmic; value.Curve = new Vector3(6.2f, .5f, 1.7f); value.SecondaryCurve = new Vector3(.004f, .06f, 0f); break;
                case ToneProfile.ACES: value.Type = TonemapType.ACES; value.Curve = new Vector3(2.51f, .03f, 2.43f); value.SecondaryCurve = new Vector3(.59f, .14f, 0f); break;
                default: value.Type = TonemapType.RomB; value.Curve = new Vector3(-1f, 2.72f, .15f); value.SecondaryCurve = Vector3.zero; break;
            }
        }

        /// <summary>
        /// Writes only the fields that differ between the two snapshots. float.Equals treats NaN as
        /// equal to NaN, so a NaN field that has not changed is not rewritten.
        /// </summary>
        private static void WriteChanged(PrismEffects effect, Values from, Values to)
        {
            if (!from.Grey.Equals(to.Grey)) effect.exposureMiddleGrey = to.Grey;
            if (!from.Lower.Equals(to.Lower)) effect.exposureLowerLimit = to.Lower;
            if (!from.Upper.Equals(to.Upper)) effect.exposureUpperLimit = to.Upper;
            if (!from.Speed.Equals(to.Speed)) effect.exposureSpeed = to.Speed;
            if (from.Tonemap != to.Tonemap) effect.useTonemap = to.Tonemap;
            if (from.Type != to.Type) effect.tonemapType = to.Type;
            if (!from.Curve.Equals(to.Curve)) effect.toneValues = to.Curve;
            if (!from.SecondaryCurve.Equals(to.SecondaryCurve)) effect.secondaryToneValues = to.SecondaryCurve;
        }
        /// <summary>
        /// Upload postfix. When developer options are on and a sample is due, it reads back what
        /// the materials received, then always restores the native fields in finally.
        /// </summary>
        private static void AfterUpload(RenderScope __state)
        {
            if (__state == null) return;
            try
            {
                // Samples are taken on request, or else at most once every half second of unscaled
                // time.
                if (DeveloperOptions.Enabled && (_sampleRequested || Time.unscaledTime >= _nextSampleTime))
                {
                    PrismEffects e = __state.Effect;
                    // Needs both materials: the speed value is read from the second material, and
                    // every other value from the first.
                    if (e != null && e.m_Material != null && e.m_Material2 != null)
                    {
                        __state.UploadedGrey = e.m_Material.GetFloat(GreyProperty);
                        __state.UploadedLower = e.m_Material.GetFloat(LowerProperty);
                        __state.UploadedUpper = e.m_Material.GetFloat(UpperProperty);
                        __state.UploadedSpeed = e.m_Material2.GetFloat(SpeedProperty);
                        __state.UploadedCurve = e.m_Material.GetVector(CurveProperty);
                        __state.UploadedSecondary = e.m_Material.GetVector(SecondaryProperty);
                        __state.UploadedToneMask = ReadToneMask(e.m_Material);
                        // Clearing the request and moving the deadline forward limits how often
                        // samples are taken until the next settings change.
                        __state.Uploaded = true; _sampleRequested = false; _nextSampleTime = Time.unscaledTime + .5f;
                    }
                }
            }
            catch (Exception e) { ReportFailure(e); }
            finally { RestoreFields(__state); }
        }
        /// <summary>
        /// The upload finalizer runs even when the native upload throws. It restores fields and
        /// passes the exception on unchanged.
        /// </summary>
        private static Exception FinalizeUpload(Exception __exception, RenderScope __state)
        { RestoreFields(__state); return __exception; }

        /// <summary>
        /// Puts native values back only where the component still holds this scope's adjusted
        /// value. The FieldsActive flag lets the postfix, the finalizer and FinishRender call it
        /// more than once safely.
        /// </summary>
        private static void RestoreFields(RenderScope scope)
        {
            if (scope == null || !scope.FieldsActive) return;
            scope.FieldsActive = false;
            PrismEffects e = scope.Effect;
            // A component already destroyed leaves nothing to restore. The flag is cleared first
            // either way.
            if (e == null) return; Values current = Values.Read(e), restored = current;
            // A synchronous nested render can legitimately replace a native field in
            // the meantime. Restore only fields that still hold the adjusted value.
            if (current.Grey.Equals(scope.Adjusted.Grey)) restored.Grey = scope.Native.Grey;
            // For example, if a nested render set Lower to something other than this scope's
            // adjusted Lower, that newer value is kept.
            if (current.Lower.Equals(scope.Adjusted.Lower)) restored.Lower = scope.Native.Lower;
            if (current.Upper.Equals(scope.Adjusted.Upper)) restored.Upper = scope.Native.Upper;
            if (current.Speed.Equals(scope.Adjusted.Speed)) restored.Speed = scope.Native.Speed;
            if (current.Tonemap == scope.Adjusted.Tonemap) restored.Tonemap = scope.Native.Tonemap;
            if (current.Type == scope.Adjusted.Type) restored.Type = scope.Native.Type;
            if (current.Curve.Equals(scope.Adjusted.Curve)) restored.Curve = scope.Native.Curve;
            if (current.SecondaryCurve.Equals(scope.Adjusted.SecondaryCurve)) restored.SecondaryCurve = scope.Native.SecondaryCurve;
            // Diffing current against restored writes only the fields that really revert.
            WriteChanged(e, current, restored);
        }

        /// <summary>
        /// The render postfix runs only on normal return. The finalizer below covers both outcomes
        /// and also returns the scope to the pool.
        /// </summary>
        private static void AfterRender(RenderScope __state) { FinishRender(__state); }
        private static Exception FinalizeRender(Exception __exception, RenderScope __state)
        { FinishRender(__state); RecycleTransaction(__state); return __exception; }
        /// <summary>
        /// Closes a scope once. It restores any remaining fields, re-syncs the global tonemap
        /// keywords if this scope changed tone, keeps a diagnostic sample for the owned component,
        /// and pops the scope if it is innermost.
        /// </summary>
        private static void FinishRender(RenderScope scope)
        {
            if (scope == null || scope.Finished) return;
            scope.Finished = true;
            try
            {
                RestoreFields(scope);
                // Preserve upstream applicability instead of repainting every map's
                // keyword Boolean. If the exact native upload returned early, only
                // numeric/material fields above are restored and no unverified write occurs.
                Values visible = scope.Parent != null && scope.Parent.Staged && !scope.Parent.Finished ? scope.Parent.Adjusted : scope.Native;
                if (scope.Staged && scope.ToneChanged)
                    for (int i = 0; i < ToneKeywords.Length; i++)
                        if (visible.Tonemap && (int)visible.Type == i) Shader.EnableKeyword(ToneKeywords[i]); else Shader.DisableKeyword(ToneKeywords[i]);
                // Samples are kept only from an upload that was read back, on the component still
                // owned.
                if (scope.Uploaded && ReferenceEquals(scope.Effect, _effect))
                {
                    scope.ExpectedGlobalToneMask = ExpectedToneMask(visible);
                    scope.ObservedGlobalToneMask = ReadToneMask();
                    _last = new DiagnosticSample(scope);
                    _hasLast = true;
                }
            }
            catch (Exception e) { ReportFailure(e); }
            finally { if (ReferenceEquals(_active, scope)) _active = scope.Parent; }
        }

        /// <summary>
        /// Developer-only dump of ownership, the component's current fields, live keyword masks and
        /// the last completed sample. It also asks for a fresh sample at the next upload.
        /// </summary>
        internal static void LogDiagnostics()
        {
            if (!DeveloperOptions.Enabled) return;
            _sampleRequested = true;
            try
            {
                Camera camera = CameraManager.Exist ? CameraManager.Instance.Camera : null;
                // Reads the camera's component directly rather than _effect, so the logged state
                // is correct even when nothing is owned.
                PrismEffects effect = camera != null ? camera.GetComponent<PrismEffects>() : null;
                Plugin.Log.LogDebug(string.Format(
                    "[HDR] map={0} installed={1} camera={2} owned={3} activeTransaction={4}",
                    ArenaMapRaid.CurrentMap != null ? ArenaMapRaid.CurrentMap.Key : "outside-port",
                    _installed, camera != null ? camera.name : "none", _effect != null, _active != null));
                if (effect != null)
                {
                    Values current = Values.Read(effect);
                    Plugin.Log.LogDebug("[HDR] current component fields: exposure " + current.ExposureText +
                        "; tone " + current.ToneText + string.Format(
                        "; child={0} exposureMaster={1}", effect.isChildPrism, effect.m_MasterEffectExposure != null));
                }
                Plugin.Log.LogDebug("[HDR] observed tone keyword masks (Filmic=1 RomB=2 ACES=4): globalNow=" + ReadToneMask() +
                    " materialNow=" + (effect != null && effect.m_Material != null ? ReadToneMask(effect.m_Material) : -1));
                DiagnosticSample sample = _last;
                // A sample taken from a different component than the one now on the camera is not
                // reported.
                if (!_hasLast || !ReferenceEquals(sample.Effect, effect))
                { Plugin.Log.LogDebug("[HDR] no owned completed shader upload sample"); return; }
                Plugin.Log.LogDebug(string.Format(
                    "[HDR] sample map={0} frame={1} age={2} guardedInput={3}: native exposure {4}; applied exposure {5}",
                    sample.Map, sample.Frame, Time.frameCount - sample.Frame, sample.InvalidInput,
                    sample.Native.ExposureText, sample.Adjusted.ExposureText));
                Plugin.Log.LogDebug("[HDR] native tone " + sample.Native.ToneText + "; applied tone " + sample.Adjusted.ToneText);
                Plugin.Log.LogDebug(string.Format(
                    "[HDR] uploaded material: exposureUsed={0} grey={1:0.######} range=[{2:0.####},{3:0.####}] speed={4:0.####}; toneUsed={5} curve={6} secondary={7}; toneMaskExpected={8} observed={9}; afterRenderGlobalExpected={10} observed={11}; fieldTransactionActive={12} renderTransactionClosed={13}",
                    sample.Adjusted.Exposure, sample.UploadedGrey, sample.UploadedLower, sample.UploadedUpper, sample.UploadedSpeed,
                    sample.Adjusted.Tonemap, VectorText(sample.UploadedCurve), VectorText(sample.UploadedSecondary),
                    ExpectedToneMask(sample.Adjusted), sample.UploadedToneMask,
                    sample.ExpectedGlobalToneMask, sample.ObservedGlobalToneMask, sample.FieldsActive, sample.Finished));
            }
            catch (Exception e) { ReportFailure(e); }
        }

        /// <summary>
        /// Snapshot of the Prism fields this code reads or writes. Because it is a struct, each
        /// copy is separate, so native, adjusted and restored states never share storage.
        /// </summary>
        private struct Values
        {
            internal float Grey, Lower, Upper, Speed;
            internal bool Exposure, Tonemap;
            internal TonemapType Type;
            internal Vector3 Curve, SecondaryCurve;
            internal static Values Read(PrismEffects effect)
            {
                return new Values { Grey = effect.exposureMiddleGrey, Lower = effect.exposureLowerLimit, Upper = effect.exposureUpperLimit,
                    Speed = effect.exposureSpeed, Exposure = effect.useExposure, Tonemap = effect.useTonemap, Type = effect.tonemapType,
                    Curve = effect.toneValues, SecondaryCurve = effect.secondaryToneValues };
            }
            internal string ExposureText
            { get { return string.Format("on={0} grey={1:0.######} range=[{2:0.####},{3:0.####}] speed={4:0.####}", Exposure, Grey, Lower, Upper, Speed); } }
            internal string ToneText
            { get { return string.Format("on={0} type={1} curve={2} secondary={3}", Tonemap, Type, VectorText(Curve), VectorText(SecondaryCurve)); } }
        }
        /// <summary>
        /// Per-render state, pooled and reused. It holds the saved and adjusted snapshots,
        /// lifecycle flags and read-back upload values, and links to its enclosing scope through
        /// Parent.
        /// </summary>
        private sealed class RenderScope
        {
            internal PrismEffects Effect;
            internal RenderScope Parent;
            internal string Map;
            internal Values Native, Adjusted;
            /// <summary>
            /// Staged means the upload was adjusted, FieldsActive means native fields still await
            /// restoring, Finished means the scope is closed and InPool guards against a double
            /// push.
            /// </summary>
            internal bool Staged, FieldsActive, ToneChanged, Uploaded, Finished, InvalidInput, InPool;
            internal int Frame;
            internal int UploadedToneMask;
            internal int ExpectedGlobalToneMask;
            internal int ObservedGlobalToneMask;
            internal float UploadedGrey, UploadedLower, UploadedUpper, UploadedSpeed;
            internal Vector3 UploadedCurve, UploadedSecondary;
        }
        /// <summary>
        /// Copy of a finished scope taken by value, so it stays valid after the scope object goes
        /// back to the pool and is reused.
        /// </summary>
        private struct DiagnosticSample
        {
            internal PrismEffects Effect;
            internal string Map;
            internal Values Native, Adjusted;
            internal bool InvalidInput, FieldsActive, Finished;
            internal int Frame, UploadedToneMask, ExpectedGlobalToneMask, ObservedGlobalToneMask;
            internal float UploadedGrey, UploadedLower, UploadedUpper, UploadedSpeed;
            internal Vector3 UploadedCurve, UploadedSecondary;
            internal DiagnosticSample(RenderScope scope)
            {
                Effect = scope.Effect; Map = scope.Map; Native = scope.Native; Adjusted = scope.Adjusted;
                InvalidInput = scope.InvalidInput; FieldsActive = scope.FieldsActive; Finished = scope.Finished;
                Frame = scope.Frame; UploadedToneMask = scope.UploadedToneMask; ExpectedGlobalToneMask = scope.ExpectedGlobalToneMask;
                ObservedGlobalToneMask = scope.ObservedGlobalToneMask; UploadedGrey = scope.UploadedGrey;
                UploadedLower = scope.UploadedLower; UploadedUpper = scope.UploadedUpper; UploadedSpeed = scope.UploadedSpeed;
                UploadedCurve = scope.UploadedCurve; UploadedSecondary = scope.UploadedSecondary;
            }
        }
        /// <summary>
        /// Returns the value when it is finite and within [min, max]. Otherwise it flags invalid
        /// and returns the fallback: for example, an EV of 5 becomes 0.
        /// </summary>
        private static float Setting(float value, float min, float max, float fallback, ref bool invalid)
        { if (!Finite(value) || value < min || value > max) { invalid = true; return fallback; } return value; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Bit i stands for ToneKeywords[i]. For example, tonemapping on with type index 2 gives 4,
        /// and tonemapping off or an unknown type gives 0.
        /// </summary>
        private static int ExpectedToneMask(Values values)
        {
            return values.Tonemap && (int)values.Type >= 0 && (int)values.Type < ToneKeywords.Length ? 1 << (int)values.Type : 0;
        }
        /// <summary>
        /// With no material, the global shader keyword state is read. With one, that material's own
        /// keywords are read, using the same bit order.
        /// </summary>
        private static int ReadToneMask(Material material = null)
        {
            int mask = 0;
            for (int i = 0; i < ToneKeywords.Length; i++)
                if (material != null ? material.IsKeywordEnabled(ToneKeywords[i]) : Shader.IsKeywordEnabled(ToneKeywords[i])) mask |= 1 << i;
            return mask;
        }
        /// <summary>
        /// Same ±16 finite bound the drawer enforces, checked again at use because stored config
        /// values may have been edited by hand.
        /// </summary>
        private static bool ValidVector(Vector3 value)
        { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Mathf.Abs(value.x) <= 16f && Mathf.Abs(value.y) <= 16f && Mathf.Abs(value.z) <= 16f; }
        private static string VectorText(Vector3 value)
        { return string.Format("({0:0.######},{1:0.######},{2:0.######})", value.x, value.y, value.z); }
        /// <summary>
        /// Only the first hook failure is logged, so a failure every frame cannot flood the log.
        /// Later failures are ignored silently.
        /// </summary>
        private static void ReportFailure(Exception error)
        { if (!_failureLogged) { _failureLogged = true; Plugin.Log.LogError("[HDR] image tuning hook failed (further hook error logging suppressed): " + error); } }
        /// <summary>
        /// Clears the references so pooled scopes do not keep components or chains alive. InPool
        /// prevents the same scope being pushed twice.
        /// </summary>
        private static void RecycleTransaction(RenderScope scope)
        { if (scope != null && !scope.InPool) { scope.InPool = true; scope.Effect = null; scope.Parent = null; scope.Map = null; ScopePool.Push(scope); } }
        /// <summary>
        /// Pool of spare scopes. BeforeRender pops from it, and FinalizeRender pushes back.
        /// </summary>
        private static readonly Stack<RenderScope> ScopePool = new Stack<RenderScope>();
    }
}
