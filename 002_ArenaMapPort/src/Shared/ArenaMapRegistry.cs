/*
 * Holds one ArenaMapDescriptor for each Arena map as a static readonly field and publishes the
 * fields through two lists at the end. Each descriptor gets its data from one long positional
 * constructor call, and the argument order is the only thing tying a value to its slot. Equator,
 * Bay 5, Air Pit and Bowl fill most slots: exits, door poses, score monitors and lighting or
 * border data. The other ten pass an id, a hex key, bundle and asset paths, scene names, display
 * text, two integers and a base.json path, and then only null or false. Catalog lists all fourteen
 * fields; All lists the four filled ones.
 */
using System.Collections.Generic;

namespace ArenaMapPort.Shared;

/// <summary>
/// One descriptor per shipped Arena map.
/// </summary>
public static class ArenaMapRegistry
{
    /// <summary>
    /// Equator is the only descriptor whose scene names come from
    /// ArenaEquatorLocation.AllSceneNames instead of an inline array, so its scene list is changed
    /// there. The door-pose list opens with eight light entries: four emissive objects, each paired
    /// with two point lights, with a duration of 0 and identical first and third vectors.
    /// Sliding-door leaves follow in L/R pairs. The parent SPAWN_DOORS/Door_Sliding_Respawn appears
    /// twice per leaf, and only the trailing position array tells the two apart (-4.328 versus
    /// 4.535 in its first component). The TeamFight monitors reuse the names "(5)" and "(6)" at
    /// other positions, so a name identifies a monitor only within its scene.
    /// </summary>
    public static readonly ArenaMapDescriptor Equator = new(
        "arena_equator",
        "e9b8e12c60dfd2820e949462",
        "maps/arena_equator_preset.bundle",
        "arena_equator.scenespreset.asset",
        "arena_equator/arena_equator_scenes.bundle",
        "arena_equator/arena_equator_navmesh.bundle",
        "Arena_Equator_Scripts",
        ArenaEquatorLocation.AllSceneNames,
        "ArenaEquator",
        "Arena: Equator",
        "The Equator shopping mall from EFT Arena. Ground floor playable; the upper rings are scenery.",
        788,
        521,
        "arena_equator/base.json",
        new[]
        {
            new ArenaExitDescriptor("Equator North Gate", 2f, 0.1f, 46f, 4f, 3f, 4f, 0f),
            new ArenaExitDescriptor("Equator South Gate", 5f, 0.1f, -44f, 4f, 3f, 4f, 0f),
        },
        null,
        null,
        null,
        new ArenaDustDescriptor("Arena_Equator_Lighting", "EQUATOR_DUST",
            0.09f, 0.03f,
            1, 1f,
            2.28059f, 1.6160002f, 3.3339996f,
            31.47826f, 5.016374f, 48.858467f),
        12,
        0,
        "Arena_Equator_Lighting",
        new[] { "FAKE_SUN", "FAKE_SUN_VOLUME" },
        new[] { "70f045bb011600e7", "0877f2335044042e" },
        null,
        new[] { "SBG_Arena_Equator/SOO_LOD0/STRUCTURES/Floors/equator_floor_01/equator_floor_01_SHADOW_LOD0", "SBG_Arena_Equator/SOO_LOD0/STRUCTURES/Floors/equator_floor_02/equator_floor_02_SHADOW_LOD0", "SBG_Arena_Equator/SOO_LOD0/STRUCTURES/Floors/equator_floor_03/equator_floor_03_SHADOW_LOD0" },
        true,
        ArenaNeonLayout.Equator,
        ArenaNeonLayout.EquatorAccents,
        false,
        null, null, null, null, null, null, null, null,
        false,
        new[]
        {
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (1)", "emergency_exit_light 1/Point light", "DotAnimator", 0f, new[] { 0f, 0f, 0.228f }, new float[3], new[] { 0f, 0f, 0.228f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (1)", "emergency_exit_light 1/Point light (1)", "DotAnimator", 0f, new[] { 0f, -0.163f, 1.307f }, new float[3], new[] { 0f, -0.163f, 1.307f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (2)", "emergency_exit_light 1/Point light", "DotAnimator", 0f, new[] { 0f, 0f, 0.228f }, new float[3], new[] { 0f, 0f, 0.228f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (2)", "emergency_exit_light 1/Point light (1)", "DotAnimator", 0f, new[] { 0f, -0.163f, 1.307f }, new float[3], new[] { 0f, -0.163f, 1.307f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (4)", "emergency_exit_light 1/Point light", "DotAnimator", 0f, new[] { 0f, 0f, 0.228f }, new float[3], new[] { 0f, 0f, 0.228f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (4)", "emergency_exit_light 1/Point light (1)", "DotAnimator", 0f, new[] { 0f, -0.163f, 1.307f }, new float[3], new[] { 0f, -0.163f, 1.307f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (5)", "emergency_exit_light 1/Point light", "DotAnimator", 0f, new[] { 0f, 0f, 0.228f }, new float[3], new[] { 0f, 0f, 0.228f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("EXIT_LIGHT_EMISSIVE", "emergency_exit_light_emissive (5)", "emergency_exit_light 1/Point light (1)", "DotAnimator", 0f, new[] { 0f, -0.163f, 1.307f }, new float[3], new[] { 0f, -0.163f, 1.307f }, new float[3], "dotanimator", "linear", null, null, false, true),

            new ArenaDoorPose("SBG_Arena_Equator/SOO/Respawn_2/Door_Sliding_Respawn (3)", "Door_Sliding_Respawn_L", "", "borrowed from SPAWN_DOORS/Door_Sliding_Respawn (1)", 5f, new[] { 0.683f, 0f, 0f }, new float[3], new[] { 2f, 0f, 0f }, new float[3], "borrowed", "inOutQuint", null, new[] { -3.753f, 0.048f, -45.87f }, null, null),
            new ArenaDoorPose("SBG_Arena_Equator/SOO/Respawn_2/Door_Sliding_Respawn (3)", "Door_Sliding_Respawn_R", "", "borrowed from SPAWN_DOORS/Door_Sliding_Respawn (1)", 5f, new[] { -0.686f, 0f, 0f }, new float[3], new[] { -2f, 0f, 0f }, new float[3], "borrowed", "inOutQuint", null, new[] { -3.753f, 0.048f, -45.87f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn", "Door_Sliding_Respawn_L", "", "DotAnimator", 5f, new[] { 0.717f, 0f, 0f }, new float[3], new[] { 2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { -4.328f, 0.048f, 40.02f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn", "Door_Sliding_Respawn_R", "", "DotAnimator", 5f, new[] { -0.709f, 0f, 0f }, new float[3], new[] { -2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { -4.328f, 0.048f, 40.02f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn", "Door_Sliding_Respawn_L", "", "DotAnimator", 5f, new[] { 0.709f, 0f, 0f }, new float[3], new[] { 2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { 4.535f, 0.048f, 40.02f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn", "Door_Sliding_Respawn_R", "", "DotAnimator", 7f, new[] { -0.722f, 0f, 0f }, new float[3], new[] { -2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { 4.535f, 0.048f, 40.02f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn (1)", "Door_Sliding_Respawn_L", "", "DotAnimator", 5f, new[] { 0.711f, 0f, 0f }, new float[3], new[] { 2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { -4.46f, 0.048f, -35.045f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn (1)", "Door_Sliding_Respawn_R", "", "DotAnimator", 5f, new[] { -0.722f, 0f, 0f }, new float[3], new[] { -2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { -4.46f, 0.048f, -35.045f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn (2)", "Door_Sliding_Respawn_L", "", "DotAnimator", 5f, new[] { 0.714f, 0f, 0f }, new float[3], new[] { 2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { 4.403f, 0.048f, -35.045f }, null, null),
            new ArenaDoorPose("SPAWN_DOORS/Door_Sliding_Respawn (2)", "Door_Sliding_Respawn_R", "", "DotAnimator", 5f, new[] { -0.706f, 0f, 0f }, new float[3], new[] { -2f, 0f, 0f }, new float[3], "dotanimator", "inOutQuint", null, new[] { 4.403f, 0.048f, -35.045f }, null, null),
        },
        new[]
        {
            new ArenaScoreMonitor("Arena_Equator_DesignStuff", "TV/Arena_Home_theater",
                new[] { -17.848f, 10.3089f, -1.496f }, 1, true),
            new ArenaScoreMonitor("Arena_Equator_DesignStuff", "TV/Arena_Home_theater (1)",
                new[] { -17.848f, 10.3089f, 3.25f }, 0, true),
            new ArenaScoreMonitor("Arena_Equator_DesignStuff", "TV/Arena_Home_theater (2)",
                new[] { -17.848f, 10.3089f, 7.75f }, 2, true),
            new ArenaScoreMonitor("Arena_Equator_DesignStuff", "TV/Arena_Home_theater (3)",
                new[] { 17.265f, 10.3699f, -1.343f }, 2, true),
            new ArenaScoreMonitor("Arena_Equator_DesignStuff", "TV/Arena_Home_theater (4)",
                new[] { 17.265f, 10.3191f, 7.6757f }, 0, true),
            new ArenaScoreMonitor("Arena_Equator_DesignStuff", "TV/Arena_Home_theater (5)",
                new[] { 0.104f, 2.2133f, 40.6855f }, 1, true),
            new ArenaScoreMonitor("Arena_Equator_DesignStuff", "TV/Arena_Home_theater (6)",
                new[] { 0.551f, 2.2275f, -35.133f }, 1, true),
            new ArenaScoreMonitor("Arena_Equator_TeamFight_DesignStuff", "TV/Arena_Home_theater (5)",
                new[] { 17.6673f, 11.568f, 4.027f }, 7, true),
            new ArenaScoreMonitor("Arena_Equator_TeamFight_DesignStuff", "TV/Arena_Home_theater (6)",
                new[] { 27.177f, 12.3886f, 1.612f }, 6, true),
            new ArenaScoreMonitor("Arena_Equator_TeamFight_DesignStuff", "TV/Arena_Home_theater (7)",
                new[] { -18.334f, 11.7685f, 1.362f }, 7, true),
            new ArenaScoreMonitor("Arena_Equator_TeamFight_DesignStuff", "TV/Arena_Home_theater (8)",
                new[] { -26.405f, 12.7166f, 4.903f }, 6, true),
        });

    /// <summary>
    /// Bay 5 lists its ten scene names inline. Every score monitor's first string,
    /// Arena_Bay5_TeamFight_DesignStuff, is one of those names. The path array after the exits
    /// names the same warehouse objects that the door poses later animate. Gates_Depot_Frame is
    /// used by four poses at two trailing positions (50.574 and 69.045 in the first component), so
    /// each leaf appears once per gate. The depot leaves use the "curve" tag and carry a 12-value
    /// array. The three warehouse doors use "linear" and pass null there. These three keep their
    /// rotation and move only in the middle component, for example 0.13 to 3.222, a rise of 3.092.
    /// </summary>
    public static readonly ArenaMapDescriptor Bay5 = new(
        "arena_bay5",
        "f4f851a5fee201ad20a257dc",
        "maps/arena_bay5_preset.bundle",
        "arena_bay5.scenespreset.asset",
        "arena_bay5/arena_bay5_scenes.bundle",
        "arena_bay5/arena_bay5_navmesh.bundle",
        "Arena_Bay5_Scripts",
        new[] { "Arena_Bay5_Scripts", "Arena_Bay5_Main", "Arena_Bay5_Light", "Arena_Bay5_DesignStuff", "Arena_Bay5_TeamFight", "Arena_Bay5_TeamFight_DesignStuff", "Arena_Bay5_DEPOT", "Arena_Bay5_WAREHOUSE", "Arena_Bay5_HANGAR", "Arena_Bay5_Background" },
        "ArenaBay5",
        "Arena: Bay 5",
        "The Bay 5 harbour depot from EFT Arena: container yard, hangar, warehouse and depot.",
        469,
        92,
        "arena_bay5/base.json",
        new[]
        {
            new ArenaExitDescriptor("Bay5 North Loading Bay", 96f, -2.9252f, 61f, 4f, 3f, 4f, 0f),
            new ArenaExitDescriptor("Bay5 South Container Lane", 99.029f, -3.8574f, -2.8513f, 4f, 3f, 4f, 0f),
        },
        new[] { "WAREHOUSE_DOORS (1)/Bay5_Warehouse_Gate_Door_01 (2)", "WAREHOUSE_DOORS (1)/Bay5_Warehouse_Gate_Door_01 (4)", "WAREHOUSE_DOORS (1)/One_man_Door", "OLD_WAREHOUSE_DOORS/Gates_Depot_Frame" },
        new[] { "Arena_Bay5_Background" },
        new[] { "SBG_Arena_Bay5_Main/SOO/PROPS/Military_sandbag_barrier_03", "SBG_Arena_Bay5_Main/SOO/PROPS/Military_sandbag_barrier_03 (1)" },
        new ArenaDustDescriptor("Arena_Bay5_Light", "DUST",
            0.07f, 0.04f,
            1, 0f,
            99.632744f, -1.5299997f, 30.428938f,
            52.68589f, 12.275176f, 42.598587f),
        null,
        null,
        null,
        null,
        new[] { "70f045bb011600e7" },
        null,
        null,
        false,
        null,
        null,
        true,
        null,
        null,
        null,
        new[] { "Custom/WorldTriplanarFresnelPro", "ANGRYMESH/PBR Rocks/PBR BlendTopDetail (Legacy)", "Cloth/ClothShader", "Cloth/ClothShader_backface", "Custom/Billboard_FogSheet_Simple", "p0/Reflective/Bumped Specular SMap Baked" },
        null,
        null,
        null,
        null,
        false,
        new[]
        {
            new ArenaDoorPose("OLD_WAREHOUSE_DOORS/Gates_Depot_Frame", "Gates_Depot_Door_L", "Gates_Depot_Door_L_Leaf", "DotAnimator", 7f, new[] { 2.377f, -0.112f, 0.282f }, new[] { 0f, 0f, 3.8f }, new[] { 2.377f, -0.112f, 0.282f }, new[] { 0f, 0f, 162.432f }, "dotanimator", "curve", new[] { 0f, 0f, 2f, 2f, 0.4f, 0.79929f, 0.89601f, 0.89601f, 1f, 1f, 0f, 0f }, new[] { 50.574f, -3.895f, 7.525f }, null, null),
            new ArenaDoorPose("OLD_WAREHOUSE_DOORS/Gates_Depot_Frame", "Gates_Depot_Door_R", "Gates_Depot_Door_R_Leaf", "DotAnimator", 7f, new[] { -2.432f, -0.115f, 0.282f }, new float[3], new[] { -2.432f, -0.115f, 0.282f }, new[] { 0f, 0f, -141.759f }, "dotanimator", "curve", new[] { 0f, 0f, 2f, 2f, 0.4f, 0.8f, 0.88513f, 0.88513f, 1f, 1f, 0f, 0f }, new[] { 50.574f, -3.895f, 7.525f }, null, null),
            new ArenaDoorPose("OLD_WAREHOUSE_DOORS/Gates_Depot_Frame", "Gates_Depot_Door_L", "Gates_Depot_Door_L_Leaf", "DotAnimator", 7f, new[] { 2.377f, -0.112f, 0.282f }, new float[3], new[] { 2.377f, -0.112f, 0.282f }, new[] { 0f, 0f, 138.837f }, "dotanimator", "curve", new[] { 0f, 0f, 2f, 2f, 0.4f, 0.80016f, 0.99404f, 0.99404f, 1f, 1f, 0f, 0f }, new[] { 69.045f, -3.883f, -6.317f }, null, null),
            new ArenaDoorPose("OLD_WAREHOUSE_DOORS/Gates_Depot_Frame", "Gates_Depot_Door_R", "Gates_Depot_Door_R_Leaf", "DotAnimator", 7f, new[] { -2.432f, -0.115f, 0.282f }, new[] { 0f, 0f, -2.042f }, new[] { -2.432f, -0.115f, 0.282f }, new[] { 0f, 0f, -98.974f }, "dotanimator", "curve", new[] { 0f, 0f, 2f, 2f, 0.4f, 0.80194f, 0.88599f, 0.88599f, 1f, 1f, 0f, 0f }, new[] { 69.045f, -3.883f, -6.317f }, null, null),
            new ArenaDoorPose("WAREHOUSE_DOORS (1)/Bay5_Warehouse_Gate_Door_01 (2)", "", "", "DotAnimator", 4f, new[] { 9.822f, 0.13f, -27.705f }, new[] { -90f, -90f, 0f }, new[] { 9.822f, 3.222f, -27.705f }, new[] { -90f, -90f, 0f }, "dotanimator", "linear", null, null, null, null),
            new ArenaDoorPose("WAREHOUSE_DOORS (1)/Bay5_Warehouse_Gate_Door_01 (4)", "", "", "DotAnimator", 4f, new[] { -6.227f, 0.124f, -21.562f }, new[] { -90f, 0f, 0f }, new[] { -6.227f, 3.213f, -21.562f }, new[] { -90f, 0f, 0f }, "dotanimator", "linear", null, null, null, null),
            new ArenaDoorPose("WAREHOUSE_DOORS (1)/One_man_Door", "", "", "DotAnimator", 4f, new[] { -6.076f, 0.15f, 0.858f }, new float[3], new[] { -6.076f, 3.323f, 0.858f }, new float[3], "dotanimator", "linear", null, null, null, null),
        },
        new[]
        {
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (5)",
                new[] { 105.79f, 10.3899f, -16.741f }, 0, true),
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (7)",
                new[] { 67.183f, 5.1336f, 24.203f }, 0, true),
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (9)",
                new[] { 130.5764f, 1.8432f, 71.0636f }, 1, true),
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (14)",
                new[] { 61.788f, 5.3759f, 67.848f }, 0, true),
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (16)",
                new[] { 98.159f, 6.8189f, -14.178f }, 2, true),
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (18)",
                new[] { 61.1756f, 4.1859f, 44.536f }, 2, true),
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (22)",
                new[] { 113.448f, 2.3362f, 35.697f }, 2, true),
            new ArenaScoreMonitor("Arena_Bay5_TeamFight_DesignStuff", "TV/Arena_Home_theater (24)",
                new[] { 67.63f, -1.1154f, -10.065f }, 1, true),
        });

    /// <summary>
    /// The twelve border segments form one closed loop: each starts where the previous one ends,
    /// and "north-west" ends at (-33.86, 74.16), which is where "north-west-approach" begins. Every
    /// segment shares the same last two values, -1 and 12. The lamp-fill array is read as 82 value
    /// pairs. Within each visual row the second value repeats, giving nine rows from 56.44 to
    /// 83.01. BUS_DOORS and the two passport names appear in the long path array and again alone in
    /// the two later single-name arrays. Three bus groups repeat the same four local part poses.
    /// The GREEN and RED entries have zero vectors and opposite trailing flags.
    /// </summary>
    public static readonly ArenaMapDescriptor AirPit = new(
        "arena_airpit",
        "b7ed175254b3c9dce8653ae5",
        "maps/arena_airpit_preset.bundle",
        "arena_airpit.scenespreset.asset",
        "arena_airpit/arena_airpit_scenes.bundle",
        "arena_airpit/arena_airpit_navmesh.bundle",
        "Arena_AirPit_Scripts",
        new[] { "Arena_AirPit_Scripts", "Arena_AirPit_ShootOut", "Arena_AirPit_ShootOut_Light", "Arena_Airpit_DesignStuff", "Arena_Airpit_TeamFight", "Arena_Airpit_TeamFight_DesignStuff", "Arena_Airpit_Main_hall", "Arena_Airpit_Light" },
        "ArenaAirPit",
        "Arena: Air Pit",
        "The Air Pit airport terminal from EFT Arena: a large hall with an airliner inside, passport lanes to the north and a bus apron to the south. Ground floor and mezzanine are the main play space.",
        792,
        212,
        "arena_airpit/base.json",
        new[]
        {
            new ArenaExitDescriptor("Air Pit North Gate", -11f, 0.1f, 62f, 4f, 3f, 4f, 0f),
            new ArenaExitDescriptor("Air Pit South Gate", -3f, 0.1f, -58f, 4f, 3f, 4f, 0f),
        },
        new[] { "BUS_DOORS", "PASSPORT_CONTROL_DOORS", "PASSPORT_CONTROL_EMISSIVE", "SBG_Arena_AirPit_ShootOut/SOO/Prison_Metal_Fence_01 (2)", "SBG_Arena_AirPit_ShootOut/SOO/Prison_Metal_Fence_01 (3)", "SBG_Arena_AirPit_ShootOut/SOO_LOD0/BUILDING/Airport_Shop_BS_closed_closed", "SBG_Arena_AirPit_ShootOut/SOO_LOD0/BUILDING/DonB_Ramen_closed", "SBG_Arena_AirPit_ShootOut/SOO_LOD0/BUILDING/DonB_Ramen_closed (1)", "SBG_Arena_AirPit_ShootOut/SOO_LOD0/BUILDING/TH_Roll_door_01_closed", "SBG_Arena_AirPit_ShootOut/SOO_LOD0/BUILDING/TH_Roll_door_02_closed", "SBG_Arena_AirPit_ShootOut/SOO_LOD0/BUILDING/TH_Roll_door_03_closed", "SBG_Arena_AirPit_ShootOut/SOO/Cube (10) Group" },
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        new[] { "1b8546c701e1d1dc", "0877f2335044042e" },
        null,
        null,
        false,
        null,
        null,
        true,
        null,
        new[] { -57f, 37f, -2f, 8f, -83f, 83f },
        new[] { 9, 11, 13, 18, 30 },
        new[] { "Custom/Billboard_FogSheet_Simple", "Cloth/ClothShader", "Cloth/ClothShader_backface", "ANGRYMESH/PBR Rocks/PBR BlendTopDetail (Legacy)" },
        new[]
        {
            new ArenaBorderDescriptor("north-west-approach", -33.86f, 74.16f, -28.5f, 82.5f, -1f, 12f),
            new ArenaBorderDescriptor("north-facade-gap", -28.5f, 82.5f, 4.6f, 82.5f, -1f, 12f),
            new ArenaBorderDescriptor("north-east-jog", 4.6f, 82.5f, 8.84f, 83.6f, -1f, 12f),
            new ArenaBorderDescriptor("east-upper", 8.84f, 83.6f, 36.24f, 41.15f, -1f, 12f),
            new ArenaBorderDescriptor("east", 36.24f, 41.15f, 36.24f, -48.3f, -1f, 12f),
            new ArenaBorderDescriptor("south-east", 36.24f, -48.3f, 1.44f, -70.11f, -1f, 12f),
            new ArenaBorderDescriptor("south-pocket-east", 1.44f, -70.11f, 0f, -81.96f, -1f, 12f),
            new ArenaBorderDescriptor("south", 0f, -81.96f, -21.03f, -82.54f, -1f, 12f),
            new ArenaBorderDescriptor("south-pocket-west", -21.03f, -82.54f, -26.22f, -72.6f, -1f, 12f),
            new ArenaBorderDescriptor("south-west", -26.22f, -72.6f, -56.03f, -41.66f, -1f, 12f),
            new ArenaBorderDescriptor("west", -56.03f, -41.66f, -56.81f, 44.28f, -1f, 12f),
            new ArenaBorderDescriptor("north-west", -56.81f, 44.28f, -33.86f, 74.16f, -1f, 12f),
        },
        new ArenaLampFillDescriptor("SBG_Airpit_Light/OO/Airport_lamp_02/Airport_lamp_02_disabled", 6.83f, new[]
        {
            -33.65f, 56.44f, -30.37f, 56.44f, -27.29f, 56.44f, -24.13f, 56.44f, -17.87f, 56.44f, -14.71f, 56.44f,
            -11.57f, 56.44f, -8.43f, 56.44f, -5.21f, 56.44f, 1.11f, 56.44f, 7.42f, 56.44f, 10.64f, 56.44f,
            -36.95f, 59.72f, -33.65f, 59.72f, -27.29f, 59.72f, -21.01f, 59.72f, -17.87f, 59.72f, -14.71f, 59.72f,
            -11.57f, 59.72f, -8.43f, 59.72f, 1.11f, 59.72f, 4.28f, 59.72f, 10.64f, 59.72f, 13.81f, 59.72f,
            -33.65f, 63.13f, -30.37f, 63.13f, -27.29f, 63.13f, -24.13f, 63.13f, -17.87f, 63.13f, -14.71f, 63.13f,
            -8.43f, 63.13f, -5.21f, 63.13f, -2.14f, 63.13f, 1.11f, 63.13f, 4.28f, 63.13f,
            -33.65f, 66.38f, -30.37f, 66.38f, -24.13f, 66.38f, -21.01f, 66.38f, -14.71f, 66.38f, -8.43f, 66.38f,
            -5.21f, 66.38f, -2.14f, 66.38f, 7.42f, 66.38f, 10.64f, 66.38f, 13.81f, 66.38f,
            -27.29f, 69.7f, -17.87f, 69.7f, -14.71f, 69.7f, -11.57f, 69.7f, -5.21f, 69.7f, 1.11f, 69.7f, 10.64f, 69.7f,
            -30.37f, 73.13f, -24.13f, 73.13f, -21.01f, 73.13f, -17.87f, 73.13f, -11.57f, 73.13f, -8.43f, 73.13f,
            -5.21f, 73.13f, 1.11f, 73.13f, 4.28f, 73.13f, 7.42f, 73.13f,
            -30.37f, 76.47f, -27.29f, 76.47f, -24.13f, 76.47f, -17.87f, 76.47f, -2.14f, 76.47f, 4.28f, 76.47f, 7.42f, 76.47f,
            -30.37f, 79.76f, -17.87f, 79.76f, -14.71f, 79.76f, -5.21f, 79.76f, -2.14f, 79.76f, 1.11f, 79.76f, 7.42f, 79.76f,
            -21.01f, 83.01f, -14.71f, 83.01f, -11.57f, 83.01f, -5.21f, 83.01f, -2.14f, 83.01f,
        }),
        new[] { "BUS_DOORS" },
        new[] { "PASSPORT_CONTROL_DOORS", "PASSPORT_CONTROL_EMISSIVE" },
        false,
        new[]
        {
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors", "Apron_bus_MAZ_door_L_01_part_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { -0.129f, 0.729f, 2.152f }, new float[3], new[] { -0.129f, 0.729f, 2.152f }, new[] { 0f, 0f, 127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors", "Apron_bus_MAZ_door_L_01_part_01/Apron_bus_MAZ_door_L_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { 0.01f, -0.404f, -1.78f }, new float[3], new[] { 0.076f, -0.328f, -1.78f }, new[] { 0.24f, -0.181f, -127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors", "Apron_bus_MAZ_door_L_02_part_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { -0.129f, -0.728f, 2.152f }, new float[3], new[] { -0.129f, -0.728f, 2.152f }, new[] { 0f, 0f, -127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors", "Apron_bus_MAZ_door_L_02_part_01/Apron_bus_MAZ_door_L_02", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { 0.01f, 0.403f, -1.78f }, new float[3], new[] { 0.076f, 0.328f, -1.78f }, new[] { 0f, 0f, 127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (1)", "Apron_bus_MAZ_door_L_01_part_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { -0.129f, 0.729f, 2.152f }, new float[3], new[] { -0.129f, 0.729f, 2.152f }, new[] { 0f, 0f, 127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (1)", "Apron_bus_MAZ_door_L_01_part_01/Apron_bus_MAZ_door_L_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { 0.01f, -0.404f, -1.78f }, new float[3], new[] { 0.076f, -0.328f, -1.78f }, new[] { 0.24f, -0.181f, -127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (1)", "Apron_bus_MAZ_door_L_02_part_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { -0.129f, -0.728f, 2.152f }, new float[3], new[] { -0.129f, -0.728f, 2.152f }, new[] { 0f, 0f, -127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (1)", "Apron_bus_MAZ_door_L_02_part_01/Apron_bus_MAZ_door_L_02", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { 0.01f, 0.403f, -1.78f }, new float[3], new[] { 0.076f, 0.328f, -1.78f }, new[] { 0f, 0f, 127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (2)", "Apron_bus_MAZ_door_L_01_part_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { -0.129f, 0.729f, 2.152f }, new float[3], new[] { -0.129f, 0.729f, 2.152f }, new[] { 0f, 0f, 127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (2)", "Apron_bus_MAZ_door_L_01_part_01/Apron_bus_MAZ_door_L_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { 0.01f, -0.404f, -1.78f }, new float[3], new[] { 0.076f, -0.328f, -1.78f }, new[] { 0.24f, -0.181f, -127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (2)", "Apron_bus_MAZ_door_L_02_part_01", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { -0.129f, -0.728f, 2.152f }, new float[3], new[] { -0.129f, -0.728f, 2.152f }, new[] { 0f, 0f, -127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_DOORS", "Apron_bus_MAZ_doors (2)", "Apron_bus_MAZ_door_L_02_part_01/Apron_bus_MAZ_door_L_02", "borrowed from the static open pose of BUS_DOORS/Apron_bus_MAZ_doors (3); seconds are the port's", 3f, new[] { 0.01f, 0.403f, -1.78f }, new float[3], new[] { 0.076f, 0.328f, -1.78f }, new[] { 0f, 0f, 127f }, "borrowed", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("BUS_LIGHT", "emergency_exit_light_emissive", "emergency_exit_light 1/Point light", "DotAnimator", 0f, new[] { 0f, 0f, 0.228f }, new float[3], new[] { 0f, 0f, 0.228f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("BUS_LIGHT", "emergency_exit_light_emissive", "emergency_exit_light 1/Point light (1)", "DotAnimator", 0f, new[] { 0f, -0.163f, 1.307f }, new float[3], new[] { 0f, -0.163f, 1.307f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("BUS_LIGHT", "emergency_exit_light_emissive (1)", "emergency_exit_light 1/Point light", "DotAnimator", 0f, new[] { 0f, 0f, 0.228f }, new float[3], new[] { 0f, 0f, 0.228f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("BUS_LIGHT", "emergency_exit_light_emissive (1)", "emergency_exit_light 1/Point light (1)", "DotAnimator", 0f, new[] { 0f, -0.163f, 1.307f }, new float[3], new[] { 0f, -0.163f, 1.307f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("BUS_LIGHT", "emergency_exit_light_emissive (2)", "emergency_exit_light 1/Point light", "DotAnimator", 0f, new[] { 0f, 0f, 0.228f }, new float[3], new[] { 0f, 0f, 0.228f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("BUS_LIGHT", "emergency_exit_light_emissive (2)", "emergency_exit_light 1/Point light (1)", "DotAnimator", 0f, new[] { 0f, -0.163f, 1.307f }, new float[3], new[] { 0f, -0.163f, 1.307f }, new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "GREEN", "GreenFog", "DotAnimator", 0f, new float[3], new float[3], new float[3], new float[3], "dotanimator", "linear", null, null, false, true),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (1)", "", "DotAnimator", 1.7f, new[] { -0.481f, -3.23f, 3.099f }, new[] { -90f, 0f, 0f }, new[] { -0.481f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (1)", "", "DotAnimator", 1.7f, new[] { 4.483f, -3.23f, 3.099f }, new[] { -90f, 0f, 0f }, new[] { 4.483f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (1)", "", "DotAnimator", 1.7f, new[] { 9.446f, -3.23f, 3.099f }, new[] { -90f, 0f, 0f }, new[] { 9.446f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (2)", "", "DotAnimator", 1.7f, new[] { -0.481f, -3.23f, 5.938f }, new[] { -90f, 0f, 0f }, new[] { -0.481f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (2)", "", "DotAnimator", 1.7f, new[] { 4.483f, -3.23f, 5.938f }, new[] { -90f, 0f, 0f }, new[] { 4.483f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (2)", "", "DotAnimator", 1.7f, new[] { 9.446f, -3.23f, 5.938f }, new[] { -90f, 0f, 0f }, new[] { 9.446f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (3)", "", "DotAnimator", 1.7f, new[] { -5.089f, -3.23f, 3.099f }, new[] { -90f, 179f, 0f }, new[] { -5.089f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (3)", "", "DotAnimator", 1.7f, new[] { -0.125f, -3.23f, 3.099f }, new[] { -90f, 179f, 0f }, new[] { -0.125f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (3)", "", "DotAnimator", 1.7f, new[] { 4.838f, -3.23f, 3.099f }, new[] { -90f, 179f, 0f }, new[] { 4.838f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (3)", "", "DotAnimator", 1.7f, new[] { 9.802f, -3.23f, 3.099f }, new[] { -90f, 179f, 0f }, new[] { 9.802f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (4)", "", "DotAnimator", 1.7f, new[] { -5.089f, -3.23f, 5.938f }, new[] { -90f, -179f, 0f }, new[] { -5.089f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (4)", "", "DotAnimator", 1.7f, new[] { -0.125f, -3.23f, 5.938f }, new[] { -90f, -179f, 0f }, new[] { -0.125f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (4)", "", "DotAnimator", 1.7f, new[] { 4.838f, -3.23f, 5.938f }, new[] { -90f, -179f, 0f }, new[] { 4.838f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (4)", "", "DotAnimator", 1.7f, new[] { 9.802f, -3.23f, 5.938f }, new[] { -90f, -179f, 0f }, new[] { 9.802f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (5)", "", "DotAnimator", 1.7f, new[] { 19.37f, -3.23f, 3.099f }, new[] { -90f, 0f, 0f }, new[] { 19.37f, -3.23f, 3.099f }, new[] { -90f, 90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "Passport_control_01_Door (6)", "", "DotAnimator", 1.7f, new[] { 19.37f, -3.23f, 5.938f }, new[] { -90f, 0f, 0f }, new[] { 19.37f, -3.23f, 5.938f }, new[] { -90f, -90f, 0f }, "dotanimator", "inOutQuint", null, null, null, null),
            new ArenaDoorPose("PASSPORT_CONTROL_DOORS", "RED", "RedFog", "DotAnimator", 0f, new float[3], new float[3], new float[3], new float[3], "dotanimator", "linear", null, null, true, false),
        },
        new[]
        {
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater",
                new[] { -33.444f, 7.4179f, -6.44f }, 2, true),
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater (1)",
                new[] { -43.9198f, 8.9279f, 2.24f }, 0, true),
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater (2)",
                new[] { -34.5398f, 7.4179f, 14.7902f }, 1, true),
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater (3)",
                new[] { 9.3982f, 7.4179f, 5.345f }, 2, true),
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater (4)",
                new[] { 19.9602f, 8.9279f, -3.34f }, 0, true),
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater (5)",
                new[] { 10.3432f, 7.4179f, -16.3198f }, 1, true),
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater (9)",
                new[] { -31.6808f, 3.9988f, 77.6882f }, 1, false),
            new ArenaScoreMonitor("Arena_Airpit_DesignStuff", "TV/Arena_Home_theater (11)",
                new[] { -12.6215f, 1.6693f, -68.3997f }, 1, false),
        });

    /// <summary>
    /// Marked as a spike in its display name. All 27 slots after the base.json path are null or
    /// false, so any code walking Catalog receives this descriptor with no exits, door poses or
    /// monitors. Its five scene names mix the Arena_AirPit2 prefix with Arena_AirPit_2.0 names, and
    /// they are kept exactly as written because the strings are used as given. It appears in
    /// Catalog but not in All.
    /// </summary>
    public static readonly ArenaMapDescriptor AirPit2 = new(
        "arena_airpit2",
        "191e2e3e2e4add9f785844cb",
        "maps/arena_airpit2_preset.bundle",
        "arena_airpit2.scenespreset.asset",
        "arena_airpit2/arena_airpit2_scenes.bundle",
        "arena_airpit2/arena_airpit2_navmesh.bundle",
        "Arena_AirPit2_Scripts",
        new[] { "Arena_AirPit2_Scripts", "Arena_AirPit_2.0", "Arena_AirPit_2.0_Light", "Arena_AirPit_2.0_DesignStuff", "Arena_AirPit_2.0_CheckPoint_DesignStuff" },
        "ArenaAirPit2",
        "Arena: Air Pit 2.0 (spike)",
        "Internal test build — CheckPoint geometry/collision/NavMesh port.",
        295,
        830,
        "arena_airpit2/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Another spike entry with the same null-and-false tail as Air Pit 2.0. Only the identity,
    /// path and scene fields differ. The bundle and asset paths follow the pattern used by every
    /// descriptor here: "maps/&lt;id&gt;_preset.bundle", "&lt;id&gt;.scenespreset.asset", and
    /// "&lt;id&gt;/&lt;id&gt;_scenes.bundle" or "_navmesh.bundle", with &lt;id&gt; being the first
    /// argument, arena_autoservice. Renaming the id without changing these paths would leave the
    /// two out of step. It is listed in Catalog only.
    /// </summary>
    public static readonly ArenaMapDescriptor AutoService = new(
        "arena_autoservice",
        "e6aa4591d3e1a59835d625b3",
        "maps/arena_autoservice_preset.bundle",
        "arena_autoservice.scenespreset.asset",
        "arena_autoservice/arena_autoservice_scenes.bundle",
        "arena_autoservice/arena_autoservice_navmesh.bundle",
        "Arena_AutoService_Scripts",
        new[] { "Arena_AutoService_Scripts", "Arena_AutoService", "Arena_AutoService_DesignStuff", "Arena_AutoService_TeamFight_DesignStuff", "Arena_AutoService_Light" },
        "ArenaAutoService",
        "Arena: Auto Service (spike)",
        "Internal test build — TeamFight geometry/collision/NavMesh port.",
        407,
        471,
        "arena_autoservice/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Bowl passes the group names DOORS_SPAWN_A and DOORS_SPAWN_B twice, once after the exits and
    /// once in a later slot, and every door pose's first string is one of these two names. Its
    /// poses carry named clips and the "clip" and "smoothstep" tags, rather than the DotAnimator or
    /// "borrowed" tags used by the other maps. The layer list contains 29, the value the
    /// description text mentions for the border cubes, and Air Pit's list does not contain it. Each
    /// pair of TeamFight monitors shares a name and differs only by position. Several TeamFight
    /// positions match DesignStuff monitors exactly, for example (-83.8338, 32.7618, 25.2892).
    /// </summary>
    public static readonly ArenaMapDescriptor Bowl = new(
        "arena_bowl",
        "3151df68a9deac47a2f83afe",
        "maps/arena_bowl_preset.bundle",
        "arena_bowl.scenespreset.asset",
        "arena_bowl/arena_bowl_scenes.bundle",
        "arena_bowl/arena_bowl_navmesh.bundle",
        "Arena_Bowl_Scripts",
        new[] { "Arena_Bowl_Scripts", "Arena_Bowl", "Arena_Bowl_Building", "Arena_Bowl_Grass", "Arena_Bowl_Light", "Arena_Bowl_DesignStuff", "Arena_Bowl_TeamFight", "Arena_Bowl_TeamFight_DesignStuff" },
        "ArenaBowl",
        "Arena: Bowl",
        "The Bowl from EFT Arena: the sunken field of an old sports arena with its stands, converted for death-fighting. Containers, barricades and a grounded Mi-26 fill the field between two gated team pockets at the east and west ends; the layer-29 border cubes of Arena bound the play space.",
        919,
        679,
        "arena_bowl/base.json",
        new[]
        {
            new ArenaExitDescriptor("Bowl BTR Gate", 51f, 0.1f, -31f, 4f, 3f, 4f, 0f),
            new ArenaExitDescriptor("Bowl Army Gate", -51f, 0.1f, -49f, 4f, 3f, 4f, 0f),
        },
        new[] { "DOORS_SPAWN_A", "DOORS_SPAWN_B" },
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        new[] { "0877f2335044042e" },
        new[] { "Soil" },
        null,
        false,
        null,
        null,
        true,
        new[] { "Arena_Bowl_LevelBorders/Cube" },
        new[] { -66f, 62f, -2f, 10f, -82f, 11f },
        new[] { 9, 11, 18, 29, 30 },
        new[] { "p0/Reflective/Bumped Specular_TwoSided" },
        null,
        null,
        new[] { "DOORS_SPAWN_A", "DOORS_SPAWN_B" },
        null,
        true,
        new[]
        {
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "", "BTR_82_Respawn_Animation", 7.683f, new[] { 51.182f, -0.035f, -21.498f }, new[] { -90f, 0f, 83.511f }, new[] { 45.61f, -0.04f, -22.14f }, new[] { -90.3f, 266.474f, -182.962f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_L_01", "BTR_82_Respawn_Animation", 7.683f, new[] { 1.334f, 2.25f, 0.629f }, new[] { 0f, 3f, 0f }, new[] { 1.334f, 2.25f, 0.629f }, new[] { -553.313f, 3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_L_02", "BTR_82_Respawn_Animation", 7.683f, new[] { 1.307f, 0.7f, 0.63f }, new[] { 0f, 3f, 0f }, new[] { 1.307f, 0.7f, 0.63f }, new[] { -553.313f, 3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_L_03", "BTR_82_Respawn_Animation", 7.683f, new[] { 1.334f, -1.224f, 0.629f }, new[] { 0f, 3f, 0f }, new[] { 1.334f, -1.224f, 0.659f }, new[] { -553.313f, 3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_L_04", "BTR_82_Respawn_Animation", 7.683f, new[] { 1.307f, -2.737f, 0.63f }, new[] { 0f, 3f, 0f }, new[] { 1.307f, -2.737f, 0.633f }, new[] { -553.313f, 3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_R_01", "BTR_82_Respawn_Animation", 7.683f, new[] { -1.342f, 2.25f, 0.629f }, new[] { 0f, -3f, 0f }, new[] { -1.342f, 2.25f, 0.629f }, new[] { -542.205f, -3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_R_02", "BTR_82_Respawn_Animation", 7.683f, new[] { -1.342f, 0.7f, 0.629f }, new[] { 0f, -3f, 0f }, new[] { -1.342f, 0.7f, 0.629f }, new[] { -537.425f, -3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_R_03", "BTR_82_Respawn_Animation", 7.683f, new[] { -1.342f, -1.224f, 0.629f }, new[] { 0f, -3f, 0f }, new[] { -1.342f, -1.224f, 0.636f }, new[] { -540.698f, -3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "BTR_82_closed", "BTR_82_wheel_R_04", "BTR_82_Respawn_Animation", 7.683f, new[] { -1.342f, -2.737f, 0.629f }, new[] { 0f, -3f, 0f }, new[] { -1.342f, -2.737f, 0.651f }, new[] { -551.416f, -3f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_A", "Bowl_Gates_Respawn_01", "Bowl_Gates_Respawn_01_Gate", "Bowl_Gates_Respawn_01_Animation", 13.5f, new[] { -0.179f, 1.99f, 0.119f }, new float[3], new[] { -0.179f, -1.833f, 0.119f }, new[] { -0.089f, 0f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Bowl_Respawn_Ambulance_Animated Group", "Bowl_Respawn_Ambulance_Animated", "Opened", 8.3f, new float[3], new[] { -90f, 0f, 0f }, new[] { 4.773f, 0f, 0f }, new[] { -90f, 0f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Bowl_Respawn_Ambulance_Animated Group", "Bowl_Respawn_Ambulance_Animated/Bowl_Respawn_Ambulance_Body/Bowl_Respawn_Ambulance_Body_HOOD", "Opened", 8.3f, new[] { -2.034f, 0.022f, 1.306f }, new[] { -0.364f, -3.069f, -6.75f }, new[] { -2.034f, 0.022f, 1.306f }, new[] { -0.584f, -4.935f, -6.734f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Bowl_Respawn_Ambulance_Animated Group", "Bowl_Respawn_Ambulance_Animated/Bowl_Respawn_Ambulance_Body/Bowl_Respawn_Ambulance_Body_tros_02", "Opened", 8.3f, new[] { 6.276f, 0.006f, 0.556f }, new float[3], new[] { 0.724f, 0.006f, 2.199f }, new float[3], "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Bowl_Respawn_Ambulance_Animated Group", "Bowl_Respawn_Ambulance_Animated/Bowl_Respawn_Ambulance_Wheel_L", "Opened", 8.3f, new[] { -1.71f, 0.826f, 0.331f }, new[] { 0f, 0.029f, 0f }, new[] { -1.71f, 0.826f, 0.331f }, new[] { 0f, 406.884f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Bowl_Respawn_Ambulance_Animated Group", "Bowl_Respawn_Ambulance_Animated/Bowl_Respawn_Ambulance_Wheel_L_Back", "Opened", 8.3f, new[] { 1.2f, 0.814f, 0.331f }, new[] { 0f, 0.029f, 180f }, new[] { 1.2f, 0.814f, 0.331f }, new[] { 0f, 406.884f, 180f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Bowl_Respawn_Ambulance_Animated Group", "Bowl_Respawn_Ambulance_Animated/Bowl_Respawn_Ambulance_Wheel_R", "Opened", 8.3f, new[] { -1.71f, -0.804f, 0.331f }, new[] { 0f, 0.032f, 0f }, new[] { -1.71f, -0.804f, 0.331f }, new[] { 0f, 406.884f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Bowl_Respawn_Ambulance_Animated Group", "Bowl_Respawn_Ambulance_Animated/Bowl_Respawn_Ambulance_Wheel_R_Back", "Opened", 8.3f, new[] { 1.2f, -0.824f, 0.331f }, new[] { -0.015f, 0.032f, 0f }, new[] { 1.2f, -0.824f, 0.331f }, new[] { 0f, 406.884f, 0f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Gates_Army_01", "Gates_Army/Gates_Army_door_01", "Gates_Army_02_Animation", 10f, new[] { 1.95f, -0.001f, 1.1f }, new float[3], new[] { 1.95f, -0.001f, 1.1f }, new[] { 0f, 0f, 142.922f }, "clip", "smoothstep", null, null, null, null),
            new ArenaDoorPose("DOORS_SPAWN_B", "Gates_Army_01", "Gates_Army/Gates_Army_door_02", "Gates_Army_02_Animation", 10f, new[] { -1.95f, -0.001f, 1.1f }, new float[3], new[] { -1.95f, -0.001f, 1.1f }, new[] { 0f, 0f, -161.335f }, "clip", "smoothstep", null, null, null, null),
        },
        new[]
        {
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater",
                new[] { -83.8338f, 32.7618f, 25.2892f }, 1, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (1)",
                new[] { -84.5238f, 32.2618f, -95.3208f }, 0, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (2)",
                new[] { 82.2962f, 32.3518f, -95.9808f }, 2, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (3)",
                new[] { 85.1534f, 31.1138f, 26.6207f }, 0, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (4)",
                new[] { 90.1961f, 32.504f, -34.7598f }, 1, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (5)",
                new[] { -92.943f, 32.3369f, -35.3581f }, 2, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (6)",
                new[] { 41.7962f, 1.6688f, -12.1358f }, 1, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (7)",
                new[] { -45.3298f, 1.6868f, -58.7758f }, 1, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (8)",
                new[] { 43.8112f, 1.6688f, -14.2218f }, 10, false),
            new ArenaScoreMonitor("Arena_Bowl_DesignStuff", "TV/Arena_Home_theater (9)",
                new[] { -43.5238f, 1.6868f, -61.0628f }, 10, false),
            new ArenaScoreMonitor("Arena_Bowl_TeamFight_DesignStuff", "TV_Wires_TeamFight/Arena_Home_theater ALIVE",
                new[] { -84.37f, 32.2618f, -95.17f }, 2, true),
            new ArenaScoreMonitor("Arena_Bowl_TeamFight_DesignStuff", "TV_Wires_TeamFight/Arena_Home_theater ALIVE",
                new[] { 84.9772f, 31.1138f, 26.4015f }, 2, true),
            new ArenaScoreMonitor("Arena_Bowl_TeamFight_DesignStuff", "TV_Wires_TeamFight/Arena_Home_theater SCORE",
                new[] { -83.8338f, 32.7618f, 25.2892f }, 1, true),
            new ArenaScoreMonitor("Arena_Bowl_TeamFight_DesignStuff", "TV_Wires_TeamFight/Arena_Home_theater SCORE",
                new[] { 82.2962f, 32.3518f, -95.9808f }, 1, true),
            new ArenaScoreMonitor("Arena_Bowl_TeamFight_DesignStuff", "TV_Wires_TeamFight/Arena_Home_theater TIMER",
                new[] { -92.6392f, 32.2636f, -35.3672f }, 0, true),
            new ArenaScoreMonitor("Arena_Bowl_TeamFight_DesignStuff", "TV_Wires_TeamFight/Arena_Home_theater TIMER",
                new[] { 89.8399f, 32.4507f, -34.7589f }, 0, true),
        });

    /// <summary>
    /// Spike entry with only identity, paths, seven inline scene names and a base.json path set.
    /// Every later slot is null or false, matching the other spike descriptors argument for
    /// argument. Adding door poses or monitors here means filling the same positional slots that
    /// Bowl or Air Pit fill, in the same order, because nothing but position ties a value to its
    /// slot.
    /// </summary>
    public static readonly ArenaMapDescriptor Prison = new(
        "arena_prison",
        "1da5bcb15506b795f1e8bd82",
        "maps/arena_prison_preset.bundle",
        "arena_prison.scenespreset.asset",
        "arena_prison/arena_prison_scenes.bundle",
        "arena_prison/arena_prison_navmesh.bundle",
        "Arena_Prison_Scripts",
        new[] { "Arena_Prison_Scripts", "Arena_Prison", "Arena_Prison_Grass", "Arena_Prison_DesignStuff", "Arena_Prison_TeamFight", "Arena_Prison_Light", "Arena_Prison_TeamFight_DesignStuff" },
        "ArenaPrison",
        "Arena: Prison (spike)",
        "Internal test build — TeamFight geometry/collision/NavMesh port.",
        234,
        731,
        "arena_prison/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Spike entry whose id and display name say railway station while its scene names use the
    /// Arena_Train prefix. The names are kept exactly as given, since they are passed through
    /// unchanged. The tail of arguments is the same null-and-false run as in the other spikes. It
    /// appears in Catalog but not in All.
    /// </summary>
    public static readonly ArenaMapDescriptor RailwayStation = new(
        "arena_railwaystation",
        "94a181a24efce46d1e7eb359",
        "maps/arena_railwaystation_preset.bundle",
        "arena_railwaystation.scenespreset.asset",
        "arena_railwaystation/arena_railwaystation_scenes.bundle",
        "arena_railwaystation/arena_railwaystation_navmesh.bundle",
        "Arena_RailwayStation_Scripts",
        new[] { "Arena_RailwayStation_Scripts", "Arena_Train", "Arena_Train_DesignStuff", "Arena_Train_Grass", "Arena_Train_TeamFight", "Arena_Train_TeamFight_DesignStuff", "Arena_Train_Light_TeamFight" },
        "ArenaRailwayStation",
        "Arena: Railway Station (spike)",
        "Internal test build — TeamFight geometry/collision/NavMesh port.",
        867,
        401,
        "arena_railwaystation/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Spike entry for the yard map. Its seven scene names follow the Scripts, base, Grass,
    /// DesignStuff, TeamFight, TeamFight_DesignStuff and Light layout also seen in the Prison
    /// entry. Every slot after base.json is null or false, so it carries no exits, borders, door
    /// poses or monitors.
    /// </summary>
    public static readonly ArenaMapDescriptor Yard = new(
        "arena_yard",
        "187d5cbc21744c97e8348e76",
        "maps/arena_yard_preset.bundle",
        "arena_yard.scenespreset.asset",
        "arena_yard/arena_yard_scenes.bundle",
        "arena_yard/arena_yard_navmesh.bundle",
        "Arena_Yard_Scripts",
        new[] { "Arena_Yard_Scripts", "Arena_Yard", "Arena_Yard_Grass", "Arena_Yard_DesignStuff", "Arena_Yard_TeamFight", "Arena_Yard_TeamFight_DesignStuff", "Arena_Yard_Light" },
        "ArenaYard",
        "Arena: Yard (spike)",
        "Internal test build — TeamFight geometry/collision/NavMesh port.",
        691,
        799,
        "arena_yard/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Spike entry whose id says iceberg while every scene name after the Scripts scene uses the
    /// Arena_Sanatorium prefix. These strings stay as they are, because they are the values passed
    /// on. Its description and display name match the other CheckPoint spike, Air Pit 2.0, and so
    /// does its all-null, all-false tail.
    /// </summary>
    public static readonly ArenaMapDescriptor Iceberg = new(
        "arena_iceberg",
        "2e2d6dadf4ebb29e53a69aae",
        "maps/arena_iceberg_preset.bundle",
        "arena_iceberg.scenespreset.asset",
        "arena_iceberg/arena_iceberg_scenes.bundle",
        "arena_iceberg/arena_iceberg_navmesh.bundle",
        "Arena_Iceberg_Scripts",
        new[] { "Arena_Iceberg_Scripts", "Arena_Sanatorium", "Arena_Sanatorium_Grass", "Arena_Sanatorium_Light", "Arena_Sanatorium_DesignStuff", "Arena_Sanatorium_CheckPoint", "Arena_Sanatorium_CheckPoint_DesignStuff" },
        "ArenaIceberg",
        "Arena: Iceberg (spike)",
        "Internal test build — CheckPoint geometry/collision/NavMesh port.",
        110,
        608,
        "arena_iceberg/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Spike entry with the shortest scene list among the TeamFight-era layouts: five names,
    /// including an SO_DesignStuff scene. Like the other spikes, it leaves all 27 trailing slots
    /// null or false and is left out of All.
    /// </summary>
    public static readonly ArenaMapDescriptor Factory = new(
        "arena_factory",
        "8c710054b674251da2e5bf02",
        "maps/arena_factory_preset.bundle",
        "arena_factory.scenespreset.asset",
        "arena_factory/arena_factory_scenes.bundle",
        "arena_factory/arena_factory_navmesh.bundle",
        "Arena_Factory_Scripts",
        new[] { "Arena_Factory_Scripts", "Arena_Factory", "Arena_Factory_Light", "Arena_Factory_DesignStuff", "Arena_Factory_SO_DesignStuff" },
        "ArenaFactory",
        "Arena: Factory (spike)",
        "Internal test build — ShootOutDuo geometry/collision/NavMesh port.",
        488,
        580,
        "arena_factory/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Spike entry whose scene list mixes Arena_Custom_LH names with two Arena_NY_ names. These are
    /// kept verbatim. It is one of three LastHero spikes; Shoreline and Woods are the other two.
    /// All three share the same six-name layout and the same null-and-false tail.
    /// </summary>
    public static readonly ArenaMapDescriptor Custom = new(
        "arena_custom",
        "8d293d9d2a8fd179128bea17",
        "maps/arena_custom_preset.bundle",
        "arena_custom.scenespreset.asset",
        "arena_custom/arena_custom_scenes.bundle",
        "arena_custom/arena_custom_navmesh.bundle",
        "Arena_Custom_Scripts",
        new[] { "Arena_Custom_Scripts", "Arena_Custom_LH", "Arena_Custom_LH_Light", "Arena_Custom_LH_Terrain", "Arena_NY_Custom_LH_DesignStuff", "Arena_NY_Custom_LastHero_DesignStuff" },
        "ArenaCustom",
        "Arena: Custom (spike)",
        "Internal test build — LastHero geometry/collision/NavMesh port.",
        547,
        402,
        "arena_custom/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// LastHero spike whose six scene names are ordered Scripts, LH, Terrain, Light, then two
    /// DesignStuff scenes. As in every spike descriptor, the path and asset strings are derived
    /// from the arena_shoreline id, and nothing after base.json is set.
    /// </summary>
    public static readonly ArenaMapDescriptor Shoreline = new(
        "arena_shoreline",
        "ac3fe0b02d506baeb62f6de4",
        "maps/arena_shoreline_preset.bundle",
        "arena_shoreline.scenespreset.asset",
        "arena_shoreline/arena_shoreline_scenes.bundle",
        "arena_shoreline/arena_shoreline_navmesh.bundle",
        "Arena_Shoreline_Scripts",
        new[] { "Arena_Shoreline_Scripts", "Arena_Shoreline_LH", "Arena_Shoreline_LH_Terrain", "Arena_Shoreline_LH_Light", "Arena_Shoreline_LH_DesignStuff", "Arena_NY_Shoreline_LastHero_DesignStuff" },
        "ArenaShoreline",
        "Arena: Shoreline (spike)",
        "Internal test build — LastHero geometry/collision/NavMesh port.",
        219,
        307,
        "arena_shoreline/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// The last LastHero spike and the last descriptor field. The fields Catalog and All read are
    /// all declared above them, and this placement matters: C# runs static field initializers in
    /// textual order, so any descriptor declared after the lists would still be null when the
    /// arrays are built. Apart from its scene names, every slot after base.json is null or false.
    /// </summary>
    public static readonly ArenaMapDescriptor Woods = new(
        "arena_woods",
        "88ca77b5e9af71bf064f8666",
        "maps/arena_woods_preset.bundle",
        "arena_woods.scenespreset.asset",
        "arena_woods/arena_woods_scenes.bundle",
        "arena_woods/arena_woods_navmesh.bundle",
        "Arena_Woods_Scripts",
        new[] { "Arena_Woods_Scripts", "Arena_Woods_LH", "Arena_Woods_LH_Terrain", "Arena_Woods_LH_Light", "Arena_NY_Woods_LH_DesignStuff", "Arena_NY_Woods_LastHero_DesignStuff" },
        "ArenaWoods",
        "Arena: Woods (spike)",
        "Internal test build — LastHero geometry/collision/NavMesh port.",
        479,
        690,
        "arena_woods/base.json",
        null, null, null, null, null, null, null, null, null, null, null, null,
        false,
        null, null,
        false,
        null, null, null, null, null, null, null, null,
        false,
        null, null);

    /// <summary>
    /// Catalog holds all fourteen descriptors in declaration order, spikes included, so code
    /// iterating it must cope with the null slots the spikes pass. All, below it, holds only
    /// Equator, Bay5, AirPit and Bowl, the four descriptors with exits, door poses and score
    /// monitors. Both lists sit after every descriptor field because static initializers run in
    /// textual order: moved above the fields, either list would capture null entries. A map missing
    /// from All stays reachable through Catalog and through its own field.
    /// </summary>
    public static readonly IReadOnlyList<ArenaMapDescriptor> Catalog = new[]
    {
        Equator, Bay5, AirPit, AirPit2, AutoService, Bowl, Prison,
        RailwayStation, Yard, Iceberg, Factory, Custom, Shoreline, Woods,
    };

    /// <summary>The map catalog the mod serves: Equator, Bay 5, Air Pit and the Bowl.</summary>
    public static readonly IReadOnlyList<ArenaMapDescriptor> All =
        new[] { Equator, Bay5, AirPit, Bowl };
}
