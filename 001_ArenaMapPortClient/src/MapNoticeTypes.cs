using System.Collections.Generic;

namespace ArenaMapPort.Client
{
    // The states, ids and reasons the gate, the bundle host and the notices pass around. Where two
    // parts of the code name one state differently, the second name is an alias of the first:
    // one value, two names, so a switch or a text table keyed by either finds it.

    internal enum GateState
    {
        NotStarted,
        CheckRunning,
        Timeout,
        CheckFailed,
        Verified,
        NotFound,
        Running = CheckRunning,
        TimedOut = Timeout,
        NotVerified = NotFound
    }

    internal enum ProbeState { NotAsked, Pending, Ok, NotFound, Unavailable, Unreadable, Failed }

    internal enum PreparedKind
    {
        Plaintext,
        Encrypted,
        // Refused by the gate or the key: nothing is served, the caller must not fall back to
        // LoadFromFile.
        Refused,
        Unreadable = Refused
    }

    internal enum MapLoadFailureKind
    {
        GateRefused,
        Key,
        BundleMissing,
        BundleUnreadable,
        BundleInvalid,
        BundleLoadFailed,
        Integrity,
        NavMesh,
        // The attempt failed on this PC's Arena check: the gate refused.
        Client = GateRefused
    }

    internal enum NavMeshCause { Unverified, FileMissing, Invalid, Damaged, NoKey, Missing = FileMissing }

    internal enum ModalOutcome { Pending = 0, Accepted, Closed, Suppressed, Failed }

    internal enum NoticeKind { Modal, Toast }

    internal enum NoticeLead { Menu, Attempt }

    internal enum NoticeAction { None = 0, CreateOverride, FixIgnored, FixOverridePath, FixServerFolder, FilesMismatch, CheckFailed }

    internal enum ReminderGroup
    {
        None = 0, ArenaNotFound, ClientUnusable, ClientCheck, ClientBuild,
        ServerArena, ServerCheck, ServerNoVerify, ServerNoOffer, ServerNoAnswer
    }

    internal enum NoticeId
    {
        ClientNoArena,
        ClientRegistryUnreadable,
        ClientOverrideBad,
        ClientFolderBad,
        ClientIncomplete,
        ClientCheckFailed,
        ClientCheckSlow,
        ClientHookMissing,
        ServerNoArena,
        ServerUnknown,
        ServerNoAnswer,
        ServerAllFailed,
        ServerSomeMissing,
        ServerSomeFailed,
        InstallIncomplete,
        CheckPending,
        SelectionReminder,
        NavMeshMissing,
        MapFileDamaged,
        KeyUpdated,
        KeyArenaOlder,
        KeyDiffers,
        KeyUnreadable,
        KeyFileBad,
        KeyInternal,
        BundleBad,
        LoadNoCause,
        ClientLocationOverride = ClientOverrideBad,
        ClientArenaUnusable = ClientFolderBad,
        KeyNewerBuild = KeyUpdated,
        KeyOlderBuild = KeyArenaOlder
    }

    internal enum NoticeWhy
    {
        None = 0,
        FolderMissing,
        ExeMissing,
        ManifestBad,
        ServerNotRegistered,
        ServerRegistryUnreadable,
        ServerOverrideIgnored,
        ServerOverrideFolderMissing,
        ServerOverrideNotArena,
        ServerOverrideManifest,
        ServerFolderBad,
        ServerFilesMismatch,
        ServerCheckFailed,
        MapDataBad,
        RegistrationFailed,
        NavUnverified,
        NavFileMissing,
        NavDamaged,
        NavNoKey,
        MissingExecutable = ExeMissing,
        MissingManifest = ManifestBad,
        ServerNotArena = ServerOverrideNotArena,
        ServerFolderMissing = ServerOverrideFolderMissing
    }

    // What the scheduler needs from the game and the plugin; MapNotices.NoticeEnvironment is the
    // live one.
    internal interface INoticeEnvironment
    {
        double Now { get; }
        bool NoticesEnabled { get; }
        string Language { get; }
        string ClientVersion { get; }
        IReadOnlyList<MapInfo> Maps { get; }
        bool MenuIsCurrent { get; }
        bool SelectionIsCurrent { get; }
        bool ModalPossible { get; }
        string ModalBlocker { get; }
        bool MessageWindowOpen { get; }
        bool ToastPossible { get; }
        bool InStartedRaid { get; }
        string CurrentRaidMapKey { get; }
        bool MatchingCanceledByPlayer { get; }
        IReadOnlyList<string> SkippedHooks { get; }
        GateSnapshot ReadGate();
        bool TryReadOffered(out IReadOnlyList<OfferedLocation> locations);
        FileScan ScanFiles(IReadOnlyList<MapInfo> scope);
        ProbeView Probe { get; }
        void StartProbe();
        ModalTicket ShowModal(string caption, string text, bool scrolled);
        bool ShowToast(string text);
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
    }
}
