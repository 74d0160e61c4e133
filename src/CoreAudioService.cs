/*
 * Wraps the Core Audio controller as a service that lists active playback and capture devices as
 * snapshots, switches the default device, sets volume and mute, and raises events when devices
 * change. Device-list notifications mark the volume and mute subscriptions as stale, and the next
 * device read rebuilds them before it enumerates. A resource owner holds the controller and every
 * device the service sees, so Dispose can release all of them in one place after the
 * subscriptions. Each setter reports failure as false rather than throwing.
 */
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;

namespace ua.ixnonix.sonactl;

public sealed class CoreAudioService : IAudioService, IDisposable
{
    /// <summary>
    /// Matched as case-insensitive substrings of the device's full name; "Boom " keeps its trailing
    /// space, so only names with that word followed by a space match.
    /// </summary>
    private static readonly string[] VirtualDevicePatterns =
    [
        "FxSound",
        "VoiceMeeter",
        "CABLE",
        "Virtual Audio Cable",
        "Voicemod",
        "NVIDIA Broadcast",
        "SteelSeries Sonar",
        "Boom3D",
        "Boom ",
        "Krisp"
    ];

    private readonly CoreAudioController _controller;
    /// <summary>
    /// Owns the controller and every device passed to TrackDevice, and releases them when it is
    /// disposed.
    /// </summary>
    private readonly AudioResourceOwner _resources;
    private readonly IDisposable _deviceSubscription;
    private readonly IDisposable _endpointNotifications;
    private IDisposable? _volumeSubscription;
    private IDisposable? _muteSubscription;
    /// <summary>
    /// Event callbacks check this flag, so no event is raised once Dispose has started.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Used only through Interlocked as a flag: 1 means the volume and mute subscriptions must be
    /// rebuilt before the next device read.
    /// </summary>
    private int _subscriptionsDirty;

    public event EventHandler? DevicesChanged;
    public event EventHandler<DeviceVolumeChanged>? VolumeChanged;
    public event EventHandler<DeviceMuteChanged>? MuteChanged;

    public CoreAudioService()
    {
        _controller = new CoreAudioController();
        _resources = new AudioResourceOwner();
        try
        {
            // Once it is handed to the resource owner, the controller is disposed with _resources
            // and not on its own.
            _resources.TryOwn(_controller, _controller.Dispose);
            CoreAudioCompatibility.DisableUnusedPolling();
            _endpointNotifications = CoreAudioCompatibility.QueueEndpointNotifications(_controller);
            // Add, remove and state-change notifications arrive in HandleDeviceChanged; stream
            // errors go to OnObservationError.
            _deviceSubscription = _controller.AudioDeviceChanged.Subscribe(
                new ActionObserver<DeviceChangedArgs>(HandleDeviceChanged, OnObservationError));
            // The volume and mute subscriptions are built by the first device read.
            _subscriptionsDirty = 1;
        }
        catch
        {
            // What was built so far is released; the controller goes with the resource owner.
            _endpointNotifications?.Dispose();
            // Disposing the owner also disposes the controller, which TryOwn gave to it above.
            _resources.Dispose();
            throw;
        }
    }

    public IReadOnlyList<AudioDeviceSnapshot> GetPlaybackDevices()
    {
        RefreshSubscriptionsIfNeeded();
        // If there is no default device the id is null, so no snapshot is marked as default.
        return GetSnapshots(_controller.GetPlaybackDevices(), _controller.DefaultPlaybackDevice?.Id);
    }

    public IReadOnlyList<AudioDeviceSnapshot> GetCaptureDevices()
    {
        RefreshSubscriptionsIfNeeded();
        return GetSnapshots(_controller.GetCaptureDevices(), _controller.DefaultCaptureDevice?.Id);
    }

    public bool TrySetDefaultPlaybackDevice(Guid deviceId)
    {
        return TrySetDefaultDevice(deviceId);
    }

    public bool TrySetDefaultCaptureDevice(Guid deviceId)
    {
        return TrySetDefaultDevice(deviceId);
    }

    /// <summary>
    /// Any exception from the lookup or the volume setter turns into false, so callers never see
    /// backend errors here.
    /// </summary>
    public bool TrySetVolume(Guid deviceId, double volume)
    {
        try
        {
            var device = _controller.GetDevice(deviceId);
            if (device is null)
            {
                return false;
            }

            device.Volume = volume;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TrySetMute(Guid deviceId, bool muted)
    {
        try
        {
            var device = _controller.GetDevice(deviceId);
            if (device is null)
            {
                return false;
            }

            // The mute state can only be flipped, so the toggle runs only when the current state
            // differs; the async call is blocked on so the result is known before returning.
            if (device.IsMuted != muted)
            {
                device.ToggleMuteAsync().GetAwaiter().GetResult();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var failures = new List<Exception>();

        // Notifications and subscriptions are released before the resource owner, which disposes
        // the controller and devices they depend on; a failure in one step does not stop the later
        // steps.
        foreach (var component in new IDisposable?[]
        {
            _endpointNotifications,
            _deviceSubscription,
            _volumeSubscription,
            _muteSubscription,
            _resources
        })
        {
            try
            {
                component?.Dispose();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        if (failures.Count > 0)
        {
            // Every collected failure is rethrown together, after all components have had their
            // turn.
            throw new AggregateException("Failed to clean up the audio backend.", failures);
        }
    }

    private IReadOnlyList<AudioDeviceSnapshot> GetSnapshots(IEnumerable<CoreAudioDevice> devices, Guid? defaultDeviceId)
    {
        // Only active devices are returned; disabled, unplugged and absent ones are left out, even
        // though RefreshEndpointSubscriptions still tracks them.
        return devices
            .Where(device => device.State == DeviceState.Active)
            .Select(device => new AudioDeviceSnapshot(
                device.Id,
                device.FullName,
                IsVirtualDevice(device.FullName),
                device.Id == defaultDeviceId,
                device.Volume,
                device.IsMuted))
            .ToArray();
    }

    private bool TrySetDefaultDevice(Guid deviceId)
    {
        try
        {
            var device = _controller.GetDevice(deviceId);
            if (device is null)
            {
                return false;
            }

            _controller.SetDefaultDevice(device);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void OnDevicesChanged(bool requiresReenumeration)
    {
        if (_disposed)
        {
            return;
        }

        if (requiresReenumeration)
        {
            // Only adds, removals and state changes mark the subscriptions stale, because those
            // can change which devices are active.
            Interlocked.Exchange(ref _subscriptionsDirty, 1);
        }

        DevicesChanged?.Invoke(this, new AudioDevicesChangedEventArgs(requiresReenumeration));
    }

    private void OnObservationError(Exception exception)
    {
        if (_disposed)
        {
            return;
        }

        // A failed notification stream may have stopped delivering, so the exception is reported
        // and the subscriptions are marked for rebuild on the next read.
        SentryTelemetry.CaptureException(exception);
        Interlocked.Exchange(ref _subscriptionsDirty, 1);
        OnDevicesChanged(requiresReenumeration: false);
    }

    private void RefreshSubscriptionsIfNeeded()
    {
        // Clearing the flag atomically lets one caller do the rebuild; a change that arrives
        // during the rebuild sets it again and triggers another one.
        if (Interlocked.Exchange(ref _subscriptionsDirty, 0) == 0)
        {
            return;
        }

        try
        {
            RefreshEndpointSubscriptions();
        }
        catch
        {
            // Marks the subscriptions stale again so the next device read retries the rebuild
            // instead of running without volume and mute events.
            Interlocked.Exchange(ref _subscriptionsDirty, 1);

            throw;
        }
    }

    private void RefreshEndpointSubscriptions()
    {
        // The old subscriptions are dropped first, so a device is never watched twice after a
        // rebuild.
        _volumeSubscription?.Dispose();
        _muteSubscription?.Dispose();

        // Devices in every state are enumerated so each one can be handed to the resource owner,
        // but only active ones get volume and mute subscriptions.
        var devices = _controller
            .GetDevices(DeviceType.Playback | DeviceType.Capture, DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged | DeviceState.NotPresent)
            .ToArray();

        foreach (var device in devices)
        {
            TrackDevice(device);
        }

        CoreAudioCompatibility.DisableUnusedSessionTracking(devices);

        var activeDevices = devices
            .Where(device => device.State == DeviceState.Active)
            .ToArray();

        _volumeSubscription = new CompositeDisposable(
            activeDevices.Select(device => device.VolumeChanged.Subscribe(new ActionObserver<DeviceVolumeChangedArgs>(change =>
            {
                if (!_disposed)
                {
                    VolumeChanged?.Invoke(this, new DeviceVolumeChanged(change.Device.Id, change.Volume));
                }
            }, OnObservationError))));

        _muteSubscription = new CompositeDisposable(
            activeDevices.Select(device => device.MuteChanged.Subscribe(new ActionObserver<DeviceMuteChangedArgs>(change =>
            {
                if (!_disposed)
                {
                    MuteChanged?.Invoke(this, new DeviceMuteChanged(change.Device.Id, change.IsMuted));
                }
            }, OnObservationError))));
    }

    private static bool IsVirtualDevice(string deviceName)
    {
        return VirtualDevicePatterns.Any(pattern =>
            deviceName.Contains(pattern, StringComparison.OrdinalIgnoreCase));
    }

    private void TrackDevice(CoreAudioDevice device)
    {
        // Gives the device to the resource owner with its release action, so it is cleaned up when
        // the service is disposed.
        _resources.TryOwn(device, () => CoreAudioCompatibility.ReleaseDevice(device));
    }

    private void HandleDeviceChanged(DeviceChangedArgs change)
    {
        if (change.Device is CoreAudioDevice coreAudioDevice)
        {
            TrackDevice(coreAudioDevice);
        }

        // Changes such as property or default-device updates pass false, which tells listeners a
        // state read is enough and leaves the subscriptions as they are.
        OnDevicesChanged(
            change is DeviceAddedArgs ||
            change is DeviceRemovedArgs ||
            change is DeviceStateChangedArgs);
    }

    /// <summary>
    /// Adapts two delegates to IObserver; completion is ignored.
    /// </summary>
    private sealed class ActionObserver<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;
        private readonly Action<Exception> _onError;

        public ActionObserver(Action<T> onNext, Action<Exception> onError)
        {
            _onNext = onNext;
            _onError = onError;
        }

        public void OnNext(T value)
        {
            _onNext(value);
        }

        public void OnError(Exception error)
        {
            _onError(error);
        }

        public void OnCompleted()
        {
        }
    }

    /// <summary>
    /// Disposes each item in order; an exception from one item stops the items after it.
    /// </summary>
    private sealed class CompositeDisposable : IDisposable
    {
        private readonly IDisposable[] _items;

        public CompositeDisposable(IEnumerable<IDisposable> items)
        {
            _items = items.ToArray();
        }

        public void Dispose()
        {
            foreach (var item in _items)
            {
                item.Dispose();
            }
        }
    }
}
