/*
 * Builds the client-facing description of one database, taking its server addresses from its
 * settings and the host of a given base address.
 */
using System;

namespace Alnotor.MobileSMARTS.ManagerService
{
    public abstract class ManagerCoreBase
    {
        /// <summary>
        /// Сведения о базе данных; адреса её серверов - на хосте serversBaseAddress.
        /// </summary>
        public static AppInstanceInfo CreateAppInstanceInfo(AppInstance instance, AppInstanceSettings settings, string serversBaseAddress)
        {
            var info = new AppInstanceInfo { Id = instance.Id, Name = instance.Name };
            // Without server settings only Id and Name are filled, and every flag stays false.
            if (!settings.HasServerSettings)
                return info;

            // Only the host is kept; the scheme and port of the base address give way to each
            // service's own.
            var host = new Uri(serversBaseAddress).Host;
            var data = settings.ServerSettings.DataService;
            var print = settings.ServerSettings.PrintService;
            // The data server counts only in SingleServer mode and the print server in any mode
            // but Client; Network mode with both enabled reports only the print server.
            info.IsDataServerEnabled = settings.LocalServerMode && data.Enabled;
            if (info.IsDataServerEnabled)
                info.DataServerAddress = Address(host, data);
            info.IsPrintServerEnabled = settings.ServerMode && print.Enabled;
            if (info.IsPrintServerEnabled)
                info.PrintServerAddress = Address(host, print);
            return info;
        }

        private static string Address(string host, ServiceSettings service)
        {
            return $"{(service.UseHttps ? "https" : "http")}://{host}:{service.Port}/MobileSMARTS";
        }
    }
}
