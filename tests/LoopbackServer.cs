/*
 * Serves in-memory files over HTTP on the loopback address for tests. Add registers bytes under a
 * path, and a background loop answers each request with those bytes or with a 404. The file map is
 * shared between the test thread and that loop, so both touch it only under a lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Zallanor.Tests
{
    // Máy chủ HTTP trên 127.0.0.1 cho test: trả file theo đường dẫn, 404 với đường dẫn lạ.
    sealed class LoopbackServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public readonly string Base;

        public LoopbackServer()
        {
            // Binding a TCP listener to port 0 lets the system pick a free port. The probe is then
            // stopped and the HTTP listener takes that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Base);
            _listener.Start();
            Task.Run(() => Serve());
        }

        public void Add(string path, byte[] data)
        {
            lock (_files) _files[path] = data;
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                byte[] data;
                // The leading slash is stripped, so Add("hotkey/x") answers at Base + "hotkey/x".
                lock (_files) _files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out data);
                ctx.Response.StatusCode = data == null ? 404 : 200;
                if (data != null)
                {
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
