using System;
using System.Net;
using System.Threading;

/// <summary>
/// The download server of the tests, on 127.0.0.1:8765: answers with the given bytes, with a
/// redirect to /archive that serves them, or with the first bytes only, holding back the rest of
/// the body until it is disposed.
/// </summary>
sealed class Server : IDisposable {
    readonly HttpListener listener = new HttpListener();
    readonly ManualResetEvent disposed = new ManualResetEvent(false);
    public Server(byte[] body, bool redirect = false, bool holdBack = false) {
        listener.Prefixes.Add("http://127.0.0.1:8765/"); listener.Start();
        new Thread(() => { try { while (true) Answer(listener.GetContext(), body, redirect, holdBack); } catch (Exception) { } }) { IsBackground = true }.Start();
    }
    void Answer(HttpListenerContext context, byte[] body, bool redirect, bool holdBack) {
        var response = context.Response;
        if (redirect && context.Request.Url.AbsolutePath != "/archive") { response.Redirect("/archive"); response.Close(); return; }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, holdBack ? 100 : body.Length);
        if (holdBack) { response.OutputStream.Flush(); disposed.WaitOne(); }
        response.Close();
    }
    public void Dispose() { disposed.Set(); listener.Close(); }
}
