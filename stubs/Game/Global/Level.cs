// Stand-in for the game's assembly: level-wide settings and managers (global namespace).
using Audio.AmbientSubsystem;
using Audio.AmbientSubsystem.Data;
using Comfort.Common;
using EFT;
using EFT.Weather;
using Prism.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

/// <summary>The scene's lighting and weather settings; registers itself as the level's singleton.</summary>
public partial class LevelSettings : MonoBehaviour
{
    public AmbientMode AmbientMode = AmbientMode.Flat;
    public AmbientMode AmbientType = AmbientMode.Flat;
    public Color SkyColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color EquatorColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color GroundColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    public float AmbientIntensity = 1f;
    public bool fog;
    public FogMode fogMode = FogMode.ExponentialSquared;
    public float fogDensity;
    public Color fogColor = Color.gray;
    public float ZeroLevel = -78.64f;
    public float HeightFalloff = 0.029f;
    public Vector4 MaxMapTextureMemory = new Vector4(1024f, 1024f, 1024f, 1024f);
    public Bounds RainBounds = new Bounds(Vector3.zero, new Vector3(100f, 50f, 100f));
    public float _northDirection;
    public Camera CameraPrefab;
    public PrismPreset PrismPresetPrefab;
    public PostProcessProfile PostProcessProfilePrefab;

    private void Awake() => Singleton<LevelSettings>.Create(this);

    private void OnDestroy() => Singleton<LevelSettings>.Release(this);

    /// <summary>Writes the ambient and fog fields into the engine's render settings.</summary>
    public void ApplySettings()
    {
        RenderSettings.ambientMode = AmbientMode;
        RenderSettings.ambientSkyColor = SkyColor;
        RenderSettings.ambientEquatorColor = EquatorColor;
        RenderSettings.ambientGroundColor = GroundColor;
        RenderSettings.ambientIntensity = AmbientIntensity;
        RenderSettings.fog = fog;
        RenderSettings.fogMode = fogMode;
        RenderSettings.fogDensity = fogDensity;
        RenderSettings.fogColor = fogColor;
    }
}

/// <summary>Which sky drives the time of day: the registered full or simple sky.</summary>
public partial class TODSkyProvider
{
    public partial class SkyTime
    {
        public GameDateTime GameDateTime;
    }

    public static TODSkyProvider Instance { get; private set; }
    public static bool IsAvailable => Instance != null;

    public UnityEngine.Object Sky { get; private set; }
    public SkyTime CurrentTime { get; } = new SkyTime();

    public static void RegisterInstance(TOD_Sky sky) => Instance = new TODSkyProvider { Sky = sky };

    public static void RegisterInstance(TODSkySimple sky) => Instance = new TODSkyProvider { Sky = sky };
}

/// <summary>Holds the player's audio listener; registers itself as the singleton.</summary>
public partial class AudioListenerConsistencyManager : MonoBehaviour
{
    private void Awake() => Singleton<AudioListenerConsistencyManager>.Create(this);

    private void OnDestroy() => Singleton<AudioListenerConsistencyManager>.Release(this);
}

/// <summary>The client's settings as the backend sends them: the ambient settings per season.</summary>
public partial class ClientSettingsConfig
{
    public partial class EnvironmentSettingsConfig
    {
        public System.Collections.Generic.Dictionary<ESeasonStatus, SeasonAmbientSettings> Seasons
            = new System.Collections.Generic.Dictionary<ESeasonStatus, SeasonAmbientSettings>();

        public SeasonAmbientSettings GetSeasonSettings(ESeasonStatus season)
            => Seasons.TryGetValue(season, out var settings) ? settings : null;
    }

    public partial class AudioSettingsConfig
    {
        public EnvironmentSettingsConfig EnvironmentSettings = new EnvironmentSettingsConfig();
    }

    public AudioSettingsConfig AudioSettings = new AudioSettingsConfig();
}

/// <summary>Dispatches OnRenderObject callbacks; no renderer here, so it only exists.</summary>
public partial class OnRenderObjectManager : MonoBehaviour
{
}
