// Stand-in for Cassini.Server, the product's web server host (not in this repository).
// It serves Settings.PhysicalPath at Settings.VirtualPath over HTTP on the port: an ASP.NET application host
// (System.Web.Hosting.ApplicationHost) whose HttpListener hands each request to HttpRuntime (see Host.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Hosting;
using Alnotor.Hosting;

namespace Cassini
{
    public class Server : MarshalByRefObject
    {
        private readonly string _name;
        private readonly string _version;
        private readonly Settings _settings;
        private readonly Dictionary<string, string> _mappedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private Host _host;
        private int _generation;

        public Server(string name, string version, Settings settings)
        {
            _name = name;
            _version = version;
            _settings = settings;
        }

        /// <summary>
        /// Приложение перезапущено после того, как ASP.NET выгрузило его домен.
        /// </summary>
        public event Action<Server> OnServerRestart;

        public int Port => _settings.UseHttps ? _settings.HttpsPort : _settings.HttpPort;

        public string Protocol => _settings.UseHttps ? "https" : "http";

        /// <summary>
        /// Папка folder доступна по адресу [виртуальный путь]/name/.
        /// </summary>
        public void AddMappedPath(string name, string folder)
        {
            _mappedPaths[name] = folder;
        }

        public void Start()
        {
            if (_settings.UseHttps)
                throw new NotSupportedException($"Сервер '{_name}': HTTPS не поддерживается, только HTTP.");
            lock (_lock)
            {
                if (_host == null)
                    _host = CreateHost();
            }
        }

        public void Stop()
        {
            Host host;
            lock (_lock)
            {
                host = _host;
                _host = null;
                _generation++;
            }
            if (host != null)
                AppDomain.Unload(host.Stop());
        }

        private Host CreateHost()
        {
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), _settings.VirtualPath, _settings.PhysicalPath);
            host.Start(this, ++_generation, _settings, $"{_name} {_version}", new Dictionary<string, string>(_mappedPaths));
            return host;
        }

        /// <summary>
        /// Вызывается из домена приложения, когда ASP.NET его выгружает.
        /// </summary>
        public void HostUnloaded(int generation)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (_lock)
                {
                    if (_host == null || generation != _generation)
                        return;
                    _host = CreateHost();
                }
                OnServerRestart?.Invoke(this);
            });
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
