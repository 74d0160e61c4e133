using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ua.ixnonix.sonactl;

/// <summary>
/// Dispatch proxy for an audio notification contract. Every call made on the proxy
/// is handed to a queue that runs it against the target. A failing call is reported
/// through the error callback. Disposal detaches the proxy from its target, so a late
/// notification is discarded.
/// </summary>
public class QueuedAudioNotificationProxy : DispatchProxy, IDisposable
{
    private object? _target;
    private Func<Action, Task>? _queue;
    private Action<Exception>? _reportError;

    public object Callback => this;

    /// <summary>
    /// Creates the proxy for the given contract through DispatchProxy.Create and sets
    /// its target, queue and error callback.
    /// </summary>
    public static QueuedAudioNotificationProxy Create(Type contract, object target,
        Func<Action, Task> queue, Action<Exception> reportError)
    {
        var proxy = (QueuedAudioNotificationProxy)DispatchProxy.Create(contract, typeof(QueuedAudioNotificationProxy));
        proxy._target = target;
        proxy._queue = queue;
        proxy._reportError = reportError;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        // A detached proxy drops the call without queuing it, and always returns null, so only
        // void members of the contract are supported.
        var target = Volatile.Read(in _target);
        if (target is null)
            return null;

        try
        {
            _queue!(() =>
            {
                // Read again when the queued work runs, because Dispose may have happened between
                // queuing and execution.
                var current = Volatile.Read(in _target);
                if (current is null)
                    return;
                try
                {
                    targetMethod!.Invoke(current, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException is not null)
                {
                    // Rethrows the inner exception with its stack so the error callback sees the
                    // target's own failure, not the reflection wrapper.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }).ContinueWith(task => _reportError!(task.Exception!.GetBaseException()),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            // Catches a queue that throws synchronously, so the notifying caller never sees the
            // exception.
            _reportError!(ex);
        }
        return null;
    }

    /// <summary>
    /// Detaches from the target so a late notification is discarded; never disposes
    /// the target or the queue.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _target, null);
}
