/*
 * Builds the server's folder and file paths. Data folders sit under the machine-wide or per-user
 * application data root, and log files go beneath them. Program folders come from
 * AppInstanceServerNode.DefaultServerPath.
 */
using System;
using System.IO;
using Alnotor.MobileSMARTS.ManagerService;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Папки данных, журналов и программ сервера.
    /// </summary>
    public static class FolderInfo
    {
        private const string ServerExeName = "Alnotor.MobileSMARTS.Server.exe";

        public enum LevelType
        {
            /// <summary>Общая папка данных: CommonApplicationData/Alnotor</summary>
            Common,
            /// <summary>Папка данных пользователя: ApplicationData/Alnotor</summary>
            AppDataDir,
        }

        /// <summary>
        /// The member name itself becomes part of the log file name.
        /// </summary>
        public enum LogFunction
        {
            Manager,
            Logs,
        }

        public static string GetDataFolder(LevelType level)
        {
            // Any level other than Common, AppDataDir included, selects the per-user root.
            var root = Environment.GetFolderPath(level == LevelType.Common
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, "Alnotor");
        }

        /// <summary>
        /// Файл журнала: [папка данных]/Logs[/subFolder]/[prefix][function].log
        /// </summary>
        public static string GetLogFilePath(LevelType level, LogFunction function, string prefix, string subFolder)
        {
            var folder = Path.Combine(GetDataFolder(level), "Logs");
            // A null or empty subFolder keeps the file directly in the Logs folder.
            if (!string.IsNullOrEmpty(subFolder))
                folder = Path.Combine(folder, subFolder);
            // Created here so callers can append to the returned path at once; an existing folder
            // is left as it is.
            Directory.CreateDirectory(folder);
            // With prefix "Main" and function Logs the name is MainLogs.log; a null prefix
            // concatenates as empty, giving Logs.log.
            return Path.Combine(folder, prefix + function + ".log");
        }

        public static string GetPlatformServerExe()
        {
            // Only combines paths; nothing checks that the executable or the service folders
            // exist.
            return Path.Combine(AppInstanceServerNode.DefaultServerPath, ServerExeName);
        }

        public static string GetPlatformDataServiceDir()
        {
            return Path.Combine(AppInstanceServerNode.DefaultServerPath, "DataService");
        }

        public static string GetPlatformPrintServiceDir()
        {
            return Path.Combine(AppInstanceServerNode.DefaultServerPath, "PrintService");
        }
    }
}
