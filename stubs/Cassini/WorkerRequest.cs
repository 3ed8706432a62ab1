// Part of the Cassini.Server stand-in: one HttpListener request as ASP.NET's HttpWorkerRequest.
// The request body is read at once; the response is buffered and sent on the final flush.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using Microsoft.Win32.SafeHandles;

namespace Cassini
{
    internal class WorkerRequest : HttpWorkerRequest
    {
        private readonly Host _host;
        private readonly HttpListenerRequest _request;
        private readonly HttpListenerResponse _response;
        private readonly byte[] _body;
        private readonly MemoryStream _output = new MemoryStream();
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();
        private readonly string _filePath;
        private readonly string _pathInfo;
        private bool _flushed;

        public WorkerRequest(Host host, HttpListenerContext context)
        {
            _host = host;
            _request = context.Request;
            _response = context.Response;
            using (var body = new MemoryStream())
            {
                _request.InputStream.CopyTo(body);
                _body = body.ToArray();
            }

            // /app/Service.asmx/Method: файл /app/Service.asmx, PathInfo /Method
            var path = _request.Url.LocalPath;
            var dot = path.LastIndexOf('.');
            var slash = dot < 0 ? -1 : path.IndexOf('/', dot);
            _filePath = slash < 0 ? path : path.Substring(0, slash);
            _pathInfo = slash < 0 ? "" : path.Substring(slash);
        }

        public bool WaitForEnd(int seconds)
        {
            return _ended.Wait(seconds > 0 ? seconds * 1000 : Timeout.Infinite);
        }

        public override string GetUriPath() => _request.Url.LocalPath;

        public override string GetQueryString() => _request.Url.Query.TrimStart('?');

        public override string GetRawUrl() => _request.RawUrl;

        public override string GetHttpVerbName() => _request.HttpMethod;

        public override string GetHttpVersion() => "HTTP/" + _request.ProtocolVersion;

        public override string GetRemoteAddress() => _request.RemoteEndPoint.Address.ToString();

        public override int GetRemotePort() => _request.RemoteEndPoint.Port;

        public override string GetLocalAddress() => _request.LocalEndPoint.Address.ToString();

        public override int GetLocalPort() => _request.LocalEndPoint.Port;

        public override string GetServerName() => _request.Url.Host;

        public override string GetAppPath() => _host.VirtualPath;

        public override string GetAppPathTranslated() => _host.PhysicalPath;

        public override string GetFilePath() => _filePath;

        public override string GetFilePathTranslated() => MapPath(_filePath);

        public override string GetPathInfo() => _pathInfo;

        public override string MapPath(string virtualPath)
        {
            var relative = virtualPath.StartsWith(_host.VirtualPath, StringComparison.OrdinalIgnoreCase)
                ? virtualPath.Substring(_host.VirtualPath.Length)
                : virtualPath;
            return Path.Combine(_host.PhysicalPath, relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        public override string GetKnownRequestHeader(int index) => _request.Headers[GetKnownRequestHeaderName(index)];

        public override string GetUnknownRequestHeader(string name) => _request.Headers[name];

        public override string[][] GetUnknownRequestHeaders() => _request.Headers.AllKeys
            .Where(name => GetKnownRequestHeaderIndex(name) < 0)
            .Select(name => new[] { name, _request.Headers[name] })
            .ToArray();

        public override byte[] GetPreloadedEntityBody() => _body;

        public override int GetPreloadedEntityBodyLength() => _body.Length;

        public override int GetTotalEntityBodyLength() => _body.Length;

        public override bool IsEntireEntityBodyIsPreloaded() => true;

        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _response.StatusCode = statusCode;
            _response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "content-length":
                case "transfer-encoding":
                case "connection":
                case "keep-alive":
                    break; // длину и соединение задаёт HttpListener
                case "content-type":
                    _response.ContentType = value;
                    break;
                default:
                    _response.AppendHeader(name, value);
                    break;
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            _output.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
                CopyFrom(file, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var file = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read))
                CopyFrom(file, offset, length);
        }

        private void CopyFrom(Stream file, long offset, long length)
        {
            file.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[length < 0 ? file.Length - offset : length];
            var read = 0;
            while (read < buffer.Length)
            {
                var n = file.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    break;
                read += n;
            }
            _output.Write(buffer, 0, read);
        }

        public override void FlushResponse(bool finalFlush)
        {
            if (!finalFlush || _flushed)
                return;
            _flushed = true;
            _response.ContentLength64 = _output.Length;
            _output.WriteTo(_response.OutputStream);
        }

        public override void EndOfRequest()
        {
            try
            {
                _response.Close();
            }
            catch
            {
            }
            _ended.Set();
        }
    }
}
