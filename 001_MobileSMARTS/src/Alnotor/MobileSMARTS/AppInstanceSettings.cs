namespace Alnotor.MobileSMARTS
{
    public enum AppInstanceMode
    {
        /// <summary>Сервер данных и сервер печати на этой машине.</summary>
        SingleServer,
        /// <summary>Сервер данных на другой машине; здесь только сервер печати.</summary>
        Network,
        /// <summary>На этой машине нет серверов.</summary>
        Client,
    }

    /// <summary>
    /// Настройки базы данных.
    /// </summary>
    public class AppInstanceSettings
    {
        public AppInstanceMode Mode { get; set; }

        public bool LocalServerMode => Mode == AppInstanceMode.SingleServer;

        public bool ServerMode => Mode != AppInstanceMode.Client;

        public bool HasServerSettings => ServerSettings != null;

        public AppInstanceServerSettings ServerSettings { get; set; }

        public string ProxyServer { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUser { get; set; }

        public string ProxyPassword { get; set; }
    }

    public class AppInstanceServerSettings
    {
        public ServiceSettings DataService { get; set; } = new ServiceSettings();

        public ServiceSettings PrintService { get; set; } = new ServiceSettings();
    }

    /// <summary>
    /// Параметры одного сервера (данных или печати).
    /// </summary>
    public class ServiceSettings
    {
        public bool Enabled { get; set; }

        public uint Port { get; set; }

        public bool UseHttps { get; set; }

        public bool IsEqualTo(ServiceSettings other)
        {
            return other != null && Enabled == other.Enabled && Port == other.Port && UseHttps == other.UseHttps;
        }
    }
}
