/*
 * Hosts a ReloadingAudioService on its own background STA thread that runs a WPF Dispatcher.
 * ExecuteAsync waits until that dispatcher exists, then marshals each operation onto the thread,
 * where the service is created lazily on first use. Service events are re-raised from this object
 * until it stops. Retire shuts down at ContextIdle so queued work can finish, Dispose shuts down
 * at Send and makes queued work fail, and either way the thread's exit disposes the service and
 * completes Completion.
 */
using System.Threading;
using System.Windows.Threading;

namespace ua.ixnonix.sonactl;

internal sealed class AudioServiceDispatcher : IDisposable
{
    private readonly Func<ReloadingAudioService> _createService;
    private readonly Action<Exception> _reportError;
    /// <summary>
    /// Asynchronous continuations keep awaiting callers from running inline on the audio thread
    /// inside TrySetResult, ahead of Dispatcher.Run.
    /// </summary>
    private readonly TaskCompletionSource<Dispatcher> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _lifecycleGate = new();
    private Dispatcher? _dispatcher;
    private ReloadingAudioService? _service;
    /// <summary>
    /// Volatile because ExecuteAsync and the event handlers read these flags without taking the
    /// lock.
    /// </summary>
    private volatile bool _disposed;
    private volatile bool _abortQueued;

    public AudioServiceDispatcher(Func<ReloadingAudioService> createService, Action<Exception> reportError)
    {
        _createService = createService;
        _reportError = reportError;

        var thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Sonactl.Audio"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public event EventHandler? DevicesChanged;
    public event EventHandler<DeviceVolumeChanged>? VolumeChanged;
    public event EventHandler<DeviceMuteChanged>? MuteChanged;

    public Task Completion => _completion.Task;

    public async Task<T> ExecuteAsync<T>(
        Func<ReloadingAudioService, T> operation,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var dispatcher = await _ready.Task.ConfigureAwait(false);
        // Checked again because Retire or Dispose may have run while waiting for the dispatcher.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return await dispatcher.InvokeAsync(() =>
        {
            // Work still queued after Dispose throws ObjectDisposedException instead of running;
            // after only Retire it still runs.
            ObjectDisposedException.ThrowIf(_abortQueued, this);
            cancellationToken.ThrowIfCancellationRequested();
            var service = GetService();
            // Checked again because creating the service on first use may take time.
            cancellationToken.ThrowIfCancellationRequested();
            return operation(service);
        }, DispatcherPriority.Normal, cancellationToken).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Only called inside delegates running on the audio thread, so the lazy creation needs no
    /// lock.
    /// </summary>
    private ReloadingAudioService GetService()
    {
        if (_service is not null)
            return _service;

        var service = _createService();
        service.DevicesChanged += OnDevicesChanged;
        service.VolumeChanged += OnVolumeChanged;
        service.MuteChanged += OnMuteChanged;
        _service = service;
        return service;
    }

    private void Run()
    {
        try
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Pairs with Stop: if Stop ran before _dispatcher was set, it found null and returned,
            // so the shutdown is queued here instead.
            lock (_lifecycleGate)
            {
                _dispatcher = dispatcher;
                if (_disposed)
                    dispatcher.BeginInvokeShutdown(_abortQueued ? DispatcherPriority.Send : DispatcherPriority.ContextIdle);
            }
            _ready.TrySetResult(dispatcher);
            Dispatcher.Run();
        }
        catch (Exception ex)
        {
            _ready.TrySetException(ex);
            _reportError(ex);
        }
        finally
        {
            // Set however the loop ends, so later ExecuteAsync calls fail at once and the handlers
            // stop forwarding events.
            _disposed = true;
            try
            {
                // Handlers are detached before disposal, and the service is disposed on the thread
                // it was created on.
                if (_service is not null)
                {
                    _service.DevicesChanged -= OnDevicesChanged;
                    _service.VolumeChanged -= OnVolumeChanged;
                    _service.MuteChanged -= OnMuteChanged;
                    _service.Dispose();
                }
            }
            catch (Exception ex)
            {
                _reportError(ex);
            }
            finally
            {
                // Completion always completes, even after errors, which go to _reportError.
                _completion.TrySetResult();
            }
        }
    }

    private void OnDevicesChanged(object? sender, EventArgs args)
    {
        if (!_disposed)
            DevicesChanged?.Invoke(this, args);
    }

    private void OnVolumeChanged(object? sender, DeviceVolumeChanged args)
    {
        if (!_disposed)
            VolumeChanged?.Invoke(this, args);
    }

    private void OnMuteChanged(object? sender, DeviceMuteChanged args)
    {
        if (!_disposed)
            MuteChanged?.Invoke(this, args);
    }

    public void Retire() => Stop(abortQueued: false);

    public void Dispose() => Stop(abortQueued: true);

    private void Stop(bool abortQueued)
    {
        lock (_lifecycleGate)
        {
            // Ignores repeat calls, but a Dispose after Retire passes: it sets the abort flag and
            // queues a second shutdown at Send priority.
            if (_disposed && (!abortQueued || _abortQueued))
                return;

            _disposed = true;
            _abortQueued |= abortQueued;
            var dispatcher = _dispatcher;
            if (dispatcher is null)
                return;

            dispatcher.BeginInvokeShutdown(_abortQueued ? DispatcherPriority.Send : DispatcherPriority.ContextIdle);
        }
    }
}
