/*
 * Keeps inbound Windows Firewall rules for the data and print servers of a database in step with
 * its settings by running netsh. SyncRule first deletes the rule by name and adds it back only
 * when enabled. Repeated calls therefore never duplicate a rule, and a changed port or a
 * switched-off server leaves no stale rule.
 */
using System.Diagnostics;
using Alnotor.MobileSMARTS;

namespace Alnotor.Hosting
{
    public static class SettingsToFirewallRuleHelper
    {
        /// <summary>
        /// Правило брандмауэра (netsh) на порт каждого включенного сервера базы данных на этой машине.
        /// </summary>
        public static void SyncRules(AppInstance instance, AppInstanceSettings settings)
        {
            if (!settings.HasServerSettings)
                return;
            // The data rule stays open only in SingleServer mode and the print rule in any mode
            // but Client; settings without ServerSettings leave every rule as it is.
            SyncRule($"Mobile SMARTS {instance.Name} (данные)", settings.ServerSettings.DataService.Port,
                settings.LocalServerMode && settings.ServerSettings.DataService.Enabled);
            SyncRule($"Mobile SMARTS {instance.Name} (печать)", settings.ServerSettings.PrintService.Port,
                settings.ServerMode && settings.ServerSettings.PrintService.Enabled);
        }

        private static void SyncRule(string name, uint port, bool enabled)
        {
            Netsh($"advfirewall firewall delete rule name=\"{name}\"");
            if (enabled)
                Netsh($"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol=TCP localport={port}");
        }

        private static void Netsh(string arguments)
        {
            var info = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(info))
                process.WaitForExit();
        }
    }
}
