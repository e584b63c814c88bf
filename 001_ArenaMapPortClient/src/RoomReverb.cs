/*
 * Applies room-dependent ambient reverb, delay and effect-send values to the game mixer from a
 * per-map JSON table, so they change as the listener moves between room types. Tick is called with
 * the current spatial-audio state and, once the game is started and the listener has a room,
 * builds a TableHandler from the "mixer_effects" data and wraps it in an
 * AudioMixerParamsController, which passes room types to Apply. Apply folds each detailed room
 * type into one of three categories and writes every parameter it still owns. Release clears only
 * overrides that still hold the last written value. The single owner, controller and handler live
 * in static fields, and a failure leaves audio untouched until the owner changes, the setting is
 * toggled or the audio configuration changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArenaMapPort.Shared;
using Audio.AmbientSubsystem;
using Audio.SpatialSystem;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace ArenaMapPort.Client;

internal static class RoomReverb
{
    /// <summary>
    /// Per-map toggles keyed by map key; Install must run first, because Tick and IsActive index
    /// this dictionary directly.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<bool>> Enabled = new Dictionary<string, ConfigEntry<bool>>();
    /// <summary>
    /// The mixer table must supply exactly these 26 names; the TableHandler constructor rejects any
    /// other name and checks the count against this set.
    /// </summary>
    private static readonly HashSet<string> Allowed = new HashSet<string>("AmbientReverbVolume AmbientReverbDryLevel AmbientReverbMix AmbientReverbDelay AmbientReverbReflectDelay AmbientReverbReflectMix AmbientReverbRoomSize AmbientReverbDecayTime AmbientReverbDecayHFRatio AmbientReverbRoomLowFreqGain AmbientReverbLFReference AmbientReverbRoomHighFreqGain AmbientReverbHFReference DelayVolume DelayTime DelayDecayTime DelayWetmix DelayLowpassFilterFreq AmbientOutDelaySend AmbientOutReverbSend AmbCommonEffectsSend AmbientOutDayEffectsSend AmbientOutNightEffectsSend CommonAmbOutEffectsSend CommonAmbInEffectsSend DelayToReverbSendLevel".Split(' '));
    internal const string Tag = "[RoomReverb]";
    /// <summary>
    /// The state the controller was built for, compared by reference so that a new state object
    /// counts as a new owner.
    /// </summary>
    private static NativeSpatialAudio.State _owner;
    private static AudioMixerParamsController _controller;
    private static TableHandler _handler;
    /// <summary>
    /// _failed stops retries after a rejected startup; _refresh is raised by the audio
    /// configuration callback and forces a rebuild on the next Tick.
    /// </summary>
    private static bool _failed, _refresh;

    internal static bool IsActive(string mapKey) => _owner?.MapKey == mapKey && _controller != null && _handler?.Failed == false && Enabled[mapKey].Value;

    internal static void Install()
    {
        foreach (var map in new[] { ArenaMapRegistry.Equator, ArenaMapRegistry.Bay5, ArenaMapRegistry.AirPit, ArenaMapRegistry.Bowl })
            Enabled[map.Key] = Plugin.Instance.Settings.Bind("Audio (" + map.Key + ")", "NativeRoomReverb", true, "Restore original room-dependent ambient reverb, delay and effect sends. Requires NativeSpatialAudio. Live. Equator, AirPit and Bowl interior ambience use a compatible effect bus because EFT mutes its original return. Gameplay reverb is unchanged.");
        // The callback only sets a flag, and the controller is torn down and rebuilt on the next
        // Tick.
        AudioSettings.OnAudioConfigurationChanged += _ => _refresh = true;
    }

    internal static void Tick(NativeSpatialAudio.State state)
    {
        // A different state, null included, tears down everything built for the previous one and
        // clears the failure flag.
        if (!ReferenceEquals(state, _owner)) { Stop(); _owner = state; _failed = false; }
        if (state == null) return;
        // Disabling keeps the owner but drops the controller; clearing _failed lets re-enabling
        // try again.
        if (!Enabled[state.MapKey].Value) { ReleaseController(); _failed = false; return; }
        if (_refresh) { ReleaseController(); _refresh = false; _failed = false; }
        // Setup runs once per owner, only after the state has finished loading and the game, audio
        // singletons and listener room are all ready.
        if (_failed || _controller != null || !state.Finished || state.Released || state.System == null || !SpatialAudioSystem.Initialized || !Singleton<AbstractGame>.Instantiated || Singleton<AbstractGame>.Instance.Status != GameStatus.Started || !MonoBehaviourSingleton<BetterAudio>.Instantiated || state.System.ListenerCurrentRoom == null) return;
        try
        {
            // Refuses to start while the native ambient manager exists, since both would drive the
            // same mixer.
            if (MonoBehaviourSingleton<AmbientAudioSystem>.Instantiated) throw new InvalidOperationException("Native ambient manager already owns the mixer");
            // The table must carry schema_version 1 and this map's own key.
            var data = state.Data["mixer_effects"] as JObject; NativeSpatialAudio.Require(data != null && (int)data["schema_version"] == 1 && (string)data["map_key"] == state.MapKey, "missing/invalid mixer table identity");
            _handler = new TableHandler(state, data, MonoBehaviourSingleton<BetterAudio>.Instance.Master);
            _controller = new AudioMixerParamsController(new IEnvironmentMixerParamsHandler[] { _handler });
            // Checked after the controller exists, so a failed initial application counts as a
            // startup rejection.
            if (_handler.Failed) throw new InvalidOperationException("Initial mixer application failed");
            Plugin.Log.LogDebug(Tag + " " + state.MapKey + ": native room controller active; 26 original parameters, detailed room types mapped; gameplay snapshots retained");
        }
        catch (Exception ex) { ReleaseController(); _failed = true; Plugin.Log.LogError(Tag + " Startup rejected; existing audio retained: " + ex); }
    }

    internal static void Stop() { ReleaseController(); _owner = null; _failed = false; }
    /// <summary>
    /// Null-tolerant, so it is safe to call repeatedly; handler overrides are released after the
    /// controller is disposed.
    /// </summary>
    private static void ReleaseController() { Bay5AmbientAudio.RestoreReverbRouting(); _controller?.Dispose(); _controller = null; _handler?.Release(); _handler = null; }

    internal static void Log()
    {
        if (!DeveloperOptions.Enabled || !MonoBehaviourSingleton<BetterAudio>.Instantiated) return;
        var mixer = MonoBehaviourSingleton<BetterAudio>.Instance.Master;
        // Prints "missing" for any parameter the mixer does not expose.
        string Value(string key) => mixer.GetFloat(key, out var value) ? value.ToString("F3", CultureInfo.InvariantCulture) : "missing";
        var room = _owner?.System?.ListenerCurrentRoom;
        Plugin.Log.LogDebug(string.Format(CultureInfo.InvariantCulture, "{0} room={1}/{2} active={3} ambientReturn={4} ambientMix={5} outSend={6} inSend={7} commonSend={8} {9}",
            Tag, ((ISpatialRoom)room)?.ID, room?.Type, _controller != null && _handler is { Failed: false },
            Value("AmbientReverbVolume"), Value("AmbientReverbMix"), Value("AmbientOutReverbSend"), Value("CommonAmbInEffectsSend"), Value("AmbCommonEffectsSend"),
            "gameplayReturn=unexposed playerEnvironment=" + GamePlayerOwner.MyPlayer?.Environment));
    }

    /// <summary>
    /// Per-owner handler built from validated JSON; after any failure it stays inert and has
    /// cleared what it wrote.
    /// </summary>
    private sealed class TableHandler : IEnvironmentMixerParamsHandler
    {
        private readonly AudioMixer _mixer;
        /// <summary>
        /// Maps each detailed room type to one of three categories; OpenOutsideRoom is seeded to
        /// map to itself.
        /// </summary>
        private readonly Dictionary<int, int> _categories = new Dictionary<int, int> { [(int)EAudioRoomTypeMask.OpenOutsideRoom] = (int)EAudioRoomTypeMask.OpenOutsideRoom };
        private readonly Dictionary<string, Dictionary<int, float>> _tables = new Dictionary<string, Dictionary<int, float>>();
        /// <summary>
        /// Last value written per parameter, used to detect another writer and to know which
        /// overrides to clear.
        /// </summary>
        private readonly Dictionary<string, float> _applied = new Dictionary<string, float>();
        /// <summary>
        /// Parameters given up for the rest of this handler's life after an outside change was
        /// seen.
        /// </summary>
        private readonly HashSet<string> _yielded = new HashSet<string>();
        internal bool Failed;

        internal TableHandler(NativeSpatialAudio.State state, JObject data, AudioMixer mixer)
        {
            _mixer = mixer;
            // Only rooms whose id appears in the first group's room_ids contribute categories.
            var active = new HashSet<long>(state.Data["groups"][0]["room_ids"].Select(x => (long)x));
            foreach (var room in state.Data["rooms"].Where(r => active.Contains((long)r["id"])))
            {
                var roomType = (int)room["type"];
                // Isolated wins over outdoor: isolated=true, outdoor=true gives
                // SurroundClosedRoom; isolated=false, outdoor=true gives OpenOutsideRoom; both
                // false gives SurroundOpenRoom.
                var category = (bool)room["isolated"] ? (int)EAudioRoomTypeMask.SurroundClosedRoom : (bool)room["outdoor"] ? (int)EAudioRoomTypeMask.OpenOutsideRoom : (int)EAudioRoomTypeMask.SurroundOpenRoom;
                // None is not allowed, and a room type shared by several rooms must resolve to the
                // same category each time.
                NativeSpatialAudio.Require(roomType != (int)EAudioRoomTypeMask.None && (!_categories.TryGetValue(roomType, out var existing) || existing == category), "conflicting mixer room category");
                _categories[roomType] = category;
            }
            foreach (var handlerName in new[] { "effects_sends", "delay", "reverb", "effects_volumes" })
                foreach (var item in data["handlers"][handlerName]["parameters"])
            {
                var name = (string)item["param_name"];
                // Each name must be in Allowed, appear only once across all four handler groups
                // and be exposed on the mixer.
                NativeSpatialAudio.Require(Allowed.Contains(name) && !_tables.ContainsKey(name) && mixer.GetFloat(name, out _), "unknown/duplicate/unavailable mixer parameter: " + name);
                var table = new Dictionary<int, float>();
                foreach (var value in item["values"])
                {
                    var roomType = (int)value["room_type"]; var linear = (float)value["value"];
                    NativeSpatialAudio.Require(roomType is (int)EAudioRoomTypeMask.SurroundOpenRoom or (int)EAudioRoomTypeMask.SurroundClosedRoom or (int)EAudioRoomTypeMask.OpenOutsideRoom && !float.IsNaN(linear) && !float.IsInfinity(linear), "invalid mixer category/value");
                    // Add throws on a repeated room_type, so together with the count check below
                    // each table holds exactly the three categories.
                    table.Add(roomType, linear);
                }
                NativeSpatialAudio.Require(table.Count == 3, "incomplete mixer categories"); _tables.Add(name, table);
            }
            // With uniqueness and the allow-list already enforced, equal counts mean every allowed
            // parameter was supplied.
            NativeSpatialAudio.Require(_tables.Count == Allowed.Count, "incomplete mixer parameters");
        }

        public void Apply(AudioMixer mixer, EAudioRoomTypeMask type)
        {
            if (Failed) return;
            try
            {
                // None is ignored rather than treated as an error.
                if (type == EAudioRoomTypeMask.None) return;
                NativeSpatialAudio.Require(mixer == _mixer && _categories.TryGetValue((int)type, out _), "unmapped listener room");
                var category = _categories[(int)type];
                foreach (var table in _tables)
                {
                    if (_yielded.Contains(table.Key)) continue; // another native stack now owns this exact parameter
                    // If the mixer now reads a different value from the one last written, for
                    // example 0.2 after writing 0.5, or cannot read it at all, the parameter is
                    // left to the other writer for good.
                    if (_applied.TryGetValue(table.Key, out var previous) && (!mixer.GetFloat(table.Key, out var current) || !Mathf.Approximately(previous, current)))
                    { _yielded.Add(table.Key); _applied.Remove(table.Key); Plugin.Log.LogDebug(Tag + " Yielded " + table.Key + " to an external mixer writer"); continue; }
                    var linear = table.Value[category];
                    // A rejected write, like any Require failure here, lands in the catch below.
                    NativeSpatialAudio.Require(mixer.SetFloat(table.Key, linear), "mixer rejected " + table.Key);
                    _applied[table.Key] = linear;
                }
                Plugin.Log.LogDebug(string.Format(CultureInfo.InvariantCulture, "{0} applied room type={1}, source category={2}, owned={3}", Tag, type, (EAudioRoomTypeMask)category, _applied.Count));
                if (NoiseProbe.Armed) NoiseProbe.NoteRoomReverb(category);
                Log();
            }
            catch (Exception ex) { Failed = true; Release(); Plugin.Log.LogError(Tag + " Mixer application stopped: " + ex); }
        }

        internal void Release()
        {
            // Nothing to undo if no value was ever written.
            if (_mixer == null || _applied.Count == 0) return;
            var released = 0; var skipped = 0;
            foreach (var item in _applied)
                if (_mixer.GetFloat(item.Key, out var current) && Mathf.Approximately(current, item.Value))
                { if (_mixer.ClearFloat(item.Key)) released++; else Plugin.Log.LogWarning(Tag + " Could not release mixer override " + item.Key); }
                else skipped++; // do not reset a later external writer if destruction and reconstruction race
            // Clearing makes a second Release a no-op.
            _applied.Clear(); Plugin.Log.LogDebug(string.Format(CultureInfo.InvariantCulture, "{0} released overrides={1}, preserved external={2}; snapshot control restored", Tag, released, skipped));
        }
    }
}
