// Stand-in for the AudioSwitcher.AudioApi package's COM thread, on which the library runs its
// Core Audio calls and callbacks in order.
namespace AudioSwitcher.AudioApi.CoreAudio.Threading;

public static class ComThread
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = new();
    private static readonly Thread Worker = Start();

    public static Task BeginInvoke(Action action)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Queue.Add(() =>
        {
            try
            {
                action();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }

    /// <summary>
    /// Runs inline when called on the COM thread itself, so queued work can call it without
    /// waiting on itself.
    /// </summary>
    public static void Invoke(Action action)
    {
        if (Thread.CurrentThread == Worker)
        {
            action();
            return;
        }

        BeginInvoke(action).GetAwaiter().GetResult();
    }

    private static Thread Start()
    {
        var thread = new Thread(() =>
        {
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                action();
            }
        })
        {
            IsBackground = true,
            Name = "AudioSwitcher.ComThread"
        };
        thread.Start();
        return thread;
    }
}
