using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PrilaVia.Tests {
// A small HTTP server on 127.0.0.1 that the tests start themselves: every request goes to `answer` on a
// background thread, and a handler that throws only ends that request.
sealed class LoopbackHttp : IDisposable {
    readonly HttpListener listener = new HttpListener();
    internal readonly string Root;
    internal LoopbackHttp(Action<HttpListenerContext> answer) {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Root = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Root);
        listener.Start();
        new Thread(() => {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                try { answer(context); } catch (Exception) { }
            }
        }) { IsBackground = true }.Start();
    }
    public void Dispose() { listener.Close(); }
}
}
