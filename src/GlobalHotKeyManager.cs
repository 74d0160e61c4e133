/*
 * Registers one system-wide keyboard shortcut for a window and calls back when it is pressed,
 * loading it from settings on start and saving it when the user captures a new one. While capture
 * mode is on, key presses from the window are turned into a shortcut, and presses of the
 * registered shortcut do not trigger the callback. A change is applied by unregistering the old
 * shortcut and then registering and saving the new one; if either step fails, the previous
 * shortcut is registered again.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using KeyInterop = System.Windows.Input.KeyInterop;
using Keys = System.Windows.Forms.Keys;

namespace ua.ixnonix.sonactl;

public sealed class GlobalHotKeyManager : IDisposable
{
    private const int HotKeyId = 9000;
    private const int WmHotKey = 0x0312;

    private readonly nint _windowHandle;
    private readonly SettingsStorage _settingsStorage;
    private readonly Action _activated;
    private Keys _key;
    private ModifierKeys _modifiers;
    private bool _disposed;
    private bool _isCapturing;

    public event EventHandler<string>? CaptureStatusChanged;

    public GlobalHotKeyManager(nint windowHandle, SettingsStorage settingsStorage, Action activated)
    {
        _windowHandle = windowHandle;
        _settingsStorage = settingsStorage;
        _activated = activated;

        // A saved shortcut is registered without being saved again; if another application holds
        // it, the error is ignored and the values stay set.
        if (settingsStorage.GetHotKey() is (ModifierKeys savedModifiers, Keys savedKey))
        {
            _modifiers = savedModifiers;
            _key = savedKey;
            TryRegister(out _, persist: false);
        }
    }

    /// <summary>
    /// A shortcut counts as set only when it has both a main key and at least one modifier.
    /// </summary>
    public bool HasHotKey => _key != Keys.None && _modifiers != ModifierKeys.None;

    public string DisplayText => !HasHotKey ? "Hotkey is not set" : FormatHotkeyDisplay(_modifiers, _key);

    public nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // While a new shortcut is being captured, pressing the current one is swallowed so it does
        // not trigger the action.
        if (message == WmHotKey && wParam.ToInt32() == HotKeyId)
        {
            if (!_isCapturing)
            {
                _activated();
            }

            handled = true;
        }

        return nint.Zero;
    }

    public void BeginCapture()
    {
        _isCapturing = true;
        CaptureStatusChanged?.Invoke(this, "Press new shortcut...");
    }

    public void EndCapture()
    {
        _isCapturing = false;
    }

    /// <summary>
    /// Returns true when capture is finished, either cancelled with Escape or with a new shortcut
    /// in place, and false while the user must keep pressing keys or after an error.
    /// </summary>
    public bool HandleCapturedKey(KeyEventArgs args, out string? error)
    {
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = args.Key == Key.System ? args.SystemKey : args.Key;

        if (key == Key.Escape)
        {
            error = null;
            CaptureStatusChanged?.Invoke(this, "Hotkey selection cancelled.");
            return true;
        }

        // A modifier pressed on its own is not a complete shortcut, so capture keeps waiting
        // without an error.
        if (IsModifierKey(key))
        {
            error = null;
            return false;
        }

        var previousKey = _key;
        var previousModifiers = _modifiers;

        _key = (Keys)KeyInterop.VirtualKeyFromKey(key);
        _modifiers = Keyboard.Modifiers;

        if (!HasHotKey)
        {
            _key = previousKey;
            _modifiers = previousModifiers;
            error = "A shortcut must include at least one modifier key.";
            return false;
        }

        // The old shortcut is released first, because the same id is reused for the new
        // registration.
        UnregisterHotKey(_windowHandle, HotKeyId);
        if (!TryRegister(out error))
        {
            _key = previousKey;
            _modifiers = previousModifiers;
            // Restores the previous shortcut without saving, since settings still hold it.
            TryRegister(out _, persist: false);
            return false;
        }

        CaptureStatusChanged?.Invoke(this, DisplayText);
        return true;
    }

    public void Clear()
    {
        TryClear(out _);
    }

    public bool TryClear(out string? error)
    {
        // Settings are saved first; if saving fails, the registered shortcut and the fields stay
        // unchanged.
        if (!_settingsStorage.TryUpdate(settings =>
        {
            settings.HotKey = null;
            settings.HotKeyModifiers = null;
        }, out error))
        {
            return false;
        }

        UnregisterHotKey(_windowHandle, HotKeyId);
        _key = Keys.None;
        _modifiers = ModifierKeys.None;
        CaptureStatusChanged?.Invoke(this, DisplayText);
        return true;
    }

    public static bool IsModifierKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl or
            Key.LeftAlt or Key.RightAlt or
            Key.LeftShift or Key.RightShift or
            Key.LWin or Key.RWin;
    }

    /// <summary>
    /// Example: Control and Shift with Keys.F9 give "Ctrl + Shift + F9"; modifiers always come in
    /// this fixed order.
    /// </summary>
    public static string FormatHotkeyDisplay(ModifierKeys modifiers, Keys key)
    {
        var parts = new List<string>();

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        parts.Add(key.ToString());
        return string.Join(" + ", parts);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        UnregisterHotKey(_windowHandle, HotKeyId);
    }

    private bool TryRegister(out string? error, bool persist = true)
    {
        // No shortcut means nothing to register, which counts as success.
        if (!HasHotKey)
        {
            error = null;
            return true;
        }

        var modifiers = ModifierKeysToNative(_modifiers);
        var key = (uint)_key;
        if (!RegisterHotKey(_windowHandle, HotKeyId, modifiers, key))
        {
            error = "The shortcut is already used by another application.";
            return false;
        }

        if (!persist)
        {
            error = null;
            return true;
        }

        if (!_settingsStorage.TryUpdate(settings =>
        {
            settings.HotKeyModifiers = _modifiers.ToString();
            settings.HotKey = _key.ToString();
        }, out error))
        {
            // If the new shortcut cannot be saved, its registration is undone so the live state
            // matches the settings.
            UnregisterHotKey(_windowHandle, HotKeyId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps WPF modifier flags to the modifier bit flags that RegisterHotKey expects.
    /// </summary>
    private static uint ModifierKeysToNative(ModifierKeys modifiers)
    {
        var result = 0u;
        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            result |= 0x0001;
        }

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            result |= 0x0002;
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            result |= 0x0004;
        }

        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            result |= 0x0008;
        }

        return result;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint windowHandle, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint windowHandle, int id);
}
