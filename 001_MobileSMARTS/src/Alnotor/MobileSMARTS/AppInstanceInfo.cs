using System.IO;
using Newtonsoft.Json;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Сведения о базе данных и её серверах для клиентов сервиса управления.
    /// </summary>
    public class AppInstanceInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsDataServerEnabled { get; set; }

        public bool IsDataServerActive { get; set; }

        public string DataServerAddress { get; set; }

        public bool IsPrintServerEnabled { get; set; }

        public bool IsPrintServerActive { get; set; }

        public string PrintServerAddress { get; set; }

        public AppDescription AppDescription { get; set; }
    }

    /// <summary>
    /// Описание приложения из файла описания в папке базы данных.
    /// </summary>
    public class AppDescription
    {
        public const string FileName = "AppDescription.json";

        public string Name { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        public static AppDescription LoadFromFolder(string folder)
        {
            return JsonConvert.DeserializeObject<AppDescription>(File.ReadAllText(Path.Combine(folder, FileName)));
        }
    }
}
