// Stand-in for the game's assembly (Assembly-CSharp): BetterAudio (the game's source pool),
// BetterSource, EOcclusionTest and Seasons, only the members the ArenaMapPort client calls.
// Sources wrap UnityEngine.AudioSource; mixing is a no-op.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Audio.AmbientSubsystem;
using Audio.Data;
using Audio.ReverbSubsystem;
using UnityEngine;
using UnityEngine.Audio;

public enum EOcclusionTest { None, Raycast, LineOfSight, ContinuousPropagation }

public partial class BetterAudio : MonoBehaviourSingleton<BetterAudio>
{
    // The plugin reads the Environment group at index 4 (SpectatorCrowdBed, NoiseProbe).
    public enum AudioSourceGroupType { Character, Gunshots, Collisions, Nonspatial, Environment, InteractiveObjects, Weather }

    public partial interface ISourceGroup
    {
        AudioMixerGroup MixerGroup { get; }
    }

    // A pool of sources that share one mixer group.
    public partial class SourceGroup : ISourceGroup
    {
        public AudioMixerGroup MixerGroup { get; set; }
        public readonly List<BetterSource> Free = new List<BetterSource>();
        public int Capacity = 32;
        public int Borrowed;
    }

    public AudioMixer Master;
    public AudioMixerGroup AmbientInMixer;
    public AudioMixerGroup CommonAmbientEffectsMixer;
    public AudioMixerGroup VeryStandartMixerGroup;
    public AudioMixerGroup GunshotMixerGroup;
    public AudioMixerDataContainer AudioMixerData = new AudioMixerDataContainer();
    public ISourceGroup[] SourceGroups = CreateGroups();
    private readonly List<SuperBetterAudioQueue> _freeQueues = new List<SuperBetterAudioQueue>();

    private static ISourceGroup[] CreateGroups()
    {
        var groups = new ISourceGroup[Enum.GetValues(typeof(AudioSourceGroupType)).Length];
        for (int i = 0; i < groups.Length; i++) groups[i] = new SourceGroup();
        return groups;
    }

    public AudioMixerGroup FindMixerGroup(string path)
    {
        if (Master == null) return null;
        var found = Master.FindMatchingGroups(path);
        return found != null && found.Length > 0 ? found[0] : null;
    }

    public BetterSource GetSource(AudioSourceGroupType sourceGroupType, bool activateSource, bool forceGet)
    {
        var group = (SourceGroup)SourceGroups[(int)sourceGroupType];
        BetterSource source;
        if (group.Free.Count > 0) { source = group.Free[group.Free.Count - 1]; group.Free.RemoveAt(group.Free.Count - 1); }
        else if (group.Borrowed < group.Capacity || forceGet)
        {
            var go = new GameObject("BetterSource " + sourceGroupType);
            go.transform.SetParent(transform, false);
            source = go.AddComponent<BetterSource>();
            source.Init(this, group);
        }
        else return null;
        group.Borrowed++;
        source.SetMixerGroup(group.MixerGroup);
        source.gameObject.SetActive(activateSource);
        return source;
    }

    internal void Return(BetterSource source, SourceGroup group)
    {
        group.Borrowed = Math.Max(0, group.Borrowed - 1);
        if (!group.Free.Contains(source)) group.Free.Add(source);
    }

    public BetterSource PlayAtPoint(Vector3 position, AudioClip clip, AudioSourceGroupType sourceGroupType, int rolloff, float volume,
        EOcclusionTest occlusionTest, AudioMixerGroup mixerGroup, bool forceGet, bool oneShot, bool includeInOcclusion, bool enableEq)
    {
        if (clip == null) return null;
        var listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
        if (listener != null && (listener.transform.position - position).sqrMagnitude > (float)rolloff * rolloff) return null;
        var source = GetSource(sourceGroupType, true, forceGet);
        if (source == null) return null;
        source.Position = position;
        source.SetRolloff(rolloff);
        if (mixerGroup != null) source.SetMixerGroup(mixerGroup);
        source.IncludeInOcclusionProcess(includeInOcclusion && occlusionTest != EOcclusionTest.None);
        source.EnabledEQ(enableEq);
        source.Loop = false;
        source.Play(clip, null, 1f, volume, false, oneShot);
        return source;
    }

    public SuperBetterAudioQueue BorrowWeaponAudioQueue(AudioSourceGroupType sourceGroupType)
    {
        if (_freeQueues.Count > 0)
        {
            var queue = _freeQueues[_freeQueues.Count - 1];
            _freeQueues.RemoveAt(_freeQueues.Count - 1);
            return queue;
        }
        var sources = new BetterSource[2];
        for (int i = 0; i < sources.Length; i++) sources[i] = GetSource(sourceGroupType, true, true);
        return new SuperBetterAudioQueue(sources);
    }

    public void ReleaseQueue(SuperBetterAudioQueue queue)
    {
        if (queue != null && !_freeQueues.Contains(queue)) _freeQueues.Add(queue);
    }
}

public partial class BetterSource : MonoBehaviour
{
    public enum EPlayBackState { Stopped, Playing }

    public AudioSource source1;
    public float OcclusionVolumeFactor = 1f;
    public bool EnableSpatialization = true;
    public bool EnableReverb;
    public float ReverbSendDB;
    public float LowPassCutoff = 22000f;
    public float HighPassCutoff = 10f;
    private BetterAudio _owner;
    private BetterAudio.SourceGroup _group;
    private bool _occluded;
    private bool _eq;

    internal void Init(BetterAudio owner, BetterAudio.SourceGroup group)
    {
        _owner = owner;
        _group = group;
        source1 = gameObject.AddComponent<AudioSource>();
        source1.playOnAwake = false;
    }

    private AudioSource Source => source1 != null ? source1 : (source1 = gameObject.AddComponent<AudioSource>());

    public Vector3 Position { get => transform.position; set => transform.position = value; }
    public bool Loop { get => Source.loop; set => Source.loop = value; }
    public EPlayBackState PlayBackState => source1 != null && source1.isPlaying ? EPlayBackState.Playing : EPlayBackState.Stopped;

    public void SetRolloff(float rolloff) => Source.maxDistance = rolloff;
    public void SetSpatialBlend(float blend) => Source.spatialBlend = blend;
    public void SetPitch(float pitch) => Source.pitch = pitch;
    public void SetMixerGroup(AudioMixerGroup mixerGroup) => Source.outputAudioMixerGroup = mixerGroup;
    public void IncludeInOcclusionProcess(bool include) => _occluded = include;
    public void EnabledEQ(bool enable) => _eq = enable;

    public void Play(AudioClip clip1, AudioClip clip2, float balance, float volume, bool forceStereo, bool oneShot)
    {
        var source = Source;
        source.clip = clip1;
        source.volume = volume * balance;
        source.Play();
    }

    public void VolumeFadeIn(float duration, Action onFinish)
    {
        onFinish?.Invoke();
    }

    // Fades to silence (no mixing here: the volume drops at once) and calls onFinish; false when
    // nothing plays.
    public bool VolumeFadeOut(float duration, Action onFinish)
    {
        if (source1 == null || !source1.isPlaying) return false;
        source1.volume = 0f;
        onFinish?.Invoke();
        return true;
    }

    public void OnStop() => Stop(0f);

    public void Stop(float fadeTime)
    {
        if (source1 != null) source1.Stop();
    }

    public void Release()
    {
        Stop(0f);
        if (source1 != null) source1.clip = null;
        OcclusionVolumeFactor = 1f;
        if (_owner != null && _group != null) _owner.Return(this, _group);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLowPassFilterParameters(float cutoffFreq, float resonance = 1f)
    {
        LowPassCutoff = cutoffFreq;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHighPassFilterParameters(float cutoffFreq, float resonance = 1f)
    {
        HighPassCutoff = cutoffFreq;
    }
}

// The season controller: the current season of the raid.
public partial class Seasons : MonoBehaviour
{
    public static Seasons Controller { get; private set; }
    public ESeasonStatus Status = ESeasonStatus.Summer;

    private void Awake() => Controller = this;
    private void OnDestroy() { if (Controller == this) Controller = null; }
}
