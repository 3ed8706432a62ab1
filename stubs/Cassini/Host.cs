// Part of the Cassini.Server stand-in: runs in the ASP.NET application's domain, listens with HttpListener
// and hands each request to HttpRuntime through WorkerRequest. Files of a mapped folder are served as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using Alnotor.Hosting;

namespace Cassini
{
    public class Host : MarshalByRefObject
    {
        private HttpListener _listener;
        private Server _server;
        private int _generation;
        private Settings _settings;
        private Dictionary<string, string> _mappedPaths;
        private volatile bool _stopped;

        public string VirtualPath => _settings.VirtualPath.TrimEnd('/');

        public string PhysicalPath => Path.GetFullPath(_settings.PhysicalPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        public void Start(Server server, int generation, Settings settings, string serverName, Dictionary<string, string> mappedPaths)
        {
            _server = server;
            _generation = generation;
            _settings = settings;
            _mappedPaths = mappedPaths;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://*:{settings.HttpPort}{VirtualPath}/");
            _listener.Start();
            AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
            new Thread(Listen) { IsBackground = true, Name = serverName }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Process(context));
            }
        }

        private void Process(HttpListenerContext context)
        {
            try
            {
                if (_settings.Debug)
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url}");
                if (ServeMappedFile(context))
                    return;
                var request = new WorkerRequest(this, context);
                HttpRuntime.ProcessRequest(request);
                if (!request.WaitForEnd(_settings.WatchDogTimeout))
                    context.Response.Abort();
            }
            catch (Exception ex)
            {
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.StatusDescription = ex.Message;
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        private bool ServeMappedFile(HttpListenerContext context)
        {
            var path = context.Request.Url.LocalPath.Substring(VirtualPath.Length).TrimStart('/');
            var slash = path.IndexOf('/');
            if (slash < 0 || !_mappedPaths.TryGetValue(path.Substring(0, slash), out var folder))
                return false;
            var file = Path.Combine(folder, path.Substring(slash + 1).Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(file))
            {
                context.Response.ContentType = MimeMapping.GetMimeMapping(file);
                using (var stream = File.OpenRead(file))
                {
                    context.Response.ContentLength64 = stream.Length;
                    stream.CopyTo(context.Response.OutputStream);
                }
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
            return true;
        }

        /// <summary>
        /// Закрывает приём запросов; домен выгружает Server.
        /// </summary>
        public AppDomain Stop()
        {
            _stopped = true;
            CloseListener();
            return AppDomain.CurrentDomain;
        }

        private void CloseListener()
        {
            try
            {
                _listener?.Close();
            }
            catch
            {
            }
        }

        private void OnDomainUnload(object sender, EventArgs e)
        {
            CloseListener();
            if (!_stopped)
                _server.HostUnloaded(_generation);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
