/*
 * Builds a fixed three-entry telemetry metadata dictionary, lower-casing the architecture name, so
 * X64 becomes "x64".
 */
using System.Runtime.InteropServices;
namespace ua.ixnonix.sonactl;
public static class UsageTelemetryMetadata
{
    public static IReadOnlyDictionary<string, object> Create(string appVersion, Version osVersion, Architecture architecture) =>
        new Dictionary<string, object> { ["app.version"] = appVersion, ["os.version"] = osVersion.ToString(), ["device.arch"] = architecture.ToString().ToLowerInvariant() };
}
