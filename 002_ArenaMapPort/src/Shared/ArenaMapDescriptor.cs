/*
 * Describes one arena map as plain immutable data. ArenaEquatorLocation holds the fixed names and
 * bundle keys for one location. Small descriptor types hold exits, borders, lamp fills, door poses
 * and score monitors. ArenaMapDescriptor gathers all of these for a map and turns every null
 * optional array into an empty one, so callers can loop over any of them without a null check. It
 * also answers lookups: whether a scene is a background scene, what role a gate plays, which door
 * poses fit a barrier, part or position, and the bare file name inside each bundle key.
 */
using System;

namespace ArenaMapPort.Shared;

/// <summary>
/// Compile-time constants for the Equator location. Callers read them directly, so they need no
/// instance.
/// </summary>
public static class ArenaEquatorLocation
{
    public const string Key = "arena_equator";
    public const string IdField = "e9b8e12c60dfd2820e949462";
    public const string PresetBundleKey = "maps/arena_equator_preset.bundle";
    public const string PresetAssetName = "arena_equator.scenespreset.asset";
    /// <summary>
    /// The scene and navmesh keys have a folder part before the last '/'; ArenaMapDescriptor's
    /// FileName properties strip it when these keys are passed in.
    /// </summary>
    public const string ScenesBundleKey = "arena_equator/arena_equator_scenes.bundle";
    public const string NavMeshBundleKey = "arena_equator/arena_equator_navmesh.bundle";
    public const string ClientAssemblyName = "vallerel-ArenaMapPort.Client";
    public const string ServerAssemblyName = "vallerel-ArenaMapPort.Server";
    public const string ServerModFolderName = "ArenaMapPort";
    public const string ClientPluginFolderName = "vallerel-ArenaMapPort";

    public const string ScriptsSceneName = "Arena_Equator_Scripts";
    public const string MainSceneName = "Arena_Equator";
    public const string LightingSceneName = "Arena_Equator_Lighting";
    public const string DesignStuffSceneName = "Arena_Equator_DesignStuff";
    public const string TeamFightSceneName = "Arena_Equator_TeamFight";
    public const string TeamFightDesignStuffSceneName = "Arena_Equator_TeamFight_DesignStuff";

    /// <summary>
    /// Lists the six scene constants in a fixed order, with the scripts scene first and the two
    /// TeamFight scenes last, so anything that walks the array sees that order.
    /// </summary>
    public static readonly string[] AllSceneNames =
    {
        ScriptsSceneName,
        MainSceneName,
        LightingSceneName,
        DesignStuffSceneName,
        TeamFightSceneName,
        TeamFightDesignStuffSceneName
    };
}

/// <summary>
/// An exit given as a centre point, a box size and a turn about Y. If only the position is passed,
/// the box defaults to 4 by 3 by 4 with no rotation.
/// </summary>
public sealed class ArenaExitDescriptor
{
    public string Name { get; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float SizeX { get; }
    public float SizeY { get; }
    public float SizeZ { get; }
    public float RotationY { get; }

    /// <summary>
    /// The parameters share their names with the properties, so each assignment needs `this.`;
    /// without it the parameter would be assigned to itself and the property would stay at its
    /// default.
    /// </summary>
    public ArenaExitDescriptor(string Name, float X, float Y, float Z, float SizeX = 4f, float SizeY = 3f, float SizeZ = 4f, float RotationY = 0f)
    {
        this.Name = Name;
        this.X = X;
        this.Y = Y;
        this.Z = Z;
        this.SizeX = SizeX;
        this.SizeY = SizeY;
        this.SizeZ = SizeZ;
        this.RotationY = RotationY;
    }
}

/// <summary>
/// Holds two points on the X and Z axes and a Y range. The values are stored as given, so nothing
/// here orders the endpoints or checks that MinY is not above MaxY.
/// </summary>
public sealed class ArenaBorderDescriptor
{
    public string Name { get; }
    public float X0 { get; }
    public float Z0 { get; }
    public float X1 { get; }
    public float Z1 { get; }
    public float MinY { get; }
    public float MaxY { get; }

    public ArenaBorderDescriptor(string Name, float X0, float Z0, float X1, float Z1, float MinY, float MaxY)
    {
        this.Name = Name;
        this.X0 = X0;
        this.Z0 = Z0;
        this.X1 = X1;
        this.Z1 = Z1;
        this.MinY = MinY;
        this.MaxY = MaxY;
    }
}

/// <summary>
/// Holds lamp placements for one template path at a single height Y, with the cells packed flat as
/// X,Z pairs.
/// </summary>
public sealed class ArenaLampFillDescriptor
{
    public string TemplatePath { get; }
    public float Y { get; }

    /// <summary>
    /// Layout is X0, Z0, X1, Z1 and so on. Cells must not be null, because Count and both cell
    /// readers index it directly.
    /// </summary>
    public float[] Cells { get; }

    /// <summary>
    /// Integer division drops any trailing unpaired value. A 5-float array gives Count 2, with cell
    /// 1 at (Cells[2], Cells[3]).
    /// </summary>
    public int Count { get { return Cells.Length / 2; } }
    public float CellX(int index) { return Cells[2 * index]; }
    public float CellZ(int index) { return Cells[2 * index + 1]; }

    /// <summary>
    /// Builds the name for the nth clone, so CloneName("Lamp", 3) gives "Lamp (fill 3)". The index
    /// is printed as given, with no offset.
    /// </summary>
    public static string CloneName(string templateName, int index)
    {
        return templateName + " (fill " + index.ToString() + ")";
    }

    public ArenaLampFillDescriptor(string TemplatePath, float Y, float[] Cells)
    {
        this.TemplatePath = TemplatePath;
        this.Y = Y;
        this.Cells = Cells;
    }
}

/// <summary>
/// A door part's closed and open transforms, plus how to move between them. Source and Ease take
/// the string constants below, and the constructor defaults them to clip and smoothstep.
/// </summary>
public sealed class ArenaDoorPose
{
    public const string SourceClip = "clip";
    public const string SourceDotAnimator = "dotanimator";
    public const string SourceBorrowed = "borrowed";

    public const string EaseSmoothstep = "smoothstep";
    public const string EaseLinear = "linear";
    public const string EaseInOutQuint = "inOutQuint";
    public const string EaseCurve = "curve";

    /// <summary>
    /// AppliesTo uses this as a radius, compared squared. Any point within 0.05 of At in 3D counts
    /// as a match.
    /// </summary>
    public const float AtTolerance = 0.05f;

    public const float ClosedPositionTolerance = 0.05f;

    public string Barrier { get; }
    public string Part { get; }
    public string Node { get; }
    public string Clip { get; }
    public float Seconds { get; }
    /// <summary>
    /// Stored as given with no length check; the position and rotation arrays are plain float
    /// arrays.
    /// </summary>
    public float[] ClosedPosition { get; }
    public float[] ClosedEuler { get; }
    public float[] OpenPosition { get; }
    public float[] OpenEuler { get; }
    public string Source { get; }
    public string Ease { get; }
    public float[] Curve { get; }
    public float[] At { get; }
    public bool? ClosedActive { get; }
    public bool? OpenActive { get; }

    /// <summary>
    /// A SWITCH, not a slide: each state turns whole objects on or off, in place.
    /// </summary>
    public bool IsSwitch { get { return ClosedActive != null; } }

    /// <summary>
    /// Curve holds four floats per key, so 10 floats give 2 keys, with the last 2 ignored, and a
    /// null Curve gives 0.
    /// </summary>
    public int CurveKeyCount { get { return Curve == null ? 0 : Curve.Length / 4; } }

    /// <summary>
    /// A pose with no At is not tied to a place and matches every point. Otherwise At must hold at
    /// least three values, read as X, Y, Z.
    /// </summary>
    public bool AppliesTo(float x, float y, float z)
    {
        if (At == null)
        {
            return true;
        }

        float dx = At[0] - x;
        float dy = At[1] - y;
        float dz = At[2] - z;
        // Comparing squared distance avoids a square root. With At at (1,0,0), the point
        // (1.03,0,0) gives 0.0009, within the 0.0025 limit, while (1.06,0,0) gives 0.0036 and
        // fails.
        return dx * dx + dy * dy + dz * dz <= (AtTolerance * AtTolerance);
    }

    /// <summary>
    /// Only the first nine arguments are required. A pose built without ClosedActive has IsSwitch
    /// false.
    /// </summary>
    public ArenaDoorPose(string Barrier, string Part, string Node, string Clip, float Seconds, float[] ClosedPosition, float[] ClosedEuler, float[] OpenPosition, float[] OpenEuler, string Source = SourceClip, string Ease = EaseSmoothstep, float[] Curve = null, float[] At = null, bool? ClosedActive = null, bool? OpenActive = null)
    {
        this.Barrier = Barrier;
        this.Part = Part;
        this.Node = Node;
        this.Clip = Clip;
        this.Seconds = Seconds;
        this.ClosedPosition = ClosedPosition;
        this.ClosedEuler = ClosedEuler;
        this.OpenPosition = OpenPosition;
        this.OpenEuler = OpenEuler;
        this.Source = Source;
        this.Ease = Ease;
        this.Curve = Curve;
        this.At = At;
        this.ClosedActive = ClosedActive;
        this.OpenActive = OpenActive;
    }
}

/// <summary>
/// One score monitor, placed by scene, path and point. Unlike ArenaDoorPose, it has no null
/// fallback for At.
/// </summary>
public sealed class ArenaScoreMonitor
{
    public const float AtTolerance = 0.05f;

    public string Scene { get; }
    public string Path { get; }
    public float[] At { get; }
    public int ArenaType { get; }
    public bool ActiveInScene { get; }

    /// <summary>
    /// At must be non-null with three values, or this throws. The match rule is the same 0.05
    /// sphere that ArenaDoorPose uses.
    /// </summary>
    public bool AppliesTo(float x, float y, float z)
    {
        float dx = At[0] - x;
        float dy = At[1] - y;
        float dz = At[2] - z;
        return dx * dx + dy * dy + dz * dz <= (AtTolerance * AtTolerance);
    }

    public ArenaScoreMonitor(string Scene, string Path, float[] At, int ArenaType, bool ActiveInScene)
    {
        this.Scene = Scene;
        this.Path = Path;
        this.At = At;
        this.ArenaType = ArenaType;
        this.ActiveInScene = ActiveInScene;
    }
}

/// <summary>
/// Mount values shared by every monitor. At this scale the 1930 by 1163 surface comes out about
/// 1.042 by 0.628 units, with its pivot at the centre.
/// </summary>
public static class ArenaScoreMonitorMount
{
    public const float Scale = 0.00054f;

    public const float Width = 1930f;
    public const float Height = 1163f;
    public const float PivotX = 0.5f;
    public const float PivotY = 0.5f;

    public static readonly float[] Position = { 0f, 0f, 0.369285f };
    public static readonly float[] Rotation = { -0.5f, 0.5f, 0.5f, -0.5f };
}

/// <summary>
/// The full description of one map: bundle keys, scenes, gates, door poses, lighting and navmesh
/// settings. Most of it is set once in the constructor and only read afterwards.
/// </summary>
public sealed class ArenaMapDescriptor
{
    public string Key { get; }
    public string IdField { get; }
    public string PresetBundleKey { get; }
    public string PresetAssetName { get; }
    public string ScenesBundleKey { get; }
    public string NavMeshBundleKey { get; }

    public string ScriptsSceneName { get; }
    public string[] AllSceneNames { get; }
    public string[] BackgroundSceneNames { get; }
    public string InfiltrationName { get; }
    public string LocaleName { get; }
    public string LocaleDescription { get; }

    public int IconX { get; }
    public int IconY { get; }

    public string DbBaseJsonPath { get; }

    public ArenaExitDescriptor[] Exits { get; }

    public string[] OpenedBarriers { get; }

    public string[] StartGates { get; }

    public string[] HeldGates { get; }

    public bool KeepLevelBorders { get; }

    public ArenaDoorPose[] DoorPoses { get; }
    public ArenaScoreMonitor[] ScoreMonitors { get; }

    public string[] NavMeshBakeExclusions { get; }

    public ArenaBorderDescriptor[] AuthoredBorders { get; }

    public float[] BakeBounds { get; }

    public int[] NavMeshBakeLayers { get; }

    public string[] RestoredShadowCasterRoots { get; }

    public string[] DistantShadowCasterPaths { get; }

    public string[] PuddleWaterMaterialNames { get; }

    public string[] PuddleExtraSurfaces { get; }

    public string[] ShaderFallbackNames { get; }

    public bool InheritIndoorFloorDetails { get; }

    public ArenaNeonFixture[] NeonFixtures { get; }

    public ArenaNightAccent[] NightAccents { get; }

    public int? FixedDayHour { get; }

    public int? FixedNightHour { get; }

    /// <summary>
    /// Both hours must be set. A map with only FixedDayHour set has no fixed start times.
    /// </summary>
    public bool UsesFixedStartTimes { get { return FixedDayHour != null && FixedNightHour != null; } }

    public string SunScene { get; }

    public string[] SunPaths { get; }

    public ArenaDustDescriptor Dust { get; }

    public ArenaLampFillDescriptor LampFill { get; }

    public bool UsesServerTime { get; }

    /// <summary>
    /// True if either fixed hours or server time is in use, so a map needs only one of them to
    /// offer a time choice.
    /// </summary>
    public bool HasTimeSelection { get { return UsesFixedStartTimes || UsesServerTime; } }

    public ArenaMapDescriptor(
        string Key,
        string IdField,
        string PresetBundleKey,
        string PresetAssetName,
        string ScenesBundleKey,
        string NavMeshBundleKey,
        string ScriptsSceneName,
        string[] AllSceneNames,
        string InfiltrationName,
        string LocaleName,
        string LocaleDescription,
        int IconX,
        int IconY,
        string DbBaseJsonPath,
        ArenaExitDescriptor[] Exits = null,
        string[] OpenedBarriers = null,
        string[] BackgroundSceneNames = null,
        string[] RestoredShadowCasterRoots = null,
        ArenaDustDescriptor Dust = null,
        int? FixedDayHour = null,
        int? FixedNightHour = null,
        string SunScene = null,
        string[] SunPaths = null,
        string[] PuddleWaterMaterialNames = null,
        string[] PuddleExtraSurfaces = null,
        string[] DistantShadowCasterPaths = null,
        bool InheritIndoorFloorDetails = false,
        ArenaNeonFixture[] NeonFixtures = null,
        ArenaNightAccent[] NightAccents = null,
        bool UsesServerTime = false,
        string[] NavMeshBakeExclusions = null,
        float[] BakeBounds = null,
        int[] NavMeshBakeLayers = null,
        string[] ShaderFallbackNames = null,
        ArenaBorderDescriptor[] AuthoredBorders = null,
        ArenaLampFillDescriptor LampFill = null,
        string[] StartGates = null,
        string[] HeldGates = null,
        bool KeepLevelBorders = false,
        ArenaDoorPose[] DoorPoses = null,
        ArenaScoreMonitor[] ScoreMonitors = null)
    {
        this.Key = Key;
        this.IdField = IdField;
        this.PresetBundleKey = PresetBundleKey;
        this.PresetAssetName = PresetAssetName;
        this.ScenesBundleKey = ScenesBundleKey;
        this.NavMeshBundleKey = NavMeshBundleKey;
        this.ScriptsSceneName = ScriptsSceneName;
        this.AllSceneNames = AllSceneNames;
        this.InfiltrationName = InfiltrationName;
        this.LocaleName = LocaleName;
        this.LocaleDescription = LocaleDescription;
        this.IconX = IconX;
        this.IconY = IconY;
        this.DbBaseJsonPath = DbBaseJsonPath;
        // Every optional array becomes empty rather than null. AllSceneNames and the other
        // required arguments are stored as given. Dust, LampFill and the two hours may stay null.
        this.Exits = Exits ?? new ArenaExitDescriptor[0];
        this.OpenedBarriers = OpenedBarriers ?? new string[0];
        this.StartGates = StartGates ?? new string[0];
        this.HeldGates = HeldGates ?? new string[0];
        this.KeepLevelBorders = KeepLevelBorders;
        this.DoorPoses = DoorPoses ?? new ArenaDoorPose[0];
        this.ScoreMonitors = ScoreMonitors ?? new ArenaScoreMonitor[0];
        this.NavMeshBakeExclusions = NavMeshBakeExclusions ?? new string[0];
        this.AuthoredBorders = AuthoredBorders ?? new ArenaBorderDescriptor[0];
        this.BakeBounds = BakeBounds ?? new float[0];
        this.NavMeshBakeLayers = NavMeshBakeLayers ?? new int[0];
        this.BackgroundSceneNames = BackgroundSceneNames ?? new string[0];
        this.RestoredShadowCasterRoots = RestoredShadowCasterRoots ?? new string[0];
        this.DistantShadowCasterPaths = DistantShadowCasterPaths ?? new string[0];
        this.Dust = Dust;
        this.LampFill = LampFill;
        this.FixedDayHour = FixedDayHour;
        this.FixedNightHour = FixedNightHour;
        this.UsesServerTime = UsesServerTime;
        // SunScene falls back to an empty string rather than null, unlike Dust and LampFill.
        this.SunScene = SunScene ?? string.Empty;
        this.SunPaths = SunPaths ?? new string[0];
        this.PuddleWaterMaterialNames = PuddleWaterMaterialNames ?? new string[0];
        this.PuddleExtraSurfaces = PuddleExtraSurfaces ?? new string[0];
        this.ShaderFallbackNames = ShaderFallbackNames ?? new string[0];
        this.InheritIndoorFloorDetails = InheritIndoorFloorDetails;
        this.NeonFixtures = NeonFixtures ?? new ArenaNeonFixture[0];
        this.NightAccents = NightAccents ?? new ArenaNightAccent[0];
    }

    /// <summary>
    /// Matching uses default string equality, so it is exact and case-sensitive.
    /// </summary>
    public bool IsBackgroundScene(string sceneName)
    {
        return Array.IndexOf(BackgroundSceneNames, sceneName) >= 0;
    }

    /// <summary>Held wins over both other lists, so no map needs it named in either of them. A map that
    /// names nothing gets Start, every gate non-Held.</summary>
    public ArenaGateRole GateRoleOf(string path)
    {
        // Held is checked first. If StartGates is {"A"} and HeldGates is {"B"}, then "B" is Held,
        // "A" is Start and "C" is Plain. With StartGates empty, "C" is Start.
        if (Array.IndexOf(HeldGates, path) >= 0)
        {
            return ArenaGateRole.Held;
        }

        if (StartGates.Length == 0 || Array.IndexOf(StartGates, path) >= 0)
        {
            return ArenaGateRole.Start;
        }

        return ArenaGateRole.Plain;
    }

    /// <summary>
    /// With no position given, only poses without an At are returned, so place-bound poses never
    /// leak into this general lookup.
    /// </summary>
    public ArenaDoorPose[] DoorPosesOf(string barrier, string part)
    {
        return Select(barrier, part, false, 0f, 0f, 0f);
    }

    /// <summary>
    /// With a position given, this returns poses without an At plus those whose At lies within
    /// tolerance of (x, y, z).
    /// </summary>
    public ArenaDoorPose[] DoorPosesOf(string barrier, string part, float x, float y, float z)
    {
        return Select(barrier, part, true, x, y, z);
    }

    /// <summary>
    /// A null part skips the part test, so every part of the barrier is returned, still limited to
    /// poses without an At.
    /// </summary>
    public ArenaDoorPose[] DoorPosesOfBarrier(string barrier)
    {
        return Select(barrier, null, false, 0f, 0f, 0f);
    }

    public ArenaDoorPose[] DoorPosesOfBarrier(string barrier, float x, float y, float z)
    {
        return Select(barrier, null, true, x, y, z);
    }

    /// <summary>
    /// Filters DoorPoses in their declared order and returns a new array on each call. An empty
    /// result is an empty array, never null.
    /// </summary>
    private ArenaDoorPose[] Select(string barrier, string part, bool positioned, float x, float y, float z)
    {
        System.Collections.Generic.List<ArenaDoorPose> matched =
            new System.Collections.Generic.List<ArenaDoorPose>();

        foreach (ArenaDoorPose pose in DoorPoses)
        {
            if (pose.Barrier != barrier)
            {
                continue;
            }

            if (part != null && pose.Part != part)
            {
                continue;
            }

            // When positioned, a pose is dropped unless AppliesTo holds, and a pose with no At
            // always holds. When not positioned, any pose with an At is dropped.
            if (positioned ? !pose.AppliesTo(x, y, z) : pose.At != null)
            {
                continue;
            }

            matched.Add(pose);
        }

        return matched.ToArray();
    }

    /// <summary>
    /// Keeps the text after the last '/'. A key with no '/' gives LastIndexOf -1, so the start is 0
    /// and the whole key is returned. The key must not be null.
    /// </summary>
    public string ScenesBundleFileName
    {
        get { return ScenesBundleKey.Substring(ScenesBundleKey.LastIndexOf('/') + 1); }
    }

    public string NavMeshBundleFileName
    {
        get { return NavMeshBundleKey.Substring(NavMeshBundleKey.LastIndexOf('/') + 1); }
    }

    public string PresetBundleFileName
    {
        get { return PresetBundleKey.Substring(PresetBundleKey.LastIndexOf('/') + 1); }
    }
}
