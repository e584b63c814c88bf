using System;
using ArenaMapPort.Crypto;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// What the bundle key resolver and the stream registry take from their host: the gate, the
    /// install, the keys folder, file access, crypto and the log. PluginBundleKeyEnvironment is the
    /// plugin's.
    /// </summary>
    internal interface IBundleKeyEnvironment
    {
        bool EnsureVerified();
        string InstallPath { get; }
        string InstalledVersion { get; }
        string KeysDirectory { get; }
        IArenaFiles OpenArenaFiles(string installPath);
        ICryptoProvider CryptoProvider(Action<string> warning);
        void LogDebug(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}
