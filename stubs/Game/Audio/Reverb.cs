// Stand-in for the game's assembly (Assembly-CSharp): Audio.ReverbSubsystem and the Meta XR
// acoustics types (Meta.XR.Acoustics and the global MetaXR* types), only the members the
// ArenaMapPort client calls. The native audio plugin is a bookkeeping no-op.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Meta.XR.Acoustics;
using UnityEngine;
using UnityEngine.Audio;

namespace Audio.ReverbSubsystem
{
    public partial class ReverbSuperSource : BetterSource
    {
        public AudioSource _reverbSourceA;
        public AudioSource _reverbSourceB;
    }

    // A weapon's queue of scheduled shots over a few pooled sources.
    public partial class SuperBetterAudioQueue
    {
        public partial struct Sample
        {
            public AudioClip Clip;
            public AudioClip Tail;
            public float Balance;
            public double DspTime;
            public float Length;
            public float Volume;
        }

        public readonly BetterSource[] AudioSources;
        public readonly List<Sample> _samples = new List<Sample>();
        public Vector3 Position;
        public bool Stereo;

        public SuperBetterAudioQueue(BetterSource[] sources) { AudioSources = sources ?? Array.Empty<BetterSource>(); }

        public void Pose(Vector3 position)
        {
            Position = position;
            foreach (var source in AudioSources) if (source != null) source.Position = position;
        }

        public void SetRolloff(float rolloff) { foreach (var source in AudioSources) if (source != null) source.SetRolloff(rolloff); }
        public void SetMixerGroup(AudioMixerGroup mixerGroup) { foreach (var source in AudioSources) if (source != null) source.SetMixerGroup(mixerGroup); }

        public void EnableStereo(bool stereo)
        {
            Stereo = stereo;
            foreach (var source in AudioSources) if (source != null) source.SetSpatialBlend(stereo ? 0f : 1f);
        }

        public void Enqueue(AudioClip clip, AudioClip tail, float balance, double dspTime, float length, float volume)
        {
            _samples.Add(new Sample { Clip = clip, Tail = tail, Balance = balance, DspTime = dspTime, Length = length, Volume = volume });
            var source = Array.Find(AudioSources, s => s != null && !s.source1.isPlaying) ?? (AudioSources.Length > 0 ? AudioSources[0] : null);
            source?.Play(clip, tail, balance, volume, Stereo, true);
        }
    }
}

namespace Meta.XR.Acoustics
{
    public enum AcousticModel { Automatic = -1, None = 0, ShoeboxRoom = 1 }

    // The acoustics native plugin: remembers what it was sent.
    public partial class MetaXRAcousticNativeInterface
    {
        public static readonly MetaXRAcousticNativeInterface Interface = new MetaXRAcousticNativeInterface();
        public AcousticModel Model { get; private set; }

        /// <summary>
        /// Only records the model and returns 0. The Meta XR SDK's interface instead passes the
        /// model to its native acoustics plugin and returns that plugin's result.
        /// </summary>
        public int SetAcousticModel(AcousticModel model)
        {
            Model = model;
            return 0;
        }
    }
}

public partial class MetaXRAcousticSettings : ScriptableObject
{
    private static MetaXRAcousticSettings _instance;
    public static MetaXRAcousticSettings Instance => _instance != null ? _instance : (_instance = CreateInstance<MetaXRAcousticSettings>());
    public AcousticModel AcousticModel = AcousticModel.Automatic;
}

// The audio native plugin: holds the room last sent by MetaXRAudioRoomAcousticProperties.
public partial class MetaXRAudioNativeInterface
{
    public static readonly MetaXRAudioNativeInterface Interface = new MetaXRAudioNativeInterface();
    private readonly float[] _dimensions = new float[3];
    private readonly float[] _coefficients = new float[6];
    private Vector3 _position;

    internal void SetRoom(Vector3 position, float width, float height, float depth, float[] coefficients)
    {
        _position = position;
        _dimensions[0] = width; _dimensions[1] = height; _dimensions[2] = depth;
        Array.Copy(coefficients, _coefficients, Math.Min(coefficients.Length, _coefficients.Length));
    }

    /// <summary>
    /// Copies back whatever SetRoom last stored and always returns 0, so before any SetRoom the
    /// caller gets zeros and a zero position. The Meta XR SDK's interface asks the native audio
    /// plugin for these values instead.
    /// </summary>
    public int GetRoomDimensions(float[] roomDimensions, float[] reflectionsCoefs, ref Vector3 position)
    {
        Array.Copy(_dimensions, roomDimensions, Math.Min(_dimensions.Length, roomDimensions.Length));
        Array.Copy(_coefficients, reflectionsCoefs, Math.Min(_coefficients.Length, reflectionsCoefs.Length));
        position = _position;
        return 0;
    }
}

public partial class MetaXRAudioRoomAcousticProperties : MonoBehaviour
{
    public enum MaterialPreset
    {
        AcousticTile, Brick, BrickPainted, Cardboard, Carpet, CarpetHeavy, CarpetHeavyPadded, CeramicTile,
        Concrete, ConcreteRough, ConcreteBlock, ConcreteBlockPainted, Curtain, Foliage, Glass, GlassHeavy,
        Grass, Gravel, GypsumBoard, Marble, Mud, PlasterOnBrick, PlasterOnConcreteBlock, Rubber, Soil,
        SoundProof, Snow, Steel, Stone, Vent, Water, WoodThin, WoodThick, WoodFloor, WoodOnConcrete, MetaDefault,
    }

    public bool lockPositionToListener = true;
    public float width = 8f;
    public float height = 3f;
    public float depth = 10f;
    public MaterialPreset rightMaterial = MaterialPreset.MetaDefault;
    public MaterialPreset leftMaterial = MaterialPreset.MetaDefault;
    public MaterialPreset ceilingMaterial = MaterialPreset.MetaDefault;
    public MaterialPreset floorMaterial = MaterialPreset.MetaDefault;
    public MaterialPreset frontMaterial = MaterialPreset.MetaDefault;
    public MaterialPreset backMaterial = MaterialPreset.MetaDefault;
    public float clutterFactor = 0.5f;

    // Sends this room to the native plugin each frame: its size and, in the six coefficient
    // slots, the preset ids of its walls (right, left, ceiling, floor, front, back).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var coefficients = new float[]
        {
            (float)rightMaterial, (float)leftMaterial, (float)ceilingMaterial,
            (float)floorMaterial, (float)frontMaterial, (float)backMaterial,
        };
        MetaXRAudioNativeInterface.Interface.SetRoom(transform.position, width, height, depth, coefficients);
    }
}
