// Stand-in for the AudioSwitcher.AudioApi package's device types: the endpoint kinds and states,
// the device base class and the change notifications that CoreAudioService observes.
namespace AudioSwitcher.AudioApi;

[Flags]
public enum DeviceType
{
    Playback = 1,
    Capture = 2
}

/// <summary>
/// The values of Windows' DEVICE_STATE_* flags.
/// </summary>
[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8
}

public abstract class Device : IDisposable
{
    public abstract Guid Id { get; }

    public abstract void Dispose();
}

public abstract record DeviceChangedArgs(Device Device);

public sealed record DeviceAddedArgs(Device Device) : DeviceChangedArgs(Device);

public sealed record DeviceRemovedArgs(Device Device) : DeviceChangedArgs(Device);

public sealed record DeviceStateChangedArgs(Device Device) : DeviceChangedArgs(Device);

/// <summary>
/// The default of the device's type moved to this device; the set of devices is unchanged.
/// </summary>
public sealed record DefaultDeviceChangedArgs(Device Device) : DeviceChangedArgs(Device);

public sealed record DeviceVolumeChangedArgs(Device Device, double Volume);

public sealed record DeviceMuteChangedArgs(Device Device, bool IsMuted);

/// <summary>
/// Hands each value to the observers subscribed at that moment.
/// </summary>
internal sealed class Broadcaster<T> : IObservable<T>
{
    private readonly object _gate = new();
    private IObserver<T>[] _observers = [];

    public IDisposable Subscribe(IObserver<T> observer)
    {
        lock (_gate)
        {
            _observers = [.. _observers, observer];
        }

        return new ActionDisposable(() =>
        {
            lock (_gate)
            {
                _observers = [.. _observers.Where(item => item != observer)];
            }
        });
    }

    public void OnNext(T value)
    {
        foreach (var observer in Volatile.Read(ref _observers))
        {
            observer.OnNext(value);
        }
    }
}

internal sealed class ActionDisposable(Action dispose) : IDisposable
{
    private Action? _dispose = dispose;

    public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}
