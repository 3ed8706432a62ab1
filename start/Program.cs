/*
 * Hosts the manager web service in an embedded Cassini server, either under the Windows service
 * controller or as a console process that runs until SIGINT or SIGTERM. Starting builds the server
 * from MainServerSettings, then opens a local web client to the hosted service and initializes it.
 * Stopping disposes the service through that client before the server is stopped. OnStop reads
 * fields set at the end of OnStart, so it needs a completed start first.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Alnotor.Hosting;
using Alnotor.MobileSMARTS;
using Cassini;
using Mono.Unix;
using Mono.Unix.Native;

namespace Alnotor.MobileSMARTS.Server
{
    /// <summary>
    /// Сервер Mobile SMARTS: web-сервер сервиса управления (ManagerService), который запускает серверы баз данных.
    /// </summary>
    public class Program : ServiceBase
    {
        Cassini.Server _server;
        ManagerServiceWebClient _client;

        public Program()
        {
            ServiceName = "Alnotor.MobileSMARTS.Server";
        }

        public static int Main(string[] args)
        {
            var program = new Program();
            // In service mode, ServiceBase.Run blocks and calls OnStart and OnStop itself.
            if (MainServerSettings.Current.RunAsService)
            {
                Run(program);
                return 0;
            }

            program.OnStart(args);
            // Console mode blocks here until either signal arrives, then shuts down.
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            UnixSignal.WaitAny(signals);
            program.OnStop();
            return 0;
        }

        protected override void OnStart(string[] args)
        {
            var settings = MainServerSettings.Current;
            // Thread pool limits change only when custom load parameters are enabled.
            if (settings.IsCustomLoadParameters)
                ThreadPool.SetMaxThreads(settings.MaxWorkerThreads, settings.MaxIOThreads);

            var root = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var version = typeof(Program).Assembly.GetName().Version.ToString();
            var server = new Cassini.Server(settings.Name, version, new Settings(Settings.IsDebug)
            {
                PhysicalPath = Path.Combine(root, "ManagerService"),
                VirtualPath = "/MobileSMARTS",
                HttpPort = settings.HttpPort,
                HttpsPort = settings.HttpsPort,
                UseHttp = !settings.UseHttps,
                UseHttps = settings.UseHttps,
                WatchDogTimeout = settings.ConnectionWatchDogTimeout,
            });
            server.Start();
            _server = server;

            // The client uses the protocol and port the started server reports, which follow the
            // single enabled choice of HTTP or HTTPS.
            _client = new ManagerServiceWebClient(server.Protocol, "localhost", server.Port);
            _client.InitializeService("");
            Console.WriteLine($"Сервер '{settings.Name}' запущен: {server.Protocol}://localhost:{server.Port}/MobileSMARTS/ManagerService.asmx");
        }

        protected override void OnStop()
        {
            _client.DisposeService();
            _server.Stop();
            Console.WriteLine($"Сервер '{MainServerSettings.Current.Name}' остановлен");
        }
    }
}
