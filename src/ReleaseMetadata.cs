namespace ua.ixnonix.sonactl;

public static class ReleaseMetadata
{
    /// <summary>
    /// Three parts, as the update texts show them: "Version 1.4.2".
    /// </summary>
    public static string FormatVersion(Version version) => $"Version {version.ToString(3)}";
}
