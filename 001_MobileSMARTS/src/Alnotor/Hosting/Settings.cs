using System;
using System.Diagnostics;

namespace Alnotor.Hosting
{
    /// <summary>
    /// Параметры web-сервера (Cassini.Server), на котором запускается сервис.
    /// </summary>
    [Serializable]
    public class Settings
    {
        /// <summary>
        /// Отладочный режим сервера: подробный журнал.
        /// </summary>
        public static bool IsDebug { get; set; } = Debugger.IsAttached;

        public Settings(bool isDebug)
        {
            Debug = isDebug;
        }

        public bool Debug { get; }

        public bool IsDataServer { get; set; }

        public string PhysicalPath { get; set; }

        public string VirtualPath { get; set; }

        public int HttpPort { get; set; }

        public int HttpsPort { get; set; }

        public bool UseHttp { get; set; }

        public bool UseHttps { get; set; }

        /// <summary>
        /// Время обработки одного запроса (секунды), после которого соединение обрывается; 0 - без ограничения.
        /// </summary>
        public int WatchDogTimeout { get; set; }
    }
}
