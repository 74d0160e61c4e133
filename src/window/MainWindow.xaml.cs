/*
 * Runs the main window of a tray-resident audio switcher that lists playback and capture devices,
 * switches defaults, sets volume and mute, cycles outputs from a global hotkey, puts back defaults
 * changed by other apps, and checks for updates. Window messages and worker events add requests to
 * DeviceRefreshQueue. A 400 ms debounce timer then runs OnLoadDebounceTick, which reads devices
 * through the worker and hands them to ApplyDeviceSnapshotAsync to filter, restore and bind. Two
 * counters, _audioRevision for device-list generations and _audioCommandRevision for local
 * commands, let late results be discarded. Closing only hides the window; ExitApp is the path that
 * lets it close and dispose everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using WF = System.Windows.Forms;

namespace ua.ixnonix.sonactl;

public partial class MainWindow : Window
{
    /// <summary>
    /// Load is called again at each use instead of being cached, so each step sees the latest saved
    /// participation, restore and theme settings.
    /// </summary>
    private readonly SettingsStorage _settingsStorage;

    /// <summary>
    /// Every audio read and command goes through this worker. Its events are marshalled to the
    /// dispatcher before any UI is touched.
    /// </summary>
    private readonly AudioServiceWorker _audioWorker;
    /// <summary>
    /// Holds pending work of two kinds, a full re-enumeration or a cheaper state read, so that many
    /// notifications fold into one read of each kind.
    /// </summary>
    private readonly DeviceRefreshQueue _deviceRefreshQueue = new();
    /// <summary>
    /// Bound as the DataContext of DevicesPanel; BeginScan, EndScan, ApplySnapshot and Fail drive
    /// its loading and error presentation.
    /// </summary>
    private readonly DeviceLoadingState _deviceLoadingState = new();
    private readonly DispatcherTimer _loadDebounceTimer;

    private readonly System.Drawing.Icon _trayIcon;
    private readonly WF.NotifyIcon _notifyIcon;
    private readonly WF.ContextMenuStrip _trayMenu;
    /// <summary>
    /// Shared with UpdateChecker and disposed in OnClosed. The 10 second timeout bounds the
    /// background update check.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Version _currentVersion;
    private readonly UpdatePresentationState _updateState = new();
    /// <summary>
    /// Hides the status toast 4 seconds after the most recent PostStatusText, because each post
    /// restarts it.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private SettingsView? _settingsView;
    private HwndSource? _hwndSource;
    private GlobalHotKeyManager? _hotKeyManager;
    /// <summary>
    /// Passed to DevicePolicy.SelectNext on the next hotkey press so cycling can continue from the
    /// device it last chose.
    /// </summary>
    private Guid? _lastCycledDeviceId;
    /// <summary>
    /// Set only when the current default output is in the visible, filtered list. It is the device
    /// that the restore logic switches back to.
    /// </summary>
    private Guid? _lastKnownGoodOutputId;
    private Guid? _lastKnownGoodInputId;
    private readonly RestoreTracker _outputRestoreTracker = new();
    private readonly RestoreTracker _inputRestoreTracker = new();
    /// <summary>
    /// Unfiltered device set with IsDefault corrected after any restore. SettingsView reads it
    /// through a lambda, so it always sees the latest assignment.
    /// </summary>
    private AudioDeviceSet _deviceSnapshot = AudioDeviceSet.Empty;
    /// <summary>
    /// Raised while code changes list selections, sliders or mute state, so the change handlers do
    /// not send those values back to the audio service as user commands.
    /// </summary>
    private bool _suppressEvents;
    private bool _updateCheckStarted;
    private bool _isExiting;
    /// <summary>
    /// Volatile because worker event handlers check it before they post to the dispatcher.
    /// </summary>
    private volatile bool _isDisposed;
    private bool _hasActivated;
    /// <summary>
    /// The two flags record which kind of read is running: a scan and a state read can overlap, but
    /// two of the same kind cannot.
    /// </summary>
    private bool _refreshInProgress;
    private bool _stateReadInProgress;
    /// <summary>
    /// Incremented after each completed full enumeration. Volume and mute updates posted earlier,
    /// and state reads started earlier, compare against it and give up when it has moved.
    /// </summary>
    private int _audioRevision;
    /// <summary>
    /// Incremented before every local switch, volume or mute command, hotkey cycle and settings
    /// save. Snapshots carry the value from before their read and are discarded by
    /// IsSnapshotOutdated when it differs.
    /// </summary>
    private int _audioCommandRevision;

    public MainWindow()
    {
        _settingsStorage = new SettingsStorage();
        // The saved theme is applied before InitializeComponent, so the window content is first
        // built under that theme.
        ThemeManager.Apply(_settingsStorage.Load().Theme);
        InitializeComponent();
        DevicesPanel.DataContext = _deviceLoadingState;
        // Falls back to 0.0.0 when the entry assembly or its version is unavailable; that value is
        // also what the update check compares against.
        _currentVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        VersionLabel.Text = ReleaseMetadata.FormatVersion(_currentVersion);
        ThemeButton.Content = ThemeManager.IsDark ? "☾" : "☀";
        ShowTab("Devices");
        _statusTimer.Tick += OnStatusTimerTick;

        // The worker receives a factory instead of a service, so it decides when the service is
        // created.
        _audioWorker = new AudioServiceWorker(() => new ReloadingAudioService(() => new CoreAudioService()));
        _audioWorker.DevicesChanged += OnAudioDevicesChanged;
        _audioWorker.VolumeChanged += OnDeviceVolumeChanged;
        _audioWorker.MuteChanged += OnDeviceMuteChanged;

        // Coalesce rapid WM_DEVICECHANGE events into a single device refresh.
        _loadDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _loadDebounceTimer.Tick += OnLoadDebounceTick;

        _trayMenu = new WF.ContextMenuStrip();
        _trayIcon = TrayIconLoader.Load();
        // The tray icon is visible from construction, before the window is ever shown, so the app
        // can be reached from the tray while hidden.
        _notifyIcon = new WF.NotifyIcon { Icon = _trayIcon, Visible = true, Text = "Sonactl", ContextMenuStrip = _trayMenu };
        SetupTrayIcon();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The hotkey manager, title-bar theme and message hook all need the native window handle,
        // which first exists at this point.
        base.OnSourceInitialized(e);
        var hWnd = new WindowInteropHelper(this).Handle;
        ThemeManager.ApplyTitleBar(hWnd);
        _hotKeyManager = new GlobalHotKeyManager(hWnd, _settingsStorage, CycleToNextOutputDevice);

        _hwndSource = HwndSource.FromHwnd(hWnd);
        _hwndSource?.AddHook(WindowProc);

        // The first load is a full enumeration, because the parameter defaults to true.
        ScheduleDeviceRefresh();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        // Windows does not always provide every device-interface notification. When
        // the settings window returns to the foreground after a refresh, verify that
        // the cached names, icons, and defaults still match the current system state.
        if (_hasActivated)
        {
            ScheduleDeviceRefresh(reenumerate: false);
        }

        // The first activation is skipped because OnSourceInitialized has already queued a full
        // enumeration.
        _hasActivated = true;
    }

    /// <summary>
    /// Runs for every window message. Device-change messages are classified by DeviceRefreshQueue,
    /// and every message is then passed to the hotkey manager, whose return value and handled flag
    /// are the hook's result.
    /// </summary>
    private IntPtr WindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (_isDisposed)
        {
            return IntPtr.Zero;
        }

        // Messages that announce a device arrival or removal queue a full enumeration. Other
        // recognised messages only queue a state read.
        if (DeviceRefreshQueue.ShouldRefreshAfterMessage(message, wParam.ToInt64()))
        {
            ScheduleDeviceRefresh();
        }
        else if (DeviceRefreshQueue.ShouldReloadStateAfterMessage(message, wParam.ToInt64()))
        {
            LoadDevices();
        }

        return _hotKeyManager is null ? IntPtr.Zero : _hotKeyManager.WndProc(hwnd, message, wParam, lParam, ref handled);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // OnContentRendered can run more than once, but the flag lets only one update check start.
        // It is fire-and-forget because CheckForUpdatesAsync catches its own exceptions.
        if (_updateCheckStarted)
        {
            return;
        }

        _updateCheckStarted = true;
        _ = CheckForUpdatesAsync();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_isExiting)
        {
            // Keep the process alive while hiding the settings window.
            e.Cancel = true;
            // Any hotkey recording in progress is cancelled first, so a shortcut is not left
            // half-captured while the window is hidden.
            _settingsView?.CancelRecording();
            Hide();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The guard lets the disposal block run only once, even if OnClosed is called again.
        if (!_isDisposed)
        {
            _isDisposed = true;
            // The timers are stopped before the worker is disposed, so no debounce tick or toast
            // tick runs against released resources.
            _loadDebounceTimer.Stop();
            _statusTimer.Stop();
            _statusTimer.Tick -= OnStatusTimerTick;
            _settingsView?.Dispose();

            // No service queue remains after disposal, so unsubscribe before closing
            // the worker and its Core Audio session.
            _loadDebounceTimer.Tick -= OnLoadDebounceTick;
            _audioWorker.DevicesChanged -= OnAudioDevicesChanged;
            _audioWorker.VolumeChanged -= OnDeviceVolumeChanged;
            _audioWorker.MuteChanged -= OnDeviceMuteChanged;
            if (_hotKeyManager is not null)
            {
                // The hook and the hotkey manager are created together in OnSourceInitialized, so
                // a non-null manager means the hook was added.
                _hwndSource?.RemoveHook(WindowProc);
                _hotKeyManager.Dispose();
            }
            _audioWorker.Dispose();
            _httpClient.Dispose();

            // The NotifyIcon is disposed before the icon and menu it refers to, which removes it
            // from the tray first.
            _notifyIcon.Dispose();
            _trayIcon.Dispose();
            _trayMenu.Dispose();
        }

        base.OnClosed(e);
    }

    private void SetupTrayIcon()
    {
        // Dispatcher.Invoke runs each tray action on the window's dispatcher thread, which the WPF
        // calls inside ShowWindow and OpenSettingsWindow require.
        _trayMenu.Items.Add("Show", null, (_, _) => Dispatcher.Invoke(ShowWindow));
        _trayMenu.Items.Add("Settings", null, (_, _) => Dispatcher.Invoke(OpenSettingsWindow));
        _trayMenu.Items.Add(new WF.ToolStripSeparator());
        _trayMenu.Items.Add("Exit", null, (_, _) => Dispatcher.Invoke(ExitApp));

        _notifyIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowWindow);
    }

    private void OnAudioDevicesChanged(object? sender, EventArgs args)
    {
        if (_isDisposed)
        {
            return;
        }

        // Disposal is checked before posting and again inside the posted action, because the
        // window may close between the two.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isDisposed)
            {
                return;
            }

            // Only AudioDevicesChangedEventArgs that explicitly says RequiresReenumeration is
            // false leads to a cheap state read. Plain EventArgs or any other argument type queues
            // a full enumeration.
            ScheduleDeviceRefresh(args is not AudioDevicesChangedEventArgs { RequiresReenumeration: false });
        }));
    }

    private void OnDeviceVolumeChanged(object? sender, DeviceVolumeChanged change) =>
        UpdateDeviceOnDispatcher(change.DeviceId, device => device.Volume = change.Volume);

    private void OnDeviceMuteChanged(object? sender, DeviceMuteChanged change) =>
        UpdateDeviceOnDispatcher(change.DeviceId, device => device.IsMuted = change.IsMuted);

    /// <summary>
    /// Applies one volume or mute change to the matching item in the lists being displayed. The
    /// revision is captured on the calling thread; if a full enumeration finishes before the posted
    /// action runs, the lists have been replaced and the change is dropped. _suppressEvents keeps
    /// the slider or toggle from echoing the value back to the audio service.
    /// </summary>
    private void UpdateDeviceOnDispatcher(Guid id, Action<AudioDevice> update)
    {
        if (_isDisposed)
        {
            return;
        }

        // Only update the currently displayed snapshot. A full enumeration remains
        // responsible for device-set changes, names, icons, and defaults.
        var revision = Volatile.Read(ref _audioRevision);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isDisposed || revision != _audioRevision)
            {
                return;
            }

            _suppressEvents = true;
            try
            {
                var device = FindVisibleDevice(id);
                if (device is not null)
                {
                    update(device);
                }
            }
            finally
            {
                _suppressEvents = false;
            }
        }));
    }

    /// <summary>
    /// Runs the single queued device read and is the only caller of ReadDevicesAsync. It is
    /// triggered by the debounce timer and, directly, by the Refresh button. After the read it
    /// applies the snapshot, refreshes the settings pane when it is visible, and starts the timer
    /// again if more runnable work has queued.
    /// </summary>
    private async void OnLoadDebounceTick(object? sender, EventArgs args)
    {
        // Stopping the timer first means a tick called directly by the Refresh button also absorbs
        // any pending debounce.
        _loadDebounceTimer.Stop();

        // A state read must not consume a newly requested refresh, and an active scan
        // must not be extended by every device-change notification.
        if (_isDisposed || !_deviceRefreshQueue.TryTake(out var reenumerate, !_stateReadInProgress, !_refreshInProgress))
        {
            return;
        }

        // A full scan shows a busy state and disables the Refresh button until the finally block
        // restores it.
        if (reenumerate)
        {
            _refreshInProgress = true;
            _deviceLoadingState.BeginScan();
            RefreshButton.IsEnabled = false;
            RefreshButton.ToolTip = "Refreshing audio devices…";
            FooterStatusText.Text = "Refreshing audio devices…";
        }
        else
        {
            _stateReadInProgress = true;
        }

        // A state read keeps the device-list revision so that a local switch remains
        // authoritative. A re-enumeration can replace that local snapshot.
        var commandRevision = _audioCommandRevision;
        var audioRevision = _audioRevision;
        try
        {
            var snapshot = await _audioWorker.ReadDevicesAsync(reenumerate);
            if (_isDisposed)
            {
                return;
            }

            if (!reenumerate && audioRevision != _audioRevision)
            {
                // If Windows reports that the set of devices changed while the cheap
                // state read was running, repeat it as a full enumeration.
                LoadDevices();
                return;
            }

            if (reenumerate)
            {
                // Incremented before the new lists are bound. Volume and mute updates posted
                // against the old lists are then rejected, and a state read already running also
                // sees the change.
                Interlocked.Increment(ref _audioRevision);
            }

            // Passes the command revision taken before the read, so a switch made during the read
            // makes this snapshot outdated.
            await ApplyDeviceSnapshotAsync(snapshot, commandRevision);
            if (_isDisposed)
            {
                return;
            }

            if (SettingsPanel.Visibility == Visibility.Visible)
            {
                _settingsView?.Refresh();
            }

            // If Windows reported further device changes while this refresh was running,
            // restart the single worker once after the current command completes.
            if (reenumerate)
            {
                LoadDevices();
            }
        }
        catch (Exception error)
        {
            if (!_isDisposed)
            {
                // Failures are reported through telemetry and the status toast instead of
                // escaping, since this is an async void handler.
                SentryTelemetry.CaptureException(error);
                _deviceLoadingState.Fail();
                PostStatusText("Could not refresh audio devices. " + error.Message);
            }
        }
        finally
        {
            // Clears only the flag for the kind of read this tick took, so an overlapping read of
            // the other kind keeps its own flag.
            if (reenumerate)
            {
                _refreshInProgress = false;
                _deviceLoadingState.EndScan();
            }
            else
            {
                _stateReadInProgress = false;
            }

            if (!_isDisposed)
            {
                if (reenumerate)
                {
                    RefreshButton.IsEnabled = true;
                    RefreshButton.ToolTip = "Refresh audio devices";
                    FooterStatusText.Text = "Runs in the system tray · Close to hide";
                }

                // ScheduleDeviceRefresh does not start the timer while a request of the same kind
                // is running, so any work that queued meanwhile is started here after the usual
                // 400 ms delay.
                if (HasRunnableDeviceWork)
                {
                    _loadDebounceTimer.Interval = TimeSpan.FromMilliseconds(400);
                    _loadDebounceTimer.Start();
                }
            }
        }
    }

    /// <summary>
    /// Always records the request, but starts the timer only when it could run and is not already
    /// counting. A running timer is not reset, so requests at 0, 100 and 300 ms produce one tick at
    /// about 400 ms that takes all of them.
    /// </summary>
    private void ScheduleDeviceRefresh(bool reenumerate = true)
    {
        if (_isDisposed)
        {
            return;
        }

        _deviceRefreshQueue.Request(reenumerate);
        if (!HasRunnableDeviceWork || _loadDebounceTimer.IsEnabled)
        {
            return;
        }

        // Wait a short time first so that Windows can expose audio endpoints after
        // the notification that announces a device interface arrival or removal.
        _loadDebounceTimer.Interval = TimeSpan.FromMilliseconds(400);
        _loadDebounceTimer.Start();
    }

    /// <summary>
    /// A cheap state read. Used after every local command to read back the real default, volume and
    /// mute values.
    /// </summary>
    private void LoadDevices() => ScheduleDeviceRefresh(reenumerate: false);

    /// <summary>
    /// A pending full scan counts only when no scan is running, and a pending state read only when
    /// no state read is running. For example, a state read can start while a scan is in progress,
    /// but a second scan cannot.
    /// </summary>
    private bool HasRunnableDeviceWork =>
        (!_refreshInProgress && _deviceRefreshQueue.RequiresReenumeration)
        || (!_stateReadInProgress && _deviceRefreshQueue.HasPendingStateRead);

    /// <summary>
    /// Filters the snapshot by the participation settings, builds view models, may switch a default
    /// back to the last known good device, then binds the lists, counts and tray text. Each await
    /// is followed by an outdated check, so a local switch made meanwhile wins over this snapshot.
    /// </summary>
    private async Task ApplyDeviceSnapshotAsync(AudioDeviceSet snapshot, int commandRevision)
    {
        if (IsSnapshotOutdated(commandRevision))
        {
            // A newer local switch is more recent than this audio snapshot.
            return;
        }

        try
        {
            var settings = _settingsStorage.Load();
            var playbackSnapshots = snapshot.Playback;
            var captureSnapshots = snapshot.Capture;
            // The restore targets are copied before any await, so the worker lambdas use the
            // values that belonged to this snapshot even if the fields change.
            var restoreOutputId = _lastKnownGoodOutputId;
            var restoreInputId = _lastKnownGoodInputId;
            var visiblePlaybackSnapshots = DevicePolicy.Filter(
                playbackSnapshots,
                settings.DisabledOutputDeviceIds.ToHashSet(),
                settings.EnabledVirtualOutputDeviceIds.ToHashSet());
            var visibleCaptureSnapshots = DevicePolicy.Filter(
                captureSnapshots,
                settings.DisabledInputDeviceIds.ToHashSet(),
                settings.EnabledVirtualInputDeviceIds.ToHashSet());
            // Defaults come from the unfiltered lists, so the system default can be a hidden
            // device that is missing from outputItems or inputItems.
            var defaultOutputId = playbackSnapshots.FirstOrDefault(device => device.IsDefault)?.Id;
            var defaultInputId = captureSnapshots.FirstOrDefault(device => device.IsDefault)?.Id;
            var outputItems = visiblePlaybackSnapshots.Select(snapshot => ToViewModel(snapshot, false)).ToList();
            var inputItems = visibleCaptureSnapshots.Select(snapshot => ToViewModel(snapshot, true)).ToList();

            // The tracker receives the restore settings, whether there are visible devices and a
            // default, whether that default is visible, and whether the last known good device is
            // still visible. The decision itself belongs to RestoreTracker.
            if (_outputRestoreTracker.ShouldRestore(
                    settings.EnableRestore,
                    settings.AlwaysRestore,
                    outputItems.Count > 0 && defaultOutputId.HasValue,
                    outputItems.Any(device => device.Id == defaultOutputId),
                    _lastKnownGoodOutputId.HasValue && outputItems.Any(device => device.Id == _lastKnownGoodOutputId)))
            {
                // The revision is checked again on the worker, so a user command already queued
                // ahead of this restore stops it from overriding the user's choice.
                var restored = await _audioWorker.ExecuteAsync(service =>
                {
                    // A switch after snapshot creation is more recent than this safety net.
                    return Volatile.Read(ref _audioCommandRevision) == commandRevision &&
                           service.TrySetDefaultPlaybackDevice(restoreOutputId!.Value);
                });
                if (restored)
                {
                    defaultOutputId = restoreOutputId;
                    // The view-model flags are updated at once, so the selection and tray text
                    // show the restored device without waiting for another read.
                    SetDefault(outputItems, defaultOutputId);
                    PostStatusText("✔ Restored audio output (external app changed it).");
                }
            }

            if (IsSnapshotOutdated(commandRevision))
            {
                return;
            }

            if (_inputRestoreTracker.ShouldRestore(
                    settings.EnableRestore,
                    settings.AlwaysRestore,
                    inputItems.Count > 0 && defaultInputId.HasValue,
                    inputItems.Any(device => device.Id == defaultInputId),
                    _lastKnownGoodInputId.HasValue && inputItems.Any(device => device.Id == _lastKnownGoodInputId)))
            {
                var restored = await _audioWorker.ExecuteAsync(service =>
                {
                    return Volatile.Read(ref _audioCommandRevision) == commandRevision &&
                           service.TrySetDefaultCaptureDevice(restoreInputId!.Value);
                });
                if (restored)
                {
                    defaultInputId = restoreInputId;
                    SetDefault(inputItems, defaultInputId);
                    PostStatusText("✔ Restored audio input (external app changed it).");
                }
            }

            if (IsSnapshotOutdated(commandRevision))
            {
                return;
            }

            // Rebuilt from the unfiltered lists with IsDefault recomputed from the possibly
            // restored ids, so SettingsView sees hidden devices with the correct default.
            _deviceSnapshot = new AudioDeviceSet(
                playbackSnapshots.Select(device => device with { IsDefault = device.Id == defaultOutputId }).ToArray(),
                captureSnapshots.Select(device => device with { IsDefault = device.Id == defaultInputId }).ToArray());

            // Setting ItemsSource and SelectedItem raises SelectionChanged; with suppression on,
            // those handlers return without issuing switch commands. The finally block resets it.
            _suppressEvents = true;
            OutputDeviceList.ItemsSource = outputItems;
            InputDeviceList.ItemsSource = inputItems;
            // The selection becomes null when the default device is hidden by the participation
            // settings.
            OutputDeviceList.SelectedItem = outputItems.FirstOrDefault(device => device.Id == defaultOutputId);
            InputDeviceList.SelectedItem = inputItems.FirstOrDefault(device => device.Id == defaultInputId);
            // Only a visible default becomes the last known good target, so a hidden device is
            // never chosen for restore.
            if (defaultOutputId.HasValue && outputItems.Any(device => device.Id == defaultOutputId))
            {
                _lastKnownGoodOutputId = defaultOutputId;
            }
            if (defaultInputId.HasValue && inputItems.Any(device => device.Id == defaultInputId))
            {
                _lastKnownGoodInputId = defaultInputId;
            }
            OutputCount.Text = outputItems.Count.ToString();
            InputCount.Text = inputItems.Count.ToString();
            OutputEmpty.Visibility = outputItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            InputEmpty.Visibility = inputItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _deviceLoadingState.ApplySnapshot();

            var currentOutput = outputItems.FirstOrDefault(device => device.IsDefault);
            // Uses the view-model flag, so a restore performed above is already reflected in the
            // tooltip.
            _notifyIcon.Text = TruncateForTray(currentOutput is null ? "Sonactl" : "Sonactl — " + currentOutput.Label);

            // Reported only when both lists are empty after filtering, which can happen while the
            // system still has devices.
            if (outputItems.Count == 0 && inputItems.Count == 0)
            {
                PostStatusText("No participating audio devices. Check device participation in Settings.");
            }
        }
        catch (Exception error)
        {
            if (!_isDisposed)
            {
                SentryTelemetry.CaptureException(error);
                _deviceLoadingState.Fail();
                PostStatusText("✖ Error loading devices: " + error.Message);
            }
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    // Rejects results obtained before the most recent local audio command.
    private bool IsSnapshotOutdated(int commandRevision)
    {
        // After disposal every snapshot counts as outdated, so callers stop before touching the
        // window.
        if (_isDisposed)
        {
            return true;
        }

        if (commandRevision == _audioCommandRevision)
        {
            return false;
        }

        // Read a refreshed device state after the newer switch completes.
        LoadDevices();
        return true;
    }

    /// <summary>
    /// Called by the global hotkey manager. The command revision is raised first, which invalidates
    /// any snapshot read in flight. The device listing, the choice of the next device and the
    /// switch all run inside one worker command, so the choice is made from the list that is then
    /// switched. A null result, meaning nothing to choose or a failed switch, ends silently.
    /// </summary>
    public async void CycleToNextOutputDevice()
    {
        if (_isDisposed)
        {
            return;
        }

        var settings = _settingsStorage.Load();
        var lastCycledId = _lastCycledDeviceId;
        Interlocked.Increment(ref _audioCommandRevision);
        _outputRestoreTracker.ResetAfterUserSelection();
        try
        {
            var next = await _audioWorker.ExecuteAsync(service =>
            {
                var playbackDevices = service.GetPlaybackDevices();
                var visibleDevices = DevicePolicy.Filter(
                    playbackDevices,
                    settings.DisabledOutputDeviceIds.ToHashSet(),
                    settings.EnabledVirtualOutputDeviceIds.ToHashSet());
                var currentId = playbackDevices.FirstOrDefault(device => device.IsDefault)?.Id;
                var selected = DevicePolicy.SelectNext(visibleDevices, currentId, lastCycledId);
                return selected is not null && service.TrySetDefaultPlaybackDevice(selected.Id) ? selected : null;
            });
            if (_isDisposed || next is null)
            {
                return;
            }

            // Remembered for SelectNext only after a successful switch.
            _lastCycledDeviceId = next.Id;
            PostStatusText("✔ Switched to: " + next.Label);
            // Reads the state back and shows a system toast in addition to the in-window status.
            LoadDevices();
            ShowSwitchToast(next.Label);
        }
        catch (Exception error)
        {
            if (!_isDisposed)
            {
                SentryTelemetry.CaptureException(error);
                PostStatusText("Could not cycle audio devices. " + error.Message);
            }
        }
    }

    private async void OutputDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by code under suppression, and a null selection when the list is
        // cleared.
        if (_suppressEvents || OutputDeviceList.SelectedItem is not AudioDevice device) return;
        // A user choice resets the restore tracker, so the new default is not treated as an
        // external change to undo.
        _outputRestoreTracker.ResetAfterUserSelection();
        var success = await ExecuteAudioCommandAsync(service => service.TrySetDefaultPlaybackDevice(device.Id));
        if (_isDisposed) return;
        PostStatusText(success ? "✔ Switched to: " + device.Label : "✖ Failed to switch device.");
        // Reads the state back on success as well as on failure, so the list shows the real
        // default in either case.
        LoadDevices();
    }

    private async void InputDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents || InputDeviceList.SelectedItem is not AudioDevice device) return;
        _inputRestoreTracker.ResetAfterUserSelection();
        var success = await ExecuteAudioCommandAsync(service => service.TrySetDefaultCaptureDevice(device.Id));
        if (_isDisposed) return;
        PostStatusText(success ? "✔ Switched to: " + device.Label : "✖ Failed to switch device.");
        LoadDevices();
    }

    private async void VolumeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The Tag carries the device id. The IsLoaded check skips value changes raised while the
        // slider is still being loaded.
        if (_suppressEvents || sender is not Slider { Tag: Guid id } slider || !slider.IsLoaded) return;
        var volume = e.NewValue;
        var success = await ExecuteAudioCommandAsync(service => service.TrySetVolume(id, volume));
        if (_isDisposed) return;
        if (!success)
        {
            PostStatusText("Could not change volume. The device may be unavailable.");
            // On failure a state read resets the slider to the device's real volume.
            LoadDevices();
        }
    }

    private async void MuteButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not ButtonBase { Tag: Guid id } || FindVisibleDevice(id) is not { } device) return;
        // A ToggleButton has already flipped IsChecked when the click arrives, so that value is
        // the requested state; any other button inverts the model's current state.
        var newMuted = sender is ToggleButton { IsChecked: { } isChecked } ? isChecked : !device.IsMuted;
        var success = await ExecuteAudioCommandAsync(service => service.TrySetMute(id, newMuted));
        if (_isDisposed) return;
        // The item is looked up again after the await, because a refresh may have replaced the
        // lists meanwhile.
        device = FindVisibleDevice(id)!;
        if (device is null) return;
        if (success)
        {
            device.IsMuted = newMuted;
        }
        else
        {
            if (sender is ToggleButton toggleButton)
            {
                // SetCurrentValue puts the toggle back to the model's value without replacing any
                // binding on IsChecked.
                toggleButton.SetCurrentValue(ToggleButton.IsCheckedProperty, device.IsMuted);
            }
            PostStatusText("Could not change mute. The device may be unavailable.");
        }
    }

    /// <summary>
    /// Raises the command revision before queuing the command, so any snapshot read started earlier
    /// is rejected by IsSnapshotOutdated. Exceptions are reported and turned into false, so callers
    /// handle only a boolean.
    /// </summary>
    private async Task<bool> ExecuteAudioCommandAsync(Func<ReloadingAudioService, bool> command)
    {
        if (_isDisposed)
        {
            return false;
        }

        Interlocked.Increment(ref _audioCommandRevision);
        try
        {
            return await _audioWorker.ExecuteAsync(command);
        }
        catch (Exception error)
        {
            if (!_isDisposed)
            {
                SentryTelemetry.CaptureException(error);
                PostStatusText("Audio operation failed. " + error.Message);
            }

            return false;
        }
    }

    /// <summary>
    /// Searches the output list first, then the input list, in whatever items are bound at the
    /// moment of the call.
    /// </summary>
    private AudioDevice? FindVisibleDevice(Guid id) =>
        OutputDeviceList.Items.OfType<AudioDevice>().FirstOrDefault(device => device.Id == id)
        ?? InputDeviceList.Items.OfType<AudioDevice>().FirstOrDefault(device => device.Id == id);

    private void OpenSettingsWindow()
    {
        // Nothing happens until OnSourceInitialized has created the hotkey manager, which
        // SettingsView needs.
        if (_hotKeyManager is null)
        {
            return;
        }

        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            ShowWindow();
        }

        // The settings view is created once and reused. The snapshot lambda lets it read the
        // latest device set rather than a copy from construction.
        if (_settingsView is null)
        {
            _settingsView = new SettingsView(() => _deviceSnapshot, _settingsStorage, _hotKeyManager, PostStatusText, OnPreferencesChanged);
            SettingsPanel.Content = _settingsView;
        }

        ShowTab("Settings");
    }

    private void OnPreferencesChanged()
    {
        // A settings save invalidates queued snapshots. Read one more time so the
        // presentation does not wait for the next hardware/session notification.
        Interlocked.Increment(ref _audioCommandRevision);
        LoadDevices();
    }

    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApp()
    {
        // The flag makes OnClosing let the close through instead of hiding, so OnClosed then
        // disposes resources.
        _isExiting = true;
        Close();
    }

    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        var newTheme = ThemeManager.IsDark ? "Light" : "Dark";
        // The theme is changed only after it has been saved successfully; if the save fails, the
        // display and the setting stay in step.
        if (!_settingsStorage.TryUpdate(settings => settings.Theme = newTheme, out var error))
        {
            PostStatusText("Could not save theme: " + error);
            return;
        }

        ThemeManager.Apply(newTheme);
        ThemeManager.ApplyTitleBar(new WindowInteropHelper(this).Handle);
        ThemeButton.Content = ThemeManager.IsDark ? "☾" : "☀";
        PostStatusText(newTheme + " theme saved");
    }

    private void TabDevices_Click(object sender, RoutedEventArgs e) => ShowTab("Devices");

    private void TabAbout_Click(object sender, RoutedEventArgs e) => ShowTab("About");

    private void OpenLink_RequestNavigate(object? sender, RequestNavigateEventArgs e)
    {
        // Shell execution opens the link with the system's default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }


    private void OpenSettings_Click(object sender, RoutedEventArgs e) => OpenSettingsWindow();

    /// <summary>
    /// Queues a full enumeration and runs the tick at once, skipping the 400 ms delay. If a scan is
    /// already running, TryTake declines and the request waits in the queue.
    /// </summary>
    private void RefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        _deviceRefreshQueue.Request(true);
        OnLoadDebounceTick(this, EventArgs.Empty);
    }

    /// <summary>Shows a compact messaging-style notification over the main window.</summary>
    private void PostStatusText(string status)
    {
        if (_isDisposed)
        {
            return;
        }

        StatusText.Text = status;
        StatusToast.Visibility = Visibility.Visible;
        // Raises a live-region event so screen readers announce the new status text.
        UIElementAutomationPeer.FromElement(StatusText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        // Restarting the timer keeps the toast visible for a full 4 seconds after the latest
        // message.
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    private void OnStatusTimerTick(object? sender, EventArgs args)
    {
        _statusTimer.Stop();
        StatusToast.Visibility = Visibility.Collapsed;
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // Architectures other than x64 and Arm64 use the lowercase enum name; X86, for
            // example, becomes "x86".
            var architecture = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                var value => value.ToString().ToLowerInvariant()
            };
            var checker = new UpdateChecker(_httpClient);
            var update = await checker.CheckAsync(_currentVersion, architecture);
            if (update is null || _isDisposed)
            {
                return;
            }

            _updateState.SetAvailable(update);
            // The banner and About notice are updated before the toast decision, so they show even
            // when the toast was already shown for this version.
            RefreshUpdateNotices();

            // Load the latest saved state after the network request finishes, preserving
            // settings changed while the check ran. Only this small field is updated.
            var settings = _settingsStorage.Load();
            if (UpdateNotificationPolicy.ShouldShowToast(update.Version, settings.LastNotifiedUpdateVersion))
            {
                ShowUpdateToast(update);
                settings.LastNotifiedUpdateVersion = update.Version.ToString(3);
                if (!_settingsStorage.TrySave(settings, out var saveError))
                {
                    SentryTelemetry.CaptureException(
                        new InvalidOperationException("Could not save update notification state: " + saveError));
                }
            }
        }
        catch (ObjectDisposedException) when (_isDisposed)
        {
            // The window can close while the background check is still running.
        }
        catch (Exception error)
        {
            SentryTelemetry.CaptureException(error);
        }
    }

    /// <summary>
    /// Does nothing until an update has been found. Both texts are set each time, and each notice's
    /// visibility follows its own flag in UpdatePresentationState.
    /// </summary>
    private void RefreshUpdateNotices()
    {
        var update = _updateState.AvailableUpdate;
        if (update is null)
        {
            return;
        }

        UpdateBannerText.Text = $"Sonactl {update.Version.ToString(3)} is ready to download";
        AboutUpdateText.Text = $"Sonactl {update.Version.ToString(3)} is available";
        UpdateBanner.Visibility = _updateState.ShowMainBanner ? Visibility.Visible : Visibility.Collapsed;
        AboutUpdateNotice.Visibility = _updateState.ShowAboutNotice ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        _updateState.DismissMainBanner();
        RefreshUpdateNotices();
    }

    private void OpenUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Opens the release page only when an update has been recorded.
        if (_updateState.AvailableUpdate is { } update)
        {
            Process.Start(new ProcessStartInfo(update.PageUrl.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Compares exact tab names. A name that matches none of them hides all three panels and
    /// unchecks all tab buttons.
    /// </summary>
    private void ShowTab(string tab)
    {
        // If the user leaves the Settings tab while recording a shortcut, stop recording
        // but remain on the settings pane. This method also runs when that pane is shown.
        if (tab != "Settings")
        {
            _settingsView?.CancelRecording();
        }

        DevicesPanel.Visibility = tab == "Devices" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = tab == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        AboutPanel.Visibility = tab == "About" ? Visibility.Visible : Visibility.Collapsed;

        TabDevicesBtn.IsChecked = tab == "Devices";
        TabSettingsBtn.IsChecked = tab == "Settings";
        TabAboutBtn.IsChecked = tab == "About";

        // The settings view is refreshed each time the pane is shown, so it reflects the current
        // device snapshot.
        if (tab == "Settings")
        {
            _settingsView?.Refresh();
        }

        PageScroller.ScrollToTop();
    }

    private static void ShowSwitchToast(string deviceLabel)
    {
        var toast = new ToastContentBuilder()
            .AddText("Audio Output Switched")
            .AddText(deviceLabel)
            .GetToastContent()
            .GetXml();

        // Windows replaces an earlier toast with the same Tag and Group, so repeated hotkey
        // switches leave only the latest notification.
        var notification = new Windows.UI.Notifications.ToastNotification(toast)
        {
            Tag = "audio-switch",
            Group = "audio-switcher"
        };

        ToastNotificationManagerCompat.CreateToastNotifier().Show(notification);
    }

    private static void ShowUpdateToast(AvailableUpdate update)
    {
        // The button uses protocol activation with the update page's address, so pressing it opens
        // the page outside the app.
        var toast = new ToastContentBuilder()
            .AddText($"Sonactl {update.Version.ToString(3)} is available")
            .AddText("Open the Sonactl page to download the update.")
            .AddButton(new ToastButton()
                .SetContent("View update")
                .SetProtocolActivation(update.PageUrl))
            .GetToastContent()
            .GetXml();

        var notification = new Windows.UI.Notifications.ToastNotification(toast)
        {
            Tag = "available-update",
            Group = "sonactl-updates"
        };

        ToastNotificationManagerCompat.CreateToastNotifier().Show(notification);
    }

    /// <summary>
    /// The input flag only chooses the glyph; every other field is copied unchanged from the
    /// snapshot.
    /// </summary>
    private static AudioDevice ToViewModel(AudioDeviceSnapshot snapshot, bool input) =>
        new()
        {
            Id = snapshot.Id,
            Label = snapshot.Label,
            Volume = snapshot.Volume,
            IsMuted = snapshot.IsMuted,
            IsVirtual = snapshot.IsVirtual,
            DeviceGlyph = input ? "\uE720" : "\uE767",
            IsDefault = snapshot.IsDefault
        };

    /// <summary>
    /// Marks at most the one matching device as default; a null id clears the flag on every device.
    /// </summary>
    private static void SetDefault(IEnumerable<AudioDevice> devices, Guid? defaultId)
    {
        foreach (var device in devices)
        {
            device.IsDefault = defaultId.HasValue && device.Id == defaultId.Value;
        }
    }

    /// <summary>
    /// Text of 63 characters or fewer is kept as is. A 70-character label becomes its first 60
    /// characters plus "...", which is 63 characters.
    /// </summary>
    private static string TruncateForTray(string text) => text.Length <= 63 ? text : text[..60] + "...";
}
