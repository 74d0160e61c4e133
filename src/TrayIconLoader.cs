using System.Drawing;

namespace ua.ixnonix.sonactl;

public static class TrayIconLoader
{
    /// <summary>
    /// The executable's own icon; the caller disposes it.
    /// </summary>
    public static Icon Load() =>
        Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? new Icon(SystemIcons.Application, SystemIcons.Application.Size);
}
