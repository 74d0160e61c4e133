namespace ua.ixnonix.sonactl;

public sealed record TelemetryStartupState(bool Enabled, string InstallationId);

public static class TelemetryStartupPolicy
{
    /// <summary>
    /// The installation id is made once and stored; when it can't be stored, this run still uses
    /// it.
    /// </summary>
    public static TelemetryStartupState Resolve(SettingsStorage storage, SettingsStorage.StoredSettings settings)
    {
        if (string.IsNullOrEmpty(settings.InstallationId))
        {
            var installationId = Guid.NewGuid().ToString();
            settings.InstallationId = installationId;
            storage.TryUpdate(stored => stored.InstallationId = installationId, out _);
        }

        return new TelemetryStartupState(settings.EnableTelemetry, settings.InstallationId);
    }
}
