/*
 * Runs audio-service operations on an active AudioServiceDispatcher and can replace that
 * dispatcher with a new one after a device rescan. Commands pass through a one-slot semaphore and
 * then ExecuteWithDeadlineAsync, which limits each wait to the operation timeout and leaves a
 * timed-out call running in the background. ScanAsync reads devices on a new dispatcher and swaps
 * it in as active only if that read succeeds, holding both the semaphore and the lock for the
 * swap. Events from any dispatcher are forwarded only while their sender is the active one, and
 * Dispose shuts down every dispatcher still tracked.
 */
namespace ua.ixnonix.sonactl;

public sealed class AudioServiceWorker : IDisposable
{
    private readonly Func<ReloadingAudioService> _createService;
    private readonly Action<Exception> _reportError;
    private readonly TimeSpan _operationTimeout;
    private readonly object _gate = new();
    /// <summary>
    /// Admits one ExecuteAsync call at a time; ScanAsync also takes it around the swap, so a swap
    /// waits until any command that already read _active has finished or timed out.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    /// <summary>
    /// Every dispatcher created and not yet pruned, including the active one; ScanAsync removes
    /// entries whose Completion has finished, and Dispose disposes whatever remains.
    /// </summary>
    private readonly List<AudioServiceDispatcher> _workers = [];
    /// <summary>
    /// Continuations awaiting Completion run asynchronously rather than inline on the thread that
    /// calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private AudioServiceDispatcher _active;
    private bool _scanInProgress;
    private bool _disposed;

    public AudioServiceWorker(
        Func<ReloadingAudioService> createService,
        Action<Exception>? reportError = null,
        TimeSpan? operationTimeout = null)
    {
        _createService = createService;
        _reportError = reportError ?? SentryTelemetry.CaptureException;
        _operationTimeout = operationTimeout ?? TimeSpan.FromSeconds(15);
        // Rejects zero or negative timeouts and any above uint.MaxValue - 1 milliseconds, the
        // largest Task.WaitAsync accepts; when none is given, 15 seconds applies.
        if (_operationTimeout <= TimeSpan.Zero || _operationTimeout.TotalMilliseconds > uint.MaxValue - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(operationTimeout));
        }
        // The first dispatcher is created here, and later assignments only ever store a non-null
        // candidate, so _active is never null.
        _active = CreateDispatcher();
    }

    public event EventHandler? DevicesChanged;
    public event EventHandler<DeviceVolumeChanged>? VolumeChanged;
    public event EventHandler<DeviceMuteChanged>? MuteChanged;

    public Task Completion => _completion.Task;

    public async Task<T> ExecuteAsync<T>(Func<ReloadingAudioService, T> operation)
    {
        // If the previous command does not release the gate within the timeout, this call fails
        // without running anything.
        if (!await _commandGate.WaitAsync(_operationTimeout).ConfigureAwait(false))
        {
            throw new TimeoutException("Previous Windows audio command is still waiting. Please try again.");
        }
        try
        {
            AudioServiceDispatcher dispatcher;
            // _active is read under _gate because ScanAsync replaces it under the same lock.
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                dispatcher = _active;
            }
            return await ExecuteWithDeadlineAsync(dispatcher, operation).ConfigureAwait(false);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public Task<AudioDeviceSet> ReadDevicesAsync(bool reenumerate)
        => reenumerate ? ScanAsync() : ReadActiveSnapshotAsync();

    private Task<AudioDeviceSet> ReadActiveSnapshotAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Reads from the current active dispatcher without taking _commandGate, so it does not
            // wait for a running command.
            return ExecuteWithDeadlineAsync(_active, ReadSnapshot);
        }
    }

    private static AudioDeviceSet ReadSnapshot(ReloadingAudioService service)
        => new(service.GetPlaybackDevices(), service.GetCaptureDevices());

    private async Task<T> ExecuteWithDeadlineAsync<T>(
        AudioServiceDispatcher dispatcher,
        Func<ReloadingAudioService, T> operation)
    {
        using var cancellation = new CancellationTokenSource();
        var pending = dispatcher.ExecuteAsync(operation, cancellation.Token);
        try
        {
            // Only the wait is bounded: WaitAsync throws TimeoutException when the timeout elapses
            // but does not stop pending, so the token is cancelled next.
            return await pending.WaitAsync(_operationTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            cancellation.Cancel();
            // The abandoned task is awaited in the background so a later failure is still
            // observed; cancellation and disposal exceptions are dropped, and anything else goes
            // to _reportError.
            _ = ObserveLateFailureAsync(pending);
            throw new TimeoutException("Windows audio did not respond in time. A native call already in progress may still finish; refresh to retry.");
        }
    }

    private async Task ObserveLateFailureAsync(Task pending)
    {
        try
        {
            await pending.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            _reportError(ex);
        }
    }

    private async Task<AudioDeviceSet> ScanAsync()
    {
        AudioServiceDispatcher candidate;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_scanInProgress)
            {
                throw new InvalidOperationException("An audio device scan is already running.");
            }
            // Finished dispatchers are pruned first, and the rest, active included, count toward
            // the limit; with the active one plus two retired ones still running, the count is 3
            // and the scan is refused.
            _workers.RemoveAll(static worker => worker.Completion.IsCompleted);
            if (_workers.Count >= 3)
            {
                throw new InvalidOperationException("Previous Windows audio work is still blocked. Wait before refreshing again.");
            }
            candidate = CreateDispatcher();
            // Set under the lock so a concurrent scan sees it and throws.
            _scanInProgress = true;
        }

        var adopted = false;
        try
        {
            // A failure or timeout here leaves adopted false, so the finally disposes the
            // candidate and the current active dispatcher stays in use.
            var snapshot = await ExecuteWithDeadlineAsync(candidate, ReadSnapshot).ConfigureAwait(false);
            if (!await _commandGate.WaitAsync(_operationTimeout).ConfigureAwait(false))
            {
                throw new TimeoutException("Audio device scan completed, but a previous command is still waiting.");
            }
            try
            {
                lock (_gate)
                {
                    // If Dispose ran during the scan, this throws and the candidate is disposed in
                    // the finally instead of being adopted.
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    var retired = _active;
                    _active = candidate;
                    adopted = true;
                    // The previous dispatcher stays in _workers until its Completion finishes, so
                    // it still counts toward the scan limit and is still disposed by Dispose.
                    retired.Retire();
                }
            }
            finally
            {
                _commandGate.Release();
            }
            return snapshot;
        }
        finally
        {
            lock (_gate)
            {
                if (!adopted)
                {
                    candidate.Dispose();
                }
                _scanInProgress = false;
            }
        }
    }

    private AudioServiceDispatcher CreateDispatcher()
    {
        // Each new dispatcher is wired to the forwarding handlers and tracked; both callers run in
        // the constructor or while holding _gate.
        var dispatcher = new AudioServiceDispatcher(_createService, _reportError);
        dispatcher.DevicesChanged += OnDevicesChanged;
        dispatcher.VolumeChanged += OnVolumeChanged;
        dispatcher.MuteChanged += OnMuteChanged;
        _workers.Add(dispatcher);
        return dispatcher;
    }

    private bool IsActive(object? sender)
    {
        lock (_gate)
        {
            // Reference comparison with _active filters out events from retired dispatchers and
            // every event after disposal.
            return !_disposed && ReferenceEquals(sender, _active);
        }
    }

    private void OnDevicesChanged(object? sender, EventArgs args)
    {
        if (IsActive(sender))
        {
            DevicesChanged?.Invoke(this, args);
        }
    }

    private void OnVolumeChanged(object? sender, DeviceVolumeChanged args)
    {
        if (IsActive(sender))
        {
            VolumeChanged?.Invoke(this, args);
        }
    }

    private void OnMuteChanged(object? sender, DeviceMuteChanged args)
    {
        if (IsActive(sender))
        {
            MuteChanged?.Invoke(this, args);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // All tracked dispatchers, retired ones included, are disposed; a second Dispose
            // returns at the check above.
            foreach (var worker in _workers)
            {
                worker.Dispose();
            }
            // The completion tasks are copied while the lock is held, and Completion is set only
            // after Task.WhenAll over them returns.
            _ = CompleteShutdownAsync([.. _workers.Select(static worker => worker.Completion)]);
        }
    }

    private async Task CompleteShutdownAsync(Task[] completions)
    {
        await Task.WhenAll(completions).ConfigureAwait(false);
        _completion.TrySetResult();
    }
}
