/*
 * Drives the client's audio features through the shared host game. Each raid test writes data
 * packages under the plugin folder and starts a raid on an arena map with scene content built for
 * it. It then steps engine frames until log lines or audio state appear, and checks the log, mixer
 * values and playing sources, including what is released when the raid ends. AcousticsPackage and
 * the Wav writer produce the inputs, and the model tests at the end call the detector, capture
 * policy, seam, rolloff, excitement and texture package code directly with fixed numbers. Settings
 * changed during a test are restored in finally blocks, because the host and its configuration are
 * shared across the client collection.
 */
using System.Security.Cryptography;
using System.Text;
using ArenaMapPort.Hosting;
using ArenaMapPort.Shared;
using Audio.AmbientSubsystem;
using Audio.AmbientSubsystem.AmbientSplineEmitter;
using Audio.SpatialSystem;
using BepInEx.Configuration;
using Comfort.Common;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using static ArenaMapPort.Client.Tests.Client;

namespace ArenaMapPort.Client.Tests;

/// <summary>Audio jobs A1–A8: the map ambience, spatial acoustics, reverb, rain, gate, spectator and
/// puddle sounds, and the noise probe, each driven as the game and the host drive them.</summary>
[Collection("client")]
public class AudioTests
{
    private static HostGame Host => Client.Host;

    /// <summary>Runs a raid on the map with the host's game audio, the listener at the origin; the
    /// raid always ends.</summary>
    private static void Raid(ArenaMapDescriptor map, Action<BetterAudio> body, params (string Scene, Action<Scene> Build)[] content)
    {
        // Every raid starts at the current time of day.
        Host.StartRaid(map, JsonType.EDateTime.CURR, content);
        try
        {
            // Puts the listener at the origin, which lies inside the yard room of
            // AcousticsPackage.
            Listen(new Vector3(0f, 1f, 0f));
            // EndRaid sits in finally, so a failed assertion in body still ends the raid instead
            // of leaving it running on the shared host.
            body(Host.Audio);
        }
        finally { Host.EndRaid(); }
    }

    /// <summary>The player, with the listener on its camera, at a spot.</summary>
    private static void Listen(Vector3 at) => Host.Player.transform.position = at;

    private static void RunUntil(Func<bool> done, float seconds = 5f)
    {
        // Steps simulated frames of HostGame.Frame until done holds or the given seconds of
        // simulated time pass; it returns quietly on timeout, so callers assert the condition
        // again afterwards to fail with a message.
        for (float t = 0f; t < seconds && !done(); t += HostGame.Frame) EngineLoop.RunFrame(HostGame.Frame);
    }

    /// <summary>
    /// Despite its name, this returns the SHA-256 digest of the bytes as lowercase hex, the form
    /// the package manifests record.
    /// </summary>
    internal static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>A 16-bit PCM WAV file of a tone.</summary>
    internal static byte[] Wav(int channels, int rate, int frames, float amplitude = 0.3f)
    {
        // Two bytes per sample per channel.
        var data = new byte[frames * channels * 2];
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++)
            {
                // A 220 Hz sine scaled by the amplitude as a fraction of full scale; every channel
                // gets the same sample.
                short s = (short)(Math.Sin(i * 2 * Math.PI * 220 / rate) * amplitude * 32767);
                // Little-endian: low byte first, then the high byte.
                data[(i * channels + c) * 2] = (byte)s; data[(i * channels + c) * 2 + 1] = (byte)(s >> 8);
            }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after its own 8-byte header: 4 bytes of WAVE, 24 of the
        // fmt chunk and 8 of the data chunk header, hence 36 plus the data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // fmt chunk of 16 bytes, format 1 (integer PCM), then the byte rate; for Wav(1, 22050,
        // 2205) that is 44100 bytes per second and a 4410-byte data chunk, 0.1 s of sound.
        w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
        // Block align is the bytes in one frame at 16 bits per sample; the header before the
        // samples comes to 44 bytes.
        w.Write((short)(channels * 2)); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
        w.Flush();
        return ms.ToArray();
    }

    private static string DataDir(string relative)
    {
        string dir = Path.Combine(Client.PluginDir, relative);
        // Deletes whatever an earlier test left there, so each package starts from an empty
        // folder.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // ---- A1 native ambience ----

    /// <summary>The map's imported ambient graph as its bundle ships it: an inactive owned root,
    /// one group per route with its players, the inactive and looping players the profile names.</summary>
    private static GameObject AuthorAmbience(string mapKey, Scene scene)
    {
        AmbientAudioProfile profile = AmbientAudioProfiles.Get(mapKey);
        // The root is inactive from the start, so no player under it is active in the hierarchy
        // until something activates the root.
        var root = new GameObject(profile.RootName);
        root.SetActive(false);
        // Names are used in profile order: inactive players take the next inactive name, and
        // active ones take the next loop name, then generated amb names. Dequeue throws if the
        // graph needs more inactive players than the profile lists.
        var inactive = new Queue<string>(profile.InactivePlayers);
        var loops = new Queue<string>(profile.LoopPlayers);
        int n = 0;
        BaseAmbientSoundPlayer Player(Transform parent, bool active)
        {
            string name = active ? (loops.Count > 0 ? loops.Dequeue() : "amb" + n++) : inactive.Dequeue();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // x is the current counter n, which moves only when a generated name is used.
            go.transform.localPosition = new Vector3(n, 0f, 0f);
            go.SetActive(active);
            var source = go.AddComponent<AudioSource>();
            // playOnAwake is off, so the sources stay silent until something plays them.
            source.playOnAwake = false;
            // Only players named in the profile's loop list loop.
            source.loop = profile.LoopPlayers.Contains(name);
            // A one-second mono clip at 44.1 kHz, named after its player.
            source.clip = AudioClip.Create(name, 44100, 1, 44100, false);
            var player = go.AddComponent<AmbientSoundPlayer>();
            player._volume = 0.5f;
            // 20 m is the base range that A1 multiplies: a range multiplier of 8 must give 160 m.
            player._maxDistance = 20f;
            return player;
        }
        foreach (AmbientGroupRoute route in profile.Routes)
        {
            var g = new GameObject(route.GroupName);
            g.transform.SetParent(root.transform, false);
            var group = g.AddComponent<AmbientSoundPlayerGroup>();
            // When the profile says groups list their inactive players, the last route's final
            // InactivePlayers.Count members are created inactive; for example, 6 members with 2
            // inactive names give 4 active players, then 2 inactive ones.
            int actives = route.Members;
            if (profile.GroupsListInactivePlayers && route == profile.Routes[profile.Routes.Count - 1])
                actives -= profile.InactivePlayers.Count;
            // Every player, active or not, is also listed on its group.
            for (int i = 0; i < route.Members; i++) group._soundPlayers.Add(Player(g.transform, i < actives));
        }
        while (inactive.Count > 0) Player(root.transform, false);
        // Left-over inactive names became loose players under the root; maps with a shoreline also
        // get a spline controller with an emitter, and a zone whose spline and emitter fields
        // point at them.
        if (profile.HasShoreline)
        {
            var controller = new GameObject("Shoreline").AddComponent<AmbientSplineEmitterController>();
            controller.transform.SetParent(root.transform, false);
            var emitter = new GameObject("WaterEmitter").AddComponent<AmbientPlayerSplineMappedEmitter>();
            emitter.transform.SetParent(controller.transform, false);
            var zoneObject = new GameObject("Zone");
            zoneObject.transform.SetParent(controller.transform, false);
            var zone = zoneObject.AddComponent<SoundAmbientZoneCalculator>();
            zone._spline = controller.transform;
            zone._splineEmitter = emitter;
        }
        return root;
    }

    [Theory]
    [InlineData("arena_equator", 23, "AmbientInVolume")]
    [InlineData("arena_bay5", 24, "AmbientOutVolume")]
    [InlineData("arena_airpit", 26, "AmbientInVolume")]
    [InlineData("arena_bowl", 29, "AmbientOutVolume")]
    public void A1_NativeAmbienceStartsOnceTheRaidStartsAndStopsOnUnload(string mapKey, int started, string bus)
    {
        // Reads Host only so that the shared host is set up before anything else runs.
        _ = Host;
        ArenaMapDescriptor map = ArenaMapRegistry.All.Single(m => m.Key == mapKey);
        // Log lines are read only from this mark on, so lines from earlier tests cannot satisfy
        // the checks.
        int mark = Client.Mark;
        AudioMixer? master = null;
        Raid(map, audio =>
        {
            master = audio.Master;
            RunUntil(() => Client.Logged(mark, "[NativeAudio] ready"));
            // started is the number of players started for this map, and the playing count below
            // must match it exactly.
            Assert.Contains(Client.Since(mark), l => l.StartsWith($"[NativeAudio] ready players=") && l.Contains($" started={started} ") && l.Contains("map=" + mapKey));
            // The lease opened the muted parent bus; the players play on their native lanes.
            Assert.True(audio.Master.GetFloat(bus, out float db) && db == 0f);
            var playing = UnityEngine.Object.FindObjectsOfType<AmbientSoundPlayer>().Where(p => p.IsPlaying).ToArray();
            Assert.Equal(started, playing.Length);
            // Each playing player must be routed to a mixer group, its native lane.
            Assert.All(playing, p => Assert.NotNull(p.Source.outputAudioMixerGroup));
            // Live settings reach the running players: the range at once, the gain over the fade.
            var range = Setting<float>("Audio (" + mapKey + ")", "AmbientRangeMultiplier");
            var gain = Setting<float>("Audio (" + mapKey + ")", "AmbientGainDb");
            // The settings are shared across the collection, so their old values are put back in
            // finally.
            float before = range.Value, gainBefore = gain.Value;
            try
            {
                range.Value = 8f;
                Assert.All(playing, p => Assert.Equal(160f, p.Source.maxDistance, 3));
                // Gain changes fade: after one simulated second, every player's volume has reached
                // its base volume, which at -6 dB is below the volume before.
                float loud = playing[0].Source.volume;
                gain.Value = -6f;
                HostGame.RunFor(1f);
                Assert.All(playing, p => Assert.Equal(p.GetBaseVolume(), p.Source.volume, 3));
                Assert.True(playing[0].Source.volume < loud);
            }
            finally { range.Value = before; gain.Value = gainBefore; }
        }, (map.ScriptsSceneName, scene => { AuthorAmbience(mapKey, scene); }));
        // After the raid the owned players are stopped and the parent bus is muted again at -80
        // dB.
        Assert.True(Client.Logged(mark, "[NativeAudio] stopped ownedPlayers="));
        Assert.True(master!.GetFloat(bus, out float after));
        Assert.Equal(-80f, after);
    }

    [Fact]
    public void A1_AGraphThatDiffersFromTheProfileIsRefused()
    {
        _ = Host;
        int mark = Client.Mark;
        // The body only runs one simulated second, long enough for startup to check the graph.
        Raid(ArenaMapRegistry.AirPit, audio => RunUntil(() => false, 1f), (ArenaMapRegistry.AirPit.ScriptsSceneName, scene =>
        {
            GameObject root = AuthorAmbience("arena_airpit", scene);
            // One player more than the census.
            var extra = new GameObject("stray");
            // A stray player under an existing group makes the graph differ from the profile's
            // census.
            extra.transform.SetParent(root.transform.Find("CommonAmbientOutGroup"), false);
            extra.AddComponent<AudioSource>();
            extra.AddComponent<AmbientSoundPlayer>();
        }));
        Assert.True(Client.Logged(mark, "[NativeAudio] invalid imported graph map=arena_airpit; refusing playback: native graph census mismatch"));
        // A refused graph never reports ready.
        Assert.False(Client.Logged(mark, "[NativeAudio] ready"));
    }

    // ---- A2 native spatial acoustics, A3 room reverb ----

    private static JObject FileEntry(string dir, string file, byte[] bytes)
    {
        // Writes the file and returns its manifest entry with name, size and SHA-256 digest, which
        // the hash fault of A2 shows are checked.
        File.WriteAllBytes(Path.Combine(dir, file), bytes);
        return new JObject { ["file"] = file, ["bytes"] = bytes.Length, ["sha256"] = Hex(bytes) };
    }

    /// <summary>
    /// A JSON triple for positions, sizes and extents.
    /// </summary>
    private static JArray V(float x, float y, float z) => new JArray(x, y, z);

    /// <summary>A small acoustics package for the map: an outdoor yard (room 0) and a hall (room 1,
    /// with a room tone) joined by one open door, its bake, and the 26-parameter mixer table.</summary>
    internal static string AcousticsPackage(string mapKey, Action<JObject>? mutate = null)
    {
        string dir = DataDir(Path.Combine("acoustics", mapKey));
        // The hall's room tone: 2205 frames at 22050 Hz, 0.1 s of mono sound.
        JObject tone = FileEntry(dir, "hall_tone.wav", Wav(1, 22050, 2205));
        tone["channels"] = 1; tone["sampleRate"] = 22050; tone["frames"] = 2205;
        // The bake lists one room pair with a single route, matching the counts in location_info.
        JObject bake = FileEntry(dir, "bake.json", Encoding.UTF8.GetBytes("{\"room_pairs\":[{\"id\":1,\"routes\":[0]}]}"));
        // Nodes share an identity rotation and unit scale; parent_id is null only for the root
        // group node.
        JObject Node(int id, string name, int? parent, JArray pos) => new JObject
        {
            ["id"] = id, ["name"] = name, ["parent_id"] = parent.HasValue ? new JValue(parent.Value) : JValue.CreateNull(), ["position"] = pos,
            ["rotation"] = new JObject { ["x"] = 0, ["y"] = 0, ["z"] = 0, ["w"] = 1 }, ["scale"] = V(1, 1, 1), ["layer"] = 0, ["active_self"] = true,
        };
        // Both rooms share this ambient block; only the hall names a room tone.
        JObject Ambient(string? roomTone) => new JObject
        {
            ["fade_in_seconds"] = 1, ["fade_out_seconds"] = 1, ["room_tone_volume"] = 0.6, ["room_tone"] = roomTone,
            ["outdoor_ambient_volume"] = 1, ["outdoor_ambient_high_cut_freq"] = 22000, ["use_volume_range"] = false,
            ["precipitation_volume"] = 0.5, ["precipitation_volume_range"] = new JArray(0, 1), ["reverb_preset"] = "Hall", ["reverb_send_volume"] = 0.5,
        };
        // Rooms are connected both ways through portal 0; the outdoor yard has priority 0 and
        // bounds 100 m across, the hall priority 1 and bounds 10 m across.
        JObject Room(int id, int type, bool outdoor, float cx, string? roomTone, int other) => new JObject
        {
            ["id"] = id, ["node_id"] = 1 + id, ["room_id"] = id, ["priority"] = outdoor ? 0 : 1, ["wall_occlusion"] = 0.5, ["outdoor"] = outdoor,
            ["isolated"] = false, ["type"] = type, ["fit_to_geometry"] = false, ["only_wired"] = false, ["room_size"] = 10,
            ["bounds"] = new JObject { ["center"] = V(cx, 2, 0), ["extents"] = V(outdoor ? 50 : 5, 5, outdoor ? 50 : 5) },
            ["area_ids"] = new JArray(id), ["ambient_data"] = Ambient(roomTone), ["path"] = outdoor ? "Yard" : "Hall", ["enabled"] = true,
            ["connections"] = new JArray(new JObject { ["room_id"] = other, ["portal_ids"] = new JArray(0) }),
        };
        // A flat one-key curve at 1 for the door's open and close envelopes.
        JObject Curve() => new JObject { ["keys"] = new JArray(new JObject { ["time"] = 0, ["value"] = 1, ["inSlope"] = 0, ["outSlope"] = 0, ["inWeight"] = 0, ["outWeight"] = 0, ["weightedMode"] = 0 }) };
        // Values per room type: type 1 gets the outdoor value, type 4 the open-room value, type 8
        // the closed-room value. The yard is type 1 and the hall type 4, so A3 expects -10 dB
        // outdoors and -3 dB in the hall.
        JArray Values(float outdoor, float open, float closed) => new JArray(
            new JObject { ["room_type"] = 1, ["value"] = outdoor }, new JObject { ["room_type"] = 4, ["value"] = open }, new JObject { ["room_type"] = 8, ["value"] = closed });
        var handlers = new JObject();
        string[] handlerNames = { "effects_sends", "delay", "reverb", "effects_volumes" };
        // Parameters are dealt round-robin over the four handlers by index mod 4: 0 to
        // effects_sends, 1 to delay, 2 to reverb, 3 to effects_volumes, 4 to effects_sends again,
        // and so on.
        for (int h = 0; h < 4; h++)
            handlers[handlerNames[h]] = new JObject { ["parameters"] = new JArray(HostGame.ReverbParameters.Where((_, i) => i % 4 == h)
                .Select(p => new JObject { ["param_name"] = p, ["values"] = Values(-10f, -3f, -1f) })) };
        // Geometry: the yard node sits at the origin with a 100 x 10 x 100 trigger, the hall node
        // at x = 60 with a 10 m cube trigger spanning x 55 to 65, and the door portal at x = 55
        // between them. A listener at (0, 1, 0) is therefore in the yard and one at (60, 1, 0) in
        // the hall, the two spots the tests use.
        var data = new JObject
        {
            ["schema_version"] = 1, ["map_key"] = mapKey, ["bake"] = bake,
            ["systems"] = new JArray(new JObject
            {
                ["location_info"] = new JObject
                {
                    ["name"] = mapKey, ["rooms_count"] = 2, ["portals_count"] = 1, ["routes_count"] = 1, ["room_pairs_count"] = 1,
                    ["max_routes_count"] = 1, ["max_route_portals_count"] = 1,
                    ["bake_settings"] = new JObject { ["max_depth_indoor_to_indoor"] = 2, ["max_depth_indoor_to_outdoor"] = 2, ["max_depth_outdoor_to_outdoor"] = 2,
                        ["max_distance_outdoor_to_outdoor"] = 100, ["max_distance_indoor_to_outdoor"] = 100, ["max_distance_indoor_to_indoor"] = 100 },
                },
                ["pools_config"] = new JObject { ["parallel_propagation_calculators_pre_cache_count"] = 1, ["combined_calculators_pre_cache_count"] = 1,
                    ["transmission_calculators_pool_count"] = 1, ["pending_complete_calculators_count"] = 1 },
            }),
            ["groups"] = new JArray(new JObject { ["node_id"] = 0, ["room_ids"] = new JArray(0, 1), ["portal_ids"] = new JArray(0) }),
            ["clips"] = new JArray(new JObject { ["id"] = "hall", ["name"] = "hall_tone", ["decoded"] = tone }),
            ["nodes"] = new JArray(Node(0, "Group", null, V(0, 0, 0)), Node(1, "Yard", 0, V(0, 0, 0)), Node(2, "Hall", 0, V(60, 0, 0)), Node(3, "Door", 0, V(55, 1, 0))),
            ["colliders"] = new JArray(
                new JObject { ["id"] = 0, ["node_id"] = 1, ["center"] = V(0, 2, 0), ["size"] = V(100, 10, 100), ["is_trigger"] = true, ["enabled"] = true },
                new JObject { ["id"] = 1, ["node_id"] = 2, ["center"] = V(0, 2, 0), ["size"] = V(10, 10, 10), ["is_trigger"] = true, ["enabled"] = true },
                new JObject { ["id"] = 2, ["node_id"] = 3, ["center"] = V(0, 0, 0), ["size"] = V(1, 2, 0), ["is_trigger"] = true, ["enabled"] = true }),
            ["areas"] = new JArray(
                new JObject { ["id"] = 0, ["node_id"] = 1, ["collider_id"] = 0, ["validate_player_center_inside"] = false, ["enabled"] = true },
                new JObject { ["id"] = 1, ["node_id"] = 2, ["collider_id"] = 1, ["validate_player_center_inside"] = false, ["enabled"] = true }),
            ["rooms"] = new JArray(Room(0, 1, true, 0, null, 1), Room(1, 4, false, 60, "hall", 0)),
            ["portals"] = new JArray(new JObject
            {
                ["id"] = 0, ["node_id"] = 3, ["portal_id"] = 0, ["transmission"] = 1, ["depth"] = 0.2, ["portal_name"] = "Door", ["fit_to_geometry"] = false,
                ["auto_rotate"] = false, ["portal_type"] = 0, ["state"] = 0, ["collider_id"] = 2, ["traversal_max_cost"] = 10, ["to_outdoor"] = true,
                ["open_envelope"] = Curve(), ["close_envelope"] = Curve(), ["open_fade_time"] = 0.2, ["close_fade_time"] = 0.2,
                ["connected_room_ids"] = new JArray(0, 1), ["door_id"] = "", ["enabled"] = true, ["active_in_hierarchy"] = true,
            }),
            ["mixer_effects"] = new JObject { ["schema_version"] = 1, ["map_key"] = mapKey, ["handlers"] = handlers },
        };
        // Faults are applied after the whole package, digests included, is built, so a test
        // changes exactly one field of an otherwise valid package.
        mutate?.Invoke(data);
        File.WriteAllText(Path.Combine(dir, "spatial-audio.json"), data.ToString());
        return dir;
    }

    [Fact]
    public void A2_NativeSpatialAudioBuildsThePackageGraphPlaysRoomTonesAndReleases()
    {
        _ = Host;
        int mark = Client.Mark;
        // Written before the raid, so it is in place when the raid starts.
        string dir = AcousticsPackage("arena_bay5");
        try
        {
            Raid(ArenaMapRegistry.Bay5, audio =>
            {
                SpatialAudioSystem system = SpatialAudioSystem.Instance;
                // The counts in the log match the package: two rooms, one portal, one bake pair,
                // one route.
                Assert.True(Client.Logged(mark, "[Acoustics] arena_bay5: prepared rooms=2, portals=1, bake pairs=1, routes=1"));
                Assert.True(Client.Logged(mark, "[Acoustics] arena_bay5: native initialized; valid rooms=2"));
                Assert.True(SpatialAudioSystem.Initialized);
                // The listener walks into the hall: its tone plays on the opened indoor bus.
                Listen(new Vector3(60f, 1f, 0f));
                // Moving into the hall has to start its room tone on a BetterSource; RunUntil
                // waits for it and the assertions after state the condition again.
                RunUntil(() => UnityEngine.Object.FindObjectsOfType<BetterSource>().Any(s => s.source1.isPlaying && s.source1.clip?.name == "hall_tone"));
                Assert.Equal("Hall", system.ListenerCurrentRoom.Name);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<BetterSource>(), s => s.source1.isPlaying && s.source1.clip?.name == "hall_tone");
                // The indoor ambient bus is opened to 0 dB while the tone plays.
                Assert.True(audio.Master.GetFloat("AmbientInVolume", out float db) && db == 0f);
            });
            // Once the raid ends, the built graph is released and the native system is torn down.
            Assert.True(Client.Logged(mark, "[Acoustics] arena_bay5: owned acoustic graph released (initialized=True)"));
            Assert.False(SpatialAudioSystem.Initialized);
            Assert.Null(NativeSpatialAudio.Current);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData("hash", "package hash: ")]
    [InlineData("identity", "package identity")]
    [InlineData("trigger", "acoustic collider must be a trigger")]
    [InlineData("portal", "active portal requires two source rooms")]
    public void A2_ABadPackageIsRefusedAndTheRaidPlaysUnoccluded(string fault, string message)
    {
        _ = Host;
        int mark = Client.Mark;
        string dir = AcousticsPackage("arena_bay5", data =>
        {
            // Each fault edits one field: the bake's recorded digest, the map key the package
            // names, the hall collider's trigger flag, or the portal's rooms cut down to one.
            if (fault == "hash") data["bake"]!["sha256"] = new string('0', 64);
            if (fault == "identity") data["map_key"] = "arena_bowl";
            if (fault == "trigger") data["colliders"]![1]!["is_trigger"] = false;
            if (fault == "portal") data["portals"]![0]!["connected_room_ids"] = new JArray(0);
        });
        try
        {
            Raid(ArenaMapRegistry.Bay5, audio =>
            {
                SpatialAudioSystem system = SpatialAudioSystem.Instance;
                Assert.Contains(Client.Since(mark), l => l.StartsWith("[Acoustics] Preparation rejected; using unoccluded fallback") && l.Contains(message));
                // With the package refused, native initialization is skipped for this raid.
                Assert.True(Client.Logged(mark, "[RaidFix] skipped SpatialAudioSystem.Initialize"));
                Assert.False(SpatialAudioSystem.Initialized);
                Assert.Null(NativeSpatialAudio.Current);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<SpatialAudioRoom>());
                // The raid-start guards: the system has its defaults, occlusion asks answer "not registered"
                // and an interactive object's occlusion is skipped instead of throwing.
                Assert.NotNull(system.OcclusionSettings);
                Assert.NotNull(system.poolsConfig);
                // An environment source from the game's audio serves as the subject of the
                // occlusion calls.
                var source = audio.GetSource(BetterAudio.AudioSourceGroupType.Environment, true, true);
                Assert.Equal(-1, system.ProcessSourceOcclusion(source.gameObject, source, EOcclusionTest.ContinuousPropagation, 50f, Vector3.zero, false));
                // There is no assertion here: the test fails only if this call throws.
                system.ProcessInteractiveObjectOcclusion(source.gameObject, source);
            });
        }
        finally { Directory.Delete(dir, true); }
    }

    // ---- A5 gate sounds, A4 precipitation layers ----

    [Fact]
    public void A5_ReleasedSpawnGatesPlayTheirPackagedSounds()
    {
        _ = Host;
        // Gate sound packages live per map under the plugin folder; this one is rebuilt from
        // empty.
        string dir = DataDir(Path.Combine("gate-sounds", "arena_airpit"));
        // 4410 frames at 22050 Hz is 0.2 s, the same time the test waits after releasing the
        // gates.
        byte[] wav = Wav(1, 22050, 4410);
        File.WriteAllBytes(Path.Combine(dir, "booth.wav"), wav);
        File.WriteAllText(Path.Combine(dir, "gate-sounds.json"), new JObject
        {
            ["schema_version"] = 1, ["map_key"] = "arena_airpit",
            ["clips"] = new JArray(new JObject { ["id"] = "booth", ["file"] = "booth.wav", ["channels"] = 1, ["sampleRate"] = 22050,
                ["frames"] = 4410, ["bytes"] = wav.Length, ["fit"] = new JObject { ["mode"] = "as_is" } }),
            // Two source sounds on the same part: both play.
            ["rows"] = new JArray(new[] { "booth door", "booth latch" }.Select(origin => new JObject { ["barrier"] = "PASSPORT_CONTROL_DOORS", ["part"] = null, ["clip"] = "booth", ["origin"] = origin,
                ["emitter"] = V(0, 1, 2), ["source_volume"] = 1, ["player_volume"] = 1, ["min_distance"] = 1, ["max_distance"] = 40, ["mixer_db"] = -15, ["pitch"] = 1 })),
        }.ToString());
        try
        {
            Raid(ArenaMapRegistry.AirPit, audio =>
            {
                // Marked after the raid has started, so only the lines from the release count.
                int mark = Client.Mark;
                // Releasing the gates is what must start the sounds.
                SpawnGates.Release();
                HostGame.RunFor(0.2f);
                // One part, because both rows name the same barrier with no part; the failure
                // message prints the lines since the mark.
                Assert.True(Client.Logged(mark, "[GateSounds] released 1 part(s): 2 sound row(s), 2 playing"), string.Join("\n", Client.Since(mark)));
                // The played clip is named after the package's clip id.
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<BetterSource>(), s => s.source1.isPlaying && s.source1.clip?.name == "ArenaMapPort gate booth");
            }, ("Arena_AirPit_ShootOut", _ =>
            {
                // The booth door as its descriptor row poses it, closed.
                Transform door = Node("Arena_AirPit_ShootOut", "PASSPORT_CONTROL_DOORS/Passport_control_01_Door (1)", new Vector3(-0.481f, -3.23f, 3.099f), new Vector3(-90f, 0f, 0f));
                door.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.1f);
            }));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void A4_PrecipitationPlaysTheBanksRainLayerWhileItRains()
    {
        _ = Host;
        // The game's rain bank bundle, in the host loader's folder: a clip for each season, intensity and environment.
        var intensities = new[] { RainController.ERainIntensity.Light, RainController.ERainIntensity.Moderate, RainController.ERainIntensity.Heavy };
        var environments = Enum.GetValues<Audio.ClientAudioSettings.EnvironmentType>();
        // The bundle text lists one AudioClip asset per intensity and environment, then a storage
        // asset whose entries map every season, intensity and environment to the clip for that
        // intensity and environment, so all seasons share the same clips.
        var bank = new StringBuilder("UnityStandInBundle 1\n");
        foreach (var intensity in intensities)
            foreach (var environment in environments)
                bank.Append($"asset AudioClip rain {intensity} {environment}\nfield samples 44100\nfield channels 1\nfield frequency 44100\n");
        bank.Append("asset PrecipitationSoundStorageSO rain_bank\n");
        foreach (ESeasonStatus season in Enum.GetValues<ESeasonStatus>())
            foreach (var intensity in intensities)
                foreach (var environment in environments)
                    bank.Append($"item Entries\nfield Season {season}\nfield Intensity {intensity}\nfield Environment {environment}\nfield Clip rain {intensity} {environment}\n");
        int mark = Client.Mark;
        try
        {
            // The raid runs inside WithGameBundle, with this text as the precipitation bundle.
            WithGameBundle("assets/content/audio/data/soundcontainers/precipitationsoundstorageso.bundle", bank.ToString(), () => Raid(ArenaMapRegistry.Bowl, audio =>
            {
                // Heavy rain at full intensity must bring a Heavy clip above volume 0.5 within the
                // five seconds RunUntil allows.
                RainController.IntensityType = RainController.ERainIntensity.Heavy;
                RainController.Intensity = 1f;
                RunUntil(() => UnityEngine.Object.FindObjectsOfType<AudioSource>().Any(s => s.isPlaying && s.clip?.name.StartsWith("rain Heavy") == true && s.volume > 0.5f));
                Assert.True(Client.Logged(mark, "[RainAudio] arena_bowl: ready"), string.Join("\n", Client.Since(mark)));
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip?.name.StartsWith("rain Heavy") == true && s.volume > 0.5f);
                // The rain stops: both layers fade to silence.
                RainController.IntensityType = RainController.ERainIntensity.Undefined;
                // With intensity Undefined, the test waits until no source is still playing a rain
                // clip.
                RunUntil(() => !UnityEngine.Object.FindObjectsOfType<AudioSource>().Any(s => s.isPlaying && s.clip?.name.StartsWith("rain") == true));
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip?.name.StartsWith("rain") == true);
            }));
            // Ending the raid frees the four sources and the bus leases that the rain layers held.
            Assert.True(Client.Logged(mark, "[RainAudio] arena_bowl: released four sources and ambient bus leases"));
        }
        finally
        {
            // RainController's fields are static and outlive the raid, so they are reset even on
            // failure.
            RainController.IntensityType = RainController.ERainIntensity.Undefined;
            RainController.Intensity = 0f;
        }
    }

    // ---- A6 spectator calls and crowd bed ----

    private static JObject SpectatorClip(string dir, string name, int frames)
    {
        // Quiet 44.1 kHz mono clips at amplitude 0.1; the entry carries the name, digest, format
        // and size that the spectator manifest lists.
        byte[] wav = Wav(1, 44100, frames, 0.1f);
        File.WriteAllBytes(Path.Combine(dir, name + ".wav"), wav);
        return new JObject { ["name"] = name, ["file"] = name + ".wav", ["sha256"] = Hex(wav), ["channels"] = 1, ["sample_rate"] = 44100, ["frames"] = frames, ["bytes"] = wav.Length };
    }

    [Fact]
    public void A6_SpectatorCallsAndCrowdBedPlayAroundTheStands()
    {
        _ = Host;
        // An acoustics package for Bay5 is written as well and deleted at the end.
        string acoustics = AcousticsPackage("arena_bay5");
        string dir = DataDir("spectator-audio");
        // 13 calls named after fans 7 to 13: i % 7 picks the fan and i / 7 + 1 the take, so i =
        // 0..6 are take 01 of fans 7..13 and i = 7..12 take 02 of fans 7..12. Each is 22050
        // frames, half a second.
        var clips = new JArray(Enumerable.Range(0, 13).Select(i => SpectatorClip(dir, $"arena_fan{7 + i % 7}_participating_{i / 7 + 1:00}", 22050)));
        // The crowd bed is 441000 frames, ten seconds, with its seam crossfade set to 200 ms.
        JObject bed = SpectatorClip(dir, "arena_fans_ambient_postmatch", 441000);
        bed["seam_crossfade_ms"] = 200;
        File.WriteAllText(Path.Combine(dir, "spectator-audio.json"),
            new JObject { ["schema"] = 1, ["trigger"] = 1123, ["bank"] = "Participating", ["clips"] = clips, ["bed"] = bed }.ToString());
        int mark = Client.Mark;
        try
        {
            Raid(ArenaMapRegistry.Bay5, audio =>
            {
                // The crowd as ArenaSpectators hands it over: its fans' head positions.
                var crowd = new GameObject("crowd").AddComponent<ArenaSpectators>();
                // MapKey ties the crowd to Bay5, the map whose packages are in place.
                crowd.MapKey = "arena_bay5";
                EFT.GamePlayerOwner.MyPlayer = Host.Player; // the game's owner of the local player
                try
                {
                    // Four fans 8 m from the origin at head height, around the listener.
                    var fans = new[] { new Vector3(8f, 2f, 0f), new Vector3(-8f, 2f, 0f), new Vector3(0f, 2f, 8f), new Vector3(0f, 2f, -8f) };
                    SpectatorAudio.Create(crowd, fans);
                    SpectatorCrowdBed.Create(crowd, fans);
                    // Neither Create may report itself unavailable; any such line fails the test
                    // and prints the log since the mark.
                    Assert.False(Client.Logged(mark, "unavailable"), string.Join("\n", Client.Since(mark)));
                    Assert.True(SpectatorCrowd.IsAvailable);
                    // Waits up to 12 simulated seconds for the first spectator call.
                    RunUntil(() => SpectatorAudio.Current!.PlaybackCount > 0, 12f);
                        Assert.Contains(UnityEngine.Object.FindObjectsOfType<BetterSource>(), s => s.source1.isPlaying && s.source1.clip?.name.StartsWith("ArenaMapPort spectator arena_fan") == true);
                    // The bed plays on a plain AudioSource named ArenaMapPort crowd bed.
                    AudioSource stand = UnityEngine.Object.FindObjectsOfType<AudioSource>().First(s => s.isPlaying && s.clip?.name == "ArenaMapPort crowd bed");
                    // A mode plugin excites the crowd: the murmur swells.
                    float calm = stand.volume;
                    SpectatorCrowd.SetExcitement(1f);
                    // The bed is compared after three simulated seconds and must only be louder,
                    // not reach a given level.
                    HostGame.RunFor(3f);
                    Assert.True(stand.volume > calm, $"{calm} -> {stand.volume}");
                }
                finally { SpectatorCrowd.SetExcitement(0f); UnityEngine.Object.Destroy(crowd.gameObject); EFT.GamePlayerOwner.MyPlayer = null; HostGame.RunFor(0.1f); }
                // The finally block destroys the crowd and runs a tenth of a second so the
                // destruction takes effect; after that the crowd must no longer be available.
                Assert.False(SpectatorCrowd.IsAvailable);
            });
        }
        finally { Directory.Delete(dir, true); Directory.Delete(acoustics, true); }
    }

    // ---- A8 the noise probe in developer mode ----

    [Fact]
    public void A8_NoiseProbeArmsMarksCapturesAWavAndRunsItsSelfTest()
    {
        _ = Host;
        // The probe belongs to developer mode, which is switched on here and off again in finally.
        DeveloperMode(true);
        // Both settings are live config entries and are reset in finally.
        var mode = Setting<NoiseProbeMode>("Audio diagnostics", "NoiseProbe");
        var selfTest = Setting<bool>("Audio diagnostics", "NoiseProbeSelfTest");
        int mark = Client.Mark;
        try
        {
            NoiseProbe.Install(); // as Plugin.Awake does with DeveloperMode on
            Raid(ArenaMapRegistry.Equator, audio =>
            {
                mode.Value = NoiseProbeMode.Capture;
                selfTest.Value = true;
                // Setting the mode and the self-test live must arm the probe on this map.
                RunUntil(() => Client.Logged(mark, "[NoiseProbe] armed mode=Capture map=arena_equator"));
                Assert.True(NoiseProbe.Armed, string.Join("\n", Client.Since(mark)));
                // The self-test plays its four bursts and reports what the detector saw.
                RunUntil(() => Client.Since(mark).Count(l => l.StartsWith("[NoiseProbe] selftest -")) == 4, 12f);
                // The self-test reports one line per burst, four in all, within 12 simulated
                // seconds, and switches its own setting back off.
                Assert.Equal(4, Client.Since(mark).Count(l => l.StartsWith("[NoiseProbe] selftest -")));
                Assert.True(Client.Logged(mark, "[NoiseProbe] selftest done "));
                Assert.False(selfTest.Value);
                // "I just heard it": the mark dumps the window and exports the mix.
                HostInput.Press(KeyCode.Pause);
                HostGame.RunFor(HostGame.Frame * 2);
                HostInput.Release(KeyCode.Pause);
                Assert.True(Client.Logged(mark, "[NoiseProbe] MARK #1"));
                // The capture is written after the mark, so the test waits up to five seconds for
                // its log line.
                RunUntil(() => Client.Logged(mark, "[NoiseProbe] capture wav="), 5f);
                Assert.True(Client.Logged(mark, "[NoiseProbe] capture wav="), string.Join("\n", Client.Since(mark).Where(l => l.Contains("Noise"))));
                string line = Client.Since(mark).First(l => l.StartsWith("[NoiseProbe] capture wav="));
                // The log line reads capture wav=<path>.wav followed by more text; cutting at the
                // first ".wav " and adding .wav back gives the path.
                string wav = line.Substring("[NoiseProbe] capture wav=".Length).Split(".wav ")[0] + ".wav";
                byte[] bytes = File.ReadAllBytes(wav);
                Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
                // A capture must hold more than a bare 44-byte header.
                Assert.True(bytes.Length > 44);
                // The text file beside the wav records the mark.
                Assert.Contains("MARK #1", File.ReadAllText(Path.ChangeExtension(wav, ".txt")));
                // Both files are deleted, so captures do not pile up between runs.
                File.Delete(wav); File.Delete(Path.ChangeExtension(wav, ".txt"));
            });
            Assert.True(Client.Logged(mark, "[NoiseProbe] disarmed (raid ended)"));
        }
        finally
        {
            mode.Value = NoiseProbeMode.Off;
            selfTest.Value = false;
            // The reset settings get a tenth of a second of frames before developer mode is turned
            // off.
            HostGame.RunFor(0.1f);
            DeveloperMode(false);
        }
    }

    // ---- A8 rules: the noise detector and the capture policy ----

    [Theory]
    [InlineData("quiet", null)]
    [InlineData("burst", "Peak")]
    [InlineData("clip", "Clip")]
    [InlineData("zeros", "Dropout")]
    public void A8_NoiseDetectorReportsWhatStandsOutOfTheBackground(string event_, string? expected)
    {
        var detector = new NoiseDetector();
        // A fixed seed makes every run feed the same noise.
        var random = new System.Random(7);
        var kinds = new List<NoiseKind>();
        double now = 0;
        void Feed(Func<int, float> sample)
        {
            // Each block is 1024 samples on one channel, and time moves on by one block length per
            // block.
            var block = new NoiseBlock();
            block.Reset();
            var buffer = Enumerable.Range(0, 1024).Select(sample).ToArray();
            block.AddChannel(0, buffer, 0, 1, buffer.Length);
            block.Finish();
            // Process returns how many hits it has, and only that many entries of Hits are read.
            int n = detector.Process(block, now += detector.BlockSeconds);
            for (int i = 0; i < n; i++) kinds.Add(detector.Hits[i].Kind);
        }
        // Background noise is uniform within plus or minus 0.01.
        Func<int, float> background = _ => (float)(random.NextDouble() * 2 - 1) * 0.01f;
        while (now < 4.0) Feed(background); // past the settling time, background learnt
        Assert.Empty(kinds);
        // Three blocks of the event: noise 50 times louder for burst, alternating full-scale
        // samples for clip, exact silence for zeros, and plain background for quiet.
        for (int b = 0; b < 3; b++)
            Feed(event_ switch
            {
                "burst" => _ => (float)(random.NextDouble() * 2 - 1) * 0.5f,
                "clip" => i => i % 2 == 0 ? 1f : -1f,
                "zeros" => _ => 0f,
                _ => background,
            });
        // Thirty background blocks follow so the detector sees the event end, and Flush returns
        // any hits still pending.
        for (int b = 0; b < 30; b++) Feed(background);
        int flushed = detector.Flush(now);
        for (int i = 0; i < flushed; i++) kinds.Add(detector.Hits[i].Kind);
        // quiet must produce nothing; the others need only their kind among the hits.
        if (expected == null) Assert.Empty(kinds);
        else Assert.Contains(expected, kinds.Select(k => k.ToString()));
    }

    [Fact]
    public void A8_CapturePolicySpacesCapsAndExtendsCaptures()
    {
        var policy = new NoiseCapturePolicy();
        // Each raid begins with BeginRaid, which the end of the test shows resets the counts.
        policy.BeginRaid();
        // Free is 1 TiB, far above any disk check.
        const long Free = 1L << 40;
        // 100 MiB free is refused for disk space.
        Assert.Equal(NoiseCaptureDecision.Refuse, policy.Request(0, false, false, 100L << 20, out string reason));
        Assert.Equal("disk", reason);
        Assert.Equal(NoiseCaptureDecision.Start, policy.Request(0, true, false, -1, out _)); // unknown free space: no disk check
        policy.Started(0, true);
        // With the third argument true, a request whose second argument is false extends the
        // running capture, and one whose second is true is refused as busy.
        Assert.Equal(NoiseCaptureDecision.Extend, policy.Request(2, false, true, Free, out _));
        Assert.Equal(NoiseCaptureDecision.Refuse, policy.Request(2, true, true, Free, out reason));
        Assert.Equal("busy", reason);
        // At t = 4, 4 s after the start at 0, a new start is refused for spacing; starts 10 s
        // apart are accepted below.
        Assert.Equal(NoiseCaptureDecision.Refuse, policy.Request(4, false, false, Free, out reason));
        Assert.Equal("spacing", reason);
        double t = 0;
        // Starts with the second argument true at t = 10 and 20 bring such starts to three with
        // the one at 0; a fourth at t = 30 is refused as autocap.
        for (int i = 1; i < 3; i++) { t += 10; Assert.Equal(NoiseCaptureDecision.Start, policy.Request(t, true, false, Free, out _)); policy.Started(t, true); }
        t += 10;
        Assert.Equal(NoiseCaptureDecision.Refuse, policy.Request(t, true, false, Free, out reason));
        Assert.Equal("autocap", reason);
        // Starts with the second argument false fill the raid up to MaxPerRaid captures in total;
        // one more is refused as raidcap.
        for (int i = 3; i < NoiseCapturePolicy.MaxPerRaid; i++) { t += 10; Assert.Equal(NoiseCaptureDecision.Start, policy.Request(t, false, false, Free, out _)); policy.Started(t, false); }
        Assert.Equal(NoiseCaptureDecision.Refuse, policy.Request(t + 10, false, false, Free, out reason));
        Assert.Equal("raidcap", reason);
        // A new raid clears the counts, so the same request now starts.
        policy.BeginRaid();
        Assert.Equal(NoiseCaptureDecision.Start, policy.Request(t + 10, false, false, Free, out _));
        // Oldest files go until the captures fit the cap with the incoming one.
        Assert.Equal(1, NoiseCapturePolicy.PlanDeletions(new[] { 30L << 20, 20L << 20, 10L << 20 }, 20L << 20));
        Assert.Equal(0, NoiseCapturePolicy.PlanDeletions(new[] { 10L << 20 }, 20L << 20));
        Assert.Equal(2, NoiseCapturePolicy.PlanDeletions(new[] { 1L, 2L }, 100L << 20));
    }

    // ---- A5 / A6 rules: the gate sound model and the crowd bed model ----

    [Theory]
    [InlineData(0.6f, 1)]   // budget 0.8 s: the 0.7 s seam
    [InlineData(0.3f, 1)]   // budget 1.4 s: the 0.9 s seam failed its check, so 0.7 s
    [InlineData(0.8f, -1)]  // budget 0.4 s: nothing fits
    [InlineData(0.95f, -1)] // fitting is off from 0.95 up
    [InlineData(float.NaN, 1)] // NaN counts as 0.5: budget 1.0 s, so 0.7 s
    public void A5_GateSoundSeamIsTheLargestPassedCutWithinTheShortenedMotion(float scale, int seam)
    {
        // Event length 2.0 s, so the allowed cut is 2.0 x (1 - scale); scale 0.6 gives 0.8 s.
        // PickSeam returns the index of the largest seam that passed its check and fits, or -1.
        var fit = new GateSoundModel.Fit
        {
            Mode = GateSoundModel.FitBodyCut, EventS = 2.0,
            Seams = new[]
            {
                new GateSoundModel.Seam { RemoveS = 0.5, Ok = true },
                new GateSoundModel.Seam { RemoveS = 0.7, Ok = true },
                new GateSoundModel.Seam { RemoveS = 0.9, Ok = false },
            },
        };
        Assert.Equal(seam, GateSoundModel.PickSeam(fit, scale));
        // As-is clips are never cut, even with a 1.6 s allowance at scale 0.2.
        Assert.Equal(-1, GateSoundModel.PickSeam(new GateSoundModel.Fit { Mode = GateSoundModel.FitAsIs, EventS = 2.0, Seams = fit.Seams }, 0.2f));
    }

    [Theory]
    [InlineData(float.NaN, 8f, 68f, 1f)]
    [InlineData(44f, 8f, 68f, 0.181818f)]
    [InlineData(56f, 8f, 68f, 0.0714286f)]
    [InlineData(68f, 8f, 68f, 0f)]
    public void A6_CrowdBedRolloffIsInverseDistanceTaperedToSilence(float distance, float min, float max, float gain)
    {
        // Inverse distance from the minimum: at 44 m the gain is 8 / 44 = 0.1818; at 56 m it is
        // 0.0714, half of 8 / 56 = 0.1429, because the taper has begun; at 68 m it is 0. A NaN
        // distance gives full gain.
        Assert.Equal(gain, SpectatorCrowdBedModel.RolloffGain(distance, min, max), 4);
        // The curve keys end at normalised time 1 with gain 0 and never rise along the way.
        SpectatorCrowdBedModel.RolloffKeys(min, max, out float[] times, out float[] gains);
        Assert.Equal(1f, times[^1]);
        Assert.Equal(0f, gains[^1]);
        Assert.True(gains.Zip(gains.Skip(1)).All(p => p.Second <= p.First));
    }

    [Theory]
    [InlineData(0.4f, 0.4f)]
    [InlineData(2f, 1f)]
    [InlineData(float.NaN, 0f)]
    public void A6_SetExcitementPublishesASaneLevel(float level, float published)
    {
        try
        {
            // Levels are clamped to 0..1 and NaN becomes 0; the static level is reset in finally
            // so later tests start calm.
            SpectatorCrowd.SetExcitement(level);
            Assert.Equal(published, SpectatorCrowd.Excitement);
        }
        finally { SpectatorCrowd.SetExcitement(0f); }
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("missing", "incomplete mixer parameters")]
    [InlineData("unknown", "unknown/duplicate/unavailable mixer parameter: Nope")]
    public void A3_RoomReverbAppliesTheListenerRoomsMixerTable(string? fault, string? message)
    {
        _ = Host;
        int mark = Client.Mark;
        string dir = AcousticsPackage("arena_equator", data =>
        {
            // Faults touch the first effects_sends parameter: removed, which leaves the table
            // short, or renamed to a name the mixer lacks.
            var sends = (JArray)data["mixer_effects"]!["handlers"]!["effects_sends"]!["parameters"]!;
            if (fault == "missing") sends.RemoveAt(0);
            if (fault == "unknown") sends[0]!["param_name"] = "Nope";
        });
        try
        {
            Raid(ArenaMapRegistry.Equator, audio =>
            {
                // Waits for the first RoomReverb line, whether success or rejection.
                RunUntil(() => Client.Logged(mark, "[RoomReverb] "));
                if (message != null)
                {
                    Assert.Contains(Client.Since(mark), l => l.StartsWith("[RoomReverb] Startup rejected; existing audio retained") && l.Contains(message));
                    // On rejection the mixer keeps its value, and no override is applied.
                    Assert.True(audio.Master.GetFloat("AmbientReverbVolume", out float untouched) && untouched == 0f);
                    return;
                }
                // Outdoors in the yard, then into the hall: the table follows the listener's room.
                RunUntil(() => audio.Master.GetFloat("AmbientReverbVolume", out float v) && v == -10f);
                Assert.True(audio.Master.GetFloat("DelayToReverbSendLevel", out float yard) && yard == -10f);
                // Moving the listener into the hall swaps the whole table to the open-room values.
                Listen(new Vector3(60f, 1f, 0f));
                RunUntil(() => audio.Master.GetFloat("AmbientReverbVolume", out float v) && v == -3f);
                Assert.True(audio.Master.GetFloat("DelayToReverbSendLevel", out float hall) && hall == -3f);
                // The open room's category is indoor for the shots too.
                RunUntil(() => Client.Logged(mark, "[ShotAcoustics] arena_equator: room=1/"));
                // Type 4 comes out as SurroundOpenRoom with class Shop.
                Assert.True(Client.Logged(mark, "[ShotAcoustics] arena_equator: room=1/SurroundOpenRoom class=Shop "));
                Assert.True(RoomReverb.IsActive("arena_equator"));
            });
            // The overrides go back to the snapshot's control with the raid.
            Assert.False(RoomReverb.IsActive("arena_equator"));
            // 26 overrides: every parameter of the table, released when the raid ends.
            if (message == null) Assert.True(Client.Logged(mark, "[RoomReverb] released overrides=26"));
        }
        finally { Directory.Delete(dir, true); }
    }

    // ---- A7 puddle footsteps on Bay5, A3 room shot acoustics ----

    /// <summary>The player's feet at a spot; the patched surface query the footstep path makes.</summary>
    private static BaseBallistic.ESurfaceSound StepAt(Vector3 feet)
    {
        Host.Player.transform.position = feet;
        (bool found, BaseBallistic.ESurfaceSound surface) = Host.Player.CalculateMovementSurface();
        // Fails the test if the query finds no surface under the feet.
        Assert.True(found);
        return surface;
    }

    [Fact]
    public void A7_PuddleFootstepsOnBay5SoundWaterOnTheWaterDecalOnly()
    {
        _ = Host;
        const string DecalShader = "Decal/Water Deferred Decal";
        // Uses the water decal shader if one exists, otherwise declares it with a single texture
        // property.
        Shader shader = Shader.Find(DecalShader) ?? Shader.HostDeclare(DecalShader, 2000, new[] { "DEFERRED" }, ("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture));
        var toggle = Setting<bool>("Water (arena_bay5)", "PuddleFootsteps");
        Raid(ArenaMapRegistry.Bay5, audio =>
        {
            // (0.5, 0, 0.5) lies on the 4 m decal centred at the origin; (10, 0, 10) is on bare
            // ground.
            Assert.Equal(BaseBallistic.ESurfaceSound.WaterPuddle, StepAt(new Vector3(0.5f, 0f, 0.5f)));
            Assert.Equal(BaseBallistic.ESurfaceSound.HMGConcrete, StepAt(new Vector3(10f, 0f, 10f)));
            // The per-map toggle is live: off keeps the native ground on the decal too.
            toggle.Value = false;
            try { Assert.Equal(BaseBallistic.ESurfaceSound.HMGConcrete, StepAt(new Vector3(0.5f, 0f, 0.5f))); }
            finally { toggle.Value = true; }
        }, ("Arena_Bay5_Main", main =>
        {
            // The yard's concrete ground with its ballistic surface, and Bay5's water decal on it.
            var ground = new GameObject("Ground");
            // A 40 m slab whose top face is at y = 0, under both spots.
            ground.transform.position = new Vector3(0f, -0.1f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(40f, 0.2f, 40f);
            ground.AddComponent<BaseBallistic>().SurfaceSound = BaseBallistic.ESurfaceSound.HMGConcrete;
            var puddle = new GameObject("Puddle_Decal");
            // A 4 x 4 m quad 1 cm above the ground, with UVs covering the whole mask.
            var mesh = new Mesh
            {
                vertices = new[] { new Vector3(-2f, 0.01f, -2f), new Vector3(2f, 0.01f, -2f), new Vector3(2f, 0.01f, 2f), new Vector3(-2f, 0.01f, 2f) },
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
            puddle.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mask = new Texture2D(4, 4);
            // All 16 pixels of the mask are the same solid red with full alpha, so the mask reads
            // the same everywhere on the decal.
            mask.SetPixels(Enumerable.Repeat(new Color(1f, 0f, 0f, 1f), 16).ToArray());
            mask.Apply();
            var water = new Material(shader) { name = "70f045bb011600e7" };
            water.SetTexture("_MainTex", mask);
            water.SetFloat("_EditorWaterLevel", 0.5f);
            water.SetFloat("_FadeStrength", 2f);
            puddle.AddComponent<MeshRenderer>().sharedMaterial = water;
        }));
    }

    [Fact]
    public void A3_RoomShotAcousticsPutsTheListenersRoomIntoTheShoeboxModel()
    {
        _ = Host;
        int mark = Client.Mark;
        // The hall as a steel body (IndoorMetalThin): the Metal class.
        string dir = AcousticsPackage("arena_equator", data => data["rooms"]![1]!["type"] = 0x200);
        // The settings' model is saved so the test can prove it is put back.
        var settings = MetaXRAcousticSettings.Instance;
        Meta.XR.Acoustics.AcousticModel shipped = settings.AcousticModel;
        try
        {
            Raid(ArenaMapRegistry.Equator, audio =>
            {
                Listen(new Vector3(60f, 1f, 0f));
                RunUntil(() => Client.Logged(mark, "[ShotAcoustics] arena_equator: room=1/"));
                // A 10 m room (bounds extents 5) gives 10 x 10 x 10 dims, with Steel on every
                // surface but the fourth, Carpet.
                Assert.Contains(Client.Since(mark), l => l.StartsWith("[ShotAcoustics] arena_equator: room=1/") && l.Contains(" class=Metal dims=10.0x10.0x10.0 materials=Steel,Steel,Steel,Carpet,Steel,Steel") && l.Contains(" model=ShoeboxRoom"));
                // Single: exactly one such room object is created.
                var room = UnityEngine.Object.FindObjectsOfType<MetaXRAudioRoomAcousticProperties>().Single(r => r.name == "ArenaMapPort Shot Acoustics Room");
                // While the listener is indoors, the room object is enabled and locked to the
                // listener.
                Assert.True(room.enabled && room.lockPositionToListener);
                Assert.Equal(MetaXRAudioRoomAcousticProperties.MaterialPreset.Steel, room.rightMaterial);
                // Back outdoors in the yard: the shipped model returns.
                Listen(new Vector3(0f, 1f, 0f));
                RunUntil(() => Client.Logged(mark, "[ShotAcoustics] arena_equator: room=0/"));
                // Outdoors the shipped model is restored and the room is disabled, not destroyed.
                Assert.Equal(shipped, settings.AcousticModel);
                Assert.False(room.enabled);
            });
            Assert.Equal(shipped, settings.AcousticModel);
            // Ending the raid removes the room object and leaves the shipped model in place.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<MetaXRAudioRoomAcousticProperties>(), r => r.name == "ArenaMapPort Shot Acoustics Room");
        }
        finally { Directory.Delete(dir, true); }
    }

    // ---- A6 the spectator texture package ----

    [Theory]
    [InlineData(null, null)]
    [InlineData("manifest", "spectator map/shared manifest mismatch")]
    [InlineData("name", "invalid shared spectator texture entry")]
    [InlineData("unlisted", "unlisted spectator texture")]
    [InlineData("damaged", "damaged spectator texture: 0123456789abcdef.png")]
    [InlineData("order", "background texture order differs: expected 0123456789abcdef.png, asked 0123456789abcdef-1.png")]
    public void A6_SpectatorTexturesAreServedOnlyAsTheSealedManifestListsThem(string? fault, string? message)
    {
        // A private temporary folder, not the plugin folder, removed in finally.
        string dir = Path.Combine(Path.GetTempPath(), "ag-spectator-textures-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string a = "0123456789abcdef.png", b = "0123456789abcdef-1.png";
            // Wav gives 172 and 236 bytes here, two different contents for the two files.
            byte[] bytesA = Wav(1, 8000, 64), bytesB = Wav(1, 8000, 96);
            File.WriteAllBytes(Path.Combine(dir, a), bytesA);
            File.WriteAllBytes(Path.Combine(dir, b), bytesB);
            // The manifest lists both files with digest and size; the name fault uppercases the
            // first name.
            byte[] manifest = Encoding.UTF8.GetBytes(new JObject
            {
                ["schema"] = 1,
                ["files"] = new JArray(new JObject { ["file"] = fault == "name" ? a.ToUpperInvariant() : a, ["sha256"] = Hex(bytesA), ["bytes"] = bytesA.Length },
                    new JObject { ["file"] = b, ["sha256"] = Hex(bytesB), ["bytes"] = bytesB.Length }),
            }.ToString());
            // Damage flips the lowest bit of the last byte after the manifest was built, so the
            // file no longer matches its recorded digest.
            if (fault == "damaged") { bytesA[^1] ^= 1; File.WriteAllBytes(Path.Combine(dir, a), bytesA); }
            // Record.Exception catches whichever step throws first, so each fault is checked by
            // its message; without a fault, nothing may escape.
            Exception? error = Record.Exception(() =>
            {
                // The seal is the lowercase hex digest the package computes.
                var package = new SpectatorTexturePackage(manifest, fault == "manifest" ? Hex(manifest).ToUpperInvariant() : Hex(manifest));
                // Reading a name the manifest does not list must throw.
                if (fault == "unlisted") package.Read(dir, "fedcba9876543210.png");
                // The prefetch is given a, then b, as its order.
                using var prefetch = new SpectatorTexturePrefetch(package, dir, new[] { a, b }, 0);
                prefetch.Start();
                string[] asks = fault == "order" ? new[] { b, a } : new[] { a, b };
                // Take must be asked in the scheduled order; the order fault asks for b first.
                Assert.Equal(bytesA, prefetch.Take(asks[0], 5000));
                Assert.Equal(bytesB, prefetch.Take(asks[1], 5000));
                // A third Take, past the schedule, throws; Assert.Throws catches it, so the run
                // without a fault stays free of errors.
                Assert.Contains("no further texture was scheduled", Assert.Throws<InvalidOperationException>(() => prefetch.Take(a, 1000)).Message);
            });
            if (message == null) Assert.Null(error);
            else Assert.Contains(message, Assert.IsAssignableFrom<Exception>(error).Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
