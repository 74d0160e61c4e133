using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ua.ixnonix.sonactl.Tests;

[Collection(nameof(ProcessWideState))]
public sealed class SentryTelemetryTests
{
    [Fact]
    public void Reports_CarryTheInstallationAndMetadata_OnlyWhileEnabled()
    {
        var port = FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        var envelopes = new ConcurrentQueue<string>();
        // Not awaited: the loop ends once the listener is disposed at the end of the test.
        _ = ServeAsync(listener, envelopes);
        // Points the client at the local listener; the variable is cleared in finally so later
        // tests see none.
        Environment.SetEnvironmentVariable("SENTRY_DSN", $"http://public@127.0.0.1:{port}/1");
        try
        {
            SentryTelemetry.SetEnabled(true, "installation-1");
            SentryTelemetry.CaptureException(new InvalidOperationException("while enabled"));
            SentryTelemetry.SetEnabled(false, "installation-1");
            SentryTelemetry.CaptureException(new InvalidOperationException("while disabled"));
            // Shutdown comes before the checks, which rely on the report having been sent by then.
            SentryTelemetry.Shutdown();
        }
        finally
        {
            Environment.SetEnvironmentVariable("SENTRY_DSN", null);
        }

        // Only event envelopes are counted, since the client may send other envelope types;
        // exactly one event arrived.
        var report = Assert.Single(envelopes, envelope => envelope.Contains("\"type\":\"event\""));
        Assert.Contains("while enabled", report);
        Assert.Contains("\"id\":\"installation-1\"", report);
        Assert.Contains("\"app.version\":", report);
        Assert.Contains("\"os.version\":", report);
        Assert.Contains("\"device.arch\":", report);
        Assert.DoesNotContain(envelopes, envelope => envelope.Contains("while disabled"));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, read back before the probe is disposed.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static async Task ServeAsync(HttpListener listener, ConcurrentQueue<string> envelopes)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                // Disposing the listener makes the pending wait throw, which ends the loop.
                return;
            }

            // Gzip bodies are unpacked so the text checks can read them.
            var body = context.Request.Headers["Content-Encoding"] == "gzip"
                ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                : context.Request.InputStream;
            using (var reader = new StreamReader(body))
            {
                envelopes.Enqueue(await reader.ReadToEndAsync());
            }

            // Each request is answered 200 so the client sees its send succeed.
            context.Response.StatusCode = 200;
            context.Response.Close();
        }
    }
}
