/*
 * A WPF settings dialog that binds to itself and edits stored settings. The constructor loads the
 * audio service's playback and capture devices and the stored flags into bindable properties and
 * collections. A shortcut is recorded by hooking PreviewKeyDown while the hotkey manager is in
 * capture mode. Close writes device choices and flags back onto a freshly loaded settings object,
 * applies telemetry and then the startup registration, and sets DialogResult true only if every
 * step succeeds. _isCapturingShortcut is the shared capture state, and StopCapturingShortcut
 * checks it before unhooking the handler and ending capture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ua.ixnonix.sonactl.models;

namespace ua.ixnonix.sonactl;

public partial class SettingsWindow : Window, INotifyPropertyChanged
{
    private readonly IAudioService _audioService;
    private readonly SettingsStorage _settingsStorage;
    private readonly GlobalHotKeyManager _hotKeyManager;
    private bool _isCapturingShortcut;
    private bool _isHotKeySet;
    private bool _launchAtStartup;
    private bool _enableRestore;
    private bool _alwaysRestore;
    private bool _enableTelemetry;

    public SettingsWindow(IAudioService audioService, SettingsStorage settingsStorage, GlobalHotKeyManager hotKeyManager)
    {
        _audioService = audioService;
        _settingsStorage = settingsStorage;
        _hotKeyManager = hotKeyManager;

        InitializeComponent();
        // Binding to the window itself lets the XAML reach these properties and collections, and
        // the notifications from the later setters update the controls.
        DataContext = this;
        LoadDevicePreferences();
        IsHotKeySet = hotKeyManager.HasHotKey;
        SetHotKeyLabel(hotKeyManager.DisplayText);
        LaunchAtStartup = SettingsStorage.GetStartup();
        var storedSettings = settingsStorage.Load();
        EnableRestore = storedSettings.EnableRestore;
        AlwaysRestore = storedSettings.AlwaysRestore;
        EnableTelemetry = storedSettings.EnableTelemetry;
        // The title bar is themed once the window has loaded, using the handle from
        // WindowInteropHelper.
        Loaded += (_, _) => ThemeManager.ApplyTitleBar(new WindowInteropHelper(this).Handle);
        Closed += OnWindowClosed;
        // This subscription is removed in OnWindowClosed, so the manager's event no longer refers
        // to this window after it closes.
        _hotKeyManager.CaptureStatusChanged += OnCaptureStatusChanged;
    }

    public ObservableCollection<DevicePreference> OutputPreferences { get; } = [];
    public ObservableCollection<DevicePreference> InputPreferences { get; } = [];
    public bool IsHotKeyNotSet => !IsHotKeySet;

    public bool IsHotKeySet
    {
        get => _isHotKeySet;
        set
        {
            // SetField returns true only when the value really changed, so the dependent
            // IsHotKeyNotSet notification is raised only then.
            if (SetField(ref _isHotKeySet, value))
                OnPropertyChanged(nameof(IsHotKeyNotSet));
        }
    }

    public bool LaunchAtStartup
    {
        get => _launchAtStartup;
        set => SetField(ref _launchAtStartup, value);
    }

    public bool EnableRestore
    {
        get => _enableRestore;
        set
        {
            // RestoreOptionsEnabled mirrors EnableRestore, so its change is raised here by hand.
            if (SetField(ref _enableRestore, value))
                OnPropertyChanged(nameof(RestoreOptionsEnabled));
        }
    }

    public bool AlwaysRestore
    {
        get => _alwaysRestore;
        set => SetField(ref _alwaysRestore, value);
    }

    public bool EnableTelemetry
    {
        get => _enableTelemetry;
        set => SetField(ref _enableTelemetry, value);
    }

    public bool RestoreOptionsEnabled => EnableRestore;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void LoadDevicePreferences()
    {
        var storedSettings = _settingsStorage.Load();
        PopulatePreferences(
            OutputPreferences,
            _audioService.GetPlaybackDevices(),
            storedSettings.DisabledOutputDeviceIds,
            storedSettings.EnabledVirtualOutputDeviceIds);
        PopulatePreferences(
            InputPreferences,
            _audioService.GetCaptureDevices(),
            storedSettings.DisabledInputDeviceIds,
            storedSettings.EnabledVirtualInputDeviceIds);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The stored settings are reloaded and only the fields this window edits are overwritten,
        // so any other stored values are written back as loaded.
        var storedSettings = _settingsStorage.Load();
        storedSettings.DisabledOutputDeviceIds = DisabledPhysicalIds(OutputPreferences);
        storedSettings.EnabledVirtualOutputDeviceIds = EnabledVirtualIds(OutputPreferences);
        storedSettings.DisabledInputDeviceIds = DisabledPhysicalIds(InputPreferences);
        storedSettings.EnabledVirtualInputDeviceIds = EnabledVirtualIds(InputPreferences);
        storedSettings.EnableRestore = EnableRestore;
        storedSettings.AlwaysRestore = AlwaysRestore;
        storedSettings.EnableTelemetry = EnableTelemetry;

        // If saving fails, the window stays open and neither telemetry nor the startup setting is
        // applied.
        if (!_settingsStorage.TrySave(storedSettings, out var error))
        {
            MessageBox.Show(this, error, "Could not save settings", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var telemetryState = TelemetryStartupPolicy.Resolve(_settingsStorage, storedSettings);
        SentryTelemetry.SetEnabled(telemetryState.Enabled, telemetryState.InstallationId);

        // This runs only after the settings are saved and telemetry is applied. If it fails, those
        // changes stay in effect but the dialog stays open without a result.
        if (!SettingsStorage.TrySetStartup(LaunchAtStartup, out var startupError))
        {
            MessageBox.Show(this, startupError, "Could not update startup setting", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void RecordShortcut_Click(object sender, RoutedEventArgs e)
    {
        // Any earlier capture is stopped first, so CaptureShortcut is never attached twice.
        StopCapturingShortcut();
        _isCapturingShortcut = true;
        PreviewKeyDown += CaptureShortcut;
        _hotKeyManager.BeginCapture();
    }

    private void CaptureShortcut(object sender, KeyEventArgs e)
    {
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A press of a modifier alone is passed through unhandled, so the user can hold modifiers
        // before pressing the main key.
        if (GlobalHotKeyManager.IsModifierKey(key))
            return;

        e.Handled = true;
        var isSet = _hotKeyManager.HandleCapturedKey(e, out var status);
        if (!string.IsNullOrWhiteSpace(status))
            SetHotKeyLabel(status);

        // If the manager did not accept the key, capture continues, and its status text, if any,
        // is already shown.
        if (!isSet)
            return;

        IsHotKeySet = _hotKeyManager.HasHotKey;
        StopCapturingShortcut();
    }

    private void CancelShortcut_Click(object sender, RoutedEventArgs e)
    {
        // Cancel both ends capture and clears any existing shortcut, then shows the manager's
        // display text for the cleared state.
        StopCapturingShortcut();
        _hotKeyManager.Clear();
        IsHotKeySet = false;
        SetHotKeyLabel(_hotKeyManager.DisplayText);
    }

    private void OnCaptureStatusChanged(object? sender, string status)
        => SetHotKeyLabel(status);

    private void OnWindowClosed(object? sender, EventArgs args)
    {
        StopCapturingShortcut();
        _hotKeyManager.CaptureStatusChanged -= OnCaptureStatusChanged;
    }

    private void StopCapturingShortcut()
    {
        // This guard makes repeated calls harmless, for example from Cancel and then from the
        // Closed handler.
        if (!_isCapturingShortcut)
            return;

        PreviewKeyDown -= CaptureShortcut;
        _isCapturingShortcut = false;
        _hotKeyManager.EndCapture();
    }

    private void SetHotKeyLabel(string label)
    {
        ShortcutDisplayLabel.Text = label;
    }

    /// <summary>
    /// Physical devices are opt-out and virtual devices are opt-in: a new physical device in
    /// neither list shows as enabled, while a new virtual device shows as disabled until its id is
    /// in enabledVirtualIds. Virtual labels get a "(virtual)" suffix.
    /// </summary>
    private static void PopulatePreferences(
        ObservableCollection<DevicePreference> target,
        IEnumerable<AudioDeviceSnapshot> devices,
        ICollection<Guid> disabledPhysicalIds,
        ICollection<Guid> enabledVirtualIds)
    {
        target.Clear();
        foreach (var device in devices)
        {
            target.Add(new DevicePreference
            {
                Id = device.Id,
                Label = device.IsVirtual ? $"{device.Label}  (virtual)" : device.Label,
                IsEnabled = device.IsVirtual ? enabledVirtualIds.Contains(device.Id) : !disabledPhysicalIds.Contains(device.Id),
                IsVirtual = device.IsVirtual
            });
        }
    }

    /// <summary>
    /// This is the inverse of PopulatePreferences for physical devices: only unchecked ones are
    /// stored.
    /// </summary>
    private static List<Guid> DisabledPhysicalIds(IEnumerable<DevicePreference> preferences)
        => preferences.Where(device => !device.IsEnabled && !device.IsVirtual).Select(device => device.Id).ToList();

    /// <summary>
    /// Only checked virtual devices are stored, matching the opt-in rule in PopulatePreferences.
    /// </summary>
    private static List<Guid> EnabledVirtualIds(IEnumerable<DevicePreference> preferences)
        => preferences.Where(device => device.IsEnabled && device.IsVirtual).Select(device => device.Id).ToList();

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without raising PropertyChanged, so callers can chain
        // dependent notifications on the result.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
