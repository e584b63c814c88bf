/*
 * Runs the plugin's startup path against a host game inside the test process and checks its
 * results. It covers five areas: how the configuration is split between the main and developer
 * files and how entries are tagged for visibility, the startup banner, the installation gate
 * (which refuses because there is no registry), the localized map notices with their scheduling,
 * and Harmony target verification. Gate timings, plugin options, skipped hooks and the notice
 * scheduler are all static and shared, so each test returns them in a finally block through
 * RestorePluginOptions, RestoreGate or SkippedHooks.ResetForTests. NoticeUi builds the UI objects
 * the notices need and swaps the scheduler for the duration of a test. Log checks take Client.Mark
 * before acting and read the lines logged after it with Client.Since or Client.Logged.
 */
using System.ComponentModel;
using System.Reflection;
using ArenaMapPort.Hosting;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using EFT.AssetsManager;
using EFT.Communications;
using EFT.UI;
using EFT.UI.Matchmaker;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace ArenaMapPort.Client.Tests;

/// <summary>
/// Jobs C1–C4 and C6: the configuration split, the startup banner, the client installation gate
/// (it refuses here: no registry), the map notices and the hook verification.
/// </summary>
[Collection("client")]
public class StartNoticeTests
{
    // ---------------------------------------------------------------- C1 configuration

    [Fact]
    public void C1_PlayerModeSplitsTuningIntoDeveloperFileAndSavesOnceAtTheEnd()
    {
        // The value is discarded; Client.Host is read only for the getter's effect of having the
        // shared host in place before the plugin and gate are used.
        _ = Client.Host;
        // Each run gets its own temporary folder, which the finally block deletes recursively
        // along with the archive written next to the main file.
        string dir = Directory.CreateTempSubdirectory("c16-cfg-").FullName;
        try
        {
            string main = Path.Combine(dir, "x.cfg");
            // The input holds a player key, one tuning key in a per-map lighting section and a
            // Logging key; the checks below expect the tuning to move to the archive and the
            // logging key to be dropped.
            File.WriteAllText(main, "[General]\nDeveloperMode = false\n\n[Lighting (arena_equator)]\nBloomThreshold = 0.75\n\n[Logging]\nVerbose = true\n");
            // With saveOnInit set to false the constructor writes nothing, so the file keeps the
            // text above until Complete saves it.
            var config = new ConfigFile(main, false);
            // As Plugin.Awake: split, bind the tuning to what Initialize returned, drop retired entries, Complete.
            ConfigFile settings = CompactConfiguration.Initialize(config);
            // The archive sits next to the main file with ".developer" before the extension, so
            // x.cfg becomes x.developer.cfg.
            Assert.Equal(Path.Combine(dir, "x.developer.cfg"), settings.ConfigFilePath);
            Assert.False(DeveloperOptions.Enabled);
            // The default of 1 is not used: the bind yields 0.75, the value carried over from the
            // main file into the returned settings.
            ConfigEntry<float> threshold = settings.Bind("Lighting (arena_equator)", "BloomThreshold", 1f);
            Assert.Equal(0.75f, threshold.Value);
            // With persist set to false the removal only counts; the single entry removed is
            // Logging/Verbose, as the saved text later confirms.
            Assert.Equal(1, RetiredConfiguration.RemoveSavedEntries(settings, persist: false));
            Assert.Contains("BloomThreshold", File.ReadAllText(main)); // nothing written before Complete
            // Complete is the one save of the main file; until this call it still holds the
            // original text.
            CompactConfiguration.Complete(config);

            string saved = File.ReadAllText(main);
            Assert.Contains("DeveloperMode = false", saved);
            // NaturalEquatorNight was not in the input but appears after Complete, so the save
            // writes the bound player entries with their defaults.
            Assert.Contains("NaturalEquatorNight = false", saved);
            Assert.DoesNotContain("BloomThreshold", saved);
            Assert.DoesNotContain("Verbose", saved);
            string archive = File.ReadAllText(settings.ConfigFilePath);
            Assert.Contains("BloomThreshold = 0.75", archive);
            // Player mode reads the tuning read-only: a changed value never reaches the archive.
            threshold.Value = 0.5f;
            Assert.Equal(archive, File.ReadAllText(settings.ConfigFilePath));
        }
        finally { RestorePluginOptions(); Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Developer mode is the opposite split: tuning stays in the main file and the values from an
    /// existing archive are folded into it.
    /// </summary>
    [Fact]
    public void C1_DeveloperModeKeepsTuningInTheMainFileAndMergesTheArchive()
    {
        _ = Client.Host;
        string dir = Directory.CreateTempSubdirectory("c16-cfg-").FullName;
        try
        {
            string main = Path.Combine(dir, "x.cfg");
            File.WriteAllText(main, "[General]\nDeveloperMode = true\n\n[Lighting (arena_equator)]\nBloomIntensity = 2\n\n[Logging]\nVerbose = true\n");
            // The archive holds a tuning value that the main file lacks, so the merge has
            // something to bring in.
            File.WriteAllText(Path.Combine(dir, "x.developer.cfg"), "[Lighting (arena_equator)]\nBloomThreshold = 0.75\n");
            var config = new ConfigFile(main, false);
            ConfigFile settings = CompactConfiguration.Initialize(config);
            // In developer mode Initialize returns the same file it was given instead of a
            // separate archive.
            Assert.Same(config, settings);
            Assert.True(DeveloperOptions.Enabled);
            Assert.Equal(0.75f, settings.Bind("Lighting (arena_equator)", "BloomThreshold", 1f).Value);
            Assert.Equal(1, RetiredConfiguration.RemoveSavedEntries(settings, persist: false));
            CompactConfiguration.Complete(config);

            string saved = File.ReadAllText(main);
            Assert.Contains("BloomThreshold = 0.75", saved);
            Assert.Contains("BloomIntensity = 2", saved);
            Assert.DoesNotContain("Verbose", saved);
            // After Complete in developer mode, each change to a value is written at once.
            Assert.True(config.SaveOnConfigSet);
        }
        finally { RestorePluginOptions(); Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Checks the Browsable tag that Apply sets on each entry: released keys stay visible, while
    /// legacy and unreleased map sections are hidden in both modes.
    /// </summary>
    [Fact]
    public void C1_VisibilityShowsOnlyThePublicKeysToPlayersAndHidesLegacyAndUnreleasedSections()
    {
        _ = Client.Host;
        string dir = Directory.CreateTempSubdirectory("c16-cfg-").FullName;
        try
        {
            // SaveOnConfigSet is off so that the binds below never write the file.
            var config = new ConfigFile(Path.Combine(dir, "v.cfg"), false) { SaveOnConfigSet = false };
            // (section, key, shown to players, shown to developers)
            var table = new (string Section, string Key, bool Player, bool Developer)[]
            {
                ("General", "DeveloperMode", true, true),
                ("General", "ArenaInstallPath", true, true),
                ("General", "ShowMapNotices", true, true),
                ("Appearance", "NaturalEquatorNight", true, true),
                ("Lighting (arena_bay5)", "BloomThreshold", false, true),
                ("Lighting (arena_airpit2)", "BloomThreshold", false, false),   // catalog map, not released
                ("Lighting (arena_equator)", "BloomThreshold", false, false),   // legacy: now per Equator profile
                ("Bots (arena_equator)", "SainLocation", false, false),         // legacy definition
            };
            // Every entry is bound with a plain description that carries no tags, so any tag found
            // later comes from Apply.
            foreach (var row in table) config.Bind(row.Section, row.Key, "", "d");
            // This entry already carries a hidden tag, which shows how Apply treats entries that
            // are tagged beforehand.
            var tagged = config.Bind("General", "Hidden", "", new ConfigDescription("d", null, BrowsableAttribute.No));
            // The order player, developer, player checks that a second pass resets the tags and
            // that tags do not pile up across passes.
            foreach (bool developer in new[] { false, true, false })
            {
                MapConfigVisibility.Apply(config, developer);
                foreach (var row in table)
                {
                    object[] tags = config[row.Section, row.Key].Description.Tags;
                    // Exactly one tag after each pass means Apply replaces its tag rather than
                    // adding another.
                    Assert.Single(tags); // one tag, however many passes
                    Assert.True((developer ? row.Developer : row.Player) == ((BrowsableAttribute)tags[0]).Browsable, row + " developer=" + developer);
                }
                // The pre-tagged entry holds exactly two No tags after every pass: its own and one
                // from Apply, never more.
                Assert.Equal(new object[] { BrowsableAttribute.No, BrowsableAttribute.No }, tagged.Description.Tags);
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Restores the process-wide option bindings that Initialize moved onto a temporary file;
    /// without this, later tests would read a file that has been deleted.
    /// </summary>
    private static void RestorePluginOptions()
    {
        // Initialize binds these process-wide options to the file it was given; give them back.
        DeveloperOptions.Install(Plugin.Instance.Config);
        PlayerOptions.Install(Plugin.Instance.Config);
    }

    // ---------------------------------------------------------------- C2 startup banner

    [Fact]
    public void C2_StartupBannerNamesPluginDirGateAndFoundOrMissingMapFiles()
    {
        _ = Client.Host;
        // Mark 0 reads every Debug line since startup, when the banner first ran with no Arena
        // found.
        Assert.Contains(Client.Since(0, LogLevel.Debug), l => l == "plugin dir: " + Client.PluginDir + "; Arena: not found");
        string bundles = Path.Combine(Client.PluginDir, "bundles");
        string present = Path.Combine(bundles, ArenaMapRegistry.Equator.PresetBundleFileName);
        // Records whether the bundles folder already existed, so that cleanup removes only what
        // this test created.
        bool created = !Directory.Exists(bundles);
        Directory.CreateDirectory(bundles);
        File.WriteAllText(present, "banner test");
        try
        {
            int mark = Client.Mark;
            // Calls the private banner method by reflection to log it again now that one map file
            // exists; if the method is renamed, the null-forgiving lookup fails here.
            typeof(Plugin).GetMethod("LogStartupBanner", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Plugin.Instance, null);
            Assert.True(Client.Logged(mark, "found: " + present, LogLevel.Debug));
            string scenes = Path.Combine(bundles, ArenaMapRegistry.Equator.ScenesBundleFileName);
            // The scenes bundle was not created, so it must be reported as missing at Warning
            // level while the preset file is not.
            Assert.Contains(Client.Since(mark, LogLevel.Warning), l => l == "Required map file is missing: " + scenes + ". Reinstall the complete ArenaMapPort package.");
            Assert.DoesNotContain(Client.Since(mark, LogLevel.Warning), l => l.Contains(present));
            // Four files per released map: preset, scenes and navmesh bundles and the shader sidecar.
            Assert.Equal(4 * ArenaMapRegistry.All.Count, Client.Since(mark).Count(l => l.StartsWith("found: ") || l.StartsWith("Required map file is missing: ")));
        }
        finally
        {
            File.Delete(present);
            // The folder is removed only when this test created it, which leaves an existing
            // install untouched.
            if (created) Directory.Delete(bundles);
        }
    }

    // ---------------------------------------------------------------- C3 installation gate

    [Fact]
    public void C3_GateRefusesWithoutRegistryWithItsHintLines()
    {
        _ = Client.Host;
        // Resets the gate first so that it holds the registry-based startup result and not an
        // override from an earlier test.
        RestoreGate();
        string[] start = Client.Since(0, LogLevel.Info).ToArray();
        // The host has no Windows registry, so detection fails with RegistryUnavailable and logs
        // this line at Info level.
        Assert.Contains("[Arena] Escape from Tarkov: Arena not found: The Windows registry cannot be read on this system, so the installation cannot be located automatically.", start);
        Assert.Contains(ArenaInstallationGate.HintLine(), start);
        Assert.Equal(GateState.NotVerified, ArenaInstallationGate.State);
        Assert.Equal(ArenaInstallCause.RegistryUnavailable, ArenaInstallationGate.Result!.Cause);
        Assert.False(ArenaInstallationGate.EnsureVerified());
        // While the gate refuses, the summary reports that no maps are available, whatever map
        // names it is given.
        Assert.Equal("Maps: none available. Arena: not found.", ArenaInstallationGate.MapsSummary(new[] { "Equator" }));
        Assert.StartsWith("[Bundles] 'x' not served: Escape from Tarkov: Arena not found (The Windows registry", ArenaInstallationGate.NotServedMessage("x"));
    }

    /// <summary>
    /// Each row gives a folder layout, the expected ArenaInstallCause name and the NoticeWhy the
    /// notice should name; the names are parsed inside the test.
    /// </summary>
    public static TheoryData<string, string, string> OverrideCases => new()
    {
        // folder layout, the gate's cause, the why the notice names
        { "missing", nameof(ArenaInstallCause.FolderMissing), nameof(NoticeWhy.FolderMissing) },
        { "empty", nameof(ArenaInstallCause.NotArenaFolder), nameof(NoticeWhy.MissingExecutable) },
        { "exe", nameof(ArenaInstallCause.ManifestMissing), nameof(NoticeWhy.MissingManifest) },
        { "exe+junk manifest", nameof(ArenaInstallCause.ManifestInvalid), nameof(NoticeWhy.MissingManifest) },
    };

    [Theory]
    [MemberData(nameof(OverrideCases))]
    public void C3_OverridePathThatIsNoInstallationRefusesWithItsCause(string layout, string cause, string why)
    {
        _ = Client.Host;
        string dir = Directory.CreateTempSubdirectory("c16-gate-").FullName;
        try
        {
            string arena = Path.Combine(dir, "Arena");
            // The layout string decides the files: "missing" creates no folder, a layout starting
            // with "exe" writes the executable, and one ending in "manifest" also writes a junk
            // ConsistencyInfo; "exe+junk manifest" does all three.
            if (layout != "missing") Directory.CreateDirectory(arena);
            if (layout.StartsWith("exe")) File.WriteAllText(Path.Combine(arena, "EscapeFromTarkovArena.exe"), "not a game");
            if (layout.EndsWith("manifest")) File.WriteAllText(Path.Combine(arena, "ConsistencyInfo"), "junk");
            var config = new ConfigFile(Path.Combine(dir, "g.cfg"), false);
            // A non-empty ArenaInstallPath makes the gate check this folder as an override instead
            // of reading the registry.
            config.Bind("General", "ArenaInstallPath", "").Value = arena;

            int mark = Client.Mark;
            ArenaInstallationGate.Initialize(config);

            Assert.Equal(GateState.NotVerified, ArenaInstallationGate.State);
            ArenaInstallationResult result = ArenaInstallationGate.Result!;
            Assert.Equal(Enum.Parse<ArenaInstallCause>(cause), result.Cause);
            Assert.Equal(ArenaInstallation.SourceOverride, result.Source);
            Assert.True(Client.Logged(mark, "[Arena] Escape from Tarkov: Arena not found: " + result.Reason, LogLevel.Info));
            Assert.True(Client.Logged(mark, ArenaInstallationGate.HintLine(), LogLevel.Info));
            Assert.False(ArenaInstallationGate.EnsureVerified());
            // The menu notice names the override and the cause.
            MapNoticePlan plan = MapNoticeSelector.SelectMenu(MapNoticeInputs.Build(GateSnapshot.Read(), null, null, null, ProbeView.NotAsked, null, "0.4.0", true))!;
            Assert.Equal(NoticeId.ClientLocationOverride, plan.Id);
            Assert.Equal(Enum.Parse<NoticeWhy>(why), plan.Why);
            Assert.Equal(ReminderGroup.ClientUnusable, plan.Reminder);
        }
        finally { RestoreGate(); Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Uses a detector that blocks, so the background check outlasts both waits and its outcome
    /// only arrives later on the main thread.
    /// </summary>
    [Fact]
    public void C3_CheckSlowerThanTheWaitIsReportedLaterThroughLateUpdate()
    {
        _ = Client.Host;
        using var release = new ManualResetEventSlim(false);
        try
        {
            // Short waits keep the test fast; RestoreGate sets them back to 3 and 30 seconds.
            ArenaInstallationGate.StartupWait = TimeSpan.FromMilliseconds(200);
            ArenaInstallationGate.BundleWait = TimeSpan.FromMilliseconds(200);
            int mark = Client.Mark;
            // The detector blocks on the event for up to 30 seconds and then runs the real
            // detection, which keeps the check running past StartupWait.
            ArenaInstallationGate.Initialize(Plugin.Instance.Config, path => { release.Wait(TimeSpan.FromSeconds(30)); return ArenaInstallation.Detect(path); });

            Assert.True(Client.Logged(mark, "[Arena] still checking the Arena installation in the background", LogLevel.Info));
            Assert.Equal(GateState.Running, ArenaInstallationGate.State);
            Assert.Equal("Maps: available once Arena is verified (Equator). Arena: still being checked.", ArenaInstallationGate.MapsSummary(new[] { "Equator" }));
            // A maps request waits once, then the run counts as timed out and nothing is served.
            Assert.False(ArenaInstallationGate.EnsureVerified());
            Assert.Equal(GateState.TimedOut, ArenaInstallationGate.State);
            Assert.Contains("did not finish in time", ArenaInstallationGate.Reason);
            // Running frames while the detector is still blocked must not log an outcome yet.
            HostGame.RunFor(0.2f);
            Assert.False(Client.Logged(mark, "[Arena] Escape from Tarkov: Arena not found"));

            release.Set();
            // After release the background detection finishes, and WaitForResult returns true well
            // within its 10 seconds.
            Assert.True(ArenaInstallationGate.WaitForResult(TimeSpan.FromSeconds(10)));
            HostGame.RunFor(0.1f); // Plugin.LateUpdate -> PollOutcome
            Assert.False(ArenaInstallationGate.OutcomePending);
            // The late outcome is logged exactly once, after LateUpdate picked it up; the state
            // then moves from TimedOut to NotVerified.
            Assert.Single(Client.Since(mark, LogLevel.Info), l => l.StartsWith("[Arena] Escape from Tarkov: Arena not found: The Windows registry"));
            Assert.Equal(GateState.NotVerified, ArenaInstallationGate.State);
        }
        finally { release.Set(); RestoreGate(); }
    }

    /// <summary>
    /// Returns the gate to its startup waits and its registry-based outcome, re-initializing it
    /// from the plugin's configuration only when needed.
    /// </summary>
    private static void RestoreGate()
    {
        ArenaInstallationGate.StartupWait = TimeSpan.FromSeconds(3);
        ArenaInstallationGate.BundleWait = TimeSpan.FromSeconds(30);
        // Skips the re-run when the gate already holds the startup result, NotVerified with no
        // source; an override or timed-out run fails this check and is replaced.
        if (ArenaInstallationGate.State == GateState.NotVerified && ArenaInstallationGate.Result!.Source == ArenaInstallation.SourceNone) return;
        ArenaInstallationGate.Initialize(Plugin.Instance.Config);
    }

    // ---------------------------------------------------------------- C4 notices

    [Fact]
    public void C4_EveryNoticeHasItsTextInEnglishAndGerman()
    {
        // Distinct removes enum names that share a value, so each template is checked once.
        foreach (NoticeId id in Enum.GetValues<NoticeId>().Distinct())
        {
            IReadOnlyList<string> english = MapNoticeText.TemplateLines(id, "en"), german = MapNoticeText.TemplateLines(id, "de");
            Assert.NotEmpty(english);
            Assert.NotEmpty(german);
            // Requiring different texts catches a German table that simply copies the English one.
            Assert.NotEqual(english, german);
            foreach (NoticeLead lead in new[] { NoticeLead.Menu, NoticeLead.Attempt })
                foreach (string language in new[] { "en", "de" })
                {
                    // The plan fills in Why, Action and Reminder, so every template receives
                    // filled parts and a placeholder that was left out shows up in the text.
                    var plan = new MapNoticePlan(id) { Lead = lead, Why = NoticeWhy.FolderMissing, Action = NoticeAction.CheckFailed, Reminder = ReminderGroup.ArenaNotFound };
                    MapNoticeMessage message = MapNoticeText.Compose(plan, language); // a missing text throws here
                    Assert.False(string.IsNullOrWhiteSpace(message.Text), id + " " + language);
                    // Sequences of a brace followed by a quote are removed first; any brace that
                    // remains counts as a placeholder left unfilled.
                    Assert.DoesNotContain("{", message.Text.Replace("{\"", ""));
                }
        }
    }

    [Fact]
    public void C4_EveryWhyActionAndReminderHasItsTextInBothLanguages()
    {
        IReadOnlyDictionary<string, string> english = MapNoticeText.SubTemplates("en"), german = MapNoticeText.SubTemplates("de");
        // The expected keys are derived from the enums, leaving out None; for example,
        // ReminderGroup.ArenaNotFound needs "short:ArenaNotFound" and "fix:ArenaNotFound", and
        // each lead needs a key too.
        var expected = Enum.GetValues<NoticeWhy>().Where(w => w != NoticeWhy.None).Select(w => "why:" + w)
            .Concat(Enum.GetValues<NoticeAction>().Where(a => a != NoticeAction.None).Select(a => "action:" + a))
            .Concat(Enum.GetValues<ReminderGroup>().Where(g => g != ReminderGroup.None).SelectMany(g => new[] { "short:" + g, "fix:" + g }))
            .Concat(new[] { "lead:Menu", "lead:Attempt" }).Distinct();
        foreach (string key in expected)
        {
            Assert.True(english.ContainsKey(key), "no English text for " + key);
            Assert.True(german.ContainsKey(key), "no German text for " + key);
            Assert.NotEqual(english[key], german[key]);
        }
        // Both "ge" and "de-DE" map to German, while an unknown language such as "fr" falls back
        // to English.
        Assert.Equal("de", MapNoticeText.LanguageFor("ge"));
        Assert.Equal("de", MapNoticeText.LanguageFor("de-DE"));
        Assert.Equal("en", MapNoticeText.LanguageFor("fr"));
    }

    [Fact]
    public void C4_MenuModalNamesTheGateCauseAfterTheFirstMenuShowThenTheSelectionReminder()
    {
        _ = Client.Host;
        // A fresh scheduler makes this the first menu show the notices have seen.
        using var ui = new NoticeUi();
        int mark = Client.Mark;
        Client.Host.ShowMenu();
        // The menu notice is not immediate, so three seconds of game time pass before the window
        // is checked.
        HostGame.RunFor(3f);

        Assert.True(ui.Window.gameObject.activeSelf, "no menu modal");
        Assert.Equal("ArenaMapPort", ui.Window.Caption);
        string text = ui.Window._message.text;
        Assert.StartsWith("The Arena maps are not available: ArenaMapPort could not read the Windows registry", text);
        // The text closes with the plugin version and a reference code that the log line repeats.
        Assert.EndsWith("ArenaMapPort 0.4.0 - ref REGISTRY", text);
        Assert.True(Client.Logged(mark, "[Notice] showing 'ClientRegistryUnreadable' (modal) ref=REGISTRY", LogLevel.Info));

        // Pressing OK runs the window's accept action, and the scheduler logs the notice as seen.
        ui.Accept();
        HostGame.RunFor(0.2f);
        Assert.True(Client.Logged(mark, "[Notice] 'ClientRegistryUnreadable' seen (accepted)"));
        // Another menu show does not bring T1 back.
        Client.Host.ShowMenu();
        HostGame.RunFor(3f);
        Assert.False(ui.Window.gameObject.activeSelf);

        // The selection screen gets the reminder toast of the menu notice's group, once.
        string reminder = MapNoticeText.ComposeReminder(ReminderGroup.ArenaNotFound, "en").Text;
        var selection = new GameObject("c16 selection").AddComponent<MatchMakerSelectionLocationScreen>();
        try
        {
            // Entering the selection screen twice and going back to the menu each time checks that
            // the reminder toast is shown only once.
            for (int i = 0; i < 2; i++)
            {
                selection.ShowInternal(new RaidSettings());
                ui.Screens.CurrentScreenType = EEftScreenType.LocationSelection;
                HostGame.RunFor(0.5f);
                ui.Screens.CurrentScreenType = EEftScreenType.Menu;
                HostGame.RunFor(0.2f);
            }
            // Filtering the shown toasts by a phrase from the reminder isolates it; exactly one
            // matching toast must be present.
            Assert.Equal(new[] { reminder }, NotificationManager.Shown.Where(t => t.Contains("Arena was not found")).ToArray());
            Assert.StartsWith("ArenaMapPort: the Arena maps are not available (Arena was not found on this PC).", reminder);
        }
        finally { UnityEngine.Object.Destroy(selection.gameObject); }
    }

    [Fact]
    public void C4_ShowMapNoticesOffSilencesTheMenuNoticeButNotTheAttemptFailureModal()
    {
        _ = Client.Host;
        // The test stops here when the option is not bound, before it changes anything.
        Assert.True(Plugin.Instance.Config.TryGetEntry<bool>("General", "ShowMapNotices", out var show));
        using var ui = new NoticeUi();
        var deploy = new GameObject("c16 deploy").AddComponent<MatchmakerTimeHasCome>();
        try
        {
            // Notices are turned off before the menu shows, so the menu notice is suppressed and a
            // log line gives the reason.
            show.Value = false;
            int mark = Client.Mark;
            Client.Host.ShowMenu();
            HostGame.RunFor(3f);
            Assert.False(ui.Window.gameObject.activeSelf);
            Assert.True(Client.Logged(mark, "'ClientRegistryUnreadable' not shown: General/ShowMapNotices is off"));

            // A raid start on a ported map: the deploy screen, the bundle request (refused by the
            // gate), then back to the menu without a raid.
            ui.Screens.CurrentScreenType = EEftScreenType.MatchmakerTimeHasCome;
            deploy.Show(null, new RaidSettings { LocationId = ArenaMapRegistry.Equator.Key }, null);
            // The gate refuses the preset bundle, yet the request task completes without a fault;
            // the loop gives it at most 30 frames.
            Task<AssetBundle> request = new BundlesManager().LoadBundleAsync(ArenaMapRegistry.Equator.PresetBundleKey, false);
            for (int i = 0; i < 30 && !request.IsCompleted; i++) HostGame.RunFor(HostGame.Frame);
            Assert.True(request.IsCompletedSuccessfully);
            // Going back to the menu without a raid is what records the attempt as failed.
            Client.Host.App.ComebackToMainMenu();
            Assert.True(Client.Logged(mark, "[Notice] attempt: map=arena_equator failed records=1"));
            HostGame.RunFor(0.5f);
            // The attempt modal is held back until the next menu show, so it is not visible yet.
            Assert.False(ui.Window.gameObject.activeSelf); // waits for the menu
            Client.Host.ShowMenu();
            HostGame.RunFor(3f);

            // The attempt failure is shown even though ShowMapNotices is off.
            Assert.True(ui.Window.gameObject.activeSelf, "no attempt modal");
            string text = ui.Window._message.text;
            Assert.StartsWith("Equator could not be loaded: ArenaMapPort could not read the Windows registry", text);
            Assert.EndsWith("ref REGISTRY", text);
        }
        finally { show.Value = true; UnityEngine.Object.Destroy(deploy.gameObject); }
    }

    [Fact]
    public void C4_CheckPendingToastWhileTheCheckRunsThenTheModalForItsOutcome()
    {
        _ = Client.Host;
        using var release = new ManualResetEventSlim(false);
        using var ui = new NoticeUi();
        try
        {
            // A short StartupWait pushes the check into the background almost at once, so the
            // notices see a check that is still pending.
            ArenaInstallationGate.StartupWait = TimeSpan.FromMilliseconds(100);
            ArenaInstallationGate.Initialize(Plugin.Instance.Config, path => { release.Wait(TimeSpan.FromSeconds(60)); return ArenaInstallation.Detect(path); });
            int mark = Client.Mark;
            Client.Host.ShowMenu();
            // For the first 8 seconds in the menu no toast appears; by 11 seconds the pending
            // toast has been shown.
            HostGame.RunFor(8f);
            Assert.Empty(NotificationManager.Shown);
            HostGame.RunFor(3f);
            // The expected toast is composed the same way, from the pending plan for version
            // 0.4.0.
            string pending = MapNoticeText.Compose(MapNoticeSelector.SelectPending("0.4.0"), "en").Text;
            Assert.Equal(new[] { pending }, NotificationManager.Shown);
            Assert.False(ui.Window.gameObject.activeSelf);

            release.Set();
            Assert.True(ArenaInstallationGate.WaitForResult(TimeSpan.FromSeconds(10)));
            HostGame.RunFor(0.5f);
            Assert.True(ui.Window.gameObject.activeSelf);
            Assert.EndsWith("ref REGISTRY", ui.Window._message.text);
            // The outcome modal adds no toast, so the pending toast is still the only one.
            Assert.Single(NotificationManager.Shown);
        }
        finally { release.Set(); RestoreGate(); }
    }

    // ---------------------------------------------------------------- C6 hook verification

    [Fact]
    public void C6_MissingPatchTargetIsLoggedAndAMapCriticalOneRaisesClientHookMissing()
    {
        _ = Client.Host;
        // At the start no map-critical hook has been skipped, since the host game provides those
        // targets.
        Assert.Empty(SkippedHooks.MapCritical()); // the stand-in game has every map-critical target
        int mark = Client.Mark;
        try
        {
            // Lookups as a resignatured game build would answer them (the stand-in has other signatures).
            MethodInfo bundles = AccessTools.Method(typeof(BundlesManager), "LoadBundleAsync", new[] { typeof(string) });
            MethodInfo player = AccessTools.Method(typeof(Player), "Init", new[] { typeof(int) });
            Assert.False(HarmonyPatches.Verify(bundles, typeof(BundlesManager), "LoadBundleAsync"));
            Assert.False(HarmonyPatches.Verify(player, typeof(Player), "Init"));
            // A target that resolves passes and is not recorded as skipped.
            Assert.True(HarmonyPatches.Verify(AccessTools.Method(typeof(BotsController), "Init"), typeof(BotsController), "Init"));

            Assert.True(Client.Logged(mark, "[Harmony] target not found: EFT.AssetsManager.BundlesManager.LoadBundleAsync — this hook is DISABLED", LogLevel.Error));
            Assert.True(Client.Logged(mark, "[Harmony] target not found: EFT.Player.Init", LogLevel.Error));
            Assert.Contains("BundlesManager.LoadBundleAsync", SkippedHooks.Targets());
            Assert.Contains("Player.Init", SkippedHooks.Targets());
            // Both misses are recorded, but only the bundle loader counts as map-critical;
            // Player.Init is logged only.
            Assert.Equal(new[] { "BundlesManager.LoadBundleAsync" }, SkippedHooks.MapCritical());

            // The refusing gate outranks it; behind a verified gate the skipped hook is the notice.
            MapNoticePlan refused = MapNoticeSelector.SelectMenu(MapNoticeInputs.Build(GateSnapshot.Read(), null, null, null, ProbeView.NotAsked, SkippedHooks.MapCritical(), "0.4.0", true))!;
            Assert.Equal(NoticeId.ClientRegistryUnreadable, refused.Id);
            // A gate snapshot built by hand as verified through the registry, so the hook notice
            // is free to win.
            var verified = new GateSnapshot(GateState.Verified, ArenaInstallCause.None, ArenaInstallation.SourceRegistry, null, null, 0, null, null);
            MapNoticePlan plan = MapNoticeSelector.SelectMenu(MapNoticeInputs.Build(verified, null, null, null, ProbeView.NotAsked, SkippedHooks.MapCritical(), "0.4.0", true))!;
            Assert.Equal(NoticeId.ClientHookMissing, plan.Id);
            Assert.Equal(ReminderGroup.ClientBuild, plan.Reminder);
            Assert.Contains("(part BundlesManager.LoadBundleAsync could not be attached)", MapNoticeText.Compose(plan, "en").Text);
            Assert.Contains("BundlesManager.LoadBundleAsync", MapNoticeText.Compose(plan, "de").Text);
            // A non-critical skip alone says nothing.
            Assert.Null(MapNoticeSelector.SelectMenu(MapNoticeInputs.Build(verified, null, null, null, ProbeView.NotAsked, Array.Empty<string>(), "0.4.0", true)));
        }
        finally { SkippedHooks.ResetForTests(); }
    }

    /// <summary>
    /// The game UI the notices present through (the host makes none): the screen manager, the
    /// item UI context with its message windows, the preloader UI and the notification manager.
    /// Swaps a fresh scheduler into MapNotices so that each test sees its own first menu show.
    /// </summary>
    private sealed class NoticeUi : IDisposable
    {
        /// <summary>
        /// The private static scheduler field of MapNotices, found by reflection; a rename fails
        /// when the class is first used.
        /// </summary>
        private static readonly FieldInfo SchedulerField = typeof(MapNotices).GetField("_scheduler", BindingFlags.NonPublic | BindingFlags.Static)!;
        /// <summary>
        /// The scheduler that was in place before, which Dispose puts back.
        /// </summary>
        private readonly object _previousScheduler;
        private readonly GameObject _root = new GameObject("c16 notice ui");
        internal readonly EftScreenManager Screens = new EftScreenManager();
        /// <summary>
        /// The window the notices present through; its active state shows whether a modal is open.
        /// </summary>
        internal readonly MessageWindow Window;

        internal NoticeUi()
        {
            // Installs these UI pieces as the game's current instances, because the host creates
            // none.
            EftScreenManager._instance = Screens;
            ItemUiContext context = _root.AddComponent<ItemUiContext>();
            Window = NewWindow("message window");
            context._messageWindow = Window;
            context._scrolledMessageWindow = NewWindow("scrolled message window");
            ItemUiContext.Instance = context;
            _root.AddComponent<PreloaderUI>();
            Singleton<NotificationManager>.Create(new NotificationManager());
            // The list of shown toasts is static and is cleared so that toasts from earlier tests
            // are not counted.
            NotificationManager.Shown.Clear();

            _previousScheduler = SchedulerField.GetValue(null)!;
            // NoticeEnvironment is a private nested type; passing true to Activator.CreateInstance
            // allows its non-public constructor.
            Type environment = typeof(MapNotices).GetNestedType("NoticeEnvironment", BindingFlags.NonPublic)!;
            // The new scheduler shares the failure records of the default bundle key resolver,
            // which the attempt notice reads.
            SchedulerField.SetValue(null, new MapNoticeScheduler((INoticeEnvironment)Activator.CreateInstance(environment, true)!,
                BundleKeyResolver.Default.Failures));
        }

        private MessageWindow NewWindow(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            MessageWindow window = go.AddComponent<MessageWindow>();
            // The message text lives on the window's own object; the window starts inactive, so
            // being active means a notice opened it.
            window._message = go.AddComponent<TextMeshProUGUI>();
            go.SetActive(false);
            return window;
        }

        /// <summary>The player presses OK.</summary>
        internal void Accept()
        {
            // Runs the accept action if the notice set one, then hides the window the way the
            // game's OK button would.
            Window.AcceptAction?.Invoke();
            Window.gameObject.SetActive(false);
        }

        public void Dispose()
        {
            // Restores the previous scheduler first, then clears the global UI instances this
            // class installed.
            SchedulerField.SetValue(null, _previousScheduler);
            EftScreenManager._instance = null;
            ItemUiContext.Instance = null;
            Singleton<NotificationManager>.Release(Singleton<NotificationManager>.Instance);
            UnityEngine.Object.Destroy(_root);
            // Unity destroys objects at the end of the frame, so one frame runs before the next
            // test builds its own UI.
            HostGame.RunFor(HostGame.Frame);
        }
    }
}
