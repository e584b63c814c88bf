// Stand-in for the game server's database loading (SPTarkov.Server.Core.Servers): reads the
// plainest database the server mod needs from a folder, for the host and the tests.
using System;
using System.IO;
using System.Text.Json;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Models.Spt.Tables;
using SPTarkov.Server.Core.Utils;
using SPTarkov.Server.Core.Utils.Json;

namespace SPTarkov.Server.Core.Servers
{
    /// <summary>
    /// The folder holds locations/&lt;key&gt;/base.json, locales/global/&lt;language&gt;.json and
    /// configs/{location,bot,pmc}.json. Locales are read when first used, like the server's.
    /// </summary>
    public sealed partial class HostDatabase
    {
        public required LocationTable Locations { get; init; }
        public required LocaleTable Locales { get; init; }
        public required LocationConfig LocationConfig { get; init; }
        public required BotConfig BotConfig { get; init; }
        public required PmcConfig PmcConfig { get; init; }

        public static HostDatabase Load(string directory)
        {
            var locations = new LocationTable();
            foreach (string dir in Directory.GetDirectories(Path.Combine(directory, "locations")))
            {
                string basePath = Path.Combine(dir, "base.json");
                // Only each location's base.json is read, so the loot, container, ammo and extract
                // members of every Location stay null here. The server's database fills those in
                // as well.
                if (File.Exists(basePath))
                    locations.GetDictionary()[Path.GetFileName(dir)] = new Location { Base = Read<LocationBase>(basePath) };
            }

            var locales = new LocaleTable();
            foreach (string file in Directory.GetFiles(Path.Combine(directory, "locales", "global"), "*.json"))
            {
                string path = file;
                locales.Global[Path.GetFileNameWithoutExtension(file)] =
                    new LazyLoad<GlobalLocaleDictionary>(() => Read<GlobalLocaleDictionary>(path));
            }

            string configs = Path.Combine(directory, "configs");
            return new HostDatabase
            {
                Locations = locations,
                Locales = locales,
                LocationConfig = Read<LocationConfig>(Path.Combine(configs, "location.json")),
                BotConfig = Read<BotConfig>(Path.Combine(configs, "bot.json")),
                PmcConfig = Read<PmcConfig>(Path.Combine(configs, "pmc.json")),
            };
        }

        private static T Read<T>(string path)
            => JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonUtil.Options)
               ?? throw new InvalidDataException(path + " holds null");
    }
}
