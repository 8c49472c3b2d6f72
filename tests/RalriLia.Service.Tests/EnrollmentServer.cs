/*
 * Gives coordinator tests a real HTTP endpoint. The constructor picks a free loopback port and
 * starts an HttpListener on it. A background loop then answers each request and records the count
 * and the last body for assertions.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalriLia.Service.Tests;

/// <summary>
/// A provisioning backend on 127.0.0.1 that answers every POST with one status and body.
/// </summary>
internal sealed class EnrollmentServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public EnrollmentServer(int status, string body)
    {
        // Binding port 0 lets the system pick a free port, which the probe then releases for the
        // listener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/enroll/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync(status, Encoding.UTF8.GetBytes(body));
    }

    public string Url { get; }
    public int Requests { get; private set; }
    public string LastBody { get; private set; } = string.Empty;

    public void Dispose() => _listener.Close();

    private async Task ServeAsync(int status, byte[] body)
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            Requests++;
            // The body is read fully before replying, so LastBody holds the whole JSON the client
            // posted.
            LastBody = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }
}
