/*
 * Tests map bundle serving, navmesh install, loading-screen art, selection artwork, fixed raid
 * times and plugin integrations against the one shared client host. Each test first snapshots
 * Ledger.CurrentSequence and Client.Mark, then acts, then reads only the ledger records and log
 * lines written after those points, so output from earlier tests is ignored. Files are staged
 * under the plugin directory through PluginFile and Write and removed in finally blocks. Private
 * static caches are reached by reflection (Static, Field, StagedArt, RegionMap) and cleared, so
 * each case starts with no cached lookups. Raid-scoped behaviour is bracketed by
 * Client.Host.StartRaid and EndRaid, and the "client" collection keeps these tests from running in
 * parallel with each other.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using ArenaMapPort.Hosting;
using ArenaMapPort.Shared;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using EFT.AssetsManager;
using EFT.Communications;
using EFT.UI;
using EFT.UI.Matchmaker;
using HarmonyLib;
using JsonType;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace ArenaMapPort.Client.Tests;

/// <summary>Jobs M1–M6: map bundles, navmesh, loading-screen art, selection artwork, fixed raid
/// times, soft-dependency integrations.</summary>
[Collection("client")]
public class MapsMenusTests
{
    /// <summary>
    /// Bowl's file names and keys drive most cases; the other maps are used only where a test needs
    /// their own behaviour.
    /// </summary>
    private static readonly ArenaMapDescriptor Bowl = ArenaMapRegistry.Bowl;

    /// <summary>
    /// Reads Client.Host only for its side effect, so whatever its getter sets up is in place
    /// before any test body runs.
    /// </summary>
    public MapsMenusTests() => _ = Client.Host;

    // ---- M1 serve map bundles ----

    [Theory]
    [InlineData("maps/arena_bowl_preset.bundle", true)]
    [InlineData("ARENA_BOWL/arena_bowl_navmesh.BUNDLE", true)]
    [InlineData("assets/content/m16_game.bundle", false)]
    public async Task M1_PatchedLoadBundleAsyncRefusesOurBundlesWhileTheGateIsClosed(string name, bool ours)
    {
        // The game's own bundle folder is kept apart from the plugin's bundles folder. Our preset
        // is always written to the plugin folder, so for our names the game folder has no file and
        // only the patched gate decides the result.
        string gameDir = Path.Combine(Client.Root, "m16-game-bundles");
        string ourFile = Write(PluginFile("bundles", Bowl.PresetBundleFileName), Container("m16_preset"));
        Directory.CreateDirectory(gameDir);
        // Only the game-bundle case gets a real file in the game folder, so a non-null load there
        // proves the request went through to the game untouched.
        if (!ours) Write(Path.Combine(gameDir, name), Container("m16_game"));
        var manager = new BundlesManager { BundlesDirectory = gameDir };
        // Snapshots taken before the call; the ledger and the log are read only past these points.
        long seq = Ledger.CurrentSequence;
        int mark = Client.Mark;
        AssetBundle? loaded = null;
        try
        {
            loaded = await manager.LoadBundleAsync(name, false);
            // Collects the records noted for Bowl's key between the snapshot and now.
            var records = Ledger.TakeBlocking(Bowl.Key, seq, Ledger.CurrentSequence);
            if (ours)
            {
                // Our name (any casing) is refused at the gate; the game's folder has no such file.
                Assert.Null(loaded);
                var record = Assert.Single(records);
                Assert.Equal(MapLoadFailureKind.GateRefused, record.Kind);
                // The first two cases differ in folder and casing, for example
                // "ARENA_BOWL/arena_bowl_navmesh.BUNDLE", and both must still count as ours and
                // log this refusal.
                Assert.True(Client.Logged(mark, $"[Bundles] '{name}' not served: Escape from Tarkov: Arena not found", LogLevel.Error));
            }
            else
            {
                // A game bundle passes untouched: served by the game, nothing noted or logged.
                Assert.NotNull(loaded);
                Assert.Empty(records);
                Assert.DoesNotContain(Client.Since(mark), l => l.Contains("[Bundles]"));
            }
        }
        finally
        {
            // Unload(true) also frees the assets loaded from the bundle, so nothing stays loaded
            // into later tests.
            if (loaded != null) loaded.Unload(true);
            File.Delete(ourFile);
            Directory.Delete(gameDir, true);
        }
    }

    /// <summary>
    /// Calls the step after the gate directly. A successful load must report a plaintext
    /// preparation, expose the scene listed in the container, log its size and add no ledger
    /// record.
    /// </summary>
    [Fact]
    public void M1_BundleHostLoadsAPlaintextBundleFromTheBundlesFolder()
    {
        // The step after the gate: TryServe hands a registry bundle's file to LoadAssetBundle.
        string path = Write(PluginFile("bundles", Bowl.ScenesBundleFileName),
            Container("m16_scenes", "scene Assets/Scenes/M16_Probe.unity"));
        long seq = Ledger.CurrentSequence;
        int mark = Client.Mark;
        AssetBundle? bundle = BundleHost.LoadAssetBundle(path, Bowl.Key, Bowl.ScenesBundleKey, false, out var prepared);
        try
        {
            Assert.NotNull(bundle);
            Assert.Equal(new[] { "Assets/Scenes/M16_Probe.unity" }, bundle!.GetAllScenePaths());
            Assert.Equal(PreparedKind.Plaintext, prepared.Kind);
            // An unchanged sequence means the successful load noted nothing in the ledger.
            Assert.Equal(seq, Ledger.CurrentSequence);
            // The expected line embeds the byte length read back from the written file, so it
            // stays correct whatever the container's size is.
            Assert.True(Client.Logged(mark, $"[Bundles] loaded '{Bowl.ScenesBundleKey}' from '{path}' ("
                + new FileInfo(path).Length + " bytes, plaintext bundle, not encrypted)"));
        }
        finally
        {
            if (bundle != null) bundle.Unload(true);
            File.Delete(path);
        }
    }

    /// <summary>
    /// Each refusal kind must end in exactly one ledger record, carrying the kind's name and the
    /// bare file name, plus one error line that starts with the bundle key and ends with the kind's
    /// reason.
    /// </summary>
    [Theory]
    [InlineData("missing", "BundleMissing", "' cannot be read (")]
    [InlineData("unreadable", "BundleUnreadable", "' cannot be read (")]
    // An AMPB bundle needs the map key, which the closed gate withholds: refused before any decoding.
    [InlineData("ampb", "GateRefused", " not served: no key for 'arena_bowl'")]
    public void M1_RefusedBundleEndsInOneLedgerRecordAndItsLogLine(string kind, string expected, string line)
    {
        // In the "missing" case nothing is written, so the path does not exist.
        string path = PluginFile("bundles", Bowl.PresetBundleFileName);
        if (kind == "unreadable") Directory.CreateDirectory(path); // opening a folder as a file fails
        // The file begins with the "AMPB" header and is followed by plain text; the refusal comes
        // before any of it is decoded.
        if (kind == "ampb") Write(path, Encoding.ASCII.GetBytes("AMPB\u0001\0\0\0 encrypted map bundle"));
        long seq = Ledger.CurrentSequence;
        int mark = Client.Mark;
        try
        {
            AssetBundle? bundle = BundleHost.LoadAssetBundle(path, Bowl.Key, Bowl.PresetBundleKey, false, out var prepared);
            Assert.True(bundle == null, "a refused bundle must not be loaded");
            // On refusal the prepared result is null, unlike a successful load, which sets its
            // Kind.
            Assert.Null(prepared);
            var record = Assert.Single(Ledger.TakeBlocking(Bowl.Key, seq, Ledger.CurrentSequence));
            Assert.Equal(expected, record.Kind.ToString());
            // The record keeps the file name only, not the full plugin path.
            Assert.Equal(Bowl.PresetBundleFileName, record.File);
            Assert.Contains(Client.Since(mark, LogLevel.Error), l => l.StartsWith($"[Bundles] '{Bowl.PresetBundleKey}'") && l.Contains(line));
            // The refusal leaves no handle open on the file.
            if (kind == "ampb") File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
        finally
        {
            // The "unreadable" case leaves an empty folder at the path, which is removed first.
            // File.Delete does not throw for a path that no longer exists, so the same cleanup
            // serves all three cases.
            if (Directory.Exists(path)) Directory.Delete(path);
            File.Delete(path);
        }
    }

    // ---- M2 navmesh install ----

    [Fact]
    public void M2_BotsControllerInitAddsTheNavMeshAndScriptsUnloadRemovesIt()
    {
        // The container's fields give three vertices and one triangle (indices 0, 1, 2), which is
        // the count the install log must report.
        var map = ArenaMapRegistry.AirPit;
        string path = Write(PluginFile("bundles", map.NavMeshBundleFileName), Container("m16_navmesh",
            "asset NavMeshData m16_airpit_navmesh", "field vertices 0 0 0;10 0 0;0 0 10", "field indices 0 1 2"));
        // Behind the gate: the bundle is loaded by the code after it, and the installer starts from
        // what that load leaves in its per-map cache.
        int mark = Client.Mark;
        // A null bundle key and a true last argument take the navmesh route, which logs under
        // [NavMesh] and not [Bundles].
        AssetBundle? bundle = BundleHost.LoadAssetBundle(path, map.Key, null, true, out var prepared);
        Assert.NotNull(bundle);
        Assert.True(Client.Logged(mark, $"[NavMesh] loaded navmesh bundle for 'arena_airpit' from '{path}'"));
        // Unload(false) releases the bundle but keeps the already-loaded NavMeshData alive for the
        // seeded cache.
        var data = (NavMeshData)Assert.Single(bundle!.LoadAllAssets(typeof(NavMeshData)));
        bundle.Unload(false);
        // Seeds NavMeshInstaller's private per-map caches the way a load after the gate would, so
        // StartRaid finds data for AirPit without passing the gate.
        var loaded = Static<Dictionary<string, NavMeshData>>(typeof(NavMeshInstaller), "_data");
        var tried = Static<Dictionary<string, bool>>(typeof(NavMeshInstaller), "_loadTried");
        loaded[map.Key] = data;
        tried[map.Key] = true;
        try
        {
            Client.Host.StartRaid(map);
            try
            {
                Assert.True(Client.Logged(mark, "[NavMesh] added navmesh for 'arena_airpit': 3 vertices, 1 triangles"));
                // The point (1, 0.5, 1) lies above the triangle (0,0,0), (10,0,0), (0,0,10), since
                // x + z = 2 < 10, and within radius 1 of it. The hit must therefore land on the
                // plane at y = 0.
                Assert.True(NavMesh.SamplePosition(new Vector3(1f, 0.5f, 1f), out var hit, 1f, NavMesh.AllAreas));
                Assert.Equal(0f, hit.position.y, 3);
            }
            finally { Client.Host.EndRaid(); }
            // The same sample fails once the raid has ended, which proves the scripts' unload
            // removed the navmesh.
            Assert.False(NavMesh.SamplePosition(new Vector3(1f, 0.5f, 1f), out _, 1f, NavMesh.AllAreas));
        }
        finally
        {
            // The seeded entries are removed so later tests see no cached navmesh for AirPit.
            loaded.Remove(map.Key);
            tried.Remove(map.Key);
            File.Delete(path);
        }
    }

    [Fact]
    public void M2_RaidWithoutNavMeshIsNotedAndToastedInRaid()
    {
        // Nothing is seeded here, so raid start attempts the load itself and is refused at the
        // gate.
        var map = ArenaMapRegistry.AirPit;
        // A NotificationManager singleton is created only when none exists, and only one created
        // here is released afterwards.
        bool ownManager = !Singleton<NotificationManager>.Instantiated;
        if (ownManager) Singleton<NotificationManager>.Create(new NotificationManager());
        // This baseline lets Skip(toasts) isolate the toasts shown during this test, of which
        // exactly one is expected.
        int toasts = NotificationManager.Shown.Count;
        int mark = Client.Mark;
        try
        {
            Client.Host.StartRaid(map);
            try
            {
                // Lets the host run for one second before the checks.
                HostGame.RunFor(1f);
                Assert.True(Client.Logged(mark, "[NavMesh] navmesh bundle for 'arena_airpit' not loaded: Escape from Tarkov: Arena not found", LogLevel.Error));
                // The cause is read from the failures ledger's last navmesh entry for the map.
                Assert.Equal(NavMeshCause.Unverified, BundleKeyResolver.Default.Failures.LastNavMeshCause(map.Key)!.NavMeshCause);
                // An empty triangulation shows that no navmesh was added for the raid.
                Assert.Empty(NavMesh.CalculateTriangulation().vertices);
                Assert.Contains("the navigation data could not be loaded (Arena was not verified)", Assert.Single(NotificationManager.Shown.Skip(toasts)));
            }
            finally { Client.Host.EndRaid(); }
        }
        finally
        {
            if (ownManager) Singleton<NotificationManager>.Release(Singleton<NotificationManager>.Instance);
        }
    }

    // ---- M3 loading-screen art ----

    [Fact]
    public void M3_DeployScreenShowsStagedArtBehindItsUiUntilItCloses()
    {
        // Stages a JPEG header with a 32x16 frame as arena_bowl_1.jpg.
        using var art = new StagedArt(Jpeg(32, 16));
        int mark = Client.Mark;
        var screen = ShowDeployScreen(Bowl.Key);
        try
        {
            // The art must be the first child, because Unity UI draws earlier siblings first; that
            // keeps it behind the screen's own Title.
            Transform first = screen.transform.GetChild(0);
            Assert.Equal("ArenaMapPort_LoadingScreenArt", first.name);
            Sprite sprite = first.GetComponent<Image>().sprite;
            // The sprite's rect matches the frame size written into the JPEG header.
            Assert.Equal(new Rect(0, 0, 32, 16), sprite.rect);
            Assert.True(Client.Logged(mark, "[LoadingScreen] show arena_bowl (32x16, arena_bowl_1.jpg, behind the deploy screen's own UI)"));
            screen.Close();
            Assert.True(Client.Logged(mark, "[LoadingScreen] hide (deploy screen closed)"));
            // Destroy in Unity is deferred, so the host runs briefly before the test checks that
            // only Title is left.
            HostGame.RunFor(0.1f);
            Assert.Equal("Title", Assert.Single(Children(screen.transform)).name);
        }
        finally { UnityEngine.Object.Destroy(screen.gameObject); }
    }

    [Fact]
    public void M3_ArtIsHiddenOnComeback()
    {
        using var art = new StagedArt(Jpeg(32, 16));
        var screen = ShowDeployScreen(Bowl.Key);
        int mark = Client.Mark;
        try
        {
            Assert.Equal("ArenaMapPort_LoadingScreenArt", screen.transform.GetChild(0).name);
            // Returning to the main menu is the second route that hides the art; it is logged with
            // its own reason.
            Client.Host.App.ComebackToMainMenu();
            HostGame.RunFor(0.1f);
            Assert.True(Client.Logged(mark, "[LoadingScreen] hide (ComebackToMainMenu)"));
            Assert.Equal("Title", Assert.Single(Children(screen.transform)).name);
        }
        finally { UnityEngine.Object.Destroy(screen.gameObject); }
    }

    [Fact]
    public void M3_OverlayShownAtTheScriptsLoadIsHiddenAtRaidStart()
    {
        using var art = new StagedArt(Jpeg(32, 16));
        int mark = Client.Mark;
        // Both the overlay shown when the scripts load and its hide at ShowRaidStartInfo happen
        // inside StartRaid, so no art object remains once the call returns.
        Client.Host.StartRaid(Bowl);
        try
        {
            Assert.True(Client.Logged(mark, "[LoadingScreen] show arena_bowl (32x16, arena_bowl_1.jpg, overlay)"));
            Assert.True(Client.Logged(mark, "[LoadingScreen] hide (ShowRaidStartInfo)"));
            Assert.Null(GameObject.Find("ArenaMapPort_LoadingScreenArt"));
        }
        finally { Client.Host.EndRaid(); }
    }

    /// <summary>
    /// A stock location gets no art even with a valid JPEG staged for Bowl, and logs nothing; Bowl
    /// with no file or with undecodable bytes logs its own reason.
    /// </summary>
    [Theory]
    [InlineData("bigmap", "jpeg", null)]
    [InlineData("arena_bowl", "none", "[LoadingScreen] no loadscreen art staged for arena_bowl")]
    [InlineData("arena_bowl", "damaged", "[LoadingScreen] failed to decode")]
    public void M3_NoArtForStockMapsMissingOrUndecodableImages(string location, string file, string? line)
    {
        // Maps the case name to the staged bytes: "none" stages nothing, "jpeg" stages a 32x16
        // header, and anything else stages text that is not an image.
        using var art = new StagedArt(file == "none" ? null : file == "jpeg" ? Jpeg(32, 16) : Encoding.ASCII.GetBytes("not an image"));
        int mark = Client.Mark;
        var screen = ShowDeployScreen(location);
        try
        {
            Assert.Equal("Title", Assert.Single(Children(screen.transform)).name);
            // The stock-map case has no expected line, so only the absence of art is checked
            // there.
            if (line != null) Assert.True(Client.Logged(mark, line));
        }
        finally { screen.Close(); UnityEngine.Object.Destroy(screen.gameObject); }
    }

    // ---- M4 selection map artwork (ArenaMode) ----

    [Fact]
    public void M4_ArenaSelectionShowsTheRegionMapCropAndCloseRestoresTheNativeMap()
    {
        // Stages a 1080x1080 region map. The expected 800x800 crop spans x 140..940, centred since
        // (1080 − 800) / 2 = 140, and y 280..1080, the top of the texture in Unity's bottom-up
        // coordinates.
        using var png = new RegionMap(Png(1080, 1080));
        var (screen, image, native) = SelectionScreen();
        // The artwork applies only while the shown location matches the selection recorded here.
        ArenaMode.Session.ArenaMenuSelection.Select(Bowl.Key);
        try
        {
            screen.ShowInternal(Selected(Bowl.Key));
            Assert.Equal("ArenaMapPort_RegionMap", image.sprite.name);
            Assert.Equal(new Rect(140, 280, 800, 800), image.sprite.rect);
            // The crop is a sprite over the full 1080-wide texture, not a copied texture.
            Assert.Equal(1080, image.sprite.texture.width);
            screen.Close();
            // Closing restores the very sprite instance that was there before, not a copy of it.
            Assert.Same(native, image.sprite);
            // Another location than Arena's selection keeps the native map.
            screen.ShowInternal(Selected("bigmap"));
            Assert.Same(native, image.sprite);
        }
        finally
        {
            ArenaMode.Session.ArenaMenuSelection.Clear();
            UnityEngine.Object.Destroy(screen.gameObject);
        }
    }

    /// <summary>
    /// A 1024x1024 PNG (wrong size) and non-PNG bytes (the 0 case) must both keep the native map
    /// and log the same warning.
    /// </summary>
    [Theory]
    [InlineData(1024, 1024)]
    [InlineData(0, 0)]
    public void M4_WrongSizedOrUnreadableRegionMapKeepsTheNativeMapWithAWarning(int width, int height)
    {
        // A width of 0 swaps the PNG for bytes that cannot be decoded.
        using var png = new RegionMap(width == 0 ? Encoding.ASCII.GetBytes("not a png") : Png(width, height));
        var (screen, image, native) = SelectionScreen();
        ArenaMode.Session.ArenaMenuSelection.Select(Bowl.Key);
        int mark = Client.Mark;
        try
        {
            screen.ShowInternal(Selected(Bowl.Key));
            Assert.Same(native, image.sprite);
            Assert.True(Client.Logged(mark, "[SelectionMap] Arena selection artwork unavailable; using the original map: Unsupported region-map.png dimensions or encoding", LogLevel.Warning));
        }
        finally
        {
            ArenaMode.Session.ArenaMenuSelection.Clear();
            UnityEngine.Object.Destroy(screen.gameObject);
        }
    }

    // ---- M5 fixed raid time selection ----

    [Fact]
    public void M5_EquatorOffersItsFixedTimesWithTheirWeatherIcons()
    {
        // These icons are the same instances the panel is expected to assign, which is why the
        // checks below use Assert.Same.
        Sprite clear = WeatherIcon("ClearWeather"), rain = WeatherIcon("RainWeather");
        Assert.Contains("arena_equator", LocationSettings.Location.NightTimeAllowedLocations);
        Assert.Contains("arena_bay5", LocationSettings.Location.NightTimeAllowedLocations);

        // The selection screen keeps the chosen time for a selectable map; stock maps reset it.
        var equator = new MatchMakerSelectionLocationScreen.SelectionLocationScreenController { RaidSettings = Selected("arena_equator", EDateTime.PAST) };
        var stock = new MatchMakerSelectionLocationScreen.SelectionLocationScreenController { RaidSettings = Selected("bigmap", EDateTime.PAST) };
        // The controller keeps PAST for a map with fixed times and resets the stock map to CURR.
        equator.UpdateSelectedDateTime();
        stock.UpdateSelectedDateTime();
        Assert.Equal(EDateTime.PAST, equator.RaidSettings.SelectedDateTime);
        Assert.Equal(EDateTime.CURR, stock.RaidSettings.SelectedDateTime);

        var panel = ConditionsPanel(withToggles: true);
        // Read from the plugin's config under Appearance; it is reset to false in the finally
        // block so later tests see the default.
        var natural = (BepInEx.Configuration.ConfigEntry<bool>)Plugin.Instance.Config["Appearance", "NaturalEquatorNight"];
        try
        {
            // With CURR the equator shows its fixed times 12:00:00 and 00:00:00, and the panel's
            // timer flag stays off.
            panel.Set(null!, Selected("arena_equator", EDateTime.CURR), false);
            Assert.Equal("12:00:00", panel._currentPhaseTime.text);
            Assert.Equal("00:00:00", panel._nextPhaseTime.text);
            Assert.False(Field<bool>(panel, "_needTimerUpdate"));
            Assert.Same(clear, panel._weatherIcon.sprite);
            panel.SelectedDateTime = EDateTime.PAST; // the night start: the neon night rains
            Assert.Same(rain, panel._weatherIcon.sprite);
            natural.Value = true; // the natural night has no neon: Weather (test)/Mode, Clear
            // The same PAST value is assigned again after the config change, and the icon is
            // chosen afresh.
            panel.SelectedDateTime = EDateTime.PAST;
            Assert.Same(clear, panel._weatherIcon.sprite);
        }
        finally { natural.Value = false; UnityEngine.Object.Destroy(panel.gameObject); }
    }

    [Fact]
    public void M5_EquatorMidnightRaidTakesTheTestWeatherWhenTheNeonRainIsOff()
    {
        using IDisposable donor = NightWeatherMaterialTests.UseDonor(out _);
        // The neon rain is turned off and the test weather mode set to Fog; both are restored in
        // the finally block.
        var rain = Client.Setting<bool>("Night neon (arena_equator)", "Rain");
        var mode = Client.Setting<WeatherTestOverride.TestWeather>("Weather (test)", "Mode");
        rain.Value = false;
        mode.Value = WeatherTestOverride.TestWeather.Fog;
        int mark = Client.Mark;
        // PAST on the equator starts the raid at hour 0, as the expected weather log line shows.
        Client.Host.StartRaid(ArenaMapRegistry.Equator, EDateTime.PAST);
        try
        {
            Assert.True(Client.Logged(mark, "[Weather] arena_equator: 2 weather nodes set to Fog (hour 0)"));
            // With Fog the controller's fog curve value is 1.
            Assert.Equal(1f, EFT.Weather.WeatherController.Instance.WeatherCurve.Fog);
        }
        finally
        {
            Client.Host.EndRaid();
            rain.Value = true;
            mode.Value = WeatherTestOverride.TestWeather.Clear;
        }
    }

    /// <summary>
    /// Stock maps and server-time maps leave the panel as it was: "--" text, timer flag on and icon
    /// untouched. The equator without AM/PM toggles fills only the current field.
    /// </summary>
    [Theory]
    [InlineData("bigmap", true, EDateTime.CURR, "--", "--")]
    [InlineData("arena_bay5", true, EDateTime.CURR, "--", "--")]          // server time: the stock panel
    [InlineData("arena_equator", false, EDateTime.PAST, "00:00:00", "--")] // one field follows the selection
    public void M5_ConditionsPanelRules(string location, bool toggles, EDateTime time, string current, string next)
    {
        var panel = ConditionsPanel(toggles);
        Sprite original = panel._weatherIcon.sprite;
        try
        {
            panel.Set(null!, Selected(location, time), false);
            Assert.Equal(current, panel._currentPhaseTime.text);
            Assert.Equal(next, panel._nextPhaseTime.text);
            // The timer flag is expected on exactly when the panel kept its "--" text.
            Assert.Equal(current == "--", Field<bool>(panel, "_needTimerUpdate"));
            if (current == "--") Assert.Same(original, panel._weatherIcon.sprite);
        }
        finally { UnityEngine.Object.Destroy(panel.gameObject); }
    }

    /// <summary>
    /// A null or unknown key finds no descriptor through FirstOrDefault, so ModeForSelection
    /// receives null and returns None.
    /// </summary>
    [Theory]
    [InlineData("arena_equator", 12, "Clear")]
    [InlineData("arena_equator", 0, "Rain")]    // the neon night (on by default) rains
    [InlineData("arena_equator", null, "Clear")] // no fixed hour: the configured mode
    [InlineData("arena_bay5", 12, "Native")]     // server time keeps the backend's weather
    [InlineData(null, 12, "None")]
    public void M5_WeatherForSelectionRules(string? key, int? hour, string expected)
        => Assert.Equal(expected, WeatherTestOverride.ModeForSelection(ArenaMapRegistry.All.FirstOrDefault(m => m.Key == key), hour).ToString());

    // ---- M6 soft-dependency integrations ----

    [Fact]
    public void M6_DynamicMapsLoadsOurOverviewMapWithItsGroundImage()
    {
        // At start the plugin's packages were all missing: each reported once.
        Assert.Contains(Client.Since(0, LogLevel.Warning), l => l == "[DynamicMaps] Missing owned Bowl map definition or SVG; package skipped.");
        // The overview-map dropdown must already exist in the host scene; the test adds one
        // package to it.
        var dropdown = UnityEngine.Object.FindObjectOfType<DynamicMaps.UI.Controls.MapSelectDropdown>();
        Assert.NotNull(dropdown);
        // The package folder sits under the plugin's dynamicmaps folder. Its definition is written
        // as JSONC, with a comment, and points its Ground layer at a path under Maps/.
        string dir = PluginFile("dynamicmaps", "ArenaMapPort_Bowl");
        Write(Path.Combine(dir, "ArenaMapPort_Bowl.jsonc"),
            "{ // Bowl\n \"displayName\": \"M16 Bowl\", \"layers\": { \"Ground\": { \"imagePath\": \"Maps/ArenaMapPort_Bowl/Layers/Ground.svg\" } } }");
        string svg = Write(Path.Combine(dir, "Layers", "Ground.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");
        try
        {
            int before = dropdown.MapDefs.Count;
            // Called with the plain "Maps" path, the load still picks up the package from the
            // plugin folder, and exactly one definition is added.
            dropdown.LoadMapDefsFromPath("Maps");
            var def = Assert.Single(dropdown.MapDefs.Skip(before));
            Assert.Equal("M16 Bowl", def.DisplayName);
            // The Ground layer's image path is rewritten to the full path of the SVG written here.
            Assert.Equal(Path.GetFullPath(svg), def.Layers["Ground"].ImagePath);
        }
        finally { Directory.Delete(PluginFile("dynamicmaps"), true); }
    }

    /// <summary>
    /// Three rejected shapes: Ground pointing elsewhere, an extra Roof layer beside the right
    /// Ground, and the right Ground with no SVG on disk.
    /// </summary>
    [Theory]
    [InlineData("\"Ground\": { \"imagePath\": \"Maps/Elsewhere/Ground.svg\" }", true)]
    [InlineData("\"Ground\": { \"imagePath\": \"Maps/ArenaMapPort_AirPit/Layers/Ground.svg\" }, \"Roof\": { \"imagePath\": \"x.svg\" }", true)]
    [InlineData("\"Ground\": { \"imagePath\": \"Maps/ArenaMapPort_AirPit/Layers/Ground.svg\" }", false)]
    public void M6_DynamicMapsRejectsAnOwnedDefinitionWithoutItsOneGroundLayer(string layers, bool withSvg)
    {
        var dropdown = UnityEngine.Object.FindObjectOfType<DynamicMaps.UI.Controls.MapSelectDropdown>();
        string dir = PluginFile("dynamicmaps", "ArenaMapPort_AirPit");
        string definition = Write(Path.Combine(dir, "ArenaMapPort_AirPit.jsonc"), "{ \"layers\": { " + layers + " } }");
        // The package is loaded only with its SVG; the definition is checked as the plugin loads it.
        Write(Path.Combine(dir, "Layers", "Ground.svg"), "<svg/>");
        // The SVG is written and then deleted, so the no-SVG case differs from the others only by
        // the missing file.
        if (!withSvg) File.Delete(Path.Combine(dir, "Layers", "Ground.svg"));
        try
        {
            int before = dropdown.MapDefs.Count;
            // The load runs on the package folder itself, and the definition count must not
            // change.
            dropdown.LoadMapDefsFromPath(dir);
            Assert.Equal(before, dropdown.MapDefs.Count);
        }
        finally { Directory.Delete(PluginFile("dynamicmaps"), true); }
    }

    [Fact]
    public void M6_ArenaModeLabelStaysAtItsAnchorsCorner()
    {
        // The label must be created under the container and must take the anchor's lower corner
        // (0.2, 0.3) as its anchorMin, unshifted by the last argument.
        var container = (RectTransform)new GameObject("M16_Map", typeof(RectTransform)).transform;
        var anchor = (RectTransform)new GameObject("M16_Anchor", typeof(RectTransform)).transform;
        anchor.anchorMin = new Vector2(0.2f, 0.3f);
        anchor.anchorMax = new Vector2(0.4f, 0.5f);
        try
        {
            ArenaMode.Session.ArenaPortedMapPresentation.Create(Bowl.Key, anchor, container, "Bowl", new Vector2(0.1f, 0.1f));
            var label = (RectTransform)container.Find("ArenaMode_Label_" + Bowl.Key);
            Assert.Equal(new Vector2(0.2f, 0.3f), label.anchorMin);
        }
        finally
        {
            UnityEngine.Object.Destroy(container.gameObject);
            UnityEngine.Object.Destroy(anchor.gameObject);
        }
    }

    [Fact]
    public void M6_OnAPortedMapSmajlecLightsIsExcludedAndSainGetsItsLocation()
    {
        // Bay5 is a ported map, so during its raid the lighting component must leave the ambient
        // intensity alone.
        var map = ArenaMapRegistry.Bay5;
        var fixer = new GameObject("M16_Fixer").AddComponent<SmajlecLights.LightingFixer>();
        float before = RenderSettings.ambientIntensity;
        int mark = Client.Mark;
        try
        {
            Client.Host.StartRaid(map);
            try
            {
                // The ambient value is read after raid start, so Apply is compared against
                // whatever the raid itself set.
                float ambient = RenderSettings.ambientIntensity;
                fixer.Apply();
                Assert.Equal(ambient, RenderSettings.ambientIntensity);
                Assert.True(Client.Logged(mark, "[LightingCompat] arena_bay5: blocked SmajlecLights camera settings"));

                // The static CurrentLocation property is private and is read by reflection; the
                // ported map must report Customs.
                var location = (SAIN.Components.LocationClass)typeof(SAIN.SAINPlugin)
                    .GetProperty("CurrentLocation", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
                Assert.Equal(SAIN.Components.ELocation.Customs, location.Location);
                Assert.True(Client.Logged(mark, "[SAIN] arena_bay5: SAIN location set to Customs"));
            }
            finally { Client.Host.EndRaid(); }
            // Off the ported maps SmajlecLights works unchanged.
            RenderSettings.ambientIntensity = 1f;
            // Off the ported maps the same Apply raises the intensity from 1 to 1.5, within three
            // decimals.
            fixer.Apply();
            Assert.Equal(1.5f, RenderSettings.ambientIntensity, 3);
        }
        finally
        {
            // The original ambient intensity is restored so later tests start from it.
            RenderSettings.ambientIntensity = before;
            UnityEngine.Object.Destroy(fixer.gameObject);
        }
    }

    [Theory]
    [InlineData("com.mpstark.dynamicmaps")]
    [InlineData("com.vallerel.ArenaMode")]
    public void M6_IntegrationsStaySilentWhenTheirPluginIsAbsent(string guid)
    {
        // A Harmony instance with its own id, so GetPatchedMethods lists only what the installs in
        // this test patched.
        var harmony = new Harmony("m16.absent." + guid);
        // Removing the entry makes the plugin look absent to the installers; the Remove must
        // succeed, and the entry is put back in finally.
        Assert.True(Chainloader.PluginInfos.Remove(guid, out var info));
        int mark = Client.Mark;
        try
        {
            // The overview-map guid checks its own installer; the other guid covers both
            // installers that depend on that plugin.
            if (guid == DynamicMapsIntegration.PluginGuid) DynamicMapsIntegration.Install(harmony);
            else
            {
                ArenaModeMapPositionIntegration.Install(harmony);
                SelectionMapArtwork.Install(harmony);
            }
        }
        finally { Chainloader.PluginInfos[guid] = info!; }
        // A silent skip means nothing was patched, and the check below allows no warning or error
        // line at all.
        Assert.Empty(harmony.GetPatchedMethods());
        Assert.DoesNotContain(Client.Since(mark, LogLevel.Warning | LogLevel.Error), l => true);
    }

    // ---- helpers ----

    private static IEnumerable<Transform> Children(Transform t)
        => Enumerable.Range(0, t.childCount).Select(t.GetChild);

    /// <summary>
    /// The failures record is shared by all tests, which is why every read is limited to a sequence
    /// window.
    /// </summary>
    private static MapLoadFailures Ledger => BundleKeyResolver.Default.Failures;

    /// <summary>
    /// Joins the segments under the plugin directory, for example ("bundles", name) →
    /// PluginDir/bundles/name.
    /// </summary>
    private static string PluginFile(params string[] parts) => Path.Combine(new[] { Client.PluginDir }.Concat(parts).ToArray());

    /// <summary>
    /// Creates any missing parent folders first and returns the path, so a call can stage a file
    /// and keep its path in one line.
    /// </summary>
    private static string Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Text is staged as UTF-8 bytes.
    /// </summary>
    private static string Write(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text));

    /// <summary>A bundle in the stand-in AssetBundle text container.</summary>
    private static byte[] Container(string name, params string[] lines)
        => Encoding.UTF8.GetBytes(string.Join("\n", new[] { AssetBundle.ContainerMagic + " 1", "name " + name }.Concat(lines)) + "\n");

    /// <summary>
    /// A renamed or missing field makes GetField return null and the call throw, so the test fails
    /// instead of passing on nothing.
    /// </summary>
    private static T Static<T>(Type type, string field)
        => (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Instance counterpart of Static, used to read the panel's private flags.
    /// </summary>
    private static T Field<T>(object target, string field)
        => (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// LocationId and SelectedLocation.Id get the same id, and the time defaults to CURR.
    /// </summary>
    private static RaidSettings Selected(string id, EDateTime time = EDateTime.CURR)
        => new RaidSettings { LocationId = id, SelectedLocation = new LocationSettings.Location { Id = id }, SelectedDateTime = time };

    /// <summary>
    /// A Title child is added before Show, so the checks can tell the inserted art apart from the
    /// screen's own UI.
    /// </summary>
    private static MatchmakerTimeHasCome ShowDeployScreen(string locationId)
    {
        var screen = new GameObject("M16_DeployScreen", typeof(RectTransform)).AddComponent<MatchmakerTimeHasCome>();
        new GameObject("Title").transform.SetParent(screen.transform, false);
        screen.Show(null!, new RaidSettings { LocationId = locationId }, null!);
        return screen;
    }

    /// <summary>A JPEG header (SOI + SOF0 with the frame size), all the stand-in decoder reads.</summary>
    private static byte[] Jpeg(int w, int h)
        => new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 0x01, 0x01, 0x11, 0x00, 0xFF, 0xD9 };

    /// <summary>A black RGB PNG.</summary>
    private static byte[] Png(int w, int h)
    {
        // Each scanline is three bytes per pixel plus one leading byte, all zero; for a width of
        // 1080 that is 3241 bytes per row. leaveOpen keeps z usable, and the using block must end
        // before z.ToArray so the compressed stream is complete.
        var z = new MemoryStream();
        using (var zlib = new ZLibStream(z, CompressionLevel.Fastest, true)) zlib.Write(new byte[(w * 3 + 1) * h]);
        var png = new MemoryStream();
        // Writes the fixed signature that every PNG file starts with.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // The IHDR body is the width and the height, each big-endian, followed by the five bytes
        // as written.
        Chunk(png, "IHDR", BigEndian(w).Concat(BigEndian(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Writes one chunk as the body length, then the type and body, then a checksum computed over
    /// the type and body only.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] body)
    {
        byte[] typed = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
        // Bitwise checksum loop: it starts from all ones, runs over each byte, and the result is
        // inverted before writing.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        s.Write(BigEndian(body.Length));
        s.Write(typed);
        // The cast to int keeps the same 32 bits, so BigEndian writes the inverted checksum
        // unchanged.
        s.Write(BigEndian((int)~crc));
    }

    /// <summary>
    /// Most significant byte first; for example 1080 gives 0, 0, 4, 56.
    /// </summary>
    private static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    /// <summary>loadscreens/arena_bowl_1.jpg for one test; the plugin's per-map lookup is started afresh.</summary>
    private sealed class StagedArt : IDisposable
    {
        /// <summary>
        /// The single art file the tests stage, loadscreens/arena_bowl_1.jpg.
        /// </summary>
        private readonly string _path = PluginFile("loadscreens", Bowl.Key + "_1.jpg");

        public StagedArt(byte[]? bytes)
        {
            // Clears any cached lookup first, so art found or missed by an earlier test is not
            // reused.
            Forget();
            if (bytes != null) Write(_path, bytes);
        }

        private void Forget()
        {
            // The path cache is keyed by map key and the sprite cache by file path, so each needs
            // its own removal.
            Static<Dictionary<string, List<string>>>(typeof(LoadingScreenArt), "_pathCache").Remove(Bowl.Key);
            Static<Dictionary<string, Sprite>>(typeof(LoadingScreenArt), "_spriteCache").Remove(_path);
        }

        public void Dispose()
        {
            Forget();
            if (File.Exists(_path)) File.Delete(_path); // a run's first case may stage none
        }
    }

    /// <summary>map-selection/region-map.png for one test; the once-per-run artwork load is started afresh.</summary>
    private sealed class RegionMap : IDisposable
    {
        /// <summary>
        /// The single artwork file the tests stage, map-selection/region-map.png.
        /// </summary>
        private readonly string _path = PluginFile("map-selection", "region-map.png");

        public RegionMap(byte[] bytes)
        {
            Forget();
            Write(_path, bytes);
        }

        private static void Forget()
        {
            // Resets the load and warning flags and drops the cached sprite and texture, so the
            // next show loads the file again and can warn again.
            foreach (string f in new[] { "_loadAttempted", "_warned" })
                typeof(SelectionMapArtwork).GetField(f, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
            foreach (string f in new[] { "_sprite", "_texture" })
                typeof(SelectionMapArtwork).GetField(f, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        }

        public void Dispose()
        {
            Forget();
            // Removes the staged file after the caches are cleared.
            File.Delete(_path);
        }
    }

    /// <summary>A location screen whose buttons sit on the native 800x800 region map.</summary>
    private static (MatchMakerSelectionLocationScreen, Image, Sprite) SelectionScreen()
    {
        // Builds Map with a native 800x800 sprite and Buttons as its child, so the Image is on the
        // parent of the buttons container handed to the screen.
        var screen = new GameObject("M16_SelectionScreen").AddComponent<MatchMakerSelectionLocationScreen>();
        var map = new GameObject("Map", typeof(RectTransform));
        map.transform.SetParent(screen.transform, false);
        var image = map.AddComponent<Image>();
        image.sprite = Sprite.Create(new Texture2D(800, 800) { name = "region_map_external" }, new Rect(0, 0, 800, 800), new Vector2(0.5f, 0.5f));
        var buttons = new GameObject("Buttons", typeof(RectTransform));
        buttons.transform.SetParent(map.transform, false);
        screen._locationButtonsContainer = buttons.transform;
        // The native sprite is returned so tests can check that the very same instance comes back.
        return (screen, image, image.sprite);
    }

    /// <summary>
    /// Returns the sprite at the given path when one loads; otherwise it creates a 4x4 sprite,
    /// registers it with ResourceStore under that path and returns that single instance.
    /// </summary>
    private static Sprite WeatherIcon(string type)
    {
        string path = "UI/WeatherIcons/" + type;
        Sprite? sprite = Resources.Load<Sprite>(path);
        if (sprite != null) return sprite;
        sprite = Sprite.Create(new Texture2D(4, 4) { name = type }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        ResourceStore.Add(path, sprite);
        return sprite;
    }

    private static LocationConditionsPanel ConditionsPanel(bool withToggles)
    {
        // Both time fields start as "--", the value the tests treat as untouched. The AM/PM
        // toggles are attached only on request, because one rule depends on their absence.
        var panel = new GameObject("M16_Conditions").AddComponent<LocationConditionsPanel>();
        TextMeshProUGUI Text(string name)
        {
            var text = new GameObject(name).AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(panel.transform, false);
            text.text = "--";
            return text;
        }
        panel._currentPhaseTime = Text("Current");
        panel._nextPhaseTime = Text("Next");
        if (withToggles)
        {
            panel._amTimeToggle = Text("AM");
            panel._pmTimeToggle = Text("PM");
        }
        panel._weatherIcon = new GameObject("Weather").AddComponent<Image>();
        panel._weatherIcon.transform.SetParent(panel.transform, false);
        // The starting icon is named StockWeather, and the tests use it to confirm the panel kept
        // its own icon.
        panel._weatherIcon.sprite = Sprite.Create(new Texture2D(4, 4) { name = "StockWeather" }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        return panel;
    }
}
