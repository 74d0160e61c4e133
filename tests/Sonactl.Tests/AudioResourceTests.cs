/*
 * Checks three pieces that move audio work off the caller's path: an owner that releases
 * registered resources once, in reverse order, a proxy that forwards interface calls to a target
 * through a supplied queue function, and an observer that hands sessions to a release action
 * through such a queue. Each gets RunNow, which runs the work at once, or a queue that throws in
 * its place. Failures from the queue or from the work are expected at the error callback, while
 * the call itself returns normally.
 */
using AudioSwitcher.AudioApi.Session;
using Xunit;

namespace ua.ixnonix.sonactl.Tests;

public sealed class AudioResourceTests
{
    /// <summary>
    /// The proxy is built for this interface; its one method lets a test send a named change and
    /// see whether it reached the target.
    /// </summary>
    public interface INotificationTarget
    {
        void Notify(string change);
    }

    private sealed class RecordingTarget : INotificationTarget
    {
        public List<string> Changes { get; } = [];

        public void Notify(string change)
        {
            // The change "fail" makes the target throw, so the proxy's error path can be seen; any
            // other change is recorded in order.
            if (change == "fail")
            {
                throw new InvalidOperationException("target failed");
            }

            Changes.Add(change);
        }
    }

    /// <summary>
    /// A session with nothing to release, so the observer tests only track which instance reaches
    /// the release action.
    /// </summary>
    private sealed class Session : IAudioSession
    {
        public void Dispose()
        {
        }
    }

    // Runs the work at once and hands back its outcome, as a queue's task would.
    private static Task RunNow(Action action)
    {
        try
        {
            action();
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // An exception from the work becomes a faulted task instead of escaping, so the code
            // under test learns of failure only through the returned task.
            return Task.FromException(ex);
        }
    }

    [Fact]
    public void Owner_ReleasesInReverseOrder_AndRefusesDuplicatesAndLateResources()
    {
        var owner = new AudioResourceOwner();
        var released = new List<string>();
        var resource = new object();

        Assert.True(owner.TryOwn(resource, () => released.Add("first")));
        // The same object is refused a second time, and its second release action is never kept or
        // run.
        Assert.False(owner.TryOwn(resource, () => released.Add("again")));
        Assert.True(owner.TryOwn(new object(), () => released.Add("second")));
        owner.Dispose();
        // After Dispose new resources are refused too, so "late" never runs.
        Assert.False(owner.TryOwn(new object(), () => released.Add("late")));

        // Two releases ran, each once, last registered first.
        Assert.Equal(["second", "first"], released);
    }

    [Fact]
    public void Owner_TriesEveryRelease_AndThrowsTheFailuresTogether()
    {
        var owner = new AudioResourceOwner();
        var released = false;
        owner.TryOwn(new object(), () => released = true);
        owner.TryOwn(new object(), () => throw new InvalidOperationException("one"));
        owner.TryOwn(new object(), () => throw new InvalidOperationException("two"));

        // Dispose goes on past failing releases, then throws one AggregateException holding every
        // failure.
        var failure = Assert.Throws<AggregateException>(owner.Dispose);

        Assert.True(released);
        // The failures arrive in release order, which is reverse registration order: "two" was
        // registered last, so it comes first.
        Assert.Equal(["two", "one"], failure.InnerExceptions.Select(ex => ex.Message));
    }

    [Fact]
    public void Proxy_CallsTheTargetThroughTheQueue_DropsCallsAfterDispose_AndReportsFailures()
    {
        var target = new RecordingTarget();
        var queued = 0;
        var errors = new List<Exception>();
        // The queue function counts each hand-off and runs the work at once; failures go to
        // errors.Add.
        var proxy = QueuedAudioNotificationProxy.Create(typeof(INotificationTarget), target,
            action => { queued++; return RunNow(action); }, errors.Add);
        var notifications = (INotificationTarget)proxy.Callback;

        notifications.Notify("added");
        // The target throws here; the proxy reports it through errors and the call still returns.
        notifications.Notify("fail");
        proxy.Dispose();
        // After Dispose the call is dropped before reaching the queue, which is why queued stays
        // at 2.
        notifications.Notify("late");
        // A queue that throws on any work: the failure is reported the same way and the target
        // never sees "lost".
        var failingQueue = QueuedAudioNotificationProxy.Create(typeof(INotificationTarget), target,
            _ => throw new InvalidOperationException("queue failed"), errors.Add);
        ((INotificationTarget)failingQueue.Callback).Notify("lost");

        Assert.Equal(["added"], target.Changes);
        Assert.Equal(2, queued);
        Assert.Equal(["target failed", "queue failed"], errors.Select(ex => ex.Message));
    }

    [Fact]
    public void SessionObserver_ReleasesThroughTheQueue_AndReportsFailures()
    {
        var session = new Session();
        var released = new List<IAudioSession>();
        var errors = new List<Exception>();

        new UnusedAudioSessionObserver(RunNow, released.Add, errors.Add).OnNext(session);
        new UnusedAudioSessionObserver(RunNow, _ => throw new InvalidOperationException("release failed"), errors.Add)
            .OnNext(session);
        // Here the queue itself throws, so the release action never runs, yet the failure still
        // reaches errors.
        new UnusedAudioSessionObserver(_ => throw new InvalidOperationException("queue failed"), released.Add, errors.Add)
            .OnNext(session);

        // Only the first observer released the session: the second's release threw and the third's
        // queue never ran it.
        Assert.Equal([session], released);
        Assert.Equal(["release failed", "queue failed"], errors.Select(ex => ex.Message));
    }
}
