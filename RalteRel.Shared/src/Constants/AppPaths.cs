/*
 * Resolves every on-disk location the application uses beneath one RalteRel folder in the current
 * user's local application data directory. The root is computed once, when the class is first
 * used, and every other path is rebuilt from it on each read. EnsureAllExist creates the folders
 * but not the files within them.
 */
using System;
using System.IO;

namespace RalteRel.Shared.Constants
{
    public static class AppPaths
    {
        public static string AppDataRoot { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteRel");

        public static string DatabasePath    => Path.Combine(AppDataRoot, "data.db");
        public static string LogsPath        => Path.Combine(AppDataRoot, "logs");
        public static string LogFile         => Path.Combine(LogsPath, "ralterel-.log");
        public static string LogDb           => Path.Combine(LogsPath, "events.db");
        public static string BackupsPath     => Path.Combine(AppDataRoot, "backups");
        public static string CrashReportsPath=> Path.Combine(AppDataRoot, "crashes");
        public static string FontsPath       => Path.Combine(AppDataRoot, "fonts");
        public static string ReportsPath     => Path.Combine(AppDataRoot, "reports");
        public static string ImportsPath     => Path.Combine(AppDataRoot, "imports");

        /// <summary>
        /// DatabasePath, LogFile and LogDb are files, so they are not created here; only their
        /// parent folders are. Directory.CreateDirectory leaves folders that already exist as they
        /// are, so repeated calls change nothing.
        /// </summary>
        public static void EnsureAllExist()
        {
            Directory.CreateDirectory(AppDataRoot);
            Directory.CreateDirectory(LogsPath);
            Directory.CreateDirectory(BackupsPath);
            Directory.CreateDirectory(CrashReportsPath);
            Directory.CreateDirectory(FontsPath);
            Directory.CreateDirectory(ReportsPath);
            Directory.CreateDirectory(ImportsPath);
        }
    }
}
