/*
 * Tests the server's manager web service over SOAP, against one server process that the
 * ServerProcess fixture shares across the whole class. Each test adds its own app instances with
 * new ids through the fixture. It then checks the manager's answers and whether each instance's
 * data and print servers answer on their ports. Instances from earlier tests stay in the settings,
 * so tests look up their own instance by id and never count entries. The server sees settings
 * changes only through the saved file, so every check after a change first polls through
 * SaveAndWait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Services.Protocols;
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Alnotor.MobileSMARTS;
using Newtonsoft.Json;
using Xunit;

namespace Backend.Tests.MobileSMARTS
{
    public class ManagerServiceTests : IClassFixture<ServerProcess>
    {
        readonly ServerProcess _server;

        public ManagerServiceTests(ServerProcess server)
        {
            _server = server;
        }

        ManagerServiceWebClient Client => _server.Client;

        /// <summary>
        /// The status calls return JSON text; these helpers decode it and keep only the code, so
        /// tests compare just Started, Stopped or Disabled.
        /// </summary>
        WebServerStatus.StatusCode DataStatus(AppInstance instance) =>
            JsonConvert.DeserializeObject<WebServerStatus>(Client.GetDataServerStatus(instance.Id)).Code;

        WebServerStatus.StatusCode PrintStatus(AppInstance instance) =>
            JsonConvert.DeserializeObject<WebServerStatus>(Client.GetPrintServerStatus(instance.Id)).Code;

        [Fact]
        public void GetVersionIsTheServerExeVersion()
        {
            var exe = Path.Combine(ServerProcess.ServerRoot, "Alnotor.MobileSMARTS.Server.exe");
            // The expected value is the ProductVersion in the exe's file version resource, read
            // from the same build/server folder that the fixture runs.
            Assert.Equal(FileVersionInfo.GetVersionInfo(exe).ProductVersion, Client.GetVersion());
        }

        [Fact]
        public void PingAnswers()
        {
            // Passes when the call returns without throwing.
            Client.Ping();
        }

        [Fact]
        public void InstanceInfosGiveServersAtTheCallersHost()
        {
            var single = _server.AddInstance(AppInstanceMode.SingleServer, true, true);
            // Both instances enable both servers; the assertions below show that in Network mode
            // the data server is reported as not enabled, has no address and does not answer,
            // while its print server runs.
            var network = _server.AddInstance(AppInstanceMode.Network, true, true);

            var infos = JsonConvert.DeserializeObject<AppInstanceInfo[]>(Client.GetServerAppInstanceInfos());
            Assert.Contains(infos, i => i.Id == single.Id && i.Name == single.Name);

            var info = JsonConvert.DeserializeObject<AppInstanceInfo>(Client.GetServerAppInstanceById(single.Id));
            Assert.True(info.IsDataServerEnabled && info.IsDataServerActive && info.IsPrintServerActive);
            // The expected address uses the host the client called (localhost), the data port from
            // the instance settings, and the /MobileSMARTS path.
            Assert.Equal($"http://localhost:{single.Settings.ServerSettings.DataService.Port}/MobileSMARTS", info.DataServerAddress);

            info = JsonConvert.DeserializeObject<AppInstanceInfo>(Client.GetServerAppInstanceById(network.Id));
            Assert.False(info.IsDataServerEnabled);
            Assert.Null(info.DataServerAddress);
            Assert.True(info.IsPrintServerActive);
            Assert.False(ServerProcess.Answers(network, data: true));

            // An unknown id comes back as a SOAP fault whose message contains that id.
            var fault = Assert.Throws<SoapException>(() => Client.GetServerAppInstanceById("no-such-id"));
            Assert.Contains("no-such-id", fault.Message);
        }

        [Fact]
        public void DescriptionFileIsReturnedAsItIs()
        {
            var instance = _server.AddInstance(AppInstanceMode.Client, false, false);
            var file = Path.Combine(instance.Folder, AppDescription.FileName);
            // The file is written after the server already has the instance, yet the call below
            // returns it, so the test expects the server to read it when asked.
            File.WriteAllText(file, "{\"Name\":\"Склад\",\"Version\":\"2.1\"}");

            // Compared byte for byte, so the server must hand the file over unchanged rather than
            // rewrite it.
            Assert.Equal(File.ReadAllBytes(file), Client.GetServerAppDescriptionFileById(instance.Id));
            var info = JsonConvert.DeserializeObject<AppInstanceInfo>(Client.GetServerAppInstanceById(instance.Id));
            Assert.Equal("2.1", info.AppDescription.Version);
        }

        [Fact]
        public void DataServerStartsAndStops()
        {
            var instance = _server.AddInstance(AppInstanceMode.SingleServer, true, false);
            Assert.Equal(WebServerStatus.StatusCode.Started, DataStatus(instance));
            Assert.True(ServerProcess.Answers(instance, data: true));
            // A Web.config in the data service folder shows that starting the server prepared that
            // folder.
            Assert.True(File.Exists(Path.Combine(instance.Folders.DataServicePath, "Web.config")));

            Client.StopDataServer(instance.Id);
            Assert.Equal(WebServerStatus.StatusCode.Stopped, DataStatus(instance));
            Assert.False(ServerProcess.Answers(instance, data: true));

            Client.StartDataServer(instance.Id);
            Assert.Equal(WebServerStatus.StatusCode.Started, DataStatus(instance));
            // The print server was created disabled and stays Disabled while the data server
            // starts and stops.
            Assert.Equal(WebServerStatus.StatusCode.Disabled, PrintStatus(instance));
        }

        [Fact]
        public void PrintServerStartsAndStops()
        {
            var instance = _server.AddInstance(AppInstanceMode.Network, false, true);
            Assert.Equal(WebServerStatus.StatusCode.Started, PrintStatus(instance));
            Assert.True(ServerProcess.Answers(instance, data: false));

            Client.StopPrintServer(instance.Id);
            Assert.Equal(WebServerStatus.StatusCode.Stopped, PrintStatus(instance));
            Assert.False(ServerProcess.Answers(instance, data: false));

            Client.StartPrintServer(instance.Id);
            Assert.Equal(WebServerStatus.StatusCode.Started, PrintStatus(instance));
            Assert.Equal(WebServerStatus.StatusCode.Disabled, DataStatus(instance));
        }

        [Fact]
        public void ChangedSettingsFileRestartsOnlyTheChangedServer()
        {
            var instance = _server.AddInstance(AppInstanceMode.SingleServer, true, true);
            var oldPort = instance.Settings.ServerSettings.PrintService.Port;
            // Only the print port changes; the data settings stay as they were.
            instance.Settings.ServerSettings.PrintService.Port = (uint)Backend.Tests.Statistics.StatisticsFixture.FreePort();

            // Answers reads the port from this same object, so the wait ends only once the print
            // server answers on the new port.
            _server.SaveAndWait(() => ServerProcess.Answers(instance, data: false));

            Assert.True(ServerProcess.Answers(instance, data: true));
            // The common manager log must show that the print server stopped and must not show
            // that the data server stopped, so only the changed server restarted; the messages are
            // matched in the server's own Russian wording.
            var log = File.ReadAllText(FolderInfo.GetLogFilePath(FolderInfo.LevelType.Common, FolderInfo.LogFunction.Manager, "", null));
            Assert.Contains($"Сервер печати базы данных '{instance.Name}' остановлен", log);
            Assert.DoesNotContain($"Сервер данных базы данных '{instance.Name}' остановлен", log);
            // Confirms that FreePort gave a different port, so the wait above really tested a
            // move.
            Assert.NotEqual(oldPort, instance.Settings.ServerSettings.PrintService.Port);
        }

        [Fact]
        public void RemovedInstanceStopsItsServers()
        {
            var instance = _server.AddInstance(AppInstanceMode.SingleServer, true, true);
            // Removes the instance from the shared settings object; SaveAndWait then writes the
            // file without it and polls until the instance list no longer contains the id.
            MainServerSettings.Current.AppInstances.RemoveAll(i => i.Id == instance.Id);

            _server.SaveAndWait(() => !Client.GetServerAppInstanceInfos().Contains(instance.Id));

            Assert.False(ServerProcess.Answers(instance, data: true));
            Assert.False(ServerProcess.Answers(instance, data: false));
        }

        [Fact]
        public void StatisticsStoreHoldsComputerInfoOfThisStart()
        {
            // Reads the server's statistics SQLite file directly from the common data folder.
            var connection = new SQLiteDBConnection(Path.Combine(FolderInfo.GetDataFolder(FolderInfo.LevelType.Common), "MobileSMARTS", "Statistics.db"));
            // Opens and closes the connection on each read, so rows the server writes between
            // polls are seen; returns null when the row is missing.
            string Value(string name)
            {
                connection.Open(true);
                var row = connection.GetTable("ComputerInfo").GetById(new IDField("Name", name));
                connection.Close();
                return (string)row?.Fields.Single(f => f.Key == "Value").Value;
            }

            // StartTime is taken before the process starts, so a LastStartDate at or after it
            // belongs to this start. A missing row fails the pattern match and keeps the loop
            // polling, for up to 150 s.
            var deadline = DateTime.Now.AddSeconds(150);
            while (!(Value("LastStartDate") is string started && DateTime.Parse(started) >= _server.StartTime) && DateTime.Now < deadline)
                Thread.Sleep(1000);

            Assert.True(DateTime.Parse(Value("LastStartDate")) >= _server.StartTime);
            // The OS(Environment) row is expected to hold text containing ProcessorCount.
            Assert.Contains("ProcessorCount", Value("OS(Environment)"));
        }
    }
}
