using System.IO;
using System.Security;
using System.Windows.Input;
using Microsoft.Win32;
using Keys = System.Windows.Forms.Keys;

namespace ua.ixnonix.sonactl;

// The members that need WPF, Windows Forms or the registry, kept apart so the rest builds on any
// platform.
public sealed partial class SettingsStorage
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Sonactl";

    /// <summary>
    /// The stored shortcut, or null when none is stored or it does not parse.
    /// </summary>
    public (ModifierKeys Modifiers, Keys Key)? GetHotKey()
    {
        var settings = Load();
        return Enum.TryParse<ModifierKeys>(settings.HotKeyModifiers, out var modifiers)
            && Enum.TryParse<Keys>(settings.HotKey, out var key)
            ? (modifiers, key)
            : null;
    }

    /// <summary>
    /// "Start with Windows" is the current user's Run value for the program's executable.
    /// </summary>
    public static bool GetStartup()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(RunValueName) is string;
    }

    public static bool TrySetStartup(bool enabled, out string? error)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
            {
                key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
            }
            else
            {
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }

            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            error = ex.Message;
            return false;
        }
    }
}
