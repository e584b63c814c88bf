// Stand-in for the game server's logger (SPTarkov.Common.Models.Logging), with a console logger
// the host hands to the classes it builds.
using System;
using Spectre.Console;

namespace SPTarkov.Common.Models.Logging
{
    public partial interface ISptLogger<T>
    {
        void Info(string data);
        void Warning(string data);
        void Error(string data);
        void Debug(string data);
        void LogWithColor(string data, Color textColor);
    }

    /// <summary>Writes one line per message to the console, tagged with the level and category.</summary>
    public partial class SptConsoleLogger<T> : ISptLogger<T>
    {
        private static readonly object Sync = new();

        public void Info(string data) => Write("INFO", data, null);
        public void Warning(string data) => Write("WARN", data, Color.Yellow);
        public void Error(string data) => Write("ERROR", data, Color.Red);
        public void Debug(string data) => Write("DEBUG", data, Color.Grey);
        public void LogWithColor(string data, Color textColor) => Write("INFO", data, textColor);

        private static void Write(string level, string data, Color? color)
        {
            string line = $"{DateTime.Now:HH:mm:ss} [{level}] {typeof(T).Name}: {data}";
            // Colour only on a terminal; redirected output (CI, tests) stays plain text.
            if (color is { } c && !Console.IsOutputRedirected)
                line = $"\u001b[38;2;{c.R};{c.G};{c.B}m{line}\u001b[0m";
            lock (Sync)
                Console.WriteLine(line);
        }
    }
}
