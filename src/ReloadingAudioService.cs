namespace ua.ixnonix.sonactl;

/// <summary>
/// Wraps a factory-created audio service behind IAudioService: RefreshDevices()
/// builds a fresh service, swaps it in and releases the previous one. Events of the
/// current service are relayed with this wrapper as the sender.
/// </summary>
public sealed class ReloadingAudioService : IAudioService
{
    private readonly Func<IAudioService> _createService;
    private volatile IAudioService _current;
    private volatile bool _disposed;
    private readonly object _gate = new();

    public ReloadingAudioService(Func<IAudioService> createService)
    {
        _createService = createService;
        _current = createService();
        Subscribe(_current);
    }

    public event EventHandler? DevicesChanged;
    public event EventHandler<DeviceVolumeChanged>? VolumeChanged;
    public event EventHandler<DeviceMuteChanged>? MuteChanged;

    /// <summary>
    /// Replaces the wrapped service. The replacement is built and subscribed under
    /// the gate (and disposed if subscribing fails); the released service is
    /// unsubscribed and disposed outside it.
    /// </summary>
    public void RefreshDevices()
    {
        IAudioService released;
        lock (_gate)
        {
            // Checked under the gate so a refresh cannot race Dispose and leave a service that is
            // never released.
            ObjectDisposedException.ThrowIf(_disposed, this);
            var replacement = _createService();
            try
            {
                // Subscribed before the swap so no event from the replacement is missed once it
                // becomes current.
                Subscribe(replacement);
            }
            catch
            {
                replacement.Dispose();
                throw;
            }
            released = _current;
            _current = replacement;
        }
        // Released outside the gate so a handler or Dispose that blocks on the old service cannot
        // hold up device operations.
        Release(released);
    }

    // Every device operation reads the field under the gate.

    public IReadOnlyList<AudioDeviceSnapshot> GetPlaybackDevices()
        => Read(service => service.GetPlaybackDevices());

    public IReadOnlyList<AudioDeviceSnapshot> GetCaptureDevices()
        => Read(service => service.GetCaptureDevices());

    public bool TrySetDefaultPlaybackDevice(Guid id)
        => Read(service => service.TrySetDefaultPlaybackDevice(id));

    public bool TrySetDefaultCaptureDevice(Guid id)
        => Read(service => service.TrySetDefaultCaptureDevice(id));

    public bool TrySetVolume(Guid id, double volume)
        => Read(service => service.TrySetVolume(id, volume));

    public bool TrySetMute(Guid id, bool muted)
        => Read(service => service.TrySetMute(id, muted));

    private T Read<T>(Func<IAudioService, T> operation)
    {
        // The lock also keeps the service from being released while an operation is still using
        // it.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return operation(_current);
        }
    }

    /// <summary>
    /// Unsubscribes before disposing the underlying service so it cannot raise an
    /// event on this (possibly disposed) wrapper.
    /// </summary>
    public void Dispose()
    {
        IAudioService released;
        lock (_gate)
        {
            if (_disposed)
                return;
            // Set before releasing, so relayed events already in flight are dropped by the handler
            // checks.
            _disposed = true;
            released = _current;
        }
        Release(released);
    }

    private void Subscribe(IAudioService service)
    {
        service.DevicesChanged += OnDevicesChanged;
        service.VolumeChanged += OnVolumeChanged;
        service.MuteChanged += OnMuteChanged;
    }

    private void Release(IAudioService service)
    {
        // Unsubscribing first keeps the released service from raising events into this wrapper
        // while it is disposed.
        service.DevicesChanged -= OnDevicesChanged;
        service.VolumeChanged -= OnVolumeChanged;
        service.MuteChanged -= OnMuteChanged;
        service.Dispose();
    }

    // Only the current service's events are relayed.
    private void OnDevicesChanged(object? sender, EventArgs args)
    {
        // Events from a service that was just replaced are dropped, since _current no longer
        // refers to it.
        if (!_disposed && ReferenceEquals(sender, _current))
            DevicesChanged?.Invoke(this, args);
    }

    private void OnVolumeChanged(object? sender, DeviceVolumeChanged args)
    {
        if (!_disposed && ReferenceEquals(sender, _current))
            VolumeChanged?.Invoke(this, args);
    }

    private void OnMuteChanged(object? sender, DeviceMuteChanged args)
    {
        if (!_disposed && ReferenceEquals(sender, _current))
            MuteChanged?.Invoke(this, args);
    }
}
