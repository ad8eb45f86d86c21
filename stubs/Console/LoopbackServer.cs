// Part of the stand-ins for outside HTTP servers (the console API, the metrics server): a small JSON server on
// 127.0.0.1 that answers each request on the thread pool; the stand-in gives the status and body of each answer.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Belnetia.Console.Stubs
{
    public abstract class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        protected LoopbackServer(int port)
        {
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
        }

        public virtual void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Reply(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>The status and JSON text of the answer to one request.</summary>
        protected abstract (int, string) Answer(HttpListenerRequest request);

        private void Reply(HttpListenerContext context)
        {
            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
