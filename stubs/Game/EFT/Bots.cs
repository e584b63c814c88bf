// Stand-in for the game's assembly (Assembly-CSharp): the bot controller, spawner, zones, owners
// and AI placement data of EFT. Only the members the ArenaMapPort client calls; the bot brain is a
// data holder (no AI runs here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EFT.Game.Spawning;
using UnityEngine;

namespace EFT
{
    /// <summary>
    /// Spawns bot waves into the scene's zones. BotsController.Init stores the spawner and zones,
    /// has each zone gather its child SpawnPointMarkers when it has none, and only then lets
    /// ActivateBotsByWave spawn. A wave spawns in every zone whose GameObject name equals its
    /// SpawnAreaName. TryToSpawnInZoneInner returns a SimpleBotSpawnDelayModel without spawning
    /// when the min/max check finds no room (3 persons plus 2 is above a MaxPersons of 4).
    /// Otherwise it creates count bots at the zone's position. Each bot gets a new GameObject with
    /// a Player and a BotOwner and is pre-activated straight through to Active, with a "Patrol"
    /// brain layer and an unpaused mover. It joins the bot list only when the spawner's BotGame is
    /// set.
    /// </summary>
    public enum WildSpawnType { marksman, assault, pmcBot, arenaFighter }
    public enum BotDifficulty { easy }
    public enum EPlayerSide { Usec }
    public enum EBotState { NonActive, PreActive, Active }

    public partial interface IBotGame
    {
        BotsController BotsController { get; }
    }

    /// <summary>The raid's bot controller: initialised with the scene's bot zones.</summary>
    public partial class BotsController
    {
        private bool _canSpawn;
        private BotZone[] _botZones = new BotZone[0];

        public BotSpawner BotSpawner { get; set; }
        public BotsClass Bots { get; } = new BotsClass();
        public BotZonesLeaveController ZonesLeaveController { get; set; } = new BotZonesLeaveController();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(IBotGame botGame, BotSpawner botSpawner, BotZone[] botZones)
        {
            BotSpawner = botSpawner;
            _botZones = botZones ?? new BotZone[0];
            var holder = UnityEngine.Object.FindObjectOfType<AICorePointHolder>();
            holder?.GetCorePoint();
            foreach (var zone in _botZones) { if (zone != null) zone.Init(); }
            _canSpawn = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateBotsByWave(SpawnWave wave)
        {
            if (!_canSpawn || wave == null || BotSpawner == null) return;
            foreach (var zone in _botZones)
            {
                if (zone != null && zone.name == wave.SpawnAreaName)
                    BotSpawner.TryToSpawnInZoneInner(zone, new BotCreationData(), wave.BotsCount, wave.WithCheckMinMax, true, null, false);
            }
        }
    }

    public partial class BotsClass
    {
        public List<BotOwner> BotOwners { get; } = new List<BotOwner>();
    }

    public partial class BotZonesLeaveController { }

    public partial class BotSpawner
    {
        private ISpawnSystem _spawnSystem;

        public IBotGame BotGame { get; set; }
        public bool IsProfilesLoaded { get; set; }
        public int MaxBots { get; set; }
        public int AllBotsWithLoaded { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SimpleBotSpawnDelayModel TryToSpawnInZoneInner(BotZone botZone, BotCreationData data, int count, bool withCheckMinMax, bool newWave, List<ISpawnPoint> pointsToSpawn, bool forcedSpawn)
        {
            if (botZone == null || data == null || count <= 0) return null;
            if (withCheckMinMax && !botZone.HaveFreeSpace(count)) return new SimpleBotSpawnDelayModel();
            // The wave's bots are created in the zone and registered.
            for (int i = 0; i < count; i++) ActivateBotCallback(new BotCreatorClient().CreateBot(null, botZone.transform.position), data);
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateBotCallback(BotOwner bot, BotCreationData data)
        {
            if (bot == null) return;
            bot.BotState = EBotState.Active;
            BotGame?.BotsController?.Bots.BotOwners.Add(bot);
        }
    }

    public partial class BotCreatorClient
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BotOwner CreateBot(Profile profile, Vector3 position)
        {
            var go = new GameObject(profile?.Info?.Nickname ?? "Bot");
            go.transform.position = position;
            var player = go.AddComponent<Player>();
            player.Profile = profile;
            BotOwner bot = BotOwner.Create(player, null);
            method_3(bot);
            return bot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void method_3(BotOwner bot)
        {
            bot?.PreActivate();
        }
    }

    public partial class BotCreationData
    {
        public bool SpawnStopped { get; set; }
        public EPlayerSide Side { get; set; }
        public List<Profile> Profiles { get; } = new List<Profile>();

        public bool CanAtZoneByType(BotZone zone, BotZonesLeaveController leaveController) => zone != null;
    }

    public partial class SpawnWave
    {
        public string SpawnAreaName;
        public int BotsCount;
        public EPlayerSide Side;
        public WildSpawnType WildSpawnType;
        public BotDifficulty Difficulty;
        public float Time;
        public bool WithCheckMinMax;
    }

    public partial class SimpleBotSpawnDelayModel { }

    /// <summary>A bot zone of the scene: its spawn point markers, spawn points and patrol ways.</summary>
    public partial class BotZone : MonoBehaviour
    {
        public List<SpawnPointMarker> SpawnPointMarkers = new List<SpawnPointMarker>();
        public ISpawnPoint[] SpawnPoints = new ISpawnPoint[0];
        public PatrolWay[] PatrolWays = new PatrolWay[0];
        public int MaxPersons = 4;
        public bool SnipeZone;
        public bool CanSpawnBoss;
        public int Persons;

        public static bool IsOnNavMesh(Vector3 position)
        {
            return UnityEngine.AI.NavMesh.SamplePosition(position, out _, 1f, -1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            if (SpawnPointMarkers.Count == 0) SpawnPointMarkers.AddRange(GetComponentsInChildren<SpawnPointMarker>());
        }

        public bool HaveFreeSpace(int count) => Persons + count <= MaxPersons;
    }

    public partial class PatrolWay : MonoBehaviour
    {
        public List<PatrolPoint> Points = new List<PatrolPoint>();
    }

    public partial class PatrolPoint : MonoBehaviour
    {
        public int CorePointId;
        public List<PatrolPoint> SubPoints = new List<PatrolPoint>();
        public Vector3 position => transform.position;
    }

    public partial class PatrollingData
    {
        public PatrolStatus Status;
        public object PointChooser;
        public PatrolWay Way;
        public CurrentPatrolPoint CurPatrolPoint;
    }
    public enum PatrolStatus { None }
    public partial class CurrentPatrolPoint { public PatrolPoint TargetPoint; }

    /// <summary>A bot: created for a player, pre-activated, then activated (method_10).</summary>
    public partial class BotOwner : MonoBehaviour
    {
        public Player GetPlayer { get; private set; }
        public Profile Profile => GetPlayer?.Profile;
        public EBotState BotState { get; set; }
        public Vector3 Position => transform.position;
        public AICorePoint StartCorePoint { get; set; }
        public BotBrain Brain { get; set; }
        public BotStandBy StandBy { get; set; }
        public BotMover Mover { get; set; }
        public PatrollingData PatrollingData { get; set; }
        public BotsGroup BotsGroup { get; set; }
        public BotBoss Boss { get; set; }
        public BotFollower BotFollower { get; set; }
        public BotHealth HealthController { get; set; }
        public BotMemory Memory { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BotOwner Create(Player player, AICorePoint corePointId)
        {
            var bot = player.gameObject.AddComponent<BotOwner>();
            bot.GetPlayer = player;
            bot.StartCorePoint = corePointId;
            return bot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreActivate()
        {
            BotState = EBotState.PreActive;
            method_10();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void method_10()
        {
            Brain = Brain ?? new BotBrain();
            Mover = Mover ?? new BotMover();
            Brain.Activate();
            Mover.Activate();
            BotState = EBotState.Active;
        }
    }

    public partial class BotBrain
    {
        private string _layer;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate() { _layer = "Patrol"; }
        public string ActiveLayerName() => _layer;
    }
    public enum BotStandByType { active }
    public partial class BotStandBy { public BotStandByType StandByType; }
    public partial class BotMover
    {
        public bool IsMoving, Sprinting, Pause;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate() { Pause = false; }
    }
    public partial class BotsGroup { public int MembersCount; public BotZone BotZone; }
    public partial class BotBoss { public bool IamBoss; }
    public partial class BotFollower { public bool HaveBoss; }
    public partial class BotHealth { public bool IsAlive = true; }
    public partial class BotMemory { public bool IsPeace = true; }

    /// <summary>The scene's AI core points (the bots' navigation anchors).</summary>
    public partial class AICorePoint : MonoBehaviour
    {
        public int Id;
        public int ConnectionGroupId;
        public List<AICorePoint> Connections = new List<AICorePoint>();

        public Vector3 Position => transform.position;

        public void ClearConnections() => Connections.Clear();

        public void SetIds(int id, int connectionGroupId)
        {
            Id = id;
            ConnectionGroupId = connectionGroupId;
        }
    }

    public partial class AICorePointHolder : MonoBehaviour
    {
        public List<AICorePoint> CorePoints;

        public void AddCorePoint(AICorePoint point)
        {
            if (CorePoints == null) CorePoints = new List<AICorePoint>();
            CorePoints.Add(point);
            point.transform.SetParent(transform, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AICorePoint GetCorePoint(int id = 0, int groupId = 0)
        {
            foreach (var point in CorePoints)
                if (point != null && point.Id == id && point.ConnectionGroupId == groupId) return point;
            return null;
        }
    }

    public partial class AIManualPointsHolder : MonoBehaviour { }
    public partial class AIMinesPositionsHolder : MonoBehaviour { }
    public partial class AIDangerPlacesHolder : MonoBehaviour { }
    public partial class AIPlaceInfoHolder : MonoBehaviour { }
    public partial class AIPatrolsData : MonoBehaviour { }

    public partial class AICoversData : MonoBehaviour
    {
        public AICorePointHolder AICorePointsHolder;
    }

    public partial class GroupPoint { }

    /// <summary>The raid's stationary weapons controller (empty when the map authors none).</summary>
    public partial class AIStationaryController : MonoBehaviour { }

    /// <summary>The voxel grid of the bots' cover data.</summary>
    public partial class AIVoxelesData : MonoBehaviour
    {
        public List<NavGraphVoxelSimple> VoxelsList;
        public Vector3 MinVoxelesValues;
        public Vector3 MaxValues;

        public void SetMaxValues(Vector3 max) => MaxValues = max;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestoreData(Dictionary<int, GroupPoint> groupPoints, AICoversData coversData)
        {
            if (VoxelsList == null) throw new NullReferenceException("VoxelsList");
        }
    }

    public partial class NavMeshDoorLink { }

    /// <summary>One cell of the voxel grid: its centre and grid indices.</summary>
    public partial class NavGraphVoxelSimple
    {
        public NavGraphVoxelSimple(Vector3 position, int x, int y, int z, int id)
        {
            Position = position; X = x; Y = y; Z = z; Id = id;
        }

        public Vector3 Position;
        public int X, Y, Z, Id;
        public bool HaveNavMesh;
        public List<NavMeshDoorLink> DoorLinks;
    }
}
