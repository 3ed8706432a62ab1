/*
 * Runs the built server as a child process and gives tests a manager client for it. Client exists
 * only after the constructor sees the ManagerService.asmx line in the process output, so every
 * call comes after start-up. AddInstance and SaveAndWait change the server's state only by saving
 * the shared settings file and polling until the server shows the change. Answers probes an
 * instance's data or print port directly. Dispose stops the process, by signal first and by Kill
 * if that fails, then restores the earlier settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Alnotor.MobileSMARTS;
using Backend.Tests.Statistics;

namespace Backend.Tests.MobileSMARTS
{
    /// <summary>
    /// The server as its start runs it (mono build/server/Alnotor.MobileSMARTS.Server.exe) on a port of its own,
    /// with the settings file of MainServerSettings; the file that was there before is put back at the end.
    /// As a service (RunAsService) mono-service runs it: mono-service --no-daemon -l:[lock file] ...
    /// </summary>
    public class ServerProcess : IDisposable
    {
        public static readonly string ServerRoot = FindServerRoot();
        readonly string _backup;
        readonly Process _process;
        readonly string _lockFile;

        public ServerProcess() : this(false)
        {
        }

        internal ServerProcess(bool asService)
        {
            var settings = MainServerSettings.Current;
            settings.AutoReload = false;
            // Backs up the file only when it exists; otherwise _backup stays null and Dispose has
            // nothing to restore.
            if (File.Exists(settings.Path))
                File.Copy(settings.Path, _backup = settings.Path + ".tests", true);
            settings.HttpPort = StatisticsFixture.FreePort();
            // Starts with no app instances, so only the ones that tests add exist.
            settings.AppInstances.Clear();
            settings.RunAsService = asService;
            settings.Save();
            var exe = Path.Combine(ServerRoot, "Alnotor.MobileSMARTS.Server.exe");
            if (asService)
                _lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock");

            // Set by the output handler; the constructor waits on it to know the server is up.
            var started = new ManualResetEventSlim();
            _process = new Process
            {
                StartInfo = new ProcessStartInfo(asService ? "mono-service" : "mono", asService ? $"--no-daemon -l:{_lockFile} {exe}" : exe)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                },
            };
            _process.OutputDataReceived += (s, e) =>
            {
                // Data is null when the output stream ends; the first line naming the
                // ManagerService.asmx path counts as the server being ready.
                if (e.Data != null && e.Data.Contains("/MobileSMARTS/ManagerService.asmx"))
                    started.Set();
            };
            _process.Start();
            // Asynchronous reading can begin only after Start, and without it the handler never
            // runs.
            _process.BeginOutputReadLine();
            // Waits up to 90 s for the ready line, then throws.
            if (!started.Wait(TimeSpan.FromSeconds(90)))
                throw new TimeoutException("the server did not start");
            // The client uses the HTTP port saved into the settings above.
            Client = new ManagerServiceWebClient("http", "localhost", settings.HttpPort);
        }

        public ManagerServiceWebClient Client { get; }

        /// <summary>
        /// An auto-property initializer runs before the constructor body, so this time comes before
        /// the process starts.
        /// </summary>
        public DateTime StartTime { get; } = DateTime.Now;

        /// <summary>Ctrl+C, as a user stops it, or SIGTERM to the service's pid in the lock file; true when it ended by itself.</summary>
        public bool Interrupt()
        {
            // The console run gets SIGINT at the process id; the service run gets SIGTERM at the
            // pid read from the lock file.
            var signal = _lockFile == null ? "-INT " + _process.Id : "-TERM " + File.ReadAllText(_lockFile).Trim();
            Process.Start("kill", signal).WaitForExit();
            // Waits up to 60 s; && reads ExitCode only after the process has exited, and true
            // means it exited with code 0.
            return _process.WaitForExit(60000) && _process.ExitCode == 0;
        }

        public void Dispose()
        {
            // Kill is used only when the process is still running and the signal did not end it in
            // time.
            if (!_process.HasExited && !Interrupt())
                _process.Kill();
            if (_lockFile != null)
                File.Delete(_lockFile);
            if (_backup != null)
                File.Copy(_backup, MainServerSettings.Current.Path, true);
        }

        static string FindServerRoot()
        {
            // Walks up from the test's base directory to the first ancestor that contains
            // build/server; if no ancestor has one, dir becomes null and the loop throws.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "build", "server")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "build", "server");
        }

        /// <summary>Adds an app instance to the settings file and waits until the server has its node.</summary>
        public AppInstance AddInstance(AppInstanceMode mode, bool data, bool print)
        {
            // The 32-hex-digit id goes into the name and the folder, and is found in the instance
            // list JSON by plain text search.
            var id = Guid.NewGuid().ToString("N");
            var instance = new AppInstance
            {
                Id = id,
                Name = "Test " + id,
                Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inst-" + id)).FullName,
                Settings = new AppInstanceSettings
                {
                    Mode = mode,
                    ServerSettings = new AppInstanceServerSettings
                    {
                        DataService = new ServiceSettings { Enabled = data, Port = (uint)StatisticsFixture.FreePort() },
                        PrintService = new ServiceSettings { Enabled = print, Port = (uint)StatisticsFixture.FreePort() },
                    },
                },
            };
            MainServerSettings.Current.AppInstances.Add(instance);
            // Polls until the server's instance list contains the new id.
            SaveAndWait(() => Client.GetServerAppInstanceInfos().Contains(id));
            return instance;
        }

        public void SaveAndWait(Func<bool> done)
        {
            // Saves whatever MainServerSettings.Current holds at that moment, so callers change it
            // first; the check then runs every 200 ms and throws after 30 s.
            MainServerSettings.Current.Save();
            var deadline = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("the server did not take the settings");
                Thread.Sleep(200);
            }
        }

        public static bool Answers(AppInstance instance, bool data)
        {
            // The port comes from the instance object at call time, so a port changed in the test
            // is the one probed.
            var service = data ? instance.Settings.ServerSettings.DataService : instance.Settings.ServerSettings.PrintService;
            try
            {
                // Each probe times out after 5 s.
                return data
                    ? new DataServiceWebClient("http", "localhost", (int)service.Port) { Timeout = 5000 }.CheckConnection("")
                    : new PrintingServiceWebClient("http", "localhost", (int)service.Port) { Timeout = 5000 }.CheckConnection("");
            }
            catch (System.Net.WebException)
            {
                // Only a WebException, such as a refused or timed-out connection, counts as not
                // answering; any other exception reaches the test.
                return false;
            }
        }
    }
}
