// Stand-in for the game's assembly (Assembly-CSharp): the ambient audio subsystem
// (Audio.AmbientSubsystem, its Data and AmbientSplineEmitter namespaces, Audio.Data,
// Audio.ClientAudioSettings, Audio.Extensions), only the members the ArenaMapPort client calls.
// Clips, banks and mixer names are data stores; mixing is a no-op.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Audio.AmbientSubsystem.AmbientSplineEmitter;
using Audio.ClientAudioSettings;
using Audio.SpatialSystem;
using UnityEngine;
using UnityEngine.Audio;

namespace Audio.AmbientSubsystem
{
    [Flags]
    public enum EAudioRoomTypeMask
    {
        undefined = 0,
        None = 0,
        SurroundOpenRoom = 4,
        SurroundClosedRoom = 8,
        OpenOutsideRoom = 1,
    }

    public enum ESeasonStatus { Summer }

    public partial class AmbientAudioSystem : MonoBehaviourSingleton<AmbientAudioSystem> { }

    // Volume ramp of one ambient player: moves the source's volume to a target over the fade time
    // (its player's frames drive it).
    public partial class AmbientVolumeFader
    {
        public readonly AudioSource Source;
        public float Target;
        public float Duration;
        private float _speed;
        public AmbientVolumeFader(AudioSource source) { Source = source; }

        public void FadeTo(float volume, float duration)
        {
            Target = volume;
            Duration = duration;
            if (Source == null) return;
            if (duration <= 0f) Source.volume = volume;
            else _speed = Mathf.Abs(volume - Source.volume) / duration;
        }

        public void Update(float deltaTime)
        {
            if (Source == null || Duration <= 0f) return;
            Source.volume = Mathf.MoveTowards(Source.volume, Target, _speed * deltaTime);
            if (Source.volume == Target) Duration = 0f;
        }
    }

    public partial class BaseAmbientSoundPlayer : MonoBehaviour
    {
        public float _volume = 1f;
        public float _deltaVolume;
        public float _minDistance = 1f;
        public float _maxDistance = 50f;
        public AudioClip EmptyClip;
        public AmbientVolumeFader Fader;
        public AudioMixerGroup _mixerGroup;

        public AudioSource Source => GetComponent<AudioSource>();
        public bool IsPlaying { get; private set; }

        // A player prepares itself when it first becomes active: its fader and the silent clip it
        // schedules between sounds. A player that never becomes active has neither.
        protected virtual void Awake()
        {
            if (Source == null) return;
            if (Fader == null) Fader = new AmbientVolumeFader(Source);
            if (EmptyClip == null) EmptyClip = AudioClip.Create(name + " empty", 1, 1, 44100, false);
        }

        public float GetBaseVolume() => Mathf.Clamp01(_volume);

        protected virtual void Update() => Fader?.Update(Time.deltaTime);

        public virtual void Play()
        {
            var source = Source;
            if (source == null) return;
            if (Fader == null) Fader = new AmbientVolumeFader(source);
            source.maxDistance = _maxDistance;
            source.minDistance = _minDistance;
            source.volume = GetBaseVolume();
            source.Play();
            IsPlaying = true;
        }

        public virtual void Stop(bool immediately)
        {
            var source = Source;
            if (source != null) source.Stop();
            IsPlaying = false;
        }
    }

    public partial class AmbientSoundPlayer : BaseAmbientSoundPlayer { }

    public partial class SeasonAmbientSoundPlayer : BaseAmbientSoundPlayer
    {
        public Dictionary<ESeasonStatus, EFT.SoundBank> _seasonAmbientBanks = new Dictionary<ESeasonStatus, EFT.SoundBank>();
        public EFT.SoundBank CurrentBank;

        public void SetSeasonStatus(ESeasonStatus season) => _seasonAmbientBanks.TryGetValue(season, out CurrentBank);
    }

    public partial class AmbientSoundPlayerGroup : MonoBehaviour
    {
        public List<BaseAmbientSoundPlayer> _soundPlayers = new List<BaseAmbientSoundPlayer>();
        public AudioMixerGroup _outputMixerGroup;

        public void SetMixerGroup()
        {
            foreach (var player in _soundPlayers)
            {
                if (player == null) continue;
                player._mixerGroup = _outputMixerGroup;
                var source = player.Source;
                if (source != null) source.outputAudioMixerGroup = _outputMixerGroup;
            }
        }
    }

    public partial class SoundAmbientZoneCalculator : BaseSplineEmitterCalculator
    {
        private Vector3 _lastPos;
        private bool _isFirstCalculation = true;
    }

    // The footstep layer of the player's step sounds (season banks over the surface set).
    public partial class PlayerStepLayerAudioController : MonoBehaviour
    {
        public BaseBallistic.ESurfaceSound _currentSurface;
        public bool _isUnderRoof;
        public bool _isSourceInit;
        public float _overallVolumeMultiplier = 1f;
        public Dictionary<CommonAssets.Scripts.Audio.EAudioMovementState, EFT.SoundBank> Banks
            = new Dictionary<CommonAssets.Scripts.Audio.EAudioMovementState, EFT.SoundBank>();

        public bool TryGetBank(CommonAssets.Scripts.Audio.EAudioMovementState movementState, out EFT.SoundBank bank)
            => Banks.TryGetValue(movementState, out bank) && bank != null;
    }

    public partial interface IEnvironmentMixerParamsHandler
    {
        void Apply(AudioMixer mixer, EAudioRoomTypeMask type);
    }

    // Applies every handler to the master mixer for the listener's room type: once on creation and
    // again whenever the listener's room type changes.
    public partial class AudioMixerParamsController : IDisposable
    {
        private readonly IEnvironmentMixerParamsHandler[] _handlers;
        private EAudioRoomTypeMask? _applied;

        public AudioMixerParamsController(IEnvironmentMixerParamsHandler[] handlers)
        {
            _handlers = handlers ?? Array.Empty<IEnvironmentMixerParamsHandler>();
            SpatialAudioSystem.ListenerRoomChanged += Apply;
            if (SpatialAudioSystem.Instantiated) Apply(SpatialAudioSystem.Instance.ListenerCurrentRoom);
        }

        private void Apply(ISpatialAudioRoom room)
        {
            if (!BetterAudio.Instantiated) return;
            var type = room != null ? room.Type : EAudioRoomTypeMask.None;
            if (_applied == type) return;
            _applied = type;
            foreach (var handler in _handlers) handler?.Apply(BetterAudio.Instance.Master, type);
        }

        public void Dispose() => SpatialAudioSystem.ListenerRoomChanged -= Apply;
    }
}

namespace Audio.AmbientSubsystem.AmbientSplineEmitter
{
    public partial class BaseSplineEmitterCalculator : MonoBehaviour
    {
        public Transform _spline;
        public AmbientPlayerSplineMappedEmitter _splineEmitter;
        public float _calculationRadius = 30f;
        private Transform _splineCachedTransform;
        public Vector3 TargetPos;

        protected virtual void Awake() { _splineCachedTransform = _splineEmitter != null ? _splineEmitter.transform : _spline; }

        public bool IsInRange()
            => _splineCachedTransform != null && (TargetPos - _splineCachedTransform.position).sqrMagnitude <= _calculationRadius * _calculationRadius;
    }

    public partial class AmbientPlayerSplineMappedEmitter : MonoBehaviour
    {
        public Vector3 EmitterPosition => transform.position;
    }

    // Moves each calculator's target to the listener (Tick) and the emitters to it (LateTick).
    public partial class AmbientSplineEmitterController : MonoBehaviour
    {
        private Transform _listener;

        public void Init(Transform listener) => _listener = listener;

        public void Tick()
        {
            if (_listener == null) return;
            foreach (var calculator in GetComponentsInChildren<BaseSplineEmitterCalculator>(true))
                calculator.TargetPos = _listener.position;
        }

        public void LateTick()
        {
            foreach (var calculator in GetComponentsInChildren<BaseSplineEmitterCalculator>(true))
                if (calculator._splineEmitter != null && calculator.IsInRange())
                    calculator._splineEmitter.transform.position = calculator.TargetPos;
        }
    }
}

namespace Audio.AmbientSubsystem.Data
{
    public partial class SeasonSoundPreset
    {
        public Dictionary<ESeasonStatus, Dictionary<RainController.ERainIntensity, AudioClip>> _content
            = new Dictionary<ESeasonStatus, Dictionary<RainController.ERainIntensity, AudioClip>>();

        public bool TryGetContent(ESeasonStatus season, out Dictionary<RainController.ERainIntensity, AudioClip> clips)
            => _content.TryGetValue(season, out clips);
    }

    public partial class SeasonAmbientSettings
    {
        public Dictionary<EnvironmentType, Dictionary<RainController.ERainIntensity, float>> RainMultipliers
            = new Dictionary<EnvironmentType, Dictionary<RainController.ERainIntensity, float>>();

        public float GetRainMult(EnvironmentType environment, RainController.ERainIntensity intensity)
            => RainMultipliers.TryGetValue(environment, out var table) && table.TryGetValue(intensity, out var mult) ? mult : 1f;
    }

    public partial class PrecipitationSoundStorageSO : ScriptableObject
    {
        [Serializable]
        public partial class Entry
        {
            public ESeasonStatus Season;
            public RainController.ERainIntensity Intensity;
            public EnvironmentType Environment;
            public AudioClip Clip;
        }

        public List<Entry> Entries = new List<Entry>();

        public bool TryGetClip(ESeasonStatus season, RainController.ERainIntensity intensity, EnvironmentType environment, out AudioClip clip)
        {
            foreach (var entry in Entries)
                if (entry.Season == season && entry.Intensity == intensity && entry.Environment == environment)
                {
                    clip = entry.Clip;
                    return true;
                }
            clip = null;
            return false;
        }
    }
}

namespace Audio.Data
{
    public partial class AudioMixerDataContainer
    {
        public string MainMixerVolume = "MainVolume";
        public string InGameVolumeMixer = "InGameVolume";
        public string AmbientOutMixerVolume = "AmbientOutVolume";
        public string AmbientInMixerVolume = "AmbientInVolume";
        public string WorldMixerVolume = "WorldVolume";
    }
}

namespace Audio.ClientAudioSettings
{
    public enum EnvironmentType { Outdoor, Indoor }
}

namespace Audio.Extensions
{
    public static partial class AudioRoomTypeExtensions
    {
        public static bool IsOutdoor(this Audio.AmbientSubsystem.EAudioRoomTypeMask type)
            => (type & Audio.AmbientSubsystem.EAudioRoomTypeMask.OpenOutsideRoom) != 0;
    }

    public partial class PrecipitationAmbientBlender : MonoBehaviour { }

    // Volume of precipitation in the current room, normalised by the room's volume range.
    public partial class RoomPrecipitationCalculator : IDisposable
    {
        private ISpatialAudioRoom _room;

        public void UpdateRoom(ISpatialAudioRoom room) => _room = room;

        public float CalculateNormalizedVolumeByRange()
        {
            var data = _room?.RoomAmbientData;
            if (data == null) return 1f;
            var range = data.PrecipitationVolumeRange;
            return range.y > range.x ? Mathf.InverseLerp(range.x, range.y, data.PrecipitationVolume) : data.PrecipitationVolume;
        }

        public void Dispose() => _room = null;
    }
}
