using System;
using System.IO;
using System.Linq;
using ArenaMapPort.Crypto;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>The plugin environment: Unity log output, the verified installation, and the crypto provider selection.</summary>
    internal sealed class PluginBundleKeyEnvironment : IBundleKeyEnvironment
    {
        public bool EnsureVerified() => ArenaInstallationGate.EnsureVerified();
        /// <summary>
        /// Null until the gate holds a verified result; callers must handle a missing install path.
        /// </summary>
        public string InstallPath =>
            ArenaInstallationGate.Result is { Verified: true } result ? result.InstallPath : null;
        /// <summary>
        /// Unlike InstallPath this does not require a verified result, only that one exists.
        /// </summary>
        public string InstalledVersion => ArenaInstallationGate.Result?.ManifestVersion;
        /// <summary>
        /// The keys folder sits next to the plugin assembly; without a directory it falls back to
        /// the working directory.
        /// </summary>
        public string KeysDirectory =>
            Path.Combine(Path.GetDirectoryName(typeof(PluginBundleKeyEnvironment).Assembly.Location) ?? ".", "keys");

        public IArenaFiles OpenArenaFiles(string installPath) => new DirectoryArenaFiles(installPath);

        public ICryptoProvider CryptoProvider(Action<string> warning) => CryptoProviders.Select(warning);

        public void LogDebug(string message) => Plugin.Log.LogDebug(message);
        public void LogWarning(string message) => Plugin.Log.LogWarning(message);
        public void LogError(string message) => Plugin.Log.LogError(message);
    }

    /// <summary>
    /// A bundle file prepared for serving: either plain, or an opened AMPB stream to hand to
    /// AssetBundle.LoadFromStream.
    /// </summary>
    internal sealed class PreparedBundle : IDisposable
    {
        internal PreparedBundle(PreparedKind kind, string filePath, string mapKey, string servedKey,
                                bool navMesh, AmpbReadStream stream)
        {
            Kind = kind;
            FilePath = filePath;
            MapKey = mapKey;
            ServedKey = servedKey;
            NavMesh = navMesh;
            Stream = stream;
        }

        internal PreparedKind Kind { get; }
        internal string FilePath { get; }
        /// <summary>
        /// A null path gives an empty name instead of null.
        /// </summary>
        internal string FileName => Path.GetFileName(FilePath ?? "");
        /// <summary>Map key the bundle belongs to (null for unknown bundle names).</summary>
        internal string MapKey { get; }
        internal string ServedKey { get; }
        internal bool NavMesh { get; }
        /// <summary>Present for the encrypted kind only; hand to AssetBundle.LoadFromStream.</summary>
        internal AmpbReadStream Stream { get; }
        /// <summary>True once the integrity failure was logged (logged exactly once).</summary>
        internal bool ErrorLogged { get; set; }

        /// <summary>
        /// A no-op for plain bundles, which have no stream.
        /// </summary>
        public void Dispose() => Stream?.Dispose();
    }
}
