/*
 * Plays gate sounds for the current Arena map and stops or frees them again, with one `State`
 * object per raid kept in `_state`. `Install` binds the settings, hooks the unloading of scripts
 * scenes and counts audio configuration changes. `Prepare` creates the `State` and starts a
 * coroutine that reads the manifest and builds one clip per frame. `OnRelease` picks the manifest
 * rows for the driven parts and plays them at once, or through `PlayWhenStarted` if the game is
 * not yet started. `Play` builds any missing clip through the cache in `EnsureClip` and records
 * what it starts in `State.Active`, so that a hold or the next release can stop it. Unloading a
 * map's scripts scene disposes the `State`, which ends its coroutines and destroys its clips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Arena's own gate and door sounds for a map port. They play when a mode plugin
    /// releases the spawn gates (OnRelease); a hold stops what the last release started.
    /// Each map's package lives in gate-sounds/{map}/gate-sounds.json next to the plugin,
    /// together with its WAV files, and every clip is checked against the manifest before use.
    /// With 'Spawns/GateSoundFit' a clip is cut at the seam the manifest picks for the current
    /// 'Spawns/SpawnGateDriveScale', so that its end event lands near the end of the shortened
    /// door motion. The sounds play through BetterAudio at each row's emitter; a release before
    /// the raid has started waits up to 120 s for it.
    ///
    /// Install only attaches the settings and scene hooks; no audio is loaded until
    /// Prepare or the first release.
    /// </summary>
    internal static class GateSounds
    {
        /// <summary>
        /// Prefix of every log line from this class.
        /// </summary>
        private const string Tag = "[GateSounds]";
        /// <summary>
        /// Also the section of this class's own settings, not only of the drive scale read through
        /// `ScaleKey`.
        /// </summary>
        private const string ScaleSection = "Spawns";
        /// <summary>
        /// `Install` does not bind this key; it only looks it up.
        /// </summary>
        private const string ScaleKey = "SpawnGateDriveScale";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _fit;
        private static ConfigEntry<float> _volume;
        private static ConfigEntry<float> _rolloff;
        /// <summary>
        /// Stays null when the drive-scale entry was not found; `CurrentScale` then uses 0.5.
        /// </summary>
        private static ConfigEntry<float> _driveScale;

        /// <summary>
        /// The package of the current raid; null between raids. `Prepare` replaces it only once it
        /// is null or disposed.
        /// </summary>
        private static State _state;
        /// <summary>Counts the audio configuration changes; a prepared clip built before
        /// the latest one is rebuilt.</summary>
        private static int _audioResets;
        /// <summary>
        /// Keeps the scene and audio handlers from being added twice.
        /// </summary>
        private static bool _installed;

        internal static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;
            ConfigFile file = Plugin.Instance.Settings;
            _enabled = file.Bind(ScaleSection, "GateSounds", true,
                "Plays Arena's own gate and door sounds (booth doors, warehouse rollers and depot gates, "
                + "passport leaves and bus doors, the Bowl gates) when a mode plugin releases the held spawn gates "
                + "(SpawnGates.Release, or the developer test hold). A plain raid has no release and stays silent. "
                + "Next release.");
            _volume = file.Bind(ScaleSection, "GateSoundVolume", 1f,
                new ConfigDescription("Loudness of the gate sounds: 1 = Arena's own level through its ArenaGates mixer group (-15 dB; "
                + "an estimate for the gates whose AudioSource names the Environment group instead). "
                + "Live (the next sound).", new AcceptableValueRange<float>(0f, GateSoundModel.MaxUserVolume)));
            _fit = file.Bind(ScaleSection, "GateSoundFit", true,
                "Cut one stationary stretch out of a gate clip so that its end event (the thunk or bang that "
                + "closes the motion) lands near the end of the shortened door motion (Spawns/SpawnGateDriveScale below 0.95); "
                + "false plays every clip as Arena recorded it, longer than the door moves. Next release.");
            _rolloff = file.Bind(ScaleSection, "GateSoundRolloffScale", 1f,
                new ConfigDescription("Multiplies the distance (Arena's max distance of the sound, 30 to 60 m) beyond which "
                + "a gate sound is not played at all. EFT's InteractiveObjects falloff is steeper than Arena's, "
                + "so a larger value carries the sound further. Next release.",
                    new AcceptableValueRange<float>(0.5f, 4f)));
            // `TryGetEntry` finds the entry only if it is already bound at this point; otherwise
            // `_driveScale` stays null.
            file.TryGetEntry(new ConfigDefinition(ScaleSection, ScaleKey), out _driveScale);

            // The handler ignores every scene except a map's scripts scene.
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            // An audio configuration change invalidates every prepared clip (see _audioResets).
            AudioSettings.OnAudioConfigurationChanged += reset => _audioResets++;
        }

        /// <summary>Starts loading the current map's gate sound package in the background.</summary>
        internal static void Prepare()
        {
            try
            {
                // `_installed` is tested first because `_enabled` is null before `Install`. A
                // live, undisposed `State` means preparation has already started.
                if (!_installed || (_state != null && !_state.Disposed) || !_enabled.Value)
                {
                    return;
                }
                // With no current map no `State` is created, so `OnRelease` stays silent.
                string mapKey = ArenaMapRaid.CurrentMap?.Key;
                if (mapKey == null)
                {
                    return;
                }
                // The package path is `gate-sounds/{mapKey}` inside the folder of the plugin
                // assembly.
                string pluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                _state = new State { MapKey = mapKey, Folder = Path.Combine(pluginFolder, "gate-sounds", mapKey) };
                // The handle is kept so that `Dispose` can stop the coroutine while it is still
                // building.
                _state.Preparing = Plugin.Instance.StartCoroutine(PrepareAll(_state));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} could not start preparing the gate sounds ({ex.GetType().Name}: {ex.Message}); the gates stay silent");
            }
        }

        /// <summary>The spawn gates were released: plays the sound rows of the driven parts.</summary>
        internal static void OnRelease(GateSoundModel.PartKey[] keys, float scale)
        {
            try
            {
                if (!_installed || !_enabled.Value || keys == null || keys.Length == 0)
                {
                    return;
                }
                // A local copy, because `Prepare` below may replace `_state`.
                State state = _state;
                if (state == null || state.Disposed)
                {
                    // A release with no live `State` starts preparation on the spot; `_state`
                    // stays null if no map is current or `Prepare` threw.
                    Prepare();
                    state = _state;
                    if (state == null)
                    {
                        return;
                    }
                }
                // Once the package has failed, the rest of this raid stays silent.
                if (state.Failed)
                {
                    return;
                }
                // Reads the manifest synchronously when the background coroutine, which first
                // waits a frame, has not done it yet.
                if (!EnsureManifest(state))
                {
                    return;
                }
                List<int> rows = GateSoundModel.RowsFor(state.Manifest.Rows, keys);
                if (rows.Count == 0)
                {
                    Plugin.Log.LogDebug($"{Tag} release: {keys.Length} part(s) driven, none of them has a sound row");
                    return;
                }
                // Only the latest early release waits: a new one stops the earlier waiting
                // coroutine and replaces it.
                if (!GameStarted())
                {
                    if (state.Waiting != null)
                    {
                        Plugin.Instance.StopCoroutine(state.Waiting);
                    }
                    state.Waiting = Plugin.Instance.StartCoroutine(PlayWhenStarted(state, rows, scale, keys.Length));
                    Plugin.Log.LogDebug($"{Tag} release before the raid started: {rows.Count} sound(s) wait for GameStatus.Started");
                    return;
                }
                // `Play` builds any clip that preparation has not finished yet, inside this call.
                Play(state, rows, scale, keys.Length);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} release failed ({ex.GetType().Name}: {ex.Message}); the gates open without sound");
            }
        }

        /// <summary>The spawn gates are held again: stops the sounds of the last release.</summary>
        internal static void OnHold()
        {
            try
            {
                State state = _state;
                if (state == null || state.Disposed)
                {
                    return;
                }
                // Stopping the pending delayed play keeps it from sounding after the gates were
                // held again.
                if (state.Waiting != null)
                {
                    Plugin.Instance.StopCoroutine(state.Waiting);
                    state.Waiting = null;
                }
                // Counts only sounds that were still inside their window and playing.
                int stopped = StopActive(state);
                if (stopped > 0)
                {
                    Plugin.Log.LogDebug($"{Tag} hold: {stopped} gate sound(s) of the last release stopped");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} hold: stopping the sounds failed ({ex.GetType().Name}: {ex.Message})");
            }
        }

        /// <summary>
        /// A map's scripts scene unloaded: stops and frees the gate sounds of that raid.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            // Only a map's scripts scene ends the raid's sounds; every other unload is ignored.
            if (ArenaMapRaid.MapForScriptsScene(scene.name) == null)
            {
                return;
            }
            try
            {
                Dispose(_state);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} release of the gate sounds failed ({ex.GetType().Name}: {ex.Message})");
            }
            // Cleared even if `Dispose` threw, so the next raid starts with a new `State`.
            _state = null;
        }

        private static void Dispose(State state)
        {
            if (state == null || state.Disposed)
            {
                return;
            }
            // Set first: both coroutines check `Disposed` on every step and exit once they see it.
            state.Disposed = true;
            if (state.Preparing != null)
            {
                Plugin.Instance.StopCoroutine(state.Preparing);
            }
            if (state.Waiting != null)
            {
                Plugin.Instance.StopCoroutine(state.Waiting);
            }
            // Sounds are stopped before their clips are destroyed below.
            StopActive(state);
            foreach (LoadedClip loaded in state.Clips.Values)
            {
                if (loaded.Clip != null)
                {
                    // Clips made with `AudioClip.Create` are destroyed here by hand; the cached
                    // PCM arrays go with the dictionary.
                    UnityEngine.Object.Destroy(loaded.Clip);
                }
            }
            state.Clips.Clear();
            Plugin.Log.LogDebug($"{Tag} released the gate sounds of {state.MapKey}");
        }

        private static bool EnsureManifest(State state)
        {
            // The manifest is parsed at most once per `State`.
            if (state.Manifest != null)
            {
                return true;
            }
            if (state.Failed)
            {
                return false;
            }
            try
            {
                // Any read or parse exception counts as a package failure below.
                string json = File.ReadAllText(Path.Combine(state.Folder, "gate-sounds.json"), Encoding.UTF8);
                state.Manifest = GateSoundModel.Parse(json, state.MapKey);
                return true;
            }
            catch (Exception ex)
            {
                Fail(state, "package", $"the gate sound package of {state.MapKey} is unusable ({ex.GetType().Name}: {ex.Message})");
                return false;
            }
        }

        private static void Fail(State state, string what, string message)
        {
            // Only a package failure silences the whole raid; other kinds only group warnings.
            if (what == "package")
            {
                state.Failed = true;
            }
            // `HashSet.Add` returns false for a key already present, so each kind of problem is
            // warned about once per raid.
            if (state.Warned.Add(what))
            {
                Plugin.Log.LogWarning($"{Tag} {message}; the gates of this raid stay silent");
            }
        }

        /// <summary>Builds every clip of the package, one per frame.</summary>
        private static IEnumerator PrepareAll(State state)
        {
            // Waits one frame before reading, so that `Prepare` itself returns at once.
            yield return null;
            if (state.Disposed || !EnsureManifest(state))
            {
                yield break;
            }
            // The scale is read once for the whole pass. If a release uses a scale that picks a
            // different seam, `EnsureClip` rebuilds that clip then.
            float scale = CurrentScale();
            int built = 0;
            foreach (GateSoundModel.ClipInfo clip in state.Manifest.Clips)
            {
                if (state.Disposed)
                {
                    yield break;
                }
                if (EnsureClip(state, clip.Id, scale) != null)
                {
                    built++;
                }
                // One clip per frame spreads the file reads and sample uploads across frames.
                yield return null;
            }
            state.Preparing = null;
            Plugin.Log.LogDebug($"{Tag} prepared {built}/{state.Manifest.Clips.Length} clip(s) of {state.MapKey} for drive scale {scale:F2}");
        }

        private static float CurrentScale()
        {
            // Falls back to 0.5 when the drive-scale setting was not found; `ClampScale` bounds
            // either value.
            return GateSoundModel.ClampScale(_driveScale != null ? _driveScale.Value : 0.5f);
        }

        /// <summary>
        /// Returns the clip for the given scale, loading and checking its samples on first use
        /// and rebuilding it when the chosen seam or the audio configuration changed.
        /// </summary>
        private static AudioClip EnsureClip(State state, string id, float scale)
        {
            // A null result is counted as a failed row by `Play`.
            if (state.Disposed || state.Failed)
            {
                return null;
            }
            try
            {
                GateSoundModel.ClipInfo info = state.Manifest.ClipOf(id);
                if (info == null)
                {
                    throw new InvalidDataException("the manifest has no clip " + id);
                }
                // The WAV is read and checked once per clip id; after that, later builds start
                // from the cached PCM. A file that fails a check is not cached, so a later call
                // reads it again, but it is warned about only once.
                if (!state.Clips.TryGetValue(id, out LoadedClip loaded))
                {
                    byte[] bytes = File.ReadAllBytes(Path.Combine(state.Folder, info.File));
                    // The byte count is compared with the manifest before the WAV is parsed.
                    if (bytes.Length != info.Bytes)
                    {
                        throw new InvalidDataException($"{info.File} is {bytes.Length} bytes, the manifest says {info.Bytes}");
                    }
                    PcmWav.Wav wav = PcmWav.Read(bytes);
                    if (wav.Channels != info.Channels || wav.SampleRate != info.SampleRate || wav.Frames != info.Frames)
                    {
                        throw new InvalidDataException(
                            $"{info.File} is {wav.Channels} ch / {wav.SampleRate} Hz / {wav.Frames} frames, "
                            + $"the manifest says {info.Channels} / {info.SampleRate} / {info.Frames}");
                    }
                    loaded = new LoadedClip { Info = info, Pcm = wav.Samples };
                    state.Clips[id] = loaded;
                }
                // -1 means the whole clip, used when fitting is off; otherwise the index comes
                // from the manifest's fit data for this scale.
                int seam = _fit.Value ? GateSoundModel.PickSeam(info.Fit, scale) : -1;
                // The built clip is reused only if it has the same seam and no audio configuration
                // change has happened since it was built. The initial `Pick` of -2 and
                // `BuiltAtReset` of -1 never match.
                if (loaded.Clip != null && loaded.Pick == seam && loaded.BuiltAtReset == _audioResets)
                {
                    return loaded.Clip;
                }
                if (loaded.Clip != null)
                {
                    UnityEngine.Object.Destroy(loaded.Clip);
                }
                loaded.Clip = null;
                // Each build converts the full cached PCM, so a cut always starts from the whole
                // recording, never from an earlier cut.
                float[] samples = PcmWav.ToFloats(loaded.Pcm);
                if (seam >= 0)
                {
                    samples = GateSoundModel.ApplyCut(samples, info.Channels, info.Fit, info.Fit.Seams[seam]);
                }
                string clipName = "ArenaMapPort gate " + id
                    + (seam >= 0 ? " -" + info.Fit.Seams[seam].RemoveS.ToString("F3") + " s" : "");
                // Frames are samples divided by channels: 96000 stereo samples give 48000 frames,
                // which is 1 s at 48 kHz.
                AudioClip clip = AudioClip.Create(clipName, samples.Length / info.Channels, info.Channels, info.SampleRate, false);
                if (!clip.SetData(samples, 0))
                {
                    // The new clip is destroyed on a failed upload; `loaded.Clip` is already null,
                    // so the next call builds again.
                    UnityEngine.Object.Destroy(clip);
                    throw new InvalidDataException("the sample upload of " + id + " failed");
                }
                // These three fields are the cache key that the reuse test above checks.
                loaded.Clip = clip;
                loaded.Pick = seam;
                loaded.BuiltAtReset = _audioResets;
                string cut = seam >= 0
                    ? $"seam -{info.Fit.Seams[seam].RemoveS:F3} s (end event at {GateSoundModel.EventLandsAt(info.Fit, seam):F3} s of {info.Fit.EventS:F2} s) for scale {scale:F2}"
                    : "whole";
                Plugin.Log.LogDebug($"{Tag} clip {id}: {cut}, {clip.length:F2} s");
                return clip;
            }
            catch (Exception ex)
            {
                // Warned once per clip id; the caller gets null and counts a failed row.
                if (state.Warned.Add("clip " + id))
                {
                    Plugin.Log.LogWarning($"{Tag} clip {id} is unusable ({ex.GetType().Name}: {ex.Message}); that gate stays silent");
                }
                return null;
            }
        }

        private static bool GameStarted()
        {
            // `Instantiated` is tested first so that `Instance` is read only when a game exists.
            return Comfort.Common.Singleton<EFT.AbstractGame>.Instantiated
                && Comfort.Common.Singleton<EFT.AbstractGame>.Instance.Status == EFT.GameStatus.Started;
        }

        private static IEnumerator PlayWhenStarted(State state, List<int> rows, float scale, int parts)
        {
            // Real time since startup, unaffected by `Time.timeScale`.
            float giveUp = Time.realtimeSinceStartup + 120f;
            while (!state.Disposed && !GameStarted() && Time.realtimeSinceStartup < giveUp)
            {
                yield return null;
            }
            // Cleared before every exit, so that `OnRelease` and `OnHold` no longer stop a
            // coroutine that has ended.
            state.Waiting = null;
            if (state.Disposed)
            {
                yield break;
            }
            if (!GameStarted())
            {
                Plugin.Log.LogDebug($"{Tag} the raid did not start within 120 s: {rows.Count} waiting sound(s) dropped");
                yield break;
            }
            try
            {
                Play(state, rows, scale, parts);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} delayed release failed ({ex.GetType().Name}: {ex.Message})");
            }
        }

        private static void Play(State state, List<int> rows, float scale, int parts)
        {
            // Without `BetterAudio` nothing plays, and the sounds of the earlier release keep
            // playing.
            if (!MonoBehaviourSingleton<BetterAudio>.Exist(out BetterAudio audio))
            {
                Plugin.Log.LogDebug($"{Tag} no BetterAudio instance: {rows.Count} sound(s) not played");
                return;
            }
            // A new release first stops what the previous one started.
            StopActive(state);
            // Clamped here because the scale comes from the caller, not from the setting.
            scale = GateSoundModel.ClampScale(scale);
            // Continuous occlusion is asked for only when the spatial audio system is initialized
            // and its singleton exists.
            EOcclusionTest occlusion = global::Audio.SpatialSystem.SpatialAudioSystem.Initialized
                && MonoBehaviourSingleton<global::Audio.SpatialSystem.SpatialAudioSystem>.Instantiated
                    ? EOcclusionTest.ContinuousPropagation
                    : EOcclusionTest.None;
            int playing = 0;
            int unreached = 0;
            int failed = 0;
            foreach (int index in rows)
            {
                GateSoundModel.Row row = state.Manifest.Rows[index];
                // May load and build the clip synchronously if preparation has not reached it.
                AudioClip clip = EnsureClip(state, row.Clip, scale);
                if (clip == null)
                {
                    failed++;
                    continue;
                }
                Vector3 emitter = new Vector3(row.Emitter[0], row.Emitter[1], row.Emitter[2]);
                // The row's reach and gain are scaled by the user's rolloff and volume settings.
                int rolloff = GateSoundModel.Rolloff(row, _rolloff.Value);
                float volume = GateSoundModel.Gain(row, _volume.Value);
                BetterSource source;
                try
                {
                    source = audio.PlayAtPoint(emitter, clip, BetterAudio.AudioSourceGroupType.InteractiveObjects,
                        rolloff, volume, occlusion, null, true, true, true, true);
                }
                catch (Exception ex)
                {
                    // A throwing `PlayAtPoint` counts as failed and is warned about once per clip
                    // id.
                    failed++;
                    if (state.Warned.Add("play " + row.Clip))
                    {
                        Plugin.Log.LogWarning($"{Tag} PlayAtPoint of {row.Clip} failed ({ex.GetType().Name}: {ex.Message}); not retried");
                    }
                    continue;
                }
                string label = row.Origin + " / " + row.Clip;
                // A null source means the sound was not started.
                if (source == null)
                {
                    unreached++;
                    Plugin.Log.LogDebug($"{Tag} {label}: not played (the listener is beyond {rolloff} m, or the InteractiveObjects pool has no free source)");
                    continue;
                }
                playing++;
                if (NoiseProbe.Armed)
                {
                    NoiseProbe.NoteAt(NoiseEv.Gate, emitter, label, 0, 0, volume, null);
                }
                // Window of at least 1 s, less 0.1 s: a 2.4 s clip ends after 2.3 s, a 0.5 s clip
                // after 0.9 s. After that, `StopActive` leaves the source alone.
                state.Active.Add(new ActiveSound
                {
                    Source = source,
                    EndsAt = Time.realtimeSinceStartup + Mathf.Max(clip.length, 1f) - 0.1f,
                    Label = label
                });
                Plugin.Log.LogDebug(
                    $"{Tag} {label}: volume {volume:F3} ({20f * Mathf.Log10(Mathf.Max(volume, 1e-06f)):F1} dB), reaches {rolloff} m, "
                    + $"from ({emitter.x:F1}, {emitter.y:F1}, {emitter.z:F1}), occlusion {occlusion}");
            }
            Plugin.Log.LogDebug(
                $"{Tag} released {parts} part(s): {rows.Count} sound row(s), {playing} playing, {unreached} out of reach or without a free source, "
                + $"{failed} failed (drive scale {scale:F2}, fit {(_fit.Value ? "on" : "off")}, volume {_volume.Value:F2})");
            if (playing > 0)
            {
                // An array copy, so that a later `StopActive` clearing `Active` does not change
                // what is reported.
                Plugin.Instance.StartCoroutine(ReportPlaying(state, state.Active.ToArray()));
            }
        }

        /// <summary>Logs one frame after a release which of the started sounds are still playing.</summary>
        private static IEnumerator ReportPlaying(State state, ActiveSound[] sounds)
        {
            yield return null;
            if (state.Disposed)
            {
                yield break;
            }
            StringBuilder silent = new StringBuilder();
            int playing = 0;
            foreach (ActiveSound sound in sounds)
            {
                // Any of the three being null or not playing puts the sound on the silent list.
                if (sound.Source != null && sound.Source.source1 != null && sound.Source.source1.isPlaying)
                {
                    playing++;
                }
                else
                {
                    silent.Append("\n  ").Append(sound.Label).Append(": isPlaying False");
                }
            }
            Plugin.Log.LogDebug($"{Tag} one frame later: {playing}/{sounds.Length} playing{silent}");
        }

        private static int StopActive(State state)
        {
            int stopped = 0;
            float now = Time.realtimeSinceStartup;
            foreach (ActiveSound sound in state.Active)
            {
                // Only sounds still inside their window and still playing are stopped and counted.
                // The list is cleared in every case.
                if (now < sound.EndsAt && sound.Source != null && sound.Source.source1 != null && sound.Source.source1.isPlaying)
                {
                    sound.Source.Stop(0f);
                    stopped++;
                }
            }
            state.Active.Clear();
            return stopped;
        }

        /// <summary>
        /// Cache entry of one clip id: the validated PCM plus the clip built from it, with the seam
        /// and reset count it was built for.
        /// </summary>
        private sealed class LoadedClip
        {
            internal GateSoundModel.ClipInfo Info;
            internal short[] Pcm;
            internal AudioClip Clip;
            internal int Pick = -2;
            internal int BuiltAtReset = -1;
        }

        /// <summary>
        /// A sound started by the last release, kept so that a hold or the next release can stop
        /// it.
        /// </summary>
        private sealed class ActiveSound
        {
            internal BetterSource Source;
            internal float EndsAt;
            internal string Label;
        }

        /// <summary>
        /// Everything of one raid's package; once `Disposed` is set, no step uses it again.
        /// </summary>
        private sealed class State
        {
            internal string MapKey;
            internal string Folder;
            internal GateSoundModel.Manifest Manifest;
            internal Coroutine Preparing;
            internal Coroutine Waiting;
            internal bool Failed;
            internal bool Disposed;
            internal readonly Dictionary<string, LoadedClip> Clips = new Dictionary<string, LoadedClip>();
            internal readonly List<ActiveSound> Active = new List<ActiveSound>();
            /// <summary>
            /// Keys are "package", "clip {id}" and "play {id}"; a key present means its warning was
            /// already logged.
            /// </summary>
            internal readonly HashSet<string> Warned = new HashSet<string>();
        }
    }
}
