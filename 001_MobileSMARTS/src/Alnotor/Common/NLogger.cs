/*
 * Replaces the whole NLog configuration with file targets for up to two log files, each receiving
 * every logger's messages from the chosen minimum level up to Fatal.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Alnotor.Common
{
    /// <summary>
    /// Передаёт журналирование компонентов (NLog) в файлы журнала сервера.
    /// </summary>
    public static class NLogger
    {
        public const string DefaultLayout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}";

        public static void SetLogProvider(string filePath, string secondFilePath, string layout, bool isDebug)
        {
            var config = new LoggingConfiguration();
            // Debug mode lowers the threshold so Debug entries are kept; otherwise Info is the
            // lowest level written.
            var minLevel = isDebug ? LogLevel.Debug : LogLevel.Info;
            foreach (var path in new[] { filePath, secondFilePath })
            {
                // A null or empty path adds no target, so one path gives a single file.
                if (string.IsNullOrEmpty(path))
                    continue;
                var target = new FileTarget { FileName = path, Layout = layout ?? DefaultLayout };
                config.AddRule(minLevel, LogLevel.Fatal, target);
            }
            // Assigning a new configuration drops the targets of any earlier call.
            LogManager.Configuration = config;
        }
    }
}
