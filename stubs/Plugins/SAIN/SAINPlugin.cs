// Stand-in for the SAIN bot plugin ("me.sol.sain"): only its location lookup, which the client
// patches by name (SAIN.Components.LocationClass: findLocation, Location, _foundLocation). During a
// raid the plugin keeps one LocationClass and asks it each frame until the location is found.
using System;
using System.Reflection;
using BepInEx;
using SAIN.Components;

namespace SAIN
{
    [BepInPlugin("me.sol.sain", "SAIN", "4.0.0")]
    public partial class SAINPlugin : BaseUnityPlugin
    {
        /// <summary>The current raid's location lookup; null outside a raid.</summary>
        internal static LocationClass CurrentLocation { get; private set; }

        private object _world;

        private void Update()
        {
            object world = LocationClass.CurrentGameWorld();
            if (!ReferenceEquals(world, _world))
            {
                // A new raid (or none): start a fresh lookup.
                _world = world;
                CurrentLocation = world == null ? null : new LocationClass(Logger);
            }
            CurrentLocation?.Update();
        }
    }
}

namespace SAIN.Components
{
    /// <summary>The game locations SAIN keeps separate difficulty settings for.</summary>
    public enum ELocation
    {
        None,
        Factory,
        FactoryNight,
        Customs,
        GroundZero,
        Reserve,
        Streets,
        Lighthouse,
        Shoreline,
        Labs,
        Woods,
        Interchange,
        Terminal,
        Town,
        Labyrinth,
    }

    /// <summary>Finds which SAIN location the current raid is, from the raid's location id.</summary>
    public partial class LocationClass
    {
        private readonly BepInEx.Logging.ManualLogSource _log;
        private bool _foundLocation;
        private bool _reported;

        public LocationClass(BepInEx.Logging.ManualLogSource log)
        {
            _log = log;
        }

        public ELocation Location { get; private set; }

        public void Update()
        {
            if (!_foundLocation) findLocation();
        }

        public void findLocation()
        {
            string id = CurrentLocationId();
            if (id != null && TryMap(id, out var location))
            {
                Location = location;
                _foundLocation = true;
                _log?.LogInfo("Location found: " + Location + " (" + id + ")");
                return;
            }
            // Reported once per raid; the lookup is retried every frame.
            if (!_reported)
            {
                _reported = true;
                _log?.LogError("Could not find a SAIN location for location id '" + (id ?? "<none>") + "'");
            }
        }

        private static bool TryMap(string id, out ELocation location)
        {
            // A location id spelled like one of the names (e.g. "Terminal") maps to it.
            return Enum.TryParse(id, true, out location) && location != ELocation.None;
        }

        /// <summary>Comfort.Common.Singleton&lt;EFT.GameWorld&gt;.Instance, found by name; null outside a raid.</summary>
        internal static object CurrentGameWorld()
        {
            if (_closed == null)
            {
                var singleton = GameType("Comfort.Common.Singleton`1");
                var gameWorld = GameType("EFT.GameWorld");
                if (singleton == null || gameWorld == null) return null;
                _closed = singleton.MakeGenericType(gameWorld);
            }
            var closed = _closed;
            var instantiated = closed.GetProperty("Instantiated", BindingFlags.Public | BindingFlags.Static);
            if (instantiated != null && !(instantiated.GetValue(null) is bool yes && yes)) return null;
            var instance = (MemberInfo)closed.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)
                ?? closed.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
            object world = instance is PropertyInfo p ? p.GetValue(null) : (instance as FieldInfo)?.GetValue(null);
            // A destroyed Unity object compares equal to null through its own operator.
            return world is UnityEngine.Object unity && unity == null ? null : world;
        }

        /// <summary>
        /// The raid's location id: the game world's LocationId when it has one, else the running
        /// application's raid settings (SelectedLocation.Id, then LocationId). All found by name.
        /// </summary>
        private static string CurrentLocationId()
        {
            object world = CurrentGameWorld();
            if (world == null) return null;
            if (Read(world, "LocationId") is string id && id.Length > 0) return id;
            var applicationType = GameType("EFT.TarkovApplication");
            object application = applicationType == null ? null : UnityEngine.Object.FindObjectOfType(applicationType);
            object settings = application == null ? null : Read(application, "CurrentRaidSettings");
            if (settings == null) return null;
            object selected = Read(settings, "SelectedLocation");
            return (selected == null ? null : Read(selected, "Id") as string) ?? Read(settings, "LocationId") as string;
        }

        private static object Read(object target, string name)
        {
            const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var type = target.GetType();
            var property = type.GetProperty(name, Any);
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target);
            return type.GetField(name, Any)?.GetValue(target);
        }

        private static Type _closed;

        private static Type GameType(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
