/*
 * Loads saved settings, resolves from them whether telemetry is on and with which installation id,
 * and applies that before base startup runs; telemetry is shut down on exit.
 */
using System.Windows;

namespace ua.ixnonix.sonactl;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        var settingsStorage = new SettingsStorage(null);
        var startupSettings = settingsStorage.Load();
        var telemetryState = TelemetryStartupPolicy.Resolve(settingsStorage, startupSettings);

        SentryTelemetry.SetEnabled(telemetryState.Enabled, telemetryState.InstallationId);
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SentryTelemetry.Shutdown();
        base.OnExit(e);
    }
}
