using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace ua.ixnonix.sonactl;

public static class ThemeManager
{
    private const int DwmUseImmersiveDarkMode = 20;

    public static bool IsDark { get; private set; }

    /// <summary>
    /// "Dark" overrides the window and text system brushes in the application's resources, which
    /// the windows look up dynamically; any other value removes the overrides, giving Light.
    /// </summary>
    public static void Apply(string theme)
    {
        IsDark = theme == "Dark";
        var resources = Application.Current.Resources;
        if (IsDark)
        {
            resources[SystemColors.WindowBrushKey] = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20));
            resources[SystemColors.WindowTextBrushKey] = Brushes.WhiteSmoke;
            resources[SystemColors.ControlTextBrushKey] = Brushes.WhiteSmoke;
        }
        else
        {
            resources.Remove(SystemColors.WindowBrushKey);
            resources.Remove(SystemColors.WindowTextBrushKey);
            resources.Remove(SystemColors.ControlTextBrushKey);
        }
    }

    /// <summary>
    /// Lets the title bar follow the theme; a Windows version that lacks the attribute keeps its
    /// own, so the result is ignored.
    /// </summary>
    public static void ApplyTitleBar(nint hwnd)
    {
        var useDarkMode = IsDark ? 1 : 0;
        _ = DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref useDarkMode, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
