/*
 * Answers which registered map is loaded and which map a scene belongs to, by matching scene names
 * against each map descriptor. A map counts as loaded when its Scripts scene is loaded.
 */
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client;

// Finds which registered map is loaded and which map a scene belongs to.
internal static class ArenaMapRaid
{
    internal static ArenaMapDescriptor? CurrentMap
    {
        get
        {
            // Registry order decides the result if more than one map's Scripts scene is loaded.
            foreach (var map in ArenaMapRegistry.All)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(map.ScriptsSceneName);
                if (scene.IsValid() && scene.isLoaded) return map;
            }
            return null;
        }
    }

    internal static bool IsLoaded() => CurrentMap != null;

    internal static bool IsGameplayScene(string sceneName)
    {
        foreach (var map in ArenaMapRegistry.All)
            if (System.Array.IndexOf(map.AllSceneNames, sceneName) >= 0) return !map.IsBackgroundScene(sceneName);
        return false;
    }

    internal static bool IsOwnedScene(string? sceneName)
    {
        // Null or empty names belong to no map.
        if (string.IsNullOrEmpty(sceneName)) return false;
        foreach (var map in ArenaMapRegistry.All)
            foreach (string name in map.AllSceneNames)
                if (name == sceneName) return true;
        return false;
    }

    /// <summary>
    /// Matches by name only, without checking the scene is loaded, so it still works for a scene
    /// that has just unloaded.
    /// </summary>
    internal static ArenaMapDescriptor? MapForScriptsScene(string? sceneName)
    {
        if (string.IsNullOrEmpty(sceneName)) return null;
        foreach (var map in ArenaMapRegistry.All)
            if (map.ScriptsSceneName == sceneName) return map;
        return null;
    }
}
