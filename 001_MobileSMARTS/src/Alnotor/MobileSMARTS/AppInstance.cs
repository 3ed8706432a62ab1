/*
 * Describes one database as a JSON record and derives its standard subfolders from Folder. Folders
 * builds a new path helper on each access and is excluded from JSON, so only the stored fields
 * round-trip.
 */
using System.IO;
using Newtonsoft.Json;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Экземпляр приложения (база данных Mobile SMARTS).
    /// </summary>
    public class AppInstance
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Папка базы данных.
        /// </summary>
        public string Folder { get; set; }

        public AppInstanceSettings Settings { get; set; }

        [JsonIgnore]
        public AppInstanceFolders Folders => new AppInstanceFolders(Folder);

        public AppInstanceSettings GetSettings()
        {
            // Never returns null. A missing Settings yields a fresh object, which reads as
            // SingleServer mode with no server settings and is not stored back.
            return Settings ?? new AppInstanceSettings();
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Папки базы данных.
    /// </summary>
    public class AppInstanceFolders
    {
        private readonly string _folder;

        public AppInstanceFolders(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// These getters only combine paths, without checking or creating anything; a helper built
        /// with a null folder throws on each access.
        /// </summary>
        public string DataServicePath => Path.Combine(_folder, "DataService");

        public string PrintServicePath => Path.Combine(_folder, "PrintService");

        public string MainDataFolder => Path.Combine(_folder, "Documents");

        public string MainConnectionFolder => Path.Combine(_folder, "Connections");

        public string UpdatePath => Path.Combine(_folder, "Update");
    }
}
