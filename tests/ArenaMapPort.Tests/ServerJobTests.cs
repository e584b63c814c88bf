/*
 * Runs each server job once against a fresh copy of the host database from ServerTestBase, calling
 * the mod's own entry points. The entry points are the load with no installation, map registration
 * from the shipped data, the locale transformers, the raid-time patch, the compatibility hook, the
 * status route and the metadata lookup. Each test then reads back what the job changed in the
 * shared tables, the image router, the log and the process-wide status snapshot, which the base
 * class resets around every test.
 */
using System.Text.Json;
using ArenaMapPort.Server;
using ArenaMapPort.Shared;
using SPTarkov.Server.Core.Helpers.InRaid;
using SPTarkov.Server.Core.Models.Enums;
using SPTarkov.Server.Core.Models.Spt.Mod;
using SPTarkov.Server.Core.Utils;
using SPTarkov.Server.Core.Utils.Cloners;
using Xunit;

namespace ArenaMapPort.Tests;

/// <summary>One test per server job S1–S8 (shared/notes/jobs.md), each through the mod's own code.</summary>
public sealed class ServerJobTests : ServerTestBase
{
    [Fact]
    public async Task S1_GateRefusesAndReturnsBeforeAnyMapWork()
    {
        // Nothing in the test setup writes an override file, so the gate reports it absent and
        // refuses; the asserts below prove that no map work ran.
        var mod = new ArenaMapPortMod(Db.Locations, Db.Locales, Db.LocationConfig, Db.BotConfig, Db.PmcConfig,
            new JsonCloner(), new JsonUtil(), Images, Logger);

        await mod.OnLoadAsync(CancellationToken.None);

        Assert.True(Logger.Has("COLOR", "Arena maps are NOT registered"));
        Assert.True(Logger.Has("INFO", "config/arena-install.json"));
        // Only the two template maps of the test database remain, and no bot cap or locale name
        // was added for any arena map.
        Assert.Equal(["factory4_day", "interchange"], Db.Locations.GetDictionary().Keys.Order());
        Assert.DoesNotContain("arena_equator", Db.BotConfig.MaxBotCap.Keys);
        Assert.DoesNotContain(ArenaMapRegistry.Equator.IdField + " Name", Db.Locales.Global["en"].Value!.Keys);
        var status = ArenaServerStatus.Snapshot();
        Assert.Equal(("not_verified", "absent"), (status.Gate.State, status.Gate.OverrideFile));
        // Every map of the registry carries the gate as its cause, not a failure of its own.
        Assert.All(status.Maps, map => Assert.Equal(("not_registered", "gate"), (map.State, map.Cause)));
    }

    [Fact]
    public async Task S2_RegistrationCopiesTheTemplateRowsAndRecordsRegistered()
    {
        var map = ArenaMapRegistry.Equator;

        // Registers straight from the shipped data beside the mod assembly, without the gate that
        // S1 covers.
        await ArenaMapRegistration.RegisterMapAsync(map, Inputs(ModDir), Logger, CancellationToken.None);

        var location = Db.Locations.GetDictionary()[map.Key];
        Assert.Equal((map.Key, map.IdField, true), (location.Base!.Id, location.Base.IdField, location.Base.DisabledForScav));
        Assert.Equal((1.5, 2.0), (Db.LocationConfig.StaticLootMultiplier[map.Key], Db.LocationConfig.LooseLootMultiplier[map.Key]));
        var template = Db.LocationConfig.ScavRaidTimeSettings.Maps["factory4_day"];
        var copy = Db.LocationConfig.ScavRaidTimeSettings.Maps[map.Key];
        // The scav raid-time settings are a clone of the template's, so editing the map's copy
        // cannot change factory4_day's.
        Assert.NotSame(template, copy);
        Assert.Equal(template.ReductionPercentWeights, copy.ReductionPercentWeights);
        Assert.Equal(12, Db.BotConfig.MaxBotCap[map.Key]);
        // Equator borrows Interchange's brains; the other maps borrow the template's.
        Assert.Same(Db.BotConfig.AssaultBrainType["interchange"], Db.BotConfig.AssaultBrainType[map.Key]);
        // Brain tables are shared by reference, not copied, hence Assert.Same.
        Assert.Same(Db.PmcConfig.PmcType["pmcBEAR"]["interchange"], Db.PmcConfig.PmcType["pmcBEAR"][map.Key]);
        // The registered map gets no loose loot: its spawnpoint count mean is 0.
        Assert.Equal(0, location.LooseLoot!.Value!.SpawnpointCount!.Mean);
        Assert.DoesNotContain(Logger.Lines, line => line.Contains("exit names differ"));
        // Registration records the map's status itself, and the status route later serves that
        // same store.
        Assert.Contains(new ArenaMapStatus(map.Key, "registered", "none"), ArenaServerStatus.Snapshot().Maps);
    }

    [Fact]
    public async Task S3_BannerIsWiredIntoTheBaseAndServedByTheImageRoute()
    {
        var map = ArenaMapRegistry.Bay5;

        await ArenaMapRegistration.RegisterMapAsync(map, Inputs(ModDir), Logger, CancellationToken.None);

        var banner = Assert.Single(Db.Locations.GetDictionary()[map.Key].Base!.Banners!);
        // The picture path is relative; the image route below maps its /files URL to the file in
        // the mod folder.
        Assert.Equal(("arena_bay5_banner", "banners/arena_bay5.png"), (banner.Id, banner.Picture!.Path));
        Assert.True(Images.TryGetImage("/files/banners/arena_bay5.png", out var file));
        Assert.Equal(Path.Combine(ModDir, "banners", "arena_bay5.png"), file);
        // 0x89 is the first byte of the PNG signature, so the route points at a real image file.
        Assert.Equal(0x89, File.ReadAllBytes(file)[0]);
    }

    [Fact]
    public void S4_LocaleTransformersAddNamesDescriptionsExitsAndBannerTexts()
    {
        // Warnings from loading the description file go to the test log, which must stay empty
        // below.
        var descriptions = ArenaMapDescriptions.Load(Path.Combine(ModDir, "locales", "map-descriptions.json"),
            message => Logger.Warning(message));
        var german = Db.Locales.Global["ge"];
        // The three transformers OnLoadAsync adds per language and map once past the gate.
        foreach (var map in ArenaMapRegistry.All)
        {
            var description = descriptions.Resolve("ge", map);
            german.AddTransformer(locale => ArenaMapRegistration.ApplyLocale(locale!, map, description));
            german.AddTransformer(locale => ArenaMapRegistration.ApplyExitLocale(locale!, map));
            german.AddTransformer(locale => ArenaMapBanners.ApplyLocale(locale, map, description));
        }

        // Reading Value is where the added transformers take effect; the asserts read their
        // combined result.
        var texts = german.Value!;

        Assert.Empty(Logger.Lines);
        var bowl = ArenaMapRegistry.Bowl;
        Assert.Equal("Arena: Bowl", texts[bowl.IdField + " Name"]);
        // No German in the shipped file: the English text of the file, not the built-in one.
        Assert.StartsWith("Bowl: the sunken field", texts[bowl.IdField + " Description"]);
        Assert.Equal(texts[bowl.IdField + " Description"], texts["arena_bowl_banner Description"]);
        // Exit names have no translation here, so each maps to itself.
        Assert.Equal("Bowl Army Gate", texts["Bowl Army Gate"]);
        // An entry that the transformers do not touch keeps its German text.
        Assert.Equal("Fabrik", texts["6500000000000000000000f1 Name"]);
    }

    [Fact]
    public void S5_FixedRaidTimeAnswersNightForPastAndDayForCurrentOnEquatorOnly()
    {
        // The helper's clock is fixed at half past midnight, which is night for any map whose time
        // comes from the clock.
        var atMidnight = new WeatherHelper(() => new DateTime(2026, 1, 1, 0, 30, 0));

        // TryInstall must succeed, and any message it reports fails the test.
        Assert.True(FixedRaidTimeWeather.TryInstall(_ => { }, message => Assert.Fail(message)));

        // Equator answers by raid time alone: current is day even at this hour, and past is night.
        Assert.False(atMidnight.IsNightTime(DateTimeEnum.CURR, "arena_equator"));
        // The map key is matched without regard to case.
        Assert.True(atMidnight.IsNightTime(DateTimeEnum.PAST, "Arena_Equator"));
        Assert.True(atMidnight.IsNightTime(DateTimeEnum.CURR, "factory4_day"));
        Assert.False(atMidnight.IsNightTime(DateTimeEnum.PAST, "arena_bay5"));
    }

    [Fact]
    public void S6_ApbsCompatIsANoOpWithoutApbs()
    {
        // With no such mod loaded, installation declines and logs at debug level.
        Assert.False(ApbsCompat.TryInstall(ArenaMapRegistry.All, Logger.Debug, Logger.Warning));
        Assert.True(Logger.Has("DEBUG", "APBS not loaded"));
    }

    [Fact]
    public async Task S7_StatusRouteAnswersSchemaOneWithMapsInRegistryOrder()
    {
        // A failed map recorded before the request shows in the reply among maps never registered.
        ArenaServerStatus.RecordMap("arena_airpit", "failed", "base_json_parse");
        var router = new ArenaMapPortStatusRouter(new JsonUtil());

        string? json = await router.HandleAsync("/arenamapport/status", null, default, CancellationToken.None);

        using var doc = JsonDocument.Parse(json!);
        Assert.Equal(1, doc.RootElement.GetProperty("schema").GetInt32());
        // The gate was never evaluated in this test, so its state is not_run.
        Assert.Equal("not_run", doc.RootElement.GetProperty("gate").GetProperty("state").GetString());
        var maps = doc.RootElement.GetProperty("maps").EnumerateArray()
            .Select(m => m.GetProperty("key").GetString() + "/" + m.GetProperty("state").GetString()).ToArray();
        // The order is the registry's, not the order in which entries were recorded.
        Assert.Equal(["arena_equator/not_registered", "arena_bay5/not_registered", "arena_airpit/failed",
            "arena_bowl/not_registered"], maps);
    }

    [Fact]
    public void S8_HostFindsTheMetadataAndItsServerRange()
    {
        // Exactly one type in the mod assembly implements IModMetadata, and that is the type the
        // host finds.
        var type = Assert.Single(typeof(ArenaMapPortMod).Assembly.GetTypes(), t => typeof(IModMetadata).IsAssignableFrom(t));
        var metadata = (IModMetadata)Activator.CreateInstance(type)!;

        Assert.Equal(("com.vallerel.ArenaMapPort", "ArenaMapPort", "0.4.0"), (metadata.ModGuid, metadata.Name, metadata.Version.ToString()));
        Assert.True(metadata.SptVersion.IsSatisfied("4.1.9"));
        Assert.False(metadata.SptVersion.IsSatisfied("4.2.0"));
        // The status snapshot reports the same version as the metadata.
        Assert.Equal("0.4.0", ArenaServerStatus.Snapshot().ServerVersion);
    }
}
