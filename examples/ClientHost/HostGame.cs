// The game's part of the client host: frames, the main menu, the game's asset loader, a raid on one
// map (its scenes, a game world, its weather, a player with the game's camera and its effects, the
// game's audio, the raid-start calls the game makes), and the way back to the menu.
// examples/ClientHost runs it; the client tests drive the same sequence.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArenaMapPort.Shared;
using Audio.SpatialSystem;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using EFT.Communications;
using EFT.Game.Spawning;
using EFT.UI;
using EFT.Weather;
using JsonType;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace ArenaMapPort.Hosting;

public sealed class HostGame
{
    public const float Frame = 1f / 30f;

    public TarkovApplication App { get; }
    public MenuScreen Menu { get; }
    public Profile Profile { get; } = new Profile();
    public BaseLocalGame<EftGamePlayerOwner> Game { get; private set; }
    public Player Player { get; private set; }
    public Camera Camera { get; private set; }
    public ArenaMapDescriptor Map { get; private set; }
    public MessageWindow MessageWindow { get; }
    public MessageWindow ScrolledMessageWindow { get; }
    public EFT.Settings.SettingsManager Settings { get; } = new EFT.Settings.SettingsManager();
    public BetterAudio Audio { get; private set; }
    public BotsController Bots { get; private set; }
    private Scene _menuScene;

    /// <summary>The game's master mixer: its groups, and the exposed reverb parameters.</summary>
    private static readonly string[] MixerGroups =
    {
        "Master/AmbientIn/CommonAmbInEffects", "Master/AmbientOut/CommonAmbOutEffects", "Master/CommonAmbOutBypass",
        "Master/AmbientOut/PrecipitationAmbientOut", "Master/CommonAmbientEffects", "Master/ArenaGates", "Master/World",
    };

    public static readonly string[] ReverbParameters = ("AmbientReverbVolume AmbientReverbDryLevel AmbientReverbMix AmbientReverbDelay AmbientReverbReflectDelay AmbientReverbReflectMix AmbientReverbRoomSize AmbientReverbDecayTime AmbientReverbDecayHFRatio AmbientReverbRoomLowFreqGain AmbientReverbLFReference AmbientReverbRoomHighFreqGain AmbientReverbHFReference DelayVolume DelayTime DelayDecayTime DelayWetmix DelayLowpassFilterFreq AmbientOutDelaySend AmbientOutReverbSend AmbCommonEffectsSend AmbientOutDayEffectsSend AmbientOutNightEffectsSend CommonAmbOutEffectsSend CommonAmbInEffectsSend DelayToReverbSendLevel").Split(' ');

    public HostGame()
    {
        // This thread is the engine's main thread: the game's awaits continue in its frames.
        EngineLoop.EnterMainThread();
        App = new GameObject("Application").AddComponent<TarkovApplication>();
        Singleton<ClientApplication<IEftSession>>.Create(App);
        Profile.Info.Nickname = "Host";
        Menu = new GameObject("MenuScreen").AddComponent<MenuScreen>();

        // The game's UI that messages and toasts go through.
        EftScreenManager._instance = new EftScreenManager();
        var ui = new GameObject("CommonUI");
        UnityEngine.Object.DontDestroyOnLoad(ui);
        ItemUiContext context = ui.AddComponent<ItemUiContext>();
        context._messageWindow = MessageWindow = NewWindow(ui, "MessageWindow");
        context._scrolledMessageWindow = ScrolledMessageWindow = NewWindow(ui, "ScrolledMessageWindow");
        ItemUiContext.Instance = context;
        ui.AddComponent<PreloaderUI>();
        Singleton<NotificationManager>.Create(new NotificationManager());
        // The player's saved game settings (language, graphics, PostFX).
        Singleton<EFT.Settings.SettingsManager>.Create(Settings);
        // The game's asset loader over its bundles folder.
        Singleton<Diz.Resources.ObjectsFactory>.Create(new Diz.Resources.ObjectsFactory
            { EasyAssets = new Diz.Resources.EasyAssets(new EFT.AssetsManager.BundlesManager()) });
    }

    private static MessageWindow NewWindow(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        MessageWindow window = go.AddComponent<MessageWindow>();
        window._message = go.AddComponent<TextMeshProUGUI>();
        go.SetActive(false);
        return window;
    }

    public static void RunFor(float seconds)
    {
        for (float t = 0f; t < seconds; t += Frame) EngineLoop.RunFrame(Frame);
    }

    public void ShowMenu()
    {
        Menu.Show(Profile, null, ESessionMode.Regular);
        RunFor(1f);
    }

    /// <summary>Loads the map's data and its scenes in the descriptor's order, Scripts first;
    /// <paramref name="content"/> authors a scene's objects as that scene loads, as the map's
    /// bundles would. The Scripts scene is the active scene for the raid.</summary>
    public void StartRaid(ArenaMapDescriptor map, EDateTime time = EDateTime.CURR, params (string Scene, Action<Scene> Build)[] content)
    {
        EngineLoop.EnterMainThread();
        Map = map;
        var location = new LocationSettings.Location { Id = map.Key };
        App.CurrentRaidSettings = new RaidSettings { LocationId = map.Key, SelectedLocation = location, SelectedDateTime = time };
        Task<ClientGameWorld> loading = App.LoadMapAndData();
        while (!loading.IsCompleted) EngineLoop.RunFrame(Frame);
        ClientGameWorld world = loading.Result;
        _menuScene = SceneManager.GetActiveScene();
        foreach (var (scene, build) in content) SceneContent.Register(scene, build);
        try { foreach (string scene in map.AllSceneNames) SceneManager.LoadScene(scene, LoadSceneMode.Additive); }
        finally { foreach (var (scene, _) in content) SceneContent.Unregister(scene); }
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(map.ScriptsSceneName));
        RunFor(0.2f);

        Game = new GameObject("LocalGame").AddComponent<BaseLocalGame<EftGamePlayerOwner>>();
        Game.Location = location;
        Game.SetSelectedDateTime(time);
        Game.InitWeather(new TimeAndWeatherSettings());
        // The raid's weather nodes (now and half an hour on) go to the map's weather controller.
        long now = Game.CurrentDateTime.Ticks;
        WeatherController.Instance?.SetWeatherNodes(new[]
            { new WeatherClass { Time = now }, new WeatherClass { Time = now + TimeSpan.TicksPerHour / 2 } });
        Player = new GameObject("Player").AddComponent<Player>();
        Player.Init(Quaternion.identity, "Player", Profile);
        Player.IsYourPlayer = true;
        world.MainPlayer = Player;
        GamePlayerOwner.MyPlayer = Player;
        Camera = new GameObject("FPS Camera").AddComponent<Camera>();
        Camera.transform.SetParent(Player.transform, false);
        AddCameraEffects(Camera.gameObject);
        CameraManager.Instance.SetCamera(Camera);
        StartAudio();
        Task spatial = SpatialAudioSystem.CreateSpatialAudioSystem().Initialize(CancellationToken.None, null);
        while (!spatial.IsCompleted) EngineLoop.RunFrame(Frame);
        SpawnPointsCollection.CreateFromScene();
        Bots = new BotsController();
        Bots.Init(null, new BotSpawner(), UnityEngine.Object.FindObjectsOfType<BotZone>());
        // The server's exit settings for the location name the map's exits.
        new ExfiltrationController().InitAllExfiltrationPoints(
            map.Exits.Select(e => new EFT.Interactive.BackendExitTriggerSettings { Name = e.Name }).ToArray());
        Game.Status = GameStatus.Started;
        new EftBattleUIScreen.RaidBattleUIScreenController().ShowRaidStartInfo();
    }

    /// <summary>The screen effects the game's FPS camera carries, with their shaders' materials.</summary>
    private static void AddCameraEffects(GameObject camera)
    {
        Shader prismShader = Shader.HostDeclare("Hidden/Prism", 2000, new[] { "FORWARD" });
        PrismEffects prism = camera.AddComponent<PrismEffects>();
        prism.m_Material = new Material(prismShader);
        prism.m_Material2 = new Material(prismShader);
        camera.AddComponent<BloomAndFlares>().hollywoodFlaresShader = Shader.HostDeclare("Hidden/HollywoodFlares", 2000, new[] { "FORWARD" });
        camera.AddComponent<EFT.Settings.PostFx.GradingPostFX>();
        camera.AddComponent<EffectsController>();
    }

    /// <summary>The game's audio for the raid: BetterAudio with the master mixer (the ambient parents
    /// muted until an owner opens them), the season controller, the listener on the camera.</summary>
    private void StartAudio()
    {
        AudioMixer master = AudioMixer.HostCreate("Master", MixerGroups);
        master.HostExposeParameter("AmbientInVolume", -80f);
        master.HostExposeParameter("AmbientOutVolume", -80f);
        foreach (string p in ReverbParameters) master.HostExposeParameter(p, 0f);
        Audio = new GameObject("BetterAudio").AddComponent<BetterAudio>();
        Audio.Master = master;
        Audio.AmbientInMixer = master.FindMatchingGroups("AmbientIn")[0];
        Audio.CommonAmbientEffectsMixer = master.FindMatchingGroups("CommonAmbientEffects")[0];
        foreach (BetterAudio.SourceGroup pool in Audio.SourceGroups) pool.MixerGroup = master.FindMatchingGroups("World")[0];
        new GameObject("Seasons").AddComponent<Seasons>();
        Camera.gameObject.AddComponent<AudioListener>();
        Camera.gameObject.AddComponent<AudioListenerConsistencyManager>();
    }

    /// <summary>Ends the raid: the world goes, the map's scenes unload, the menu's scene is active
    /// and the menu shows again.</summary>
    public void EndRaid()
    {
        Game.Status = GameStatus.Stopped;
        GamePlayerOwner.MyPlayer = null;
        App.ComebackToMainMenu();
        UnityEngine.Object.Destroy(Game.gameObject);
        UnityEngine.Object.Destroy(Player.gameObject);
        foreach (string scene in Map.AllSceneNames) SceneManager.UnloadSceneAsync(scene);
        RunFor(0.5f);
        SceneManager.SetActiveScene(_menuScene);
        ShowMenu();
    }
}
