/*
 * Exercises the raid-start work for ported arena maps by running real raids on the host and
 * checking the scene afterwards. Each test authors the objects a map would bring into a named
 * scene through the fill callback of Raid, lets HostGame.StartRaid load it, and then asserts on
 * transforms, components, settings and log lines in the body. The tests share one client through
 * the "client" collection, so anything a test changes in settings, files, developer mode or static
 * state is put back in finally blocks. Log assertions all read from a mark taken before the
 * action, so lines from earlier tests never satisfy them.
 */
using System.Reflection;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using BepInEx.Logging;
using EFT;
using EFT.Game.Spawning;
using EFT.Interactive;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using ArenaMapPort.Hosting;
using Xunit;
using Object = UnityEngine.Object;
using static ArenaMapPort.Client.Tests.Client;

namespace ArenaMapPort.Client.Tests;

/// <summary>Raid start (jobs R1-R8): the objects a map's bundle would bring are authored into their
/// scene as it loads (HostGame.StartRaid); the repairs run from the host's raid-start calls.</summary>
[Collection("client")]
public class RaidStartTests
{
    /// <summary>
    /// The two maps these tests raid on, taken from the registry, so expected names, exits,
    /// monitors and keys come from the same descriptors the host uses.
    /// </summary>
    private static readonly ArenaMapDescriptor AirPit = ArenaMapRegistry.AirPit, Equator = ArenaMapRegistry.Equator;

    // ---- helpers ----

    /// <summary>Runs a raid on the map with the objects <paramref name="fill"/> authors into the
    /// scene as it loads; the raid always ends.</summary>
    private static void Raid(ArenaMapDescriptor map, string scene, Action fill, Action body)
    {
        // Reads the host before the raid starts; the value itself is discarded.
        _ = Client.Host;
        // The fill callback is paired with its scene and runs as that scene loads; its argument is
        // ignored, so fill always authors into the scene named here.
        Client.Host.StartRaid(map, JsonType.EDateTime.CURR, (scene, _ => fill()));
        // EndRaid sits in finally so a failed assertion still ends the raid and unloads its scenes
        // before the next test in the shared collection starts one.
        try { body(); }
        finally { Client.Host.EndRaid(); }
    }

    /// <summary>
    /// Joins every line logged since the mark; used as the failure message so a failed log check
    /// shows what was actually logged.
    /// </summary>
    private static string Log(int mark) => string.Join("\n", Client.Since(mark));

    /// <summary>
    /// Passes when the points are closer than tol, 1 cm by default, and reports both vectors
    /// otherwise.
    /// </summary>
    private static void Near(Vector3 want, Vector3 got, float tol = 0.01f)
        => Assert.True(Vector3.Distance(want, got) < tol, $"want {want}, got {got}");

    /// <summary>
    /// Adds a solid box collider of the given size, centred on the transform unless the caller
    /// moves its center afterwards.
    /// </summary>
    private static void Box(Transform t, Vector3 size)
    {
        var box = t.gameObject.AddComponent<BoxCollider>();
        box.size = size;
    }

    // ---- R1 ----

    [Fact]
    public void R1_SpawnFix_NamesInfiltration_MakesTriggers_MovesBlockedSpawns_InOrder()
    {
        // Four spawn markers, each set up for one rule: a missing infiltration is filled in, a
        // marker's own collider becomes a trigger, a marker inside a SPAWN_BOUND barrier stays
        // put, and a marker inside a crate is moved.
        const string scene = "Arena_Equator_DesignStuff";
        SpawnPoint free = null, own = null, bound = null, blocked = null;
        SpawnPointMarker ownMarker = null;
        Raid(Equator, scene, () =>
        {
            // Floor 60 m square and 1 m thick at y -0.5, so its top is at y 0 where every marker
            // stands, and there is free floor to move a blocked spawn onto.
            Box(Node(scene, "R1/Floor", new Vector3(0f, -0.5f, 0f)), new Vector3(60f, 1f, 60f));
            // Builds a marker node under R1, gives it a player spawn point with the given
            // infiltration, and optionally a solid 1 x 2 x 1 box raised 1 m so it spans y 0 to 2
            // around the marker.
            SpawnPoint Marker(string name, Vector3 at, string infil, bool solid)
            {
                Transform t = Node(scene, "R1/" + name, at);
                var m = t.gameObject.AddComponent<SpawnPointMarker>();
                m.SpawnPoint = new SpawnPoint { Name = name, Categories = ESpawnCategoryMask.Player, Infiltration = infil };
                // The collider is read back through GetComponent, which finds the box that Box
                // just added.
                if (solid) { Box(t, new Vector3(1f, 2f, 1f)); ((BoxCollider)t.GetComponent<Collider>()).center = Vector3.up; }
                // Keeps the marker itself so the body can check its _collider after the triggers
                // are made.
                if (name == "own") ownMarker = m;
                return m.SpawnPoint;
            }
            // A null infiltration is expected to be replaced by the map descriptor's
            // InfiltrationName.
            free = Marker("free", new Vector3(0f, 0f, 0f), null, false);
            // Its own solid collider would block it if the triggers were not made first.
            own = Marker("own", new Vector3(10f, 0f, 0f), "Authored", true);
            // Inside a SPAWN_BOUND wall: kept once the barriers are off.
            Box(Node(scene, "R1/SPAWN_BOUND_A", new Vector3(-10f, 1f, 0f)), new Vector3(2f, 2f, 2f));
            // The barrier box at (-10, 1, 0) with size 2 spans y 0 to 2 and x -11 to -9, so this
            // marker at (-10, 0, 0) touches it.
            bound = Marker("bound", new Vector3(-10f, 0f, 0f), null, false);
            // Inside a crate: moved to the nearest free floor.
            Box(Node(scene, "R1/Crate", new Vector3(0f, 1f, 10f)), new Vector3(1.5f, 2f, 1.5f));
            // The crate spans x -0.75 to 0.75, y 0 to 2 and z 9.25 to 10.75, so a marker at (0, 0,
            // 10) sits inside it.
            blocked = Marker("blocked", new Vector3(0f, 0f, 10f), null, false);
        }, () =>
        {
            // Only the marker with no infiltration takes the descriptor's name; the authored one
            // keeps "Authored".
            Assert.Equal(Equator.InfiltrationName, free.Infiltration);
            Assert.Equal("Authored", own.Infiltration);
            // The marker's own collider must be a trigger; otherwise it would count as blocking
            // and the marker would be moved, which the next line rules out.
            Assert.True(ownMarker._collider.isTrigger);
            Near(new Vector3(10f, 0f, 0f), own.Position);
            Near(new Vector3(-10f, 0f, 0f), bound.Position);
            // The barrier's collider ends up disabled, which is why the marker inside it was not
            // treated as blocked.
            Assert.False(Node(scene, "R1/SPAWN_BOUND_A").GetComponent<Collider>().enabled);
            // The blocked spawn must end at least 1.4 m from where it was authored; the position
            // is printed on failure.
            Assert.True(Vector3.Distance(blocked.Position, new Vector3(0f, 0f, 10f)) >= 1.4f, blocked.Position.ToString());
            // Moving the spawn point also moves its marker's transform, so the two positions stay
            // equal.
            Assert.Equal(blocked.Position, Node(scene, "R1/blocked").position);
        });
    }

    // ---- R2 / R3 ----

    private const string Shoot = "Arena_AirPit_ShootOut";
    /// <summary>
    /// Local position of the passport door in its closed pose, used when the door is authored.
    /// </summary>
    private static readonly Vector3 PassportClosed = new(-0.481f, -3.23f, 3.099f);

    /// <summary>
    /// Authors the AirPit ShootOut objects the door and gate rules act on: a bus door, a fence
    /// blocker, a passport door with its collider, its red fog and emissive objects, an exit light
    /// that starts off, and a pair of sliding respawn leaves.
    /// </summary>
    private static void FillAirPitDoors()
    {
        // The bus door starts with zero rotation; R2 expects it turned to 127 degrees about z
        // after raid start.
        Node(Shoot, "BUS_DOORS/Apron_bus_MAZ_doors/Apron_bus_MAZ_door_L_01_part_01", new Vector3(-0.129f, 0.729f, 2.152f), Vector3.zero);
        // A blocker that R2 expects to be deactivated.
        Node(Shoot, "SBG_Arena_AirPit_ShootOut/SOO/Prison_Metal_Fence_01 (2)");
        // The passport door starts closed at a -90 degree x rotation; R3 expects it held there
        // until release.
        Transform door = Node(Shoot, "PASSPORT_CONTROL_DOORS/Passport_control_01_Door (1)", PassportClosed, new Vector3(-90f, 0f, 0f));
        // The box gives the door a solid collider while it is held closed.
        Box(door, new Vector3(1f, 2f, 0.1f));
        Node(Shoot, "PASSPORT_CONTROL_DOORS/RED/RedFog");
        Node(Shoot, "PASSPORT_CONTROL_EMISSIVE");
        // Starts inactive; releasing the gates is expected to switch it on.
        Node(Shoot, "BUS_LIGHT/emergency_exit_light_emissive/emergency_exit_light 1/Point light").gameObject.SetActive(false);
        // A respawn gate no descriptor row covers: its leaves slide 1.38 m.
        Node(Shoot, "SBG_Arena_AirPit_ShootOut/SOO/Door_Sliding_Respawn (9)/Door_Sliding_Respawn_L", new Vector3(0.7f, 0f, 0f));
        // The two leaves sit 0.7 m either side of the gate's centre, so an opening moves them
        // apart in opposite directions.
        Node(Shoot, "SBG_Arena_AirPit_ShootOut/SOO/Door_Sliding_Respawn (9)/Door_Sliding_Respawn_R", new Vector3(-0.7f, 0f, 0f));
    }

    /// <summary>
    /// Booth doors open at raid start without waiting for any release.
    /// </summary>
    [Fact]
    public void R2_BoothDoors_OpenToTheirPoses_AndBlockersGoOff()
    {
        // Uses the shared door fill, so R2, R3 and the switch tests all start from the same
        // authored scene.
        Raid(AirPit, Shoot, FillAirPitDoors, () =>
        {
            Transform bus = Node(Shoot, "BUS_DOORS/Apron_bus_MAZ_doors/Apron_bus_MAZ_door_L_01_part_01");
            // Rotations are compared by angle with a 0.5 degree tolerance, so two Euler triples
            // that describe the same pose still match.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, 127f), bus.localRotation) < 0.5f, bus.localEulerAngles.ToString());
            Assert.False(Node(Shoot, "SBG_Arena_AirPit_ShootOut/SOO/Prison_Metal_Fence_01 (2)").gameObject.activeSelf);
            // The leaf gate of a plain path opens with the booth doors.
            Near(new Vector3(0.7f + 1.38f, 0f, 0f), Node(Shoot, "SBG_Arena_AirPit_ShootOut/SOO/Door_Sliding_Respawn (9)/Door_Sliding_Respawn_L").localPosition);
            // Each leaf slides 1.38 m further out: 0.7 + 1.38 gives 2.08 m on the left, and -2.08
            // m on the right.
            Near(new Vector3(-0.7f - 1.38f, 0f, 0f), Node(Shoot, "SBG_Arena_AirPit_ShootOut/SOO/Door_Sliding_Respawn (9)/Door_Sliding_Respawn_R").localPosition);
        });
    }

    /// <summary>
    /// Spawn gates are held closed and carved into the navmesh at raid start, then opened when
    /// released.
    /// </summary>
    [Fact]
    public void R3_SpawnGates_HeldClosedAndCarved_ThenReleasedWithSounds()
    {
        // The held state is checked first; the release happens later in the body.
        Raid(AirPit, Shoot, FillAirPitDoors, () =>
        {
            Transform door = Node(Shoot, "PASSPORT_CONTROL_DOORS/Passport_control_01_Door (1)");
            Transform light = Node(Shoot, "BUS_LIGHT/emergency_exit_light_emissive/emergency_exit_light 1/Point light");
            Assert.True(Quaternion.Angle(Quaternion.Euler(-90f, 0f, 0f), door.localRotation) < 0.5f);
            Assert.True(Node(Shoot, "PASSPORT_CONTROL_DOORS/RED/RedFog").gameObject.activeSelf);
            Assert.True(Node(Shoot, "PASSPORT_CONTROL_EMISSIVE").gameObject.activeSelf);
            Assert.False(light.gameObject.activeSelf);
            // While held, a carving NavMeshObstacle named after the passport doors exists.
            Assert.Contains(Object.FindObjectsOfType<NavMeshObstacle>(), o => o.carving && o.name.Contains("PASSPORT_CONTROL_DOORS"));

            // The mark is taken just before the release, so the sound message must come from this
            // release.
            int mark = Client.Mark;
            SpawnGates.Release();
            // After 0.2 s the gate sound package is reported unusable for this map, and the doors
            // still open without sounds.
            HostGame.RunFor(0.2f);
            Assert.True(Client.Logged(mark, "[GateSounds] the gate sound package of arena_airpit is unusable"), Log(mark));
            // Two more seconds give the doors time to swing to their open pose.
            HostGame.RunFor(2f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(-90f, 90f, 0f), door.localRotation) < 0.5f, door.localEulerAngles.ToString());
            Assert.False(Node(Shoot, "PASSPORT_CONTROL_DOORS/RED/RedFog").gameObject.activeSelf);
            Assert.False(Node(Shoot, "PASSPORT_CONTROL_EMISSIVE").gameObject.activeSelf);
            Assert.True(light.gameObject.activeSelf);
            // Once released, the carving obstacle is gone.
            Assert.DoesNotContain(Object.FindObjectsOfType<NavMeshObstacle>(), o => o.name.Contains("PASSPORT_CONTROL_DOORS"));
        });
    }

    /// <summary>
    /// Held gates open by themselves once the configured hold time has passed.
    /// </summary>
    [Fact]
    public void R3_AutoRelease_OpensTheHeldGatesAfterTheHoldTime()
    {
        // The hold is set to 1 s here so the test can wait past it.
        ConfigEntry<float> hold = Setting<float>("Spawns", "SpawnGateAutoReleaseSeconds");
        hold.Value = 1f;
        try
        {
            Raid(AirPit, Shoot, FillAirPitDoors, () =>
            {
                Transform door = Node(Shoot, "PASSPORT_CONTROL_DOORS/Passport_control_01_Door (1)");
                // At 0.5 s the 1 s hold has not yet run out, so the door is still closed.
                HostGame.RunFor(0.5f);
                Assert.True(Quaternion.Angle(Quaternion.Euler(-90f, 0f, 0f), door.localRotation) < 0.5f);
                // By 3.5 s in total the hold has passed and the door has had time to open.
                HostGame.RunFor(3f);
                Assert.True(Quaternion.Angle(Quaternion.Euler(-90f, 90f, 0f), door.localRotation) < 0.5f, door.localEulerAngles.ToString());
            });
        }
        finally { hold.Value = 0f; }
    }

    // ---- R4 ----

    [Fact]
    public void R4_PhysicsProps_RestAtRaidStart()
    {
        // The body is created in fill so the body callback can inspect it after raid start.
        Rigidbody body = null;
        Raid(AirPit, Shoot, () =>
        {
            Transform t = Node(Shoot, "R4/Bottle");
            t.gameObject.AddComponent<SmallPhysicsObject>();
            body = t.gameObject.AddComponent<Rigidbody>();
            // Gives the prop a downward speed and a spin that raid start is expected to clear.
            body.velocity = new Vector3(0f, -3f, 0f);
            body.angularVelocity = Vector3.one;
        }, () =>
        {
            // Raid start leaves the prop with zero velocity and asleep.
            Assert.Equal(Vector3.zero, body.velocity);
            Assert.True(body.IsSleeping());
        });
    }

    /// <summary>
    /// The noise probe records the impact sounds of physics props and, when its mute switch is on,
    /// suppresses them.
    /// </summary>
    [Fact]
    public void R4_PropSounds_NotedInTheNoiseProbe_AndMutedByItsSwitch()
    {
        _ = Client.Host;
        // The probe is only installed in developer mode, so it is switched on here and off again
        // in finally.
        DeveloperMode(true);
        ConfigEntry<NoiseProbeMode> mode = Setting<NoiseProbeMode>("Audio diagnostics", "NoiseProbe");
        ConfigEntry<bool> mute = Setting<bool>("Audio diagnostics", "NoiseProbeMuteProps");
        // Counts the probe drivers already on the plugin so finally removes only the ones this
        // test adds.
        int drivers = Plugin.Instance.GetComponents<NoiseProbe.Driver>().Length;
        SmallPhysicsObject prop = null;
        int mark = Client.Mark;
        try
        {
            // Installed before the raid starts, so the probe is in place when the map loads.
            NoiseProbe.Install(); // as Plugin.Awake does with DeveloperMode on
            Raid(AirPit, Shoot, () => prop = Node(Shoot, "R4/Bottle").gameObject.AddComponent<SmallPhysicsObject>(), () =>
            {
                mode.Value = NoiseProbeMode.Detect;
                // Polls one frame at a time, for at most 5 s, until the probe reports itself
                // armed.
                for (float t = 0f; t < 5f && !NoiseProbe.Armed; t += HostGame.Frame) HostGame.RunFor(HostGame.Frame);
                Assert.True(NoiseProbe.Armed, Log(mark));
                // OnCollisionEnter is not public, so it is fetched with AccessTools and invoked by
                // reflection with a made-up collision.
                MethodInfo hit = AccessTools.Method(typeof(SmallPhysicsObject), "OnCollisionEnter");
                hit.Invoke(prop, new object[] { new Collision { relativeVelocity = Vector3.one } });
                // The first hit, with the probe armed and mute off, is counted as an impact.
                Assert.Equal(1, prop.Impacts);
                mute.Value = true;
                Assert.True(NoiseProbe.PropsMuted);
                // With mute on, a second hit leaves the count at 1.
                hit.Invoke(prop, new object[] { new Collision { relativeVelocity = Vector3.one } });
                Assert.Equal(1, prop.Impacts);
                // The mark dumps the recent events: the played and the muted impact of the bottle.
                UnityEngine.StandIn.HostInput.Press(KeyCode.Pause);
                HostGame.RunFor(HostGame.Frame * 2);
                UnityEngine.StandIn.HostInput.Release(KeyCode.Pause);
                HostGame.RunFor(HostGame.Frame);
                // Both impacts show up in the dump: the first ending in " played", the second in "
                // muted".
                Assert.Contains(Client.Since(mark), l => l.Contains("Bottle Default") && l.EndsWith(" played"));
                Assert.Contains(Client.Since(mark), l => l.Contains("Bottle Default") && l.EndsWith(" muted"));
            });
        }
        finally
        {
            // Switches are reset before the drivers go, and a frame gap follows each step so
            // components react before the next change.
            mute.Value = false;
            mode.Value = NoiseProbeMode.Off;
            HostGame.RunFor(0.1f);
            // Skip drops the drivers counted before the test, so only the ones Install added are
            // destroyed.
            foreach (NoiseProbe.Driver extra in Plugin.Instance.GetComponents<NoiseProbe.Driver>().Skip(drivers)) Object.Destroy(extra);
            HostGame.RunFor(0.1f);
            DeveloperMode(false);
        }
    }

    /// <summary>
    /// Harmony prefix for SmallPhysicsObject.OnDestroy: Harmony passes the patched object as
    /// __instance, and the prefix throws only for objects named "Fragile".
    /// </summary>
    private static void ThrowOnTeardown(SmallPhysicsObject __instance)
    {
        if (__instance.name == "Fragile") throw new InvalidOperationException("prop registry gone");
    }

    [Fact]
    public void R4_PropTeardownThrows_AbsorbedOnTheMapsScenesOnly()
    {
        // The services a prop unregisters from at teardown are gone: its OnDestroy throws.
        var harmony = new Harmony("rg.teardown");
        harmony.Patch(AccessTools.Method(typeof(SmallPhysicsObject), "OnDestroy"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RaidStartTests), nameof(ThrowOnTeardown))));
        // A second "Fragile" object created outside the raid, used to show the exception is not
        // absorbed there.
        var other = new GameObject("Fragile");
        try
        {
            int mark = Client.Mark;
            // The body is empty: the check comes after Raid returns, when ending the raid has
            // unloaded the scene and destroyed the prop.
            Raid(AirPit, Shoot, () => Node(Shoot, "R4/Fragile").gameObject.AddComponent<SmallPhysicsObject>(), () => { });
            // The map's scenes unloaded: the prop's exception was absorbed and reported.
            Assert.True(Client.Logged(mark, "[RaidFix] a physics prop's teardown threw (InvalidOperationException: prop registry gone) in Arena_AirPit_ShootOut",
                LogLevel.Warning), Log(mark));
            // DontDestroyOnLoad keeps this object outside the map's scenes, where the absorbing
            // rule does not apply.
            Object.DontDestroyOnLoad(other);
            var prop = other.AddComponent<SmallPhysicsObject>();
            // Reflection wraps what the method throws in a TargetInvocationException, so the
            // original exception is its inner exception.
            var error = Assert.Throws<TargetInvocationException>(() => AccessTools.Method(typeof(SmallPhysicsObject), "OnDestroy").Invoke(prop, null));
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }
        finally
        {
            // Destroys the extra object even when an assertion fails.
            Object.Destroy(other);
        }
    }

    // ---- R5 ----

    [Fact]
    public void R5_Exits_AuthoredAndRegistered_WithSmokeSignals()
    {
        // The airdrop crate bundle the smoke, light and hiss come from, in the game's bundles folder.
        int mark = Client.Mark;
        // The crate bundle is present only while the callback runs; the raid is started inside it.
        WithGameBundle(ExfilSignals.CrateBundle, CrateBundle, () =>
            Raid(AirPit, Shoot, () => Node(Shoot, "R5/LocationScene").gameObject.AddComponent<LocationScene>(), () =>
            {
                // Half a second for the signal assets to load and the signals to be lit.
                HostGame.RunFor(0.5f);
                Assert.True(Client.Logged(mark, "[Exfil] signal assets from the airdrop crate: material=flare_smoke_mat curve=True clip=flare_hiss"), Log(mark));
                // Every exit the AirPit descriptor lists must exist as a named object with an
                // exfiltration point, a trigger box and a lit smoke signal child.
                foreach (ArenaExitDescriptor exit in AirPit.Exits)
                {
                    GameObject go = GameObject.Find(exit.Name);
                    Assert.NotNull(go);
                    Assert.NotNull(go.GetComponent<ExfiltrationPoint>());
                    Assert.True(go.GetComponent<BoxCollider>().isTrigger);
                    Transform signal = go.transform.Find(exit.Name + ExfilSignals.SignalSuffix);
                    Assert.NotNull(signal);
                    Assert.True(signal.GetComponent<ParticleSystem>().isPlaying);
                    Assert.NotNull(signal.GetComponent<Light>());
                    Assert.Equal("flare_hiss", signal.GetComponent<AudioSource>().clip.name);
                    // StartsWith, since a material copied from the bundle may carry a suffix after
                    // its name.
                    Assert.StartsWith("flare_smoke_mat", signal.GetComponent<ParticleSystemRenderer>().sharedMaterial.name);
                    Assert.True(Client.Logged(mark, $"[Exfil] smoke signal lit at '{exit.Name}'"), Log(mark));
                }
            }));
    }

    // ---- R6 ----

    [Fact]
    public void R6_ScoreMonitors_ClaimScoreClock_OnTheTvProps()
    {
        // The score monitors are authored in the design scene, not in ShootOut.
        const string design = "Arena_Airpit_DesignStuff";
        Raid(AirPit, design, () =>
        {
            foreach (ArenaScoreMonitor row in AirPit.ScoreMonitors)
            {
                // One TV per descriptor row, at the row's path.
                Transform tv = Node(design, row.Path);
                // The mount point sits at the row's position.
                tv.position = new Vector3(row.At[0], row.At[1], row.At[2] - 0.369285f);
                // Rows marked inactive in the scene are authored as inactive objects.
                if (!row.ActiveInScene) tv.gameObject.SetActive(false);
            }
        }, () =>
        {
            int mark = Client.Mark;
            // The monitors must report themselves available once the raid has started.
            Assert.True(ScoreMonitors.IsAvailable);
            // Claim returns a non-zero handle, which every later call must pass.
            int claim = ScoreMonitors.Claim("r18-test");
            Assert.NotEqual(0, claim);
            // Both setters return true when called with the handle just claimed.
            Assert.True(ScoreMonitors.SetScore(claim, 3, 1, 2, 4));
            Assert.True(ScoreMonitors.SetClock(claim, 2, 90f));
            HostGame.RunFor(1f);
            // After a second the module counts six monitors.
            Assert.Equal(6, ScoreMonitors.Count);
            Assert.True(ScoreMonitors.Release(claim));
            HostGame.RunFor(0.2f);
            // After the release and a short run the monitors are no longer claimed.
            Assert.False(ScoreMonitors.IsClaimed);
        });
    }

    // ---- R8 ----

    /// <summary>The bot a wave in the zone makes: the host's bot controller spawns it.</summary>
    private static BotOwner SpawnBot(string zone)
    {
        // A one-bot wave in the named zone; the bot controller creates the bot.
        Client.Host.Bots.ActivateBotsByWave(new SpawnWave { SpawnAreaName = zone, BotsCount = 1 });
        // Takes the last BotOwner found as the one just made.
        return Object.FindObjectsOfType<BotOwner>().Last();
    }

    [Fact]
    public void R8_CorePoints_FromAiAnchors_AndPatrolWays_BotsGetTheNearest()
    {
        // The AI anchor file is written to the plugin's ai folder under the map key, and deleted
        // in finally.
        string dir = Path.Combine(Client.PluginDir, "ai");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, AirPit.Key + ".ai.json");
        // Three core points at (1, 0, 1), (5, 0, 5) and (20, 0, 20). From the zone at (6, 0, 6)
        // they are about 7.1 m, 1.4 m and 19.8 m away.
        File.WriteAllText(file, "{\"schema_version\":1,\"map_key\":\"arena_airpit\",\"core_points\":["
            + "{\"id\":1,\"connection_group_id\":0,\"position\":[1,0,1]},{\"id\":2,\"connection_group_id\":0,\"position\":[5,0,5]},"
            + "{\"id\":3,\"connection_group_id\":0,\"position\":[20,0,20]}]}");
        BotZone zone = null;
        int mark = Client.Mark;
        try
        {
            // The zone and the bots' spawn marker are authored in the scene; the core points come
            // from the file.
            Raid(AirPit, Shoot, () =>
            {
                // The zone sits at (6, 0, 6); the patrol order below is measured from there.
                zone = Node(Shoot, "R8/BotZone", new Vector3(6f, 0f, 6f)).gameObject.AddComponent<BotZone>();
                // The bots' spawn marker: the id-0 alias stands there.
                Node(Shoot, "R8/Marker", new Vector3(30f, 0f, 30f)).gameObject.AddComponent<SpawnPointMarker>().SpawnPoint
                    = new SpawnPoint { Name = "bots", Categories = ESpawnCategoryMask.Bot };
            }, () =>
            {
                var holder = Object.FindObjectOfType<AICorePointHolder>();
                // The three file points keep their order, followed by the id-0 alias.
                Assert.Equal(new[] { 1, 2, 3, 0 }, holder.CorePoints.Select(p => p.Id).ToArray());
                Assert.Single(zone.PatrolWays);
                // A single patrol way visits the points nearest first from the zone: 2 at 1.4 m,
                // then 1 at 7.1 m, then 3 at 19.8 m.
                Assert.Equal(new[] { 2, 1, 3 }, zone.PatrolWays[0].Points.Select(p => p.CorePointId).ToArray()); // closest first
                // A bot whose spawn point named no core point gets the nearest; one that has its own keeps it.
                Assert.Equal(2, SpawnBot("BotZone").StartCorePoint.Id);
                Assert.True(Client.Logged(mark, "[RaidFix] assigned StartCorePoint 2 to 'Bot'"), Log(mark));
                // Index 2 is the core point with id 3; a bot created with it explicitly must still
                // have it afterwards.
                AICorePoint own = holder.CorePoints[2];
                // The "Kept" bot is created straight from a new Player and this core point, so it
                // does not pass through the wave.
                Assert.Same(own, BotOwner.Create(new GameObject("Kept").AddComponent<Player>(), own).StartCorePoint);
            });
        }
        finally { File.Delete(file); }
        // The raid's fallback AI data and managers went with its scenes.
        Assert.Null(Object.FindObjectOfType<AICorePointHolder>());
        Assert.Null(Object.FindObjectOfType<AICoversData>());
        Assert.Null(Object.FindObjectOfType<AIStationaryController>());
        Assert.Null(Object.FindObjectOfType<CullingManager>());
        Assert.Null(Object.FindObjectOfType<EFT.EnvironmentEffect.EnvironmentManager>());
    }

    /// <summary>
    /// Each bad or missing anchor file is reported with its own message, and the raid falls back to
    /// the single synthetic core point.
    /// </summary>
    [Theory]
    [InlineData(null, "no ai/arena_airpit.ai.json")]
    [InlineData("{", "is not valid JSON")]
    [InlineData("{\"schema_version\":2,\"map_key\":\"arena_airpit\"}", "schema is not 1")]
    [InlineData("{\"schema_version\":1,\"map_key\":\"arena_bowl\"}", "is for map arena_bowl, not arena_airpit")]
    [InlineData("{\"schema_version\":1,\"map_key\":\"arena_airpit\",\"core_points\":[{\"id\":1,\"position\":[1,0]}]}", "no position of three numbers")]
    [InlineData("{\"schema_version\":1,\"map_key\":\"arena_airpit\",\"core_points\":[{\"id\":1,\"position\":[0,0,0]},{\"id\":1,\"position\":[1,0,1]}]}", "listed twice")]
    public void R8_MissingOrBadAiFile_LeavesTheSyntheticCorePoint(string? json, string message)
    {
        // With json null nothing is written, which gives the missing-file case; deleting a missing
        // file in finally does not throw.
        string file = Path.Combine(Client.PluginDir, "ai", AirPit.Key + ".ai.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        if (json != null) File.WriteAllText(file, json);
        // The file is reported once per map and session: reset so each case reports.
        ((HashSet<string>)typeof(AiAnchors).GetField("_warned", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        int mark = Client.Mark;
        BotZone zone = null;
        try
        {
            Raid(AirPit, Shoot, () => zone = Node(Shoot, "R8/BotZone").gameObject.AddComponent<BotZone>(), () =>
            {
                Assert.True(Client.Logged(mark, message), Log(mark));
                // Only id 0 is left in the holder.
                Assert.Equal(new[] { 0 }, Object.FindObjectOfType<AICorePointHolder>().CorePoints.Select(p => p.Id).ToArray());
                // The zone's first patrol point and a newly spawned bot both use
                // AICorePointFallback.FallbackId.
                Assert.Equal(AICorePointFallback.FallbackId, zone.PatrolWays[0].Points[0].CorePointId);
                Assert.Equal(AICorePointFallback.FallbackId, SpawnBot("BotZone").StartCorePoint.Id);
            });
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// The culling and voxel prefixes act only while a ported map is loaded.
    /// </summary>
    [Fact]
    public void R8_Prefixes_ActOnAPortedMap_AndLeaveOtherMapsAlone()
    {
        var sampler = new Koenigz.PerfectCulling.EFT.PerfectCullingCrossSceneSampler();
        var voxels = new GameObject("r18 voxels").AddComponent<AIVoxelesData>();
        try
        {
            // In the menu no map is loaded: the native code runs.
            sampler.InitializeAutoCulling();
            Assert.True(sampler.AutoCullingInitialized);
            Assert.Throws<NullReferenceException>(() => voxels.RestoreData(null, null));
            // The map needs no authored objects; the prefixes only check that a ported map is
            // loaded.
            Raid(AirPit, Shoot, () => { }, () =>
            {
                var ported = new Koenigz.PerfectCulling.EFT.PerfectCullingCrossSceneSampler();
                ported.InitializeAutoCulling();
                // Inside the raid, the prefix leaves auto culling uninitialized on a new sampler.
                Assert.False(ported.AutoCullingInitialized);
                voxels.VoxelsList = null;
                // VoxelsList is cleared first so the test can see the prefix fill it in instead of
                // throwing.
                voxels.RestoreData(null, null);
                Assert.NotNull(voxels.VoxelsList);
                // An AIStationaryController named by the prefix exists during the raid.
                Assert.Contains(Object.FindObjectsOfType<AIStationaryController>(), c => c.name == AIStationaryControllerEnsurePrefix.ObjectName);
            });
        }
        finally { Object.Destroy(voxels.gameObject); }
    }

    /// <summary>
    /// The bot spawn probe logs each step of a wave's bot spawn, but only during a ported raid.
    /// </summary>
    [Fact]
    public void R8_BotSpawnProbe_LogsTheSpawnStepsOnAPortedMap()
    {
        // The probe, like the noise probe, is installed only in developer mode.
        _ = Client.Host;
        DeveloperMode(true);
        var harmony = new Harmony("rg.botspawn");
        BotZone zone = null;
        int mark = Client.Mark;
        try
        {
            // Patches are applied through the test's own harmony id.
            BotSpawnProbe.Install(harmony); // as Plugin.Awake does with DeveloperMode on
            // The wave is built once and used both inside the raid and after it.
            var wave = new SpawnWave { SpawnAreaName = "ProbeZone", BotsCount = 1, WildSpawnType = WildSpawnType.arenaFighter };
            Raid(AirPit, Shoot, () => zone = Node(Shoot, "R8/ProbeZone").gameObject.AddComponent<BotZone>(), () =>
            {
                // BotZone.Init reports no markers, since nothing was authored under the probe
                // zone.
                Assert.True(Client.Logged(mark, "[BotSpawn] BotZone.Init 'ProbeZone': markers=0"), Log(mark));
                // The game's bot system at work: a wave creates and registers its bot, the zone's points are asked for.
                Client.Host.Bots.ActivateBotsByWave(wave);
                // Asks the zone for two AI spawn points; the zone has none, so the probe logs
                // requested=2 returned=0.
                new SpawnSystem().SelectAISpawnPoints(new BotCreationData(), zone, 2, 0f);
                Assert.True(Client.Logged(mark, "[BotSpawn] wave fired: zone='ProbeZone' count=1"), Log(mark));
                Assert.True(Client.Logged(mark, "[BotSpawn] TryToSpawnInZoneInner zone='ProbeZone' count=1"), Log(mark));
                Assert.True(Client.Logged(mark, "[BotSpawn] SelectAISpawnPoints zone='ProbeZone' requested=2 returned=0"), Log(mark));
                Assert.True(Client.Logged(mark, "[BotSpawn] BotOwner.Create -> 'Bot'"), Log(mark));
                Assert.True(Client.Logged(mark, "[BotSpawn] ActivateBotCallback: bot='Bot'"), Log(mark));
            });
            // Outside a ported raid the probe stays silent.
            int after = Client.Mark;
            new BotsController().ActivateBotsByWave(wave);
            Assert.False(Client.Logged(after, "[BotSpawn]"));
        }
        finally
        {
            DeveloperMode(false);
        }
    }

    // ---- rules through their owners ----

    [Theory]
    [InlineData("SpawnGateCarve", false)]   // no carve: nothing is held, the passport gates open
    [InlineData("SpawnGates", false)]       // gates off: every gate opens at raid start
    [InlineData("BoothDoors", false)]       // doors off: every door stays as the scene ships it
    public void R3_GateSwitches_DecideWhatIsHeldAndOpened(string key, bool value)
    {
        ConfigEntry<bool> entry = Setting<bool>("Spawns", key);
        // The previous value is saved and restored in finally, so other tests keep the shared
        // client's settings.
        bool was = entry.Value;
        entry.Value = value;
        try
        {
            Raid(AirPit, Shoot, FillAirPitDoors, () =>
            {
                Transform door = Node(Shoot, "PASSPORT_CONTROL_DOORS/Passport_control_01_Door (1)");
                Transform bus = Node(Shoot, "BUS_DOORS/Apron_bus_MAZ_doors/Apron_bus_MAZ_door_L_01_part_01");
                // With SpawnGateCarve or SpawnGates off the doors still open at raid start; only
                // BoothDoors off leaves both doors in their authored poses.
                bool doorsOn = key != "BoothDoors";
                Assert.Equal(doorsOn, Quaternion.Angle(Quaternion.Euler(-90f, 90f, 0f), door.localRotation) < 0.5f);
                Assert.Equal(doorsOn, Quaternion.Angle(Quaternion.Euler(0f, 0f, 127f), bus.localRotation) < 0.5f);
                // In every case no carving obstacle is left on the passport doors.
                Assert.DoesNotContain(Object.FindObjectsOfType<NavMeshObstacle>(), o => o.name.Contains("PASSPORT_CONTROL_DOORS"));
            });
        }
        finally { entry.Value = was; }
    }

    /// <summary>
    /// Cases by example: mode 1 with 2.1 s shows 00:03; mode 2 with 100 s and 58.3 s now leaves
    /// 41.7, shown as 00:42; mode 3 with now 12.9 shows 00:12; 1e9 s is capped at 99:59; NaN and
    /// mode 0 show 00:00.
    /// </summary>
    [Theory]
    // mode, seconds, now -> shown text; scores clamp to 0..9999, alive dots to the team size
    [InlineData(1, 2.1f, 0f, "00:03")]
    [InlineData(2, 100f, 58.3f, "00:42")]
    [InlineData(3, 0f, 12.9f, "00:12")]
    [InlineData(1, 1e9f, 0f, "99:59")]
    [InlineData(1, float.NaN, 0f, "00:00")]
    [InlineData(0, 30f, 0f, "00:00")]
    public void R6_ScoreMonitorFrames_ClockAndClamps(int mode, float seconds, float now, string text)
    {
        // Every field is out of range: 12345 and -4 scores, 7 and -3 alive against a team of 5,
        // and ColorA above 0xFFFFFF.
        var snap = new ScoreMonitorSnapshot { ScoreA = 12345, ScoreB = -4, AliveA = 7, AliveB = -3, TeamSize = 5, ColorA = 0x1000000, ColorB = 0x00FF00 };
        // The clock second goes into the frame builder with the snapshot; the text is built only
        // from these two.
        int second = ScoreMonitorModel.ClockSecond(mode, seconds, now);
        ScoreMonitorFrame frame = ScoreMonitorFrames.Build(snap, second);
        // The shown text is minutes, colon and seconds joined together.
        Assert.Equal(text, frame.Minutes + frame.Colon + frame.Seconds);
        // Mode 0 must give -1; for the other modes the line always holds.
        Assert.Equal(mode == 0 ? -1 : second, second);
        // Scores clamp to "9999" and "0".
        Assert.Equal(("9999", "0"), (frame.ScoreA, frame.ScoreB));
        // Alive dots clamp to 5 and 0; ColorA comes back as -1 and ColorB is kept as given.
        Assert.Equal((5, 0, -1, 0x00FF00), (frame.LitA, frame.LitB, frame.ColorA, frame.ColorB));
    }

    // ---- R7 ----

    private static string Sha(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>A black 2x2 RGB PNG.</summary>
    private static byte[] Png()
    {
        // Writes an int as four big-endian bytes, the byte order PNG uses for lengths and sizes.
        static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        var png = new MemoryStream();
        // Writes one PNG chunk: its body length, then the type and body, then a CRC-32 over the
        // type and body.
        void Chunk(string type, byte[] body)
        {
            byte[] typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
            uint crc = 0xFFFFFFFF;
            // Bitwise CRC-32 with the reflected polynomial PNG specifies; the register starts at
            // all ones and is inverted at the end.
            foreach (byte b in typed) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            png.Write(Be(body.Length)); png.Write(typed); png.Write(Be((int)~crc));
        }
        var z = new MemoryStream();
        // Two rows of one filter byte plus 2 pixels times 3 bytes give (2 * 3 + 1) * 2 = 14 bytes.
        // All of them are zero, so neither row is filtered and every pixel is black.
        using (var zlib = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) zlib.Write(new byte[(2 * 3 + 1) * 2]);
        // The eight-byte PNG signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Width 2, height 2, bit depth 8, colour type 2 (RGB), then default compression, filter
        // and interlace.
        Chunk("IHDR", Be(2).Concat(Be(2)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// A package with matching texture hashes builds the crowd in the design scene and turns off
    /// the original fans.
    /// </summary>
    [Fact]
    public void R7_SpectatorCrowd_BuiltFromAGoodPackage()
    {
        const string design = "Arena_Airpit_DesignStuff", texture = "00112233aabbccdd.png";
        // Textures live in a shared folder used by every map, and the package in a folder named
        // after the map key.
        string shared = Path.Combine(Client.PluginDir, "spectators", "shared"), dir = Path.Combine(Client.PluginDir, "spectators", AirPit.Key);
        Directory.CreateDirectory(shared);
        Directory.CreateDirectory(dir);
        byte[] image = Png();
        File.WriteAllBytes(Path.Combine(shared, texture), image);
        // The manifest lists the texture with its SHA-256 and size, and the package carries the
        // manifest's own hash, so both links are checked.
        byte[] manifest = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(
            new { schema = 1, files = new[] { new { file = texture, sha256 = Sha(image), bytes = image.Length } } }));
        File.WriteAllBytes(Path.Combine(shared, "spectator-textures.json"), manifest);
        // Declares the shader the package's material names, with a _MainTex texture property.
        Shader.HostDeclare("Custom/ArenaSpectator", 2000, new[] { "FORWARD" }, ("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture));
        // Unit scale, zero vector and the identity quaternion written as x, y, z, w.
        float[] one = { 1f, 1f, 1f }, zero = { 0f, 0f, 0f }, unit = { 0f, 0f, 0f, 1f };
        // A 4 x 4 identity matrix, used as both bind poses.
        float[] identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        // Each clip has one track on path hash 2, the "head" node, and the lift value differs
        // between the two clips.
        object Clip(string name, float lift) => new { name, duration = 1f, frames = 2, tracks = new[] { new { path_hash = 2u, kind = 1, values = new[] { 0f, 0f, 0f, 0f, lift, 0f } },
            // A zero path hash marks a track that is not applied.
            new { path_hash = 0u, kind = 1, values = new[] { 0f, 0f, 0f, 0f, 0f, 0f } } } };
        // Schema 4 package with one actor of two nodes, a single skinned part, one mesh, material
        // and texture, and two clips.
        var package = new
        {
            schema = 4, source_count = 1, map = AirPit.Key, source_scene = design, texture_manifest_sha256 = Sha(manifest),
            container = new { position = new[] { 0f, 2f, 0f }, rotation = unit, scale = one },
            actors = new[] { new {
                // The actor's root node is at x 3 inside a container at y 2, so its root bone
                // should end at (3, 2, 0) in world space.
                source_id = 7L, name = "fan",
                nodes = new[] { new { name = "fan", path_hash = 1u, parent = -1, position = new[] { 3f, 0f, 0f }, rotation = unit, scale = one },
                                new { name = "head", path_hash = 2u, parent = 0, position = zero, rotation = unit, scale = one } },
                parts = new[] { new { node = 1, root = 0, bones = new[] { 0, 1 }, mesh_id = "m", materials = new[] { "skin" } } } } },
            meshes = new { m = new {
                name = "fan_body", vertices = new[] { zero, new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f } }, normals = new[] { one, one, one },
                tangents = new[] { unit, unit, unit }, uv = new[] { new[] { 0f, 0f }, new[] { 1f, 0f }, new[] { 0f, 1f } },
                weights = new[] { new[] { 1f, 0f, 0f, 0f }, new[] { 1f, 0f, 0f, 0f }, new[] { 0f, 1f, 0f, 0f } },
                indices = new[] { new[] { 0, 1, 0, 0 }, new[] { 0, 1, 0, 0 }, new[] { 0, 1, 0, 0 } },
                bindposes = new[] { identity, identity }, triangles = new[] { new[] { 0, 1, 2 } } } },
            materials = new { skin = new { name = "skin", shader = "Custom/ArenaSpectator", queue = -1, keywords = Array.Empty<string>(),
                floats = new { }, colors = new { }, textures = new { _MainTex = new { id = "t", scale = new[] { 1f, 1f }, offset = new[] { 0f, 0f } } } } },
            textures = new { t = new { name = "fan_albedo", linear = false, wrap = 0, filter = 1, files = new[] { texture } } },
            clips = new[] { Clip("idle", 0f), Clip("cheer", 0.5f) },
        };
        // The package is stored gzip-compressed as spectator.json.gz.
        string file = Path.Combine(dir, "spectator.json.gz");
        using (var gz = new System.IO.Compression.GZipStream(File.Create(file), System.IO.Compression.CompressionLevel.Fastest))
            gz.Write(System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(package)));
        int mark = Client.Mark;
        try
        {
            // One original fan under SCAV_SPECTATORS, which the crowd build is expected to switch
            // off.
            Raid(AirPit, design, () => Node(design, "SCAV_SPECTATORS/Fan (1)"), () =>
            {
                Assert.True(Client.Logged(mark, "[Spectator] arena_airpit: 1 original fans, 1 renderers; shared 1 meshes, 1 materials"), Log(mark));
                var crowd = Object.FindObjectOfType<ArenaSpectators>();
                Assert.Equal("ArenaMapPort_Spectators_" + AirPit.Key, crowd.name);
                Assert.Equal(design, crowd.gameObject.scene.name);
                // One original group was disabled, and the parent of the original fans is
                // inactive.
                Assert.Equal(1, crowd.OriginalGroupsDisabled);
                Assert.False(Node(design, "SCAV_SPECTATORS").gameObject.activeSelf);
                var skin = crowd.GetComponentInChildren<SkinnedMeshRenderer>();
                Assert.Equal("fan_albedo", skin.sharedMaterials[0].GetTexture("_MainTex").name);
                // The root bone sits where the container and root node offsets add up to.
                Near(new Vector3(3f, 2f, 0f), skin.rootBone.position);
            });
        }
        finally
        {
            // The package and the shared texture files are removed so other tests see no crowd.
            File.Delete(file);
            File.Delete(Path.Combine(shared, texture));
            File.Delete(Path.Combine(shared, "spectator-textures.json"));
        }
    }

    /// <summary>
    /// A package with an unsupported schema is refused with a warning, and the raid starts anyway.
    /// </summary>
    [Fact]
    public void R7_SpectatorCrowd_BadPackageRefused_RaidGoesOn()
    {
        string dir = Path.Combine(Client.PluginDir, "spectators", AirPit.Key);
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "spectator.json.gz");
        using (var gz = new System.IO.Compression.GZipStream(File.Create(file), System.IO.Compression.CompressionLevel.Fastest))
            gz.Write(System.Text.Encoding.UTF8.GetBytes("{\"schema\":3,\"map\":\"arena_airpit\"}"));
        int mark = Client.Mark;
        try
        {
            Raid(AirPit, Shoot, () => { }, () =>
            {
                // The refusal is logged as a warning and names the package as unsupported.
                Assert.True(Client.Logged(mark, "crowd could not be restored", LogLevel.Warning), Log(mark));
                Assert.True(Client.Logged(mark, "unsupported spectator package"), Log(mark));
            });
        }
        finally { File.Delete(file); }
    }
}
