using System.Runtime.InteropServices;
using Sentry;

namespace ua.ixnonix.sonactl;

/// <summary>
/// Error reports through Sentry. The DSN comes from the SENTRY_DSN environment variable; without
/// it reporting stays off.
/// </summary>
public static class SentryTelemetry
{
    private static readonly object Gate = new();
    private static IDisposable? _sdk;

    public static void SetEnabled(bool enabled, string installationId)
    {
        lock (Gate)
        {
            // Stopping flushes what is queued, so a switch never drops a report.
            _sdk?.Dispose();
            _sdk = null;
            var dsn = Environment.GetEnvironmentVariable("SENTRY_DSN");
            if (!enabled || string.IsNullOrWhiteSpace(dsn))
            {
                return;
            }

            var appVersion = typeof(SentryTelemetry).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var metadata = UsageTelemetryMetadata.Create(
                appVersion, Environment.OSVersion.Version, RuntimeInformation.OSArchitecture);
            _sdk = SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                options.Release = appVersion;
                // A desktop program reports from many threads, all with the one installation.
                options.IsGlobalModeEnabled = true;
                options.SetBeforeSend(report =>
                {
                    report.User = new SentryUser { Id = installationId };
                    foreach (var (key, value) in metadata)
                    {
                        report.SetTag(key, value.ToString() ?? "");
                    }

                    return report;
                });
            });
        }
    }

    public static void CaptureException(Exception exception)
    {
        if (SentrySdk.IsEnabled)
        {
            SentrySdk.CaptureException(exception);
        }
    }

    /// <summary>
    /// Flushes queued reports and closes the SDK.
    /// </summary>
    public static void Shutdown()
    {
        lock (Gate)
        {
            _sdk?.Dispose();
            _sdk = null;
        }
    }
}
