using System.Collections.Generic;
using Alnotor.Core;
using Newtonsoft.Json;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Настройки сервера Mobile SMARTS и список его баз данных.
    /// Файл: [CommonApplicationData]/Alnotor/MobileSMARTS/MainServerSettings.json; сервер перечитывает его при изменении.
    /// </summary>
    public class MainServerSettings : ConfigBase<MainServerSettings>
    {
        public static MainServerSettings Current => Instance;

        public override string AppName => "MobileSMARTS";

        public string Name { get; set; } = "Mobile SMARTS";

        public int HttpPort { get; set; } = 10501;

        public bool UseHttps { get; set; }

        public int HttpsPort { get; set; } = 10502;

        public string ExternalAddress { get; set; } = "";

        public bool RunAsService { get; set; }

        /// <summary>
        /// 0 - параметры нагрузки по умолчанию, 1 - пользовательские.
        /// </summary>
        public int LoadParametersMode { get; set; }

        [JsonIgnore]
        public bool IsCustomLoadParameters => LoadParametersMode == 1;

        public int MaxWorkerThreads { get; set; } = 100;

        public int MaxIOThreads { get; set; } = 100;

        public int MinFreeThreads { get; set; } = 88;

        public int MinLocalRequestFreeThreads { get; set; } = 76;

        /// <summary>
        /// Время обработки одного запроса серверами данных и печати (секунды); 0 - без ограничения.
        /// </summary>
        public int ConnectionWatchDogTimeout { get; set; } = 3600;

        /// <summary>
        /// Адрес отправки статистики; пусто - адрес PeriodicSender.
        /// </summary>
        public string StatisticsAddress { get; set; } = "";

        public List<AppInstance> AppInstances { get; set; } = new List<AppInstance>();
    }
}
