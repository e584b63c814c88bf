// Stand-in for the game's assembly (Assembly-CSharp): the application, session, raid settings and
// game/world objects of EFT. Only the members the ArenaMapPort client calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Comfort.Common;
using JsonType;
using UnityEngine;

namespace EFT
{
    public enum GameStatus { Created, Starting, Started, Stopping, Stopped }
    public enum ESessionMode { Regular, Arena }

    public partial class AbstractGame : MonoBehaviour
    {
        public GameStatus Status { get; set; } = GameStatus.Created;

        // The running raid is the game's Singleton<AbstractGame> while it exists.
        private void Awake() => Singleton<AbstractGame>.Create(this);

        private void OnDestroy() => Singleton<AbstractGame>.Release(this);
    }

    public partial class EftGamePlayerOwner { }

    /// <summary>A local raid: picks its weather and time from the raid's settings.</summary>
    public partial class BaseLocalGame<TPlayerOwner> : AbstractGame where TPlayerOwner : class
    {
        private Dictionary<string, DateTime> _specialTimeResolver = new Dictionary<string, DateTime>();
        private GameDateTime _backendDateTime = new GameDateTime(DateTime.Now);
        private EDateTime _selectedDateTime;

        public LocationSettings.Location Location { get; set; }
        public TimeAndWeatherSettings AppliedTimeAndWeather { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitWeather(TimeAndWeatherSettings timeAndWeather)
        {
            AppliedTimeAndWeather = timeAndWeather;
            if (timeAndWeather == null || Location == null) return;
            if (_specialTimeResolver.TryGetValue(Location.Id, out DateTime special))
                CurrentDateTime = special;
            else
                CurrentDateTime = _backendDateTime.Calculate();
        }

        public DateTime CurrentDateTime { get; private set; }

        public void SetSelectedDateTime(EDateTime selected)
        {
            _selectedDateTime = selected;
        }
    }

    /// <summary>The raid's clock: a start date-time advancing with real time.</summary>
    public partial class GameDateTime
    {
        private readonly DateTime _start;
        private readonly DateTime _realStart = DateTime.UtcNow;

        public GameDateTime(DateTime start) { _start = start; }

        public float TimeFactor { get; set; } = 1f;

        public DateTime Calculate() => _start + TimeSpan.FromTicks((long)((DateTime.UtcNow - _realStart).Ticks * (double)TimeFactor));
    }

    public partial class TimeAndWeatherSettings
    {
        public bool IsRandomTime;
        public bool IsRandomWeather;
    }

    public partial class GameWorld : MonoBehaviour
    {
        public Player MainPlayer { get; set; }
    }

    public partial class ClientGameWorld : GameWorld { }

    public partial class Profile
    {
        public ProfileInfo Info { get; set; } = new ProfileInfo();
    }

    public partial class ProfileInfo
    {
        public string Nickname;
        public EPlayerSide Side;
        public ProfileSettings Settings = new ProfileSettings();
    }

    public partial class ProfileSettings
    {
        public WildSpawnType Role;
    }

    /// <summary>What the player picked for the raid: location and time of day.</summary>
    public partial class RaidSettings
    {
        public string LocationId { get; set; }
        public LocationSettings.Location SelectedLocation { get; set; }
        public EDateTime SelectedDateTime { get; set; }
    }

    public partial interface IEftSession
    {
        LocationSettings LocationSettings { get; }
    }

    public partial class ClientApplication<TSession> : MonoBehaviour where TSession : class
    {
        protected TSession Session;

        public TSession GetClientBackEndSession() => Session;
    }

    /// <summary>The game application: loads a raid's map and data, and returns to the menu.</summary>
    public partial class TarkovApplication : ClientApplication<IEftSession>
    {
        public RaidSettings CurrentRaidSettings { get; set; }
        public ClientGameWorld LoadedWorld { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<ClientGameWorld> LoadMapAndData()
        {
            await Task.Yield();
            var settings = CurrentRaidSettings;
            if (settings == null) return null;
            var world = new GameObject("GameWorld").AddComponent<ClientGameWorld>();
            Singleton<GameWorld>.Create(world);
            LoadedWorld = world;
            return world;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComebackToMainMenu()
        {
            if (LoadedWorld != null)
            {
                Singleton<GameWorld>.Release(LoadedWorld);
                UnityEngine.Object.Destroy(LoadedWorld.gameObject);
                LoadedWorld = null;
            }
            CurrentRaidSettings = null;
        }
    }

    public static partial class MatchingOperation
    {
        public static bool MatchingCanceledByPlayer { get; set; }
    }

    public partial class SoundBank : ScriptableObject
    {
        public EnvironmentVariety[] Environments = new EnvironmentVariety[0];
    }

    public partial class EnvironmentVariety
    {
        public DistanceVarity[] Clips = new DistanceVarity[0];
    }

    public partial class DistanceVarity
    {
        public AudioClip[] Clips = new AudioClip[0];
    }

    public partial class SurfaceSet : ScriptableObject
    {
        public BaseBallistic.ESurfaceSound Surface;
        public SoundBank RunSoundBank;
        public SoundBank SprintSoundBank;
        public SoundBank DuckSoundBank;
    }
}

namespace EFT.Communications
{
    public enum ENotificationDurationType { Default, Long }

    public partial class NotificationManager
    {
        public static readonly List<string> Shown = new List<string>();

        public static void DisplaySingletonWarningNotification(string message, ENotificationDurationType duration = ENotificationDurationType.Default)
        {
            Shown.Add(message);
        }
    }
}

namespace EFT.InputSystem
{
    public partial class EmptyInputNode : MonoBehaviour { }
}

namespace JsonType
{
    public enum EDateTime { CURR, PAST }

    public partial class LocationSettings
    {
        public Dictionary<string, Location> locations = new Dictionary<string, Location>();

        public partial class Location
        {
            public static List<string> NightTimeAllowedIds = new List<string>();

            public string Id;
            public bool Enabled = true;

            public static IEnumerable<string> NightTimeAllowedLocations
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => NightTimeAllowedIds;
            }
        }
    }
}

namespace EFT
{
    /// <summary>The owner of the local player.</summary>
    public partial class GamePlayerOwner : MonoBehaviour
    {
        public static Player MyPlayer { get; set; }
    }
}

namespace EFT.Utilities
{
    /// <summary>Cache of resources loaded by path; Pop returns (and caches) the resource.</summary>
    public static partial class ResourcesCache
    {
        private static readonly Dictionary<string, UnityEngine.Object> Cache = new Dictionary<string, UnityEngine.Object>();

        public static T Pop<T>(string path) where T : UnityEngine.Object
        {
            if (Cache.TryGetValue(path, out var cached) && cached is T hit) return hit;
            T loaded = Resources.Load<T>(path);
            if (loaded != null) Cache[path] = loaded;
            return loaded;
        }
    }
}

namespace EFT.DataProviding
{
    /// <summary>The process-wide data services, one per type.</summary>
    public static partial class DataProvider
    {
        private static readonly Dictionary<Type, object> Data = new Dictionary<Type, object>();

        public static void SetData<T>(T value) where T : class => Data[typeof(T)] = value;

        public static T GetData<T>() where T : class => Data.TryGetValue(typeof(T), out var value) ? value as T : null;
    }
}
