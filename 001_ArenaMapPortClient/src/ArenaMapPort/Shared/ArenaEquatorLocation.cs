namespace ArenaMapPort.Shared
{
    /// Where the patcher looks for Arena Equator's objects and sources, given
    /// a port-v2 module: the game's bundle keys, the two C# assembly names, the
    /// mod-folder file names, and the Arena-side scene names.
    public static class ArenaEquatorLocation
    {
        /// The key the bundle paths are built from.
        public const string Key = "arena_equator";

        public const string IdField = "e9b8e12c60dfd2820e949462";

        /// <summary>
        /// Unlike the scene bundles, this path is not built from Key.
        /// </summary>
        public const string PresetBundleKey = "maps/arena_equator_preset.bundle";
        public const string PresetAssetName = "arena_equator.scenespreset.asset";

        /// <summary>
        /// Yields "arena_equator/arena_equator_scenes.bundle".
        /// </summary>
        public const string ScenesBundleKey = Key + "/" + Key + "_scenes.bundle";
        public const string NavMeshBundleKey = Key + "/" + Key + "_navmesh.bundle";

        public const string ClientAssemblyName = "vallerel-ArenaMapPort.Client";
        public const string ServerAssemblyName = "vallerel-ArenaMapPort.Server";

        public const string ServerModFolderName = "ArenaMapPort";
        public const string ClientPluginFolderName = "vallerel-ArenaMapPort";

        public const string ScriptsSceneName = "Arena_Equator_Scripts";
        public const string MainSceneName = "Arena_Equator";
        public const string LightingSceneName = "Arena_Equator_Lighting";
        public const string DesignStuffSceneName = "Arena_Equator_DesignStuff";

        /// Arena's team-fight arena: the same preset-driven scene, its own ids
        /// and whole-scene exports, colliding with no other map.
        public const string TeamFightSceneName = "Arena_Equator_TeamFight";
        public const string TeamFightDesignStuffSceneName = "Arena_Equator_TeamFight_DesignStuff";

        /// <summary>
        /// Lists every scene-name constant above; a new scene constant belongs here too.
        /// </summary>
        public static readonly string[] AllSceneNames =
        {
            ScriptsSceneName, MainSceneName, LightingSceneName, DesignStuffSceneName,
            TeamFightSceneName, TeamFightDesignStuffSceneName,
        };
    }
}
