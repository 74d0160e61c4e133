// Stand-in for the AudioSwitcher.AudioApi.CoreAudio package's controller: it lists the endpoints of
// AudioEndpointTable, switches the default and reports endpoint changes, which reach it through a
// notification client as Windows' IMMNotificationClient callbacks reach the real one.
namespace AudioSwitcher.AudioApi.CoreAudio;

public sealed class CoreAudioController : IDisposable, ISystemAudioEventClient
{
    private const DeviceState AnyState =
        DeviceState.Active | DeviceState.Disabled | DeviceState.NotPresent | DeviceState.Unplugged;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, CoreAudioDevice> _devices = [];
    private readonly Broadcaster<DeviceChangedArgs> _audioDeviceChanged = new();
    private readonly SystemEventNotificationClient _notificationClient;
    private bool _disposed;

    public CoreAudioController()
    {
        _notificationClient = new SystemEventNotificationClient(this);
        AudioEndpointTable.Register(_notificationClient);
    }

    public IObservable<DeviceChangedArgs> AudioDeviceChanged => _audioDeviceChanged;

    public CoreAudioDevice? DefaultPlaybackDevice => GetDefault(DeviceType.Playback);

    public CoreAudioDevice? DefaultCaptureDevice => GetDefault(DeviceType.Capture);

    public IEnumerable<CoreAudioDevice> GetPlaybackDevices() => GetDevices(DeviceType.Playback, AnyState);

    public IEnumerable<CoreAudioDevice> GetCaptureDevices() => GetDevices(DeviceType.Capture, AnyState);

    public IEnumerable<CoreAudioDevice> GetDevices(DeviceType type, DeviceState state) =>
        AudioEndpointTable.Find(type, state).Select(endpoint => GetDevice(endpoint)).ToArray();

    public CoreAudioDevice? GetDevice(Guid id) =>
        AudioEndpointTable.Find(id) is { } endpoint ? GetDevice(endpoint) : null;

    /// <summary>
    /// The device's own type decides which default it becomes.
    /// </summary>
    public bool SetDefaultDevice(CoreAudioDevice device) => AudioEndpointTable.SetDefault(device.Id);

    public void Dispose()
    {
        CoreAudioDevice[] devices;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            devices = [.. _devices.Values];
            _devices.Clear();
        }

        AudioEndpointTable.Unregister(_notificationClient);
        foreach (var device in devices)
        {
            device.Dispose();
        }
    }

    void ISystemAudioEventClient.OnDeviceAdded(Guid deviceId) =>
        Raise(deviceId, device => new DeviceAddedArgs(device));

    void ISystemAudioEventClient.OnDeviceRemoved(Guid deviceId)
    {
        CoreAudioDevice? device;
        lock (_gate)
        {
            _devices.Remove(deviceId, out device);
        }

        if (device is not null)
        {
            _audioDeviceChanged.OnNext(new DeviceRemovedArgs(device));
        }
    }

    void ISystemAudioEventClient.OnDeviceStateChanged(Guid deviceId) =>
        Raise(deviceId, device => new DeviceStateChangedArgs(device));

    void ISystemAudioEventClient.OnDefaultDeviceChanged(Guid deviceId) =>
        Raise(deviceId, device => new DefaultDeviceChangedArgs(device));

    private void Raise(Guid deviceId, Func<CoreAudioDevice, DeviceChangedArgs> change)
    {
        lock (_gate)
        {
            // A notification already on its way when the controller was disposed is dropped.
            if (_disposed)
            {
                return;
            }
        }

        if (GetDevice(deviceId) is { } device)
        {
            _audioDeviceChanged.OnNext(change(device));
        }
    }

    private CoreAudioDevice? GetDefault(DeviceType type) =>
        AudioEndpointTable.GetDefault(type) is { } id ? GetDevice(id) : null;

    private CoreAudioDevice GetDevice(AudioEndpoint endpoint)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_devices.TryGetValue(endpoint.Id, out var device))
            {
                device = new CoreAudioDevice(endpoint);
                _devices.Add(endpoint.Id, device);
            }

            return device;
        }
    }
}

/// <summary>
/// The controller's side of Windows' endpoint notifications.
/// </summary>
internal interface ISystemAudioEventClient
{
    void OnDeviceAdded(Guid deviceId);

    void OnDeviceRemoved(Guid deviceId);

    void OnDeviceStateChanged(Guid deviceId);

    void OnDefaultDeviceChanged(Guid deviceId);
}

/// <summary>
/// Registered with the table as the controller's notification callback; it holds the controller
/// weakly and hands each notification to whatever client its reference points at.
/// </summary>
internal sealed class SystemEventNotificationClient(ISystemAudioEventClient client)
{
    private readonly WeakReference _innerClient = new(client);

    public void OnDeviceAdded(Guid deviceId) => Deliver(client => client.OnDeviceAdded(deviceId));

    public void OnDeviceRemoved(Guid deviceId) => Deliver(client => client.OnDeviceRemoved(deviceId));

    public void OnDeviceStateChanged(Guid deviceId) => Deliver(client => client.OnDeviceStateChanged(deviceId));

    public void OnDefaultDeviceChanged(Guid deviceId) => Deliver(client => client.OnDefaultDeviceChanged(deviceId));

    private void Deliver(Action<ISystemAudioEventClient> notify)
    {
        if (_innerClient.Target is ISystemAudioEventClient client)
        {
            notify(client);
        }
    }
}
