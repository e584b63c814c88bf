/*
 * Switches the shoebox room model of the Meta XR Audio plugin to match the listener's acoustic
 * room. Install binds the per-map switches and the tuning entries; ReadTuning dereferences those
 * entries, so Install must run before Tick reaches Apply. Each Tick call checks the owning audio
 * state and a chain of readiness guards. It then asks RoomShotAcousticsModel.NeedsApply whether
 * the room ID, the tuning version or an audio reset calls for work. Apply has the model classify
 * the room into a RoomShotPreset and writes it through MetaPlugin onto one room component, saving
 * the global acoustic model first. Revert, Stop and Fail share the static fields and hand the
 * saved model and the plugin's default room back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using Comfort.Common;
using ArenaMapPort.Shared;
using EFT;
using Audio.SpatialSystem;
using Meta.XR.Acoustics;

namespace ArenaMapPort.Client
{
    // RoomShotAcoustics: per-room reverb for the port's shots.
    //
    // The acoustic room the listener stands in selects a shoebox room for the
    // Meta XR Audio plugin's global acoustic model; outdoors the shipped model
    // stays. Off, a failure or a new audio stream hands the saved model back.
    internal static class RoomShotAcoustics
    {
        /// <summary>
        /// Prefix of every log line written here, so these lines can be filtered together.
        /// </summary>
        internal const string Tag = "[ShotAcoustics]";

        /// <summary>
        /// Binds one on/off entry per registered map under an "Audio (map key)" section, then the
        /// three class groups and the dimension cap under LabSection. Each tuning entry bumps the
        /// tuning version when it changes, and a Unity audio configuration change sets the reset
        /// flag.
        /// </summary>
        internal static void Install()
        {
            // Enabled is keyed by map.Key, and both IsOn and Tick look state keys up here, so a
            // map without an entry counts as off.
            foreach (var map in ArenaMapRegistry.All)
                Enabled[map.Key] = Plugin.Instance.Settings.Bind(
                    "Audio (" + map.Key + ")", "RoomShotAcoustics", true,
                    "Per-room gunshot reverb, on by default. The acoustic room "
                    + "you stand in (hall, shop, metal body) selects a shoebox "
                    + "room model for the Meta XR Audio plugin, so shots ring "
                    + "differently in a big hall than in a small shop. Outdoors "
                    + "the shipped model stays. The room data is INVENTED: "
                    + "neither EFT nor Arena provides these values, they are a "
                    + "design choice tuned by measurement and ear. Off restores "
                    + "the shipped gunshot acoustics. Live. This is a Settings "
                    + "key: in player mode it is visible and changeable only "
                    + "with General/DeveloperMode enabled.");
            // The three class tunings, bound up front.
            var defaults = RoomShotTuning.Default;
            // The class defaults come from RoomShotTuning.Default, so a fresh settings file starts
            // on the same values that Resolve falls back to for invalid input.
            Hall = BindClass("Hall", defaults.Hall,
                "A big enclosed space (AirPit's main and passport hall: floor edge of 40 m or more).");
            Shop = BindClass("Shop", defaults.Shop,
                "Every other indoor room: shops, booths, offices.");
            Metal = BindClass("Metal", defaults.Metal,
                "Steel bodies: the airliner rooms and containers (IndoorMetalThin) "
                + "and Bowl's crashed Mi-26 (a big IndoorMetalThick room).");
            // The 10–200 range only constrains values set through the config entry; Resolve still
            // guards NaN and values below MinDimension on its own.
            HallMaxDimension = Plugin.Instance.Settings.Bind(
                LabSection, "HallMaxDimension", defaults.HallMaxDimension,
                new ConfigDescription(
                    "Largest shoebox edge in metres (the 111 m hall is capped "
                    + "to this). In practice only halls reach it, but it caps "
                    + "every indoor class. Invented tuning value. Live; "
                    + "re-applies the current room.",
                    new AcceptableValueRange<float>(10f, 200f)));
            // Bumping the version makes the next Tick re-apply, even when the listener stays in
            // the same room.
            HallMaxDimension.SettingChanged += MarkTuningChanged;
            // The handler only raises a flag; the actual re-send happens in a later Tick, through
            // Apply.
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        }

        /// <summary>
        /// Offers the material names with the key's own default listed first.
        /// </summary>
        static AcceptableValueList<string> MaterialList(string keyDefault)
        {
            return new AcceptableValueList<string>(
                RoomShotAcousticsModel.MaterialChoices(keyDefault));
        }

        /// <summary>
        /// Binds four entries for one class with keys built from the class name, such as
        /// "HallWalls", "HallCeiling", "HallFloor" and "HallClutter". Every one of them is hooked
        /// to MarkTuningChanged.
        /// </summary>
        static ClassEntries BindClass(
            string name, RoomShotClassTuning defaults, string rooms)
        {
            var entries = new ClassEntries
            {
                Walls = Plugin.Instance.Settings.Bind(
                    LabSection, name + "Walls", defaults.Walls,
                    new ConfigDescription(
                        rooms + " Meta XR Audio material of the four side walls "
                        + "(right, left, front, back). INVENTED starting value, "
                        + "tune by measurement and ear "
                        + "(docs/progress/shot-acoustics.md). Live; re-applies "
                        + "the current room. Only used while RoomShotAcoustics "
                        + "is on. A value outside the list becomes the default.",
                        MaterialList(defaults.Walls))),
                Ceiling = Plugin.Instance.Settings.Bind(
                    LabSection, name + "Ceiling", defaults.Ceiling,
                    new ConfigDescription(
                        rooms + " Meta XR Audio material of the ceiling. "
                        + "INVENTED starting value, tune by measurement and ear "
                        + "(docs/progress/shot-acoustics.md). Live; re-applies "
                        + "the current room. Only used while RoomShotAcoustics "
                        + "is on. A value outside the list becomes the default.",
                        MaterialList(defaults.Ceiling))),
                Floor = Plugin.Instance.Settings.Bind(
                    LabSection, name + "Floor", defaults.Floor,
                    new ConfigDescription(
                        rooms + " Meta XR Audio material of the floor. "
                        + "INVENTED starting value, tune by measurement and ear "
                        + "(docs/progress/shot-acoustics.md). Live; re-applies "
                        + "the current room. Only used while RoomShotAcoustics "
                        + "is on. A value outside the list becomes the default.",
                        MaterialList(defaults.Floor))),
                Clutter = Plugin.Instance.Settings.Bind(
                    LabSection, name + "Clutter", defaults.Clutter,
                    new ConfigDescription(
                        rooms + " Clutter factor: diffuses the reflections and "
                        + "reverberation to simulate objects in the room, 0 = a "
                        + "completely empty room (Meta's description). INVENTED "
                        + "starting value, tune by measurement and ear "
                        + "(docs/progress/shot-acoustics.md). Live; re-applies "
                        + "the current room. Only used while RoomShotAcoustics "
                        + "is on. A value outside the list becomes the default.",
                        new AcceptableValueRange<float>(0f, 1f))),
            };
            // Without these hooks, a setting changed while standing in one room would wait until
            // the listener entered another room.
            entries.Walls.SettingChanged += MarkTuningChanged;
            entries.Ceiling.SettingChanged += MarkTuningChanged;
            entries.Floor.SettingChanged += MarkTuningChanged;
            entries.Clutter.SettingChanged += MarkTuningChanged;
            return entries;
        }

        /// <summary>
        /// The counter is only compared for inequality in NeedsApply, so its absolute value carries
        /// no meaning.
        /// </summary>
        static void MarkTuningChanged(object sender, EventArgs args)
        {
            _tuningVersion++;
        }

        /// <summary>
        /// Takes a snapshot of the raw setting values without checking them; Resolve validates them
        /// and replaces invalid ones.
        /// </summary>
        static RoomShotClassTuning Read(ClassEntries entries)
        {
            return new RoomShotClassTuning(entries.Walls.Value,
                entries.Ceiling.Value, entries.Floor.Value, entries.Clutter.Value);
        }

        /// <summary>
        /// Read fresh on every Apply, so the latest setting values are always used.
        /// </summary>
        static RoomShotTuning ReadTuning()
        {
            return new RoomShotTuning(
                Read(Hall), Read(Shop), Read(Metal), HallMaxDimension.Value);
        }

        /// <summary>
        /// A null key, or a map with no bound entry, yields false.
        /// </summary>
        internal static bool IsOn(string mapKey)
        {
            ConfigEntry<bool> entry;
            return mapKey != null
                && Enabled.TryGetValue(mapKey, out entry) && entry.Value;
        }

        /// <summary>
        /// The order of checks matters. The owner switch runs first, so a changed or null state
        /// still hands back the old stream's changes. The later guards return without touching any
        /// state, so a later call simply retries. Any exception ends in Fail.
        /// </summary>
        internal static void Tick(NativeSpatialAudio.State state)
        {
            try
            {
                // A new audio stream: hand back what we applied for the old one.
                if (!ReferenceEquals(state, _owner))
                {
                    // StopQuietly also clears _failed and the applied room, so a new audio state
                    // gets a fresh attempt even after a failure.
                    StopQuietly();
                    _owner = state;
                }
                // After a failure, nothing more is applied until a new state arrives or Stop runs.
                if (state == null || _failed)
                    return;
                if (!ArenaMapRaid.IsLoaded())
                    return;
                // The setting is off: hand the global model back.
                ConfigEntry<bool> entry;
                // Revert with nothing applied only resets fields, so it is cheap to call on every
                // tick while the setting is off. Because it resets the room ID to NoRoom,
                // switching back on forces a re-apply.
                if (!Enabled.TryGetValue(state.MapKey, out entry) || !entry.Value)
                {
                    Revert();
                    return;
                }
                // Work waits until the state has finished and is not released, the game has
                // started and an audio output exists.
                if (!state.Finished || state.Released
                    || state.System == null
                    || !MonoBehaviourSingleton<BetterAudio>.Instantiated
                    || !Singleton<AbstractGame>.Instantiated
                    || Singleton<AbstractGame>.Instance.Status != GameStatus.Started
                    || !HasAudioOutput())
                    return;
                // A null or invalid room leaves the last applied room in place.
                var room = state.System.ListenerCurrentRoom;
                if (room == null || !room.IsValid)
                    return;
                // The version is read once, so the value NeedsApply compares and the value Apply
                // stores are the same number.
                int tuningVersion = _tuningVersion;
                // A reset only counts once a room has been applied; before that, the NoRoom case
                // already forces an apply, and Apply clears the flag either way.
                bool audioConfigurationChanged = _audioReset && _appliedRoomId
                    != RoomShotAcousticsModel.NoRoom;
                // Example: with room 7 applied at version 3, a tick in room 7 at version 3 with no
                // reset returns here. Entering room 9, or reaching version 4, goes on to Apply.
                if (!RoomShotAcousticsModel.NeedsApply(_appliedRoomId, room.ID,
                    _appliedTuningVersion, tuningVersion,
                    audioConfigurationChanged))
                    return;
                Apply(state, room, tuningVersion, audioConfigurationChanged);
            }
            catch (Exception e) { Fail(e); }
        }

        // Fields cleared: the hand back at raid end must run from a
        // fresh state (including the room ID: the next raid's first room may
        // be the one we applied for before).
        internal static void Stop()
        {
            // The finally block resets the ownership and failure fields even when Revert throws,
            // and the exception still reaches the caller.
            try { Revert(); }
            finally
            {
                // Clearing _failed here lets the next raid start over after a failure in this one.
                _owner = null;
                _failed = false;
                _appliedRoomId = RoomShotAcousticsModel.NoRoom;
                _audioReset = false;
            }
        }

        /// <summary>
        /// Used on an owner switch inside Tick. A failed hand-back is logged here instead of
        /// reaching Tick's catch, so Tick goes on with the new state rather than marking itself
        /// failed.
        /// </summary>
        static void StopQuietly()
        {
            try { Stop(); }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " restoring the shipped acoustics"
                    + " failed: " + e);
            }
        }

        // Batch mode and a null graphics device mean no audio output.
        static bool HasAudioOutput()
        {
            // The batch-mode and graphics-device test runs once and is cached as 1 or -1. The
            // listener manager singleton is still checked on every call.
            if (_audioClient == 0)
                _audioClient = RoomShotAcousticsModel.IsAudioClient(
                    Application.isBatchMode,
                    SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                    ? 1 : -1;
            return _audioClient > 0
                && Singleton<AudioListenerConsistencyManager>.Instantiated;
        }

        /// <summary>
        /// An outdoor result restores the saved model and disables the room component but keeps
        /// both, so the next indoor room reuses them. An indoor result configures the single room,
        /// pushes it at once, saves the model before the first shoebox switch and selects the
        /// shoebox model. Either way, the room and version are then recorded and the reset flag is
        /// cleared.
        /// </summary>
        static void Apply(NativeSpatialAudio.State state,
            ISpatialAudioRoom room, int tuningVersion, bool reassert)
        {
            // The bounds' x, y and z sizes become the width, height and depth passed to Resolve.
            var size = room.Bounds.size;
            RoomShotPreset preset;
            var roomClass = RoomShotAcousticsModel.Resolve((int)room.Type,
                room.IsOutdoor, room.IsIsolated,
                size.x, size.y, size.z, ReadTuning(), out preset);
            // _hasSavedModel stays true here, so the model saved before the first indoor room is
            // not overwritten when the listener goes back inside.
            if (preset == null)
            {
                if (_hasSavedModel)
                    MetaPlugin.SetModel(_savedModel);
                if (_room != null)
                    _room.enabled = false;
            }
            else
            {
                // One room, locked to the listener, rewritten in place.
                if (_room == null)
                    _room = CreateRoom(state);
                // UpdateNow runs the component's Update by reflection, so the new values reach the
                // plugin at once. _roomPushed then tells Revert that it has to restore the default
                // room.
                MetaPlugin.Configure(_room, preset);
                MetaPlugin.UpdateNow(_room);
                _roomPushed = true;
                _room.enabled = true;
                // The shipped model is saved once, so Revert can hand it back.
                if (!_hasSavedModel)
                {
                    // Saved before SetShoebox runs, so it holds the model that was active before
                    // the first indoor apply.
                    _savedModel = MetaPlugin.GetModel();
                    _hasSavedModel = true;
                }
                MetaPlugin.SetShoebox();
            }
            // Only after an audio configuration change with a room applied is the current model
            // sent to the native interface again. Its return code is appended to the log line.
            string modelAfter = reassert && _hasSavedModel
                ? " model-resent-rc=" + MetaPlugin.ResendModel() : "";
            // Recording the room ID and version makes later ticks in the same room at the same
            // version return early.
            _appliedRoomId = room.ID;
            _appliedTuningVersion = tuningVersion;
            _audioReset = false;
            // Fractions invariantly.
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            Plugin.Log.LogDebug(Tag + " " + state.MapKey
                + ": room=" + room.ID + "/" + room.Type
                + " class=" + roomClass + " "
                + "dims=" + (preset != null ? preset.DimensionsText : "none")
                + " materials=" + (preset != null ? preset.MaterialsText : "none")
                + " clutter=" + (preset != null
                    ? preset.ClutterFactor.ToString("0.00", invariant) : "none")
                + " model=" + MetaPlugin.ModelName() + modelAfter
                + (preset != null && preset.UsedClassDefaults
                    ? " class-default-fallback=[" + preset.CorrectionsText + "]"
                    : ""));
            // Outdoor rooms report null dimensions and materials to the probe.
            if (NoiseProbe.Armed)
                NoiseProbe.NoteRoomShot(room.ID, roomClass.ToString(),
                    preset != null ? preset.DimensionsText : null,
                    preset != null ? preset.MaterialsText : null);
        }

        /// <summary>
        /// Throws when the acoustic root is gone; Tick's catch turns that into Fail. The room
        /// object is parented under the state's root with its local transform kept.
        /// </summary>
        static Behaviour CreateRoom(NativeSpatialAudio.State state)
        {
            if (state.Root == null)
                throw new InvalidOperationException("acoustic root is gone");
            // Look the Update method up before the room component exists, so
            // a missing method fails before anything is added.
            MetaPlugin.RequireUpdateMethod();
            _roomObject = new GameObject(RoomObjectName);
            _roomObject.transform.SetParent(state.Root.transform, false);
            return MetaPlugin.AddRoom(_roomObject);
        }

        /// <summary>
        /// Nested finally blocks make each step run even when an earlier one throws: the model is
        /// restored first, then the room object is destroyed, then the default room is pushed. The
        /// fields are always reset at the end.
        /// </summary>
        static void Revert()
        {
            try
            {
                if (_hasSavedModel)
                    MetaPlugin.SetModel(_savedModel);
            }
            finally
            {
                try
                {
                    // Unity's null check is also false for an object already destroyed along with
                    // its parent, so such an object is skipped here.
                    if (_roomObject != null)
                        UnityEngine.Object.DestroyImmediate(_roomObject);
                    if (_roomPushed)
                        MetaPlugin.RestorePluginDefaultRoom();
                }
                finally
                {
                    // Clearing _hasSavedModel makes the next indoor apply save the model again,
                    // and NoRoom forces that apply.
                    _roomObject = null;
                    _room = null;
                    _roomPushed = false;
                    _hasSavedModel = false;
                    _appliedRoomId = RoomShotAcousticsModel.NoRoom;
                    _audioReset = false;
                }
            }
        }

        /// <summary>
        /// Sets the failure flag before reverting, so later ticks stop even if the revert itself
        /// throws.
        /// </summary>
        static void Fail(Exception e)
        {
            _failed = true;
            Plugin.Log.LogError(Tag + " shot acoustics stopped for this raid,"
                + " shipped acoustics restored: " + e);
            try { Revert(); }
            catch (Exception e2)
            {
                Plugin.Log.LogError(Tag + " restoring the shipped acoustics"
                    + " also failed: " + e2);
            }
        }

        /// <summary>
        /// One entry per map key, filled by Install.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<bool>> Enabled =
            new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// The deviceChanged argument is ignored; any configuration change sets the flag.
        /// </summary>
        static void OnAudioConfigurationChanged(bool deviceChanged)
        {
            _audioReset = true;
        }

        /// <summary>
        /// The four bound entries of one room class.
        /// </summary>
        sealed class ClassEntries
        {
            internal ConfigEntry<string> Walls;
            internal ConfigEntry<string> Ceiling;
            internal ConfigEntry<string> Floor;
            internal ConfigEntry<float> Clutter;
        }

        const string RoomObjectName = "ArenaMapPort Shot Acoustics Room";

        // The section of the tuning settings.
        const string LabSection = "ShotAcousticsLab";

        /// <summary>
        /// Set by Install; ReadTuning dereferences them.
        /// </summary>
        static ClassEntries Hall;
        static ClassEntries Shop;
        static ClassEntries Metal;
        static ConfigEntry<float> HallMaxDimension;

        // Bumps on every tuning change: the next tick re-applies the
        // current room.
        static int _tuningVersion;
        /// <summary>
        /// The audio state the applied changes belong to, compared by reference in Tick.
        /// </summary>
        static NativeSpatialAudio.State _owner;
        static bool _failed;
        /// <summary>
        /// NoRoom means nothing is applied, which makes NeedsApply return true.
        /// </summary>
        static int _appliedRoomId = RoomShotAcousticsModel.NoRoom;
        static int _appliedTuningVersion;
        /// <summary>
        /// True from the first indoor apply until Revert runs.
        /// </summary>
        static bool _hasSavedModel;
        /// <summary>
        /// True once a custom room has been pushed to the plugin, so that Revert restores the
        /// default room.
        /// </summary>
        static bool _roomPushed;
        static bool _audioReset;
        static int _audioClient; // 0: unknown, 1: yes, -1: no

        /// <summary>
        /// The model is stored as an int and cast back to the plugin's enum in SetModel.
        /// </summary>
        static int _savedModel;
        static GameObject _roomObject;
        /// <summary>
        /// The room component on _roomObject; it is null after Revert and before the first indoor
        /// apply.
        /// </summary>
        static Behaviour _room;

        /// <summary>
        /// Every member that names a Meta XR Audio type is marked NoInlining, so those types are
        /// resolved only when one of these methods is compiled, not when its caller is.
        /// </summary>
        static class MetaPlugin
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static string ModelName()
            {
                return MetaXRAcousticSettings.Instance.AcousticModel.ToString();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static int GetModel()
            {
                return (int)MetaXRAcousticSettings.Instance.AcousticModel;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void SetModel(int model)
            {
                MetaXRAcousticSettings.Instance.AcousticModel
                    = (global::Meta.XR.Acoustics.AcousticModel)model;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void SetShoebox()
            {
                MetaXRAcousticSettings.Instance.AcousticModel
                    = global::Meta.XR.Acoustics.AcousticModel.ShoeboxRoom;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static int ResendModel()
            {
                return MetaXRAcousticNativeInterface.Interface
                    .SetAcousticModel(MetaXRAcousticSettings.Instance.AcousticModel);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static Behaviour AddRoom(GameObject go)
            {
                return go.AddComponent<MetaXRAudioRoomAcousticProperties>();
            }

            /// <summary>
            /// The cast throws when the behaviour is not the Meta room component. The room follows
            /// the listener, and it gets one material per face, as named by the preset.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void Configure(Behaviour behaviour,
                RoomShotPreset preset)
            {
                var room = (MetaXRAudioRoomAcousticProperties)behaviour;
                room.lockPositionToListener = true;
                room.width = preset.Width;
                room.height = preset.Height;
                room.depth = preset.Depth;
                room.rightMaterial = Material(preset.Right);
                room.leftMaterial = Material(preset.Left);
                room.ceilingMaterial = Material(preset.Ceiling);
                room.floorMaterial = Material(preset.Floor);
                room.frontMaterial = Material(preset.Front);
                room.backMaterial = Material(preset.Back);
                room.clutterFactor = preset.ClutterFactor;
            }

            /// <summary>
            /// Parsed names are cached. Enum.Parse is case-sensitive here and throws for a name
            /// that is not an enum member, which ends in Fail through Tick.
            /// </summary>
            static MetaXRAudioRoomAcousticProperties.MaterialPreset Material(
                string name)
            {
                MetaXRAudioRoomAcousticProperties.MaterialPreset value;
                if (!Materials.TryGetValue(name, out value))
                {
                    value = (MetaXRAudioRoomAcousticProperties.MaterialPreset)
                        Enum.Parse(
                            typeof(
                            MetaXRAudioRoomAcousticProperties.MaterialPreset),
                            name);
                    Materials[name] = value;
                }
                return value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void RequireUpdateMethod()
            {
                UpdateMethod();
            }

            /// <summary>
            /// AccessTools finds the Update method even when it is not public. The lookup is cached
            /// in _update, and its absence throws MissingMethodException.
            /// </summary>
            static MethodInfo UpdateMethod()
            {
                var method = _update;
                if (method == null)
                {
                    method = AccessTools.Method(
                        typeof(MetaXRAudioRoomAcousticProperties), "Update");
                    if (method == null)
                        throw new MissingMethodException(
                            "MetaXRAudioRoomAcousticProperties", "Update");
                    _update = method;
                }
                return method;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void UpdateNow(Behaviour room)
            {
                UpdateMethod().Invoke(room, null);
            }

            /// <summary>
            /// Runs Update once on a new component that keeps its default field values. The finally
            /// block destroys the temporary object even when Update throws.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void RestorePluginDefaultRoom()
            {
                var temporary = new GameObject("ArenaMapPort Temporary Room");
                try { UpdateNow(temporary.AddComponent<MetaXRAudioRoomAcousticProperties>()); }
                finally { UnityEngine.Object.DestroyImmediate(temporary); }
            }

            static readonly Dictionary<string,
                MetaXRAudioRoomAcousticProperties.MaterialPreset>
                Materials = new Dictionary<string,
                    MetaXRAudioRoomAcousticProperties.MaterialPreset>();
            static MethodInfo _update;
        }
    }

    /// <summary>
    /// The immutable result of Resolve: clamped dimensions, six face materials, the clutter factor
    /// and notes on any values that were replaced.
    /// </summary>
    internal sealed class RoomShotPreset
    {
        internal readonly float Width, Height, Depth, ClutterFactor;
        internal readonly string Right, Left, Ceiling, Floor, Front, Back;
        internal readonly string[] Corrections;

        internal RoomShotPreset(float width, float height, float depth,
            string right, string left, string ceiling, string floor,
            string front, string back, float clutterFactor,
            string[] corrections = null)
        {
            Width = width;
            Height = height;
            Depth = depth;
            ClutterFactor = clutterFactor;
            Right = right;
            Left = left;
            Ceiling = ceiling;
            Floor = floor;
            Front = front;
            Back = back;
            // A null list becomes empty, so UsedClassDefaults and CorrectionsText need no null
            // check.
            Corrections = corrections ?? Array.Empty<string>();
        }

        /// <summary>
        /// Builds a new array on each call, in the order right, left, ceiling, floor, front, back.
        /// </summary>
        internal string[] Materials
        {
            get { return new[] { Right, Left, Ceiling, Floor, Front, Back }; }
        }

        internal bool UsedClassDefaults { get { return Corrections.Length != 0; } }

        /// <summary>
        /// Example: a 50 by 8.5 by 32 room gives "50.0x8.5x32.0" in every culture.
        /// </summary>
        internal string DimensionsText
        {
            get
            {
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:0.0}x{1:0.0}x{2:0.0}", Width, Height, Depth);
            }
        }

        internal string MaterialsText { get { return string.Join(",", Materials); } }

        internal string CorrectionsText { get { return string.Join("; ", Corrections); } }
    }

    // One class's materials and clutter factor (the settings, or the class
    // defaults).
    internal sealed class RoomShotClassTuning
    {
        internal readonly string Walls;
        internal readonly string Ceiling;
        internal readonly string Floor;
        internal readonly float Clutter;

        internal RoomShotClassTuning(string walls, string ceiling,
            string floor, float clutter)
        {
            Walls = walls;
            Ceiling = ceiling;
            Floor = floor;
            Clutter = clutter;
        }
    }

    /// <summary>
    /// The three class tunings are required and throw when null. HallMaxDimension is not checked
    /// here; Resolve guards it.
    /// </summary>
    internal sealed class RoomShotTuning
    {
        internal readonly RoomShotClassTuning Hall;
        internal readonly RoomShotClassTuning Shop;
        internal readonly RoomShotClassTuning Metal;
        internal readonly float HallMaxDimension;

        internal RoomShotTuning(RoomShotClassTuning hall, RoomShotClassTuning shop,
            RoomShotClassTuning metal, float hallMaxDimension)
        {
            Hall = hall ?? throw new ArgumentNullException("hall");
            Shop = shop ?? throw new ArgumentNullException("shop");
            Metal = metal ?? throw new ArgumentNullException("metal");
            HallMaxDimension = hallMaxDimension;
        }

        /// <summary>
        /// Returns null for Outdoor; Resolve returns before calling For in that case.
        /// </summary>
        internal RoomShotClassTuning For(RoomShotClass roomClass)
        {
            switch (roomClass)
            {
                case RoomShotClass.Hall: return Hall;
                case RoomShotClass.Shop: return Shop;
                case RoomShotClass.Metal: return Metal;
                default: return null;
            }
        }
        // The invented defaults, in one place: the settings bind them.
        internal static readonly RoomShotTuning Default = new RoomShotTuning(
            new RoomShotClassTuning("Concrete", "Concrete", "CeramicTile", RoomShotAcousticsModel.HallClutter),
            new RoomShotClassTuning("GypsumBoard", "AcousticTile", "CeramicTile", RoomShotAcousticsModel.ShopClutter),
            new RoomShotClassTuning("Steel", "Steel", "Carpet", RoomShotAcousticsModel.MetalClutter),
            RoomShotAcousticsModel.DefaultMaxDimension);
    }

    /// <summary>
    /// Pure decision code with no Unity calls: it classifies rooms, validates tuning values and
    /// decides when an apply is needed.
    /// </summary>
    internal static class RoomShotAcousticsModel
    {
        /// <summary>
        /// The dimension bounds, in metres, that Clamp and Resolve use.
        /// </summary>
        internal const float MinDimension = 2f;
        internal const float DefaultMaxDimension = 50f;
        internal const float HallMinFloorEdge = 40f;
        internal const float MetalThickBodyMinFloorEdge = 15f;

        // Room type bits.
        internal const int OutdoorGeneric = 0x000001;
        internal const int OutdoorVehicle = 0x000002;
        internal const int OutdoorCommon = 0x000040;
        /// <summary>
        /// Any one of these bits marks a room as outdoor unless it is isolated.
        /// </summary>
        internal const int OutdoorBits = OutdoorGeneric | OutdoorVehicle | OutdoorCommon;
        internal const int IndoorMetalThin = 0x000200;
        internal const int IndoorMetalThick = 0x010000;

        // No room applied yet.
        internal const int NoRoom = int.MinValue;
        internal const string Steel = "Steel";
        internal const string Carpet = "Carpet";
        internal const string Concrete = "Concrete";
        internal const string CeramicTile = "CeramicTile";
        internal const string GypsumBoard = "GypsumBoard";
        internal const string AcousticTile = "AcousticTile";
        internal const float MetalClutter = 0.7f;

        /// <summary>
        /// The accepted names. Each one must match a member of the plugin's material enum, or
        /// Material's Enum.Parse throws.
        /// </summary>
        internal static readonly string[] MaterialNames =
        {
            "AcousticTile", "Brick", "BrickPainted", "Cardboard", "Carpet",
            "CarpetHeavy", "CarpetHeavyPadded", "CeramicTile", "Concrete",
            "ConcreteRough", "ConcreteBlock", "ConcreteBlockPainted",
            "Curtain", "Foliage", "Glass", "GlassHeavy", "Grass", "Gravel",
            "GypsumBoard", "Marble", "Mud", "PlasterOnBrick",
            "PlasterOnConcreteBlock", "Rubber", "Soil", "SoundProof", "Snow",
            "Steel", "Stone", "Vent", "Water", "WoodThin", "WoodThick",
            "WoodFloor", "WoodOnConcrete", "MetaDefault",
        };
        internal const float HallClutter = 0.4f;
        internal const float ShopClutter = 0.7f;

        /// <summary>
        /// An exact, case-sensitive match; null is never a material name.
        /// </summary>
        internal static bool IsMaterialName(string name)
        {
            return name != null
                && Array.IndexOf(MaterialNames, name) >= 0;
        }

        // The offered list: the key's default first, then the MaterialNames
        // order; the plain list when the default is no material name.
        internal static string[] MaterialChoices(string keyDefault)
        {
            // A copy is returned, so callers cannot alter MaterialNames.
            if (!IsMaterialName(keyDefault))
                return (string[])MaterialNames.Clone();
            // Example: "Concrete" gives ["Concrete", "AcousticTile", "Brick", ...] with Concrete
            // skipped in its usual place, so the length still equals MaterialNames.Length.
            var choices = new string[MaterialNames.Length];
            choices[0] = keyDefault;
            int i = 1;
            foreach (var material in MaterialNames)
                if (!string.Equals(material, keyDefault, StringComparison.Ordinal))
                    choices[i++] = material;
            return choices;
        }

        /// <summary>
        /// Isolation overrides both the flag and the type bits. For example, type 0x40 with
        /// isolated set counts as indoor.
        /// </summary>
        internal static bool IsOutdoor(int typeMask, bool outdoor, bool isolated)
        {
            return !isolated && (outdoor || (typeMask & OutdoorBits) != 0);
        }

        /// <summary>
        /// The checks run in order, and height is not used. A thick-metal room measuring 12 by 20
        /// gives max 20 ≥ 15, so Metal. At 10 by 12 it falls through to Shop, because 12 &lt; 40. A
        /// non-metal 111 by 30 floor is a Hall.
        /// </summary>
        internal static RoomShotClass Classify(int typeMask, bool outdoor,
            bool isolated, float width, float depth)
        {
            if (IsOutdoor(typeMask, outdoor, isolated))
                return RoomShotClass.Outdoor;
            if ((typeMask & IndoorMetalThin) != 0)
                return RoomShotClass.Metal;
            if ((typeMask & IndoorMetalThick) != 0
                && Math.Max(width, depth) >= MetalThickBodyMinFloorEdge)
                return RoomShotClass.Metal;
            if (Math.Max(width, depth) >= HallMinFloorEdge)
                return RoomShotClass.Hall;
            return RoomShotClass.Shop;
        }

        internal static RoomShotClass Resolve(int typeMask, bool outdoor,
            bool isolated, float width, float height, float depth,
            RoomShotTuning tuning, out RoomShotPreset preset)
        {
            var roomClass = Classify(typeMask, outdoor, isolated, width, depth);
            if (roomClass == RoomShotClass.Outdoor)
            {
                preset = null;
                return roomClass;
            }
            // A null tuning falls back to the defaults.
            tuning = tuning ?? RoomShotTuning.Default;
            // Materials and clutter are per class; the invalid-value defaults
            // are class-specific too.
            var values = tuning.For(roomClass);
            // The fallback always comes from the shipped defaults, never from the settings, so an
            // invalid setting cannot fall back onto another invalid value.
            var classDefault = RoomShotTuning.Default.For(roomClass);
            var corrections = new List<string>();
            string classKey = roomClass.ToString();
            string walls = Material(values.Walls, classDefault.Walls,
                classKey + "Walls", corrections);
            string ceiling = Material(values.Ceiling, classDefault.Ceiling,
                classKey + "Ceiling", corrections);
            string floor = Material(values.Floor, classDefault.Floor,
                classKey + "Floor", corrections);
            float clutter = Clutter(values.Clutter, classDefault.Clutter,
                classKey + "Clutter", corrections);
            // A NaN cap gives 50; a cap below 2 becomes 2. With the default cap, the 111 m edge
            // becomes 50.
            float maxSetting = tuning.HallMaxDimension;
            float max = float.IsNaN(maxSetting)
                ? DefaultMaxDimension : Math.Max(maxSetting, MinDimension);
            // All four side walls share the walls material.
            preset = new RoomShotPreset(
                Clamp(width, max), Clamp(height, max), Clamp(depth, max),
                walls, walls, ceiling, floor, walls, walls, clutter,
                corrections.ToArray());
            return roomClass;
        }

        /// <summary>
        /// An invalid name is replaced by the class default and noted, for example
        /// HallWalls='Foo'-&gt;Concrete.
        /// </summary>
        static string Material(string name, string classDefault, string key,
            ICollection<string> corrections)
        {
            if (IsMaterialName(name))
                return name;
            corrections.Add(FormattableString.Invariant(
                $"{key}='{name ?? "(null)"}'->{classDefault}"));
            return classDefault;
        }

        /// <summary>
        /// A value in 0–1 is returned as is. NaN takes the class default, and out-of-range values
        /// are clamped: 1.3 gives 1, noted as ShopClutter=1.3-&gt;1.
        /// </summary>
        static float Clutter(float value, float classDefault, string key,
            ICollection<string> corrections)
        {
            if (value >= 0f && value <= 1f)
                return value;
            float clamped = float.IsNaN(value)
                ? classDefault : Math.Min(Math.Max(value, 0f), 1f);
            corrections.Add(FormattableString.Invariant(
                $"{key}={value}->{clamped}"));
            return clamped;
        }

        /// <summary>
        /// Any one of these four conditions triggers an apply. Example: applied room 5 at version 2
        /// against room 5 at version 3 returns true.
        /// </summary>
        internal static bool NeedsApply(int appliedRoomId, int roomId,
            int appliedTuningVersion, int tuningVersion,
            bool audioConfigurationChanged)
        {
            return appliedRoomId == NoRoom
                || audioConfigurationChanged
                || roomId != appliedRoomId
                || tuningVersion != appliedTuningVersion;
        }

        /// <summary>
        /// Batch mode or a null graphics device means there is no audio client.
        /// </summary>
        internal static bool IsAudioClient(bool batchMode,
            bool nullGraphicsDevice)
        {
            return !batchMode && !nullGraphicsDevice;
        }

        /// <summary>
        /// NaN becomes 2, 0.5 becomes 2, and 120 with a cap of 50 becomes 50.
        /// </summary>
        static float Clamp(float value, float max)
        {
            if (float.IsNaN(value))
                return MinDimension;
            return Math.Min(Math.Max(value, MinDimension), max);
        }
    }
}
