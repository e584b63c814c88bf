using System.Collections.Generic;
using System.IO;

namespace ArenaMapPort.Client
{
    /// <summary>File probe seam so the bundle scan is testable off a real client install.</summary>
    internal interface IFileProbe
    {
        bool Exists(string path);
        /// <summary>True iff the file at path is an AMPB container
        /// (ArenaMapPort.Crypto.Ampb.IsAmpb).</summary>
        bool IsAmpb(string path);
    }

    internal sealed class DiskFileProbe : IFileProbe
    {
        public bool Exists(string path)
        {
            // Any error reads as the file being absent.
            try { return File.Exists(path); }
            catch { return false; }
        }

        /// <summary>AMPB container check; any error reads as false.</summary>
        public bool IsAmpb(string path)
        {
            try { return ArenaMapPort.Crypto.Ampb.IsAmpb(path); }
            catch { return false; }
        }
    }

    /// <summary>Installed-Arena scan of every offered map's model files.</summary>
    internal sealed class FileScan
    {
        internal FileScan(int mapsChecked, IReadOnlyList<string> missingFiles, IReadOnlyList<string> mapNames)
        {
            MapsChecked = mapsChecked;
            // Null lists become empty, so MissingCount and FirstMissing never throw.
            MissingFiles = missingFiles ?? new string[0];
            MapNames = mapNames ?? new string[0];
        }

        internal int MapsChecked { get; }
        internal IReadOnlyList<string> MissingFiles { get; }
        internal IReadOnlyList<string> MapNames { get; }
        internal int MissingCount => MissingFiles.Count;
        internal string FirstMissing => MissingFiles.Count > 0 ? MissingFiles[0] : null;

        /// <summary>
        /// A scan result with no missing files and no map names.
        /// </summary>
        internal static FileScan Clean(int mapsChecked = 0) => new FileScan(mapsChecked, null, null);
    }
}
