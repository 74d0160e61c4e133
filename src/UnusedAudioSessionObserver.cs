using AudioSwitcher.AudioApi.Session;

namespace ua.ixnonix.sonactl;

/// <summary>
/// Observer for audio sessions that are not used. Each one is released through the
/// queue; a failure while queuing or releasing is reported through the error callback.
/// </summary>
public sealed class UnusedAudioSessionObserver : IObserver<IAudioSession>
{
    private readonly Func<Action, Task> _queue;
    private readonly Action<IAudioSession> _release;
    private readonly Action<Exception> _reportError;

    public UnusedAudioSessionObserver(Func<Action, Task> queue, Action<IAudioSession> release,
        Action<Exception> reportError)
    {
        _queue = queue;
        _release = release;
        _reportError = reportError;
    }

    public void OnNext(IAudioSession session)
    {
        try
        {
            // The continuation runs only for a faulted task, so successful or cancelled releases
            // are never reported.
            _queue(() => _release(session)).ContinueWith(
                t => _reportError(t.Exception!.GetBaseException()),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            _reportError(ex);
        }
    }

    /// <summary>
    /// An error from the source is reported like a failed release; the observer stays usable
    /// afterwards.
    /// </summary>
    public void OnError(Exception error) => _reportError(error);

    public void OnCompleted()
    {
    }
}
