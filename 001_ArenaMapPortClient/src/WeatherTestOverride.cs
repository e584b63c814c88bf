using BepInEx.Configuration;
using EFT.Weather;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client;

/// <summary>
/// The weather a ported map's raid gets. Equator's day is always Clear and its neon night rains
/// when the neon asks for it; maps on server time keep the backend's weather; otherwise the
/// configured test variant replaces the weather nodes on each initialization and resync.
/// </summary>
internal static class WeatherTestOverride
{
    internal enum TestWeather { None, Native, Clear, Rain, Overcast, Fog }

    private static ConfigEntry<TestWeather>? _mode;

    internal static TestWeather Mode => _mode?.Value ?? TestWeather.Clear;

    internal static void Install()
    {
        _mode = Plugin.Instance.Settings.Bind("Weather (test)", "Mode", TestWeather.Clear,
            "Weather of Equator's 00:00 raid when the neon rain does not apply: Native keeps the backend's weather "
            + "nodes, Clear / Rain / Overcast / Fog replace them. Equator day always uses Clear; Bay5, AirPit and "
            + "Bowl always use dynamic backend weather. None is treated as Native. Next raid.");
    }

    internal static TestWeather ModeForSelection(ArenaMapDescriptor? map, int? hour)
    {
        if (map == null) return TestWeather.None;
        if (map.UsesServerTime) return TestWeather.Native;
        if (map.Key == ArenaMapRegistry.Equator.Key && hour.HasValue)
        {
            if (hour == map.FixedDayHour) return TestWeather.Clear;
            if (EquatorNightNeon.RainForSelection(map.Key, hour)) return TestWeather.Rain;
        }
        return Mode;
    }

    /// <summary>Postfix on WeatherController.SetWeatherNodes: rewrites every node of a ported map's raid.</summary>
    internal static void Postfix(WeatherClass[] nodes)
    {
        var map = ArenaMapRaid.CurrentMap;
        if (map == null || nodes == null) return;
        var mode = ModeForSelection(map, TimeOfDayRepairs.ActiveFixedHour);
        if (mode == TestWeather.None || mode == TestWeather.Native) return;
        float cloud = mode == TestWeather.Clear || mode == TestWeather.Fog ? 0f : 1f;
        float rain = mode == TestWeather.Rain ? 1f : 0f;
        float fog = mode == TestWeather.Fog ? 1f : 0f;
        foreach (var node in nodes)
        {
            if (node == null) continue;
            node.Cloudiness = cloud;
            node.Rain = rain;
            node.Fog = fog;
        }
        Plugin.Log.LogDebug($"[Weather] {map.Key}: {nodes.Length} weather nodes set to {mode} (hour {TimeOfDayRepairs.ActiveFixedHour?.ToString() ?? "none"})");
    }
}
