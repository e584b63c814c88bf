// Stand-in for the game's assembly (Assembly-CSharp): the spatial audio system (Audio.SpatialSystem
// and its Data / Utils namespaces), only the members the ArenaMapPort client calls. No mixing:
// rooms, portals and occlusion containers are bookkeeping.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Audio.AmbientSubsystem;
using Audio.SpatialSystem.Data;
using Audio.SpatialSystem.Utils;
using EFT;
using UnityEngine;

namespace Audio.SpatialSystem
{
    public partial interface ISpatialAudioRoom
    {
        short ID { get; }
        string Name { get; }
        EAudioRoomTypeMask Type { get; }
        bool IsValid { get; }
        bool IsOutdoor { get; }
        bool IsIsolated { get; }
        Bounds Bounds { get; }
        RoomAmbientData RoomAmbientData { get; }
    }

    public partial class SpatialAudioSystem : MonoBehaviourSingleton<SpatialAudioSystem>
    {
        public static bool Initialized;
        // Raised when the listener moves into another room (or out of every room).
        public static event Action<ISpatialAudioRoom> ListenerRoomChanged;
        public SpatialAudioLocationInfo _locationInfo;
        public AudioOcclusionSettings OcclusionSettings;
        public SpatialAudioPoolsConfig poolsConfig;
        public ISpatialAudioRoom ListenerCurrentRoom { get; private set; }
        private readonly Dictionary<int, (GameObject Owner, BetterSource Source)> _containers = new Dictionary<int, (GameObject, BetterSource)>();
        private int _nextContainer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SpatialAudioSystem CreateSpatialAudioSystem()
        {
            var existing = Instantiated ? Instance : UnityEngine.Object.FindObjectOfType<SpatialAudioSystem>();
            if (existing != null) return existing;
            return new GameObject("SpatialAudioSystem").AddComponent<SpatialAudioSystem>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task Initialize(CancellationToken token, IProgress<float> progress)
        {
            token.ThrowIfCancellationRequested();
            // Registers the rooms and portals of the loaded cross-scene groups and loads the bake
            // named by the location info into the process-wide data container. The stand-in's bake
            // is JSON: {"room_pairs": [{"id": n, "routes": [portal ids...]}, ...]}.
            var data = EFT.DataProviding.DataProvider.GetData<SpatialAudioDataContainer>();
            if (data == null) EFT.DataProviding.DataProvider.SetData(data = new SpatialAudioDataContainer());
            data.RoomsByID.Clear(); data.PortalsByID.Clear(); data.RoomPairsByID.Clear(); data.RoutesDataCount = 0;
            foreach (var group in SpatialAudioCrossSceneGroup.AllCrossGroups)
            {
                foreach (var room in group.AudioRooms) if (room != null && room.IsValid) data.RoomsByID[room.ID] = room;
                foreach (var portal in group.AudioPortals) if (portal != null) data.PortalsByID[portal.ID] = portal;
            }
            string bake = _locationInfo != null ? _locationInfo.relativeBakeDataPath : null;
            if (!string.IsNullOrEmpty(bake))
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(bake));
                foreach (var pair in root["room_pairs"])
                    data.RoomPairsByID.Add((int)pair["id"], new RoomPairData { Routes = pair["routes"].ToObject<int[]>() });
                data.RoutesDataCount = data.RoomPairsByID.Count;
            }
            progress?.Report(1f);
            Initialized = true;
            return Task.CompletedTask;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ProcessSourceOcclusion(GameObject owner, BetterSource source, EOcclusionTest occlusionTest, float maxDistance, Vector3 offset, bool isInteractive)
        {
            if (!Initialized || source == null) return -1;
            int id = _nextContainer++;
            _containers[id] = (owner, source);
            return id;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessInteractiveObjectOcclusion(GameObject interactiveObject, BetterSource source)
        {
            if (!Initialized) throw new InvalidOperationException("SpatialAudioSystem is not initialized");
        }

        public void UnregisterContainer(int containerId) => _containers.Remove(containerId);

        // The listener's room: the highest-priority valid room whose bounds hold the listener.
        private void Update()
        {
            var listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            if (listener == null) return;
            Vector3 p = listener.transform.position;
            SpatialAudioRoom best = null;
            foreach (var group in SpatialAudioCrossSceneGroup.AllCrossGroups)
                foreach (var room in group.AudioRooms)
                    if (room != null && room.IsValid && room.Bounds.Contains(p) && (best == null || room.priority > best.priority))
                        best = room;
            if (ReferenceEquals(best, ListenerCurrentRoom)) return;
            ListenerCurrentRoom = best;
            ListenerRoomChanged?.Invoke(best);
        }
    }

    public partial class SpatialAudioRoom : MonoBehaviour, ISpatialAudioRoom, ISpatialRoom
    {
        public partial class RoomConnection
        {
            public SpatialAudioRoom connectedRoom;
            public BaseSpatialAudioPortal[] connectingPortals;
        }

        public short _iD;
        public int priority;
        public float WallOcclusion;
        public bool Outdoor;
        public bool Isolated;
        public EAudioRoomTypeMask _type;
        public bool FitToGeometry;
        public bool OnlyWired;
        public float _roomSize;
        public Bounds _bounds;
        public List<AudioTriggerArea> Areas = new List<AudioTriggerArea>();
        public RoomAmbientData AmbientData;
        public List<RoomConnection> roomConnections = new List<RoomConnection>();
        private RoomAmbientSoundPlayer _roomAmbientSoundPlayer;

        public short ID => _iD;
        public string Name { get; set; }
        public EAudioRoomTypeMask Type => _type;
        public bool IsValid => IsRoomValid();
        public bool IsOutdoor => Outdoor;
        public bool IsIsolated => Isolated;
        public Bounds Bounds => _bounds;
        public RoomAmbientData RoomAmbientData => AmbientData;

        public bool IsRoomValid() => _iD >= 0 && Areas != null && _bounds.size.sqrMagnitude > 0f;

        internal RoomAmbientSoundPlayer AmbientSoundPlayer
            => _roomAmbientSoundPlayer ?? (_roomAmbientSoundPlayer = new RoomAmbientSoundPlayer(this));
    }

    public partial class BaseSpatialAudioPortal : MonoBehaviour
    {
        public enum PortalType { Door }
        public enum PortalState : byte { }

        public short _iD;
        public float _transmission;
        public float Depth;
        public string portalName;
        public bool FitToGeometry;
        public bool AutoRotate;
        public PortalType portalType;
        public PortalState state;
        public Collider portalCollider;
        public float traversalMaxCost;
        public bool ToOutdoor;
        public AnimationCurve openEnvelope;
        public AnimationCurve closeEnvelope;
        public float openFadeTime;
        public float closeFadeTime;
        public List<SpatialAudioRoom> _connectedRooms = new List<SpatialAudioRoom>();
        public string DoorID = "";

        public short ID => _iD;
        public SpatialAudioRoom FrontRoom => _connectedRooms.Count > 0 ? _connectedRooms[0] : null;
        public SpatialAudioRoom BackRoom => _connectedRooms.Count > 1 ? _connectedRooms[1] : null;
    }

    public partial class SpatialAudioPortal : BaseSpatialAudioPortal { }

    public partial class SpatialAudioCrossSceneGroup : MonoBehaviour
    {
        public static readonly List<SpatialAudioCrossSceneGroup> AllCrossGroups = new List<SpatialAudioCrossSceneGroup>();
        public List<SpatialAudioRoom> AudioRooms = new List<SpatialAudioRoom>();
        public List<BaseSpatialAudioPortal> AudioPortals = new List<BaseSpatialAudioPortal>();

        private void Awake() { if (!AllCrossGroups.Contains(this)) AllCrossGroups.Add(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() => AllCrossGroups.Remove(this);
    }

    public partial class AudioTriggerArea : MonoBehaviour
    {
        public Collider areaCollider;
        public bool _validatePlayerCenterInside;
    }

    public partial class SpatialAudioSourceContainer
    {
        public ISpatialAudioRoom CurrentAudioRoom;
    }

    public partial class SpatialAudioOccluder
    {
        public SpatialAudioSourceContainer SourceContainer = new SpatialAudioSourceContainer();
        public float PropagationEffect = 1f;
        public float ObstructionEffect = 1f;
        public float OcclusionEffect = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyOcclusionToSource(float deltaTime, BetterSource source)
        {
            if (source != null) source.OcclusionVolumeFactor = PropagationEffect * ObstructionEffect * OcclusionEffect;
        }
    }

    // Plays a room's tone while the listener is inside the room.
    public partial class RoomAmbientSoundPlayer
    {
        public readonly ISpatialAudioRoom Room;
        public BetterSource _source;
        public RoomAmbientSoundPlayer(ISpatialAudioRoom room) { Room = room; }

        public void Play()
        {
            var data = Room.RoomAmbientData;
            if (_source != null || data == null || data.RoomTone == null || !BetterAudio.Instantiated) return;
            _source = BetterAudio.Instance.GetSource(BetterAudio.AudioSourceGroupType.Environment, true, true);
            if (_source == null) return;
            _source.Loop = true;
            _source.SetSpatialBlend(0f);
            _source.Play(data.RoomTone, null, 1f, data.RoomToneVolume, false, false);
        }

        public void TryReleaseSourceIfNotNull()
        {
            if (_source == null) return;
            _source.Release();
            _source = null;
        }
    }

    // Follows the listener's room: stops the tone of the room left and plays the tone of the room
    // entered.
    public partial class RoomToneController : IDisposable
    {
        public ISpatialAudioRoom _prevEnteredRoom;

        public RoomToneController()
        {
            SpatialAudioSystem.ListenerRoomChanged += OnRoomChanged;
            if (SpatialAudioSystem.Instantiated) OnRoomChanged(SpatialAudioSystem.Instance.ListenerCurrentRoom);
        }

        private void OnRoomChanged(ISpatialAudioRoom room)
        {
            if (room == null || !room.IsValid || ReferenceEquals(room, _prevEnteredRoom)) return;
            (_prevEnteredRoom as SpatialAudioRoom)?.AmbientSoundPlayer.TryReleaseSourceIfNotNull();
            _prevEnteredRoom = room;
            (room as SpatialAudioRoom)?.AmbientSoundPlayer.Play();
        }

        public void Dispose()
        {
            SpatialAudioSystem.ListenerRoomChanged -= OnRoomChanged;
            (_prevEnteredRoom as SpatialAudioRoom)?.AmbientSoundPlayer.TryReleaseSourceIfNotNull();
            _prevEnteredRoom = null;
        }
    }
}

namespace Audio.SpatialSystem.Data
{
    public partial class AudioOcclusionSettings : ScriptableObject { }

    public partial class SpatialAudioLocationInfo : ScriptableObject
    {
        public string relativeBakeDataPath;
        public LocationBakeSettings bakeSettings;
        public uint roomsCount;
        public uint portalsCount;
        public uint routesCount;
        public uint roomPairsCount;
        public uint maxRoutesCount;
        public uint maxRoutePortalsCount;
    }

    public partial class RoomPairData
    {
        public int[] Routes = Array.Empty<int>();
    }

    public partial class SpatialAudioDataContainer
    {
        public Dictionary<short, SpatialAudioRoom> RoomsByID = new Dictionary<short, SpatialAudioRoom>();
        public Dictionary<short, BaseSpatialAudioPortal> PortalsByID = new Dictionary<short, BaseSpatialAudioPortal>();
        public Dictionary<int, RoomPairData> RoomPairsByID = new Dictionary<int, RoomPairData>();
        public int RoutesDataCount;
    }

    public partial class RoomAmbientData
    {
        public float FadeInSeconds;
        public float FadeOutSeconds;
        public float RoomToneVolume;
        public AudioClip RoomTone;
        public float OutdoorAmbientVolume;
        public float OutdoorAmbientHighCutFreq;
        public bool UseVolumeRange;
        public float PrecipitationVolume;
        public Vector2 PrecipitationVolumeRange;
        public string ReverbPreset;
        public float ReverbSendVolume;
        public Audio.AmbientSubsystem.Data.SeasonSoundPreset SeasonSoundPreset;
    }
}

namespace Audio.SpatialSystem.Utils
{
    public partial class SpatialAudioPoolsConfig
    {
        public int parallelPropagationCalculatorsPreCacheCount = 4;
        public int combinedCalculatorsPreCacheCount = 4;
        public int transmissionCalculatorsPoolCount = 4;
        public int pendingCompleteCalculatorsCount = 4;
    }

    public partial class LocationBakeSettings
    {
        public int maxDepthIndoorToIndoor;
        public int maxDepthIndoorToOutdoor;
        public int maxDepthOutdoorToOutdoor;
        public int maxDistanceOutdoorToOutdoor;
        public int maxDistanceIndoorToOutdoor;
        public int maxDistanceIndoorToIndoor;
    }
}

namespace EFT
{
    /// <summary>A spatial room as the player's code sees it; SpatialAudioRoom implements it.</summary>
    public partial interface ISpatialRoom
    {
        short ID { get; }
    }
}
