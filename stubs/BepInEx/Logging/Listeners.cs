// Stand-in for BepInEx: the console listener and the disk listener that writes BepInEx/LogOutput.log.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    /// <summary>Writes each event as one line to the process console (stdout; errors and fatals to stderr).</summary>
    public partial class ConsoleLogListener : ILogListener
    {
        private static readonly object ConsoleGate = new object();

        /// <summary>Levels that are written; the others are dropped.</summary>
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            lock (ConsoleGate)
            {
                var writer = (eventArgs.Level & (LogLevel.Error | LogLevel.Fatal)) != 0 ? Console.Error : Console.Out;
                writer.WriteLine(eventArgs.ToString());
            }
        }

        public void Dispose() { }
    }

    /// <summary>Appends each event as one line to a log file, flushed per line so a crash loses nothing.</summary>
    public partial class DiskLogListener : ILogListener
    {
        private readonly object _gate = new object();
        private StreamWriter _writer;

        /// <param name="localPath">File name, or a path; a relative one is taken inside Paths.BepInExRootPath.</param>
        /// <param name="appendLog">Append to an existing file instead of starting a new one.</param>
        public DiskLogListener(string localPath = "LogOutput.log", LogLevel displayedLogLevel = LogLevel.All, bool appendLog = false)
        {
            DisplayedLogLevel = displayedLogLevel;
            FileFullPath = Path.IsPathRooted(localPath) ? localPath : Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(FileFullPath));
            var stream = new FileStream(FileFullPath, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public string FileFullPath { get; }
        public LogLevel DisplayedLogLevel { get; set; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            lock (_gate) _writer?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
