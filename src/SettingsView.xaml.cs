/*
 * A WPF settings panel that loads stored settings and current audio devices into checkboxes and
 * per-device participation lists. Each toggle is written back through SettingsStorage; if the save
 * fails, the control is reverted and an error message is shown and sent to notify. Device and
 * restore changes also call preferencesChanged after they save. Shortcut recording hooks the
 * owning window's PreviewKeyDown and passes non-modifier keys to GlobalHotKeyManager until a key
 * is accepted, the user cancels, the view is hidden or the view is disposed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ua.ixnonix.sonactl.models;

namespace ua.ixnonix.sonactl;

public partial class SettingsView : IDisposable
{
    /// <summary>
    /// Called on every Refresh, so the lists show the devices present at that moment; anything it
    /// throws is caught in Refresh.
    /// </summary>
    private readonly Func<AudioDeviceSet> _getDevices;
    private readonly SettingsStorage _settingsStorage;
    private readonly GlobalHotKeyManager _hotKeyManager;
    private readonly Action<string> _notify;
    private readonly Action _preferencesChanged;
    /// <summary>
    /// True while CaptureShortcut is attached to the window and the manager is in capture mode;
    /// CancelRecording checks it so unhooking and EndCapture happen once.
    /// </summary>
    private bool _isCapturing;
    private bool _disposed;

    public SettingsView(Func<AudioDeviceSet> getDevices, SettingsStorage settingsStorage,
        GlobalHotKeyManager hotKeyManager, Action<string> notify, Action preferencesChanged)
    {
        _getDevices = getDevices;
        _settingsStorage = settingsStorage;
        _hotKeyManager = hotKeyManager;
        _notify = notify;
        _preferencesChanged = preferencesChanged;

        InitializeComponent();

        // Status text pushed by the manager during capture goes straight into the shortcut label;
        // Dispose removes this subscription.
        _hotKeyManager.CaptureStatusChanged += OnCaptureStatusChanged;
        // Hiding the view ends any recording, so key presses in the window stop being treated as a
        // shortcut.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) CancelRecording();
        };

        Refresh();
    }

    public void Refresh()
    {
        // The option checkboxes are filled before the try block, so they still show stored values
        // if device enumeration fails.
        var settings = _settingsStorage.Load();
        RestoreCheckBox.IsChecked = settings.EnableRestore;
        AlwaysRestoreCheckBox.IsChecked = settings.AlwaysRestore;
        TelemetryCheckBox.IsChecked = settings.EnableTelemetry;
        StartupCheckBox.IsChecked = SettingsStorage.GetStartup();
        try
        {
            var devices = _getDevices();
            OutputPreferences.ItemsSource = CreatePreferences(
                devices.Playback, settings.DisabledOutputDeviceIds, settings.EnabledVirtualOutputDeviceIds, output: true);
            InputPreferences.ItemsSource = CreatePreferences(
                devices.Capture, settings.DisabledInputDeviceIds, settings.EnabledVirtualInputDeviceIds, output: false);
            UpdateCounts();
        }
        catch (Exception ex)
        {
            SentryTelemetry.CaptureException(ex);
            ReportFailure($"Could not load device preferences. {ex.Message}");
        }

        // While capturing, the label holds capture status text, which the stored shortcut text
        // would overwrite.
        if (!_isCapturing) UpdateShortcutDisplay();
    }

    /// <summary>
    /// Physical devices count as enabled unless listed in disabled, and virtual devices only if
    /// listed in virtualEnabled. Stored ids that match no current device are added as unavailable
    /// entries. For example, an id found only in virtualEnabled becomes an unavailable entry that
    /// is virtual and enabled.
    /// </summary>
    private static IReadOnlyList<DevicePreference> CreatePreferences(
        IReadOnlyList<AudioDeviceSnapshot> devices, ICollection<Guid> disabled, ICollection<Guid> virtualEnabled, bool output)
    {
        var preferences = devices.Select(device => new DevicePreference
        {
            Id = device.Id,
            Label = device.Label,
            IsOutput = output,
            IsVirtual = device.IsVirtual,
            IsDefault = device.IsDefault,
            IsEnabled = device.IsVirtual ? virtualEnabled.Contains(device.Id) : !disabled.Contains(device.Id)
        }).ToList();
        // Distinct keeps an id stored in both lists from producing two placeholder rows.
        var storedIds = disabled.Concat(virtualEnabled).Distinct();
        var knownIds = devices.Select(device => device.Id).ToHashSet();
        foreach (var id in storedIds.Where(id => !knownIds.Contains(id)))
        {
            preferences.Add(new DevicePreference
            {
                Id = id, Label = $"Unavailable device ({id.ToString()[..8]})",
                IsOutput = output,
                IsVirtual = virtualEnabled.Contains(id),
                IsEnabled = virtualEnabled.Contains(id), IsAvailable = false
            });
        }
        return preferences;
    }

    private void UpdateCounts()
    {
        OutputSummary.Text = FormatSummary(OutputPreferences);
        InputSummary.Text = FormatSummary(InputPreferences);
        OutputEmpty.Visibility = OutputPreferences.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        InputEmpty.Visibility =
            InputPreferences.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only available entries are counted, so with three present devices (two enabled) plus one
    /// unavailable entry the text is "2 of 3".
    /// </summary>
    internal static string FormatSummary(ItemsControl control)
    {
        var devices = control.Items.OfType<DevicePreference>().Where(device => device.IsAvailable).ToList();
        return $"{devices.Count(device => device.IsEnabled)} of {devices.Count}";
    }

    private void Participation_Click(object sender, RoutedEventArgs args)
    {
        // Ignores clicks from anything other than a CheckBox whose DataContext is a
        // DevicePreference.
        if (sender is not CheckBox { DataContext: DevicePreference device } checkBox) return;
        var isEnabled = checkBox.IsChecked == true;
        if (!_settingsStorage.TrySetDeviceParticipation(
                device.Id, device.IsOutput, device.IsVirtual, isEnabled, out var error))
        {
            // device.IsEnabled still holds the stored value here; SetCurrentValue puts the box
            // back to it without replacing its binding.
            checkBox.SetCurrentValue(CheckBox.IsCheckedProperty, device.IsEnabled);
            ReportFailure($"Could not save device participation. {error}");
            return;
        }
        // The model changes only after a successful save, so the counts match what was persisted.
        device.IsEnabled = isEnabled;
        UpdateCounts();
        Saved();
        _preferencesChanged();
    }

    private void Restore_Click(object sender, RoutedEventArgs args)
    {
        if (SaveOption(settings => settings.EnableRestore = RestoreCheckBox.IsChecked == true, RestoreCheckBox))
        {
            _preferencesChanged();
        }
    }

    private void AlwaysRestore_Click(object sender, RoutedEventArgs args)
    {
        if (SaveOption(settings => settings.AlwaysRestore = AlwaysRestoreCheckBox.IsChecked == true,
                AlwaysRestoreCheckBox))
        {
            _preferencesChanged();
        }
    }

    /// <summary>
    /// The update delegate runs inside TryUpdate. The click has already toggled the box, so on
    /// failure the box is flipped back to its prior state.
    /// </summary>
    private bool SaveOption(Action<SettingsStorage.StoredSettings> update, CheckBox control)
    {
        if (_settingsStorage.TryUpdate(update, out var error)) { Saved(); return true; }
        control.IsChecked = control.IsChecked != true;
        ReportFailure($"Could not save settings. {error}");
        return false;
    }

    private void Telemetry_Click(object sender, RoutedEventArgs args)
    {
        if (!SaveOption(settings => settings.EnableTelemetry = TelemetryCheckBox.IsChecked == true, TelemetryCheckBox))
            return;
        // Settings are reloaded after the save so the telemetry policy sees the new value, which
        // is then applied at once.
        var telemetry = TelemetryStartupPolicy.Resolve(_settingsStorage, _settingsStorage.Load());
        SentryTelemetry.SetEnabled(telemetry.Enabled, telemetry.InstallationId);
    }

    private void Startup_Click(object sender, RoutedEventArgs args)
    {
        if (SettingsStorage.TrySetStartup(StartupCheckBox.IsChecked == true, out var error)) { Saved(); return; }
        // The click already toggled the box, so on failure it is flipped back.
        StartupCheckBox.IsChecked = StartupCheckBox.IsChecked != true;
        ReportFailure($"Could not update Windows startup. {error}");
    }

    private void RecordShortcut_Click(object sender, RoutedEventArgs args)
    {
        // A second click while recording acts as the Cancel button.
        if (_isCapturing) { CancelRecording(); return; }
        _isCapturing = true;
        var window = Window.GetWindow(this);
        // With no host window there is no key event to hook, so the flag is reset and recording
        // does not start.
        if (window is null) { _isCapturing = false; return; }
        window.PreviewKeyDown += CaptureShortcut;
        RecordButton.Content = "Cancel";
        CaptureHint.Visibility = Visibility.Visible;
        _hotKeyManager.BeginCapture();
    }

    private void CaptureShortcut(object sender, KeyEventArgs args)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = args.Key == Key.System ? args.SystemKey : args.Key;
        // Modifiers pressed alone pass through, so the user can hold them while capture waits for
        // the main key.
        if (GlobalHotKeyManager.IsModifierKey(key)) return;
        // Marked handled before capture so the key press does not reach other controls in the
        // window.
        args.Handled = true;
        var accepted = _hotKeyManager.HandleCapturedKey(args, out var error);
        // Recording stays active after an error, so the user can try another key.
        if (!string.IsNullOrWhiteSpace(error)) { ReportFailure(error); return; }
        if (!accepted) return;
        CancelRecording();
        // An accepted Escape ends recording without the saved notice.
        if (key != Key.Escape) Saved();
    }

    private void ClearShortcut_Click(object sender, RoutedEventArgs args)
    {
        // Recording is ended first, so the clear is not mixed with a capture in progress.
        CancelRecording();
        if (_hotKeyManager.TryClear(out var error)) { UpdateShortcutDisplay(); Saved(); return; }
        ReportFailure($"Could not clear shortcut. {error}");
    }

    public void CancelRecording()
    {
        // Returns at once when not recording, so hide events, button clicks and Dispose can all
        // call it.
        if (!_isCapturing) return;
        var window = Window.GetWindow(this);
        if (window is not null) window.PreviewKeyDown -= CaptureShortcut;
        _isCapturing = false;
        _hotKeyManager.EndCapture();
        CaptureHint.Visibility = Visibility.Collapsed;
        RecordButton.Content = "Record";
        UpdateShortcutDisplay();
    }

    /// <summary>
    /// Replaces only the label text; the Clear button state is updated later by
    /// UpdateShortcutDisplay.
    /// </summary>
    private void OnCaptureStatusChanged(object? sender, string status) => ShortcutDisplayLabel.Text = status;

    private void UpdateShortcutDisplay()
    {
        ShortcutDisplayLabel.Text = _hotKeyManager.DisplayText;
        ClearButton.IsEnabled = _hotKeyManager.HasHotKey;
    }

    private void Saved()
    {
        // A successful save hides any error left over from an earlier failure.
        SaveError.Visibility = Visibility.Collapsed;
        _notify("Configuration saved");
    }

    private void ReportFailure(string message)
    {
        SaveError.Text = message;
        SaveError.Visibility = Visibility.Visible;
        _notify(message);
    }

    public void Dispose()
    {
        // Guards against a second call, so the capture cleanup and unsubscription run once.
        if (_disposed) return;
        _disposed = true;
        CancelRecording();
        _hotKeyManager.CaptureStatusChanged -= OnCaptureStatusChanged;
    }
}
