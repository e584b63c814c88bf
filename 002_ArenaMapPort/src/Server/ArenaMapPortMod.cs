/*
 * Runs at server load: it checks the installation gate and stops early if the gate refuses, then
 * builds one shared set of registration inputs from the server's tables and configs and registers
 * each map in the registry with them. It then adds locale transformers for each map to every
 * global locale, and finally installs the fixed-raid-time weather patch and the compatibility
 * hook. If building the inputs fails, every map is recorded as failed in the status store. If
 * locale setup fails, only a warning is logged. Neither failure stops the later steps, but
 * cancellation is allowed to propagate.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Models.Spt.Tables;
using SPTarkov.Server.Core.Routers;
using SPTarkov.Server.Core.Utils;
using SPTarkov.Server.Core.Utils.Cloners;
using SPTarkov.Common.Models.Logging;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Server;

/// <summary>Server-side registration: gate, locales, images, location conversion, static loot.</summary>
[Injectable(InjectionType.Scoped, TypePriority = 190000)]
public class ArenaMapPortMod : IOnLoad
{
    private readonly LocationTable _locationTable;
    private readonly LocaleTable _localeTable;
    private readonly LocationConfig _locationConfig;
    private readonly BotConfig _botConfig;
    private readonly PmcConfig _pmcConfig;
    private readonly ICloner _cloner;
    private readonly JsonUtil _jsonUtil;
    private readonly ImageRouter _imageRouter;
    private readonly ISptLogger<ArenaMapPortMod> _logger;

    public ArenaMapPortMod(LocationTable locationTable, LocaleTable localeTable, LocationConfig locationConfig, BotConfig botConfig, PmcConfig pmcConfig, ICloner cloner, JsonUtil jsonUtil, ImageRouter imageRouter, ISptLogger<ArenaMapPortMod> logger)
    {
        _locationTable = locationTable;
        _localeTable = localeTable;
        _locationConfig = locationConfig;
        _botConfig = botConfig;
        _pmcConfig = pmcConfig;
        _cloner = cloner;
        _jsonUtil = jsonUtil;
        _imageRouter = imageRouter;
        _logger = logger;
    }

    public async Task OnLoadAsync(CancellationToken cancellationToken)
    {
        // Checks for cancellation before anything else, so a cancelled load touches no tables.
        cancellationToken.ThrowIfCancellationRequested();
        // The mod directory is the folder holding this assembly; the gate check, the locale file
        // and the registration inputs all resolve their paths from it.
        var modDir = Path.GetDirectoryName(typeof(ArenaMapPortMod).Assembly.Location)!;
        // A refusing gate returns here, before any map registration, locale change or patch
        // install.
        if (!ArenaInstallationGate.Evaluate(modDir,
                message => _logger.Info(message),
                message => _logger.Warning(message),
                message => _logger.Error(message),
                null,
                message => _logger.LogWithColor(message, Spectre.Console.Color.Red)))
            return;

        // Stays null if building the inputs throws, and a null value skips the registration loop
        // below.
        MapRegistrationInputs? inputs = null;
        try
        {
            // Hands registration plain config values plus delegates for loading location bases,
            // cloning scav raid time settings and adding image routes.
            inputs = new MapRegistrationInputs
            {
                ModDir = modDir,
                LoadBase = (path, token) => _jsonUtil.DeserializeFromFileAsync<SPTarkov.Server.Core.Models.Eft.Common.LocationBase>(path, token),
                LocationTable = _locationTable,
                StaticLootMultiplier = _locationConfig.StaticLootMultiplier,
                LooseLootMultiplier = _locationConfig.LooseLootMultiplier,
                ScavRaidTimeMaps = _locationConfig.ScavRaidTimeSettings.Maps,
                CloneScavRaidTime = settings => _cloner.Clone(settings)!,
                MaxBotCap = _botConfig.MaxBotCap,
                AssaultBrainType = _botConfig.AssaultBrainType,
                PlayerScavBrainType = _botConfig.PlayerScavBrainType,
                PmcType = _pmcConfig.PmcType,
                AddImageRoute = (key, file) => _imageRouter.AddRoute(key, file),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without inputs no map can register, so each registry map is recorded as failed with
            // cause registration.
            foreach (var def in ArenaMapRegistry.All)
            {
                _logger.Error("[ArenaMapPort] " + def.Key + " registration failed: " + ex.Message);
                ArenaServerStatus.RecordMap(def.Key, "failed", "registration");
            }
        }
        // Maps register in registry order, and each registration is awaited before the next one
        // starts.
        if (inputs is not null)
            foreach (var def in ArenaMapRegistry.All)
                await ArenaMapRegistration.RegisterMapAsync(def, inputs, _logger, cancellationToken);

        try
        {
            var descriptions = ArenaMapDescriptions.Load(
                Path.Combine(modDir, "locales", "map-descriptions.json"),
                message => _logger.Warning("[ArenaMapPort] " + message));
            // For each global locale and each map, three transformers are added to that locale's
            // lazy entry, instead of editing locale text directly.
            foreach (var (key, lazy) in _localeTable.Global)
            {
                foreach (var map in ArenaMapRegistry.All)
                {
                    // Resolved once per locale key and map, then captured by the two transformers
                    // that take a description.
                    var description = descriptions.Resolve(key, map);
                    lazy.AddTransformer(locale => ArenaMapRegistration.ApplyLocale(locale, map, description));
                    lazy.AddTransformer(locale => ArenaMapRegistration.ApplyExitLocale(locale, map));
                    lazy.AddTransformer(locale => ArenaMapBanners.ApplyLocale(locale, map, description));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A locale failure only warns; the patches below still install.
            _logger.Warning("[ArenaMapPort] location locale registration failed: " + ex.Message);
        }

        // Runs even when registration or locale setup failed. Success messages go to the debug
        // log, while the patch's own catch reports failures as warnings.
        FixedRaidTimeWeather.TryInstall(message => _logger.Debug("[ArenaMapPort] " + message),
            message => _logger.Warning("[ArenaMapPort] " + message));
        ApbsCompat.TryInstall(ArenaMapRegistry.All, message => _logger.Debug("[ArenaMapPort] " + message),
            message => _logger.Warning("[ArenaMapPort] " + message));
    }
}
