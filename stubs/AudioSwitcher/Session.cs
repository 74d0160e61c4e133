// Stand-in for the AudioSwitcher.AudioApi package's audio sessions and the process monitor that
// ends them when their process exits.
using System.Diagnostics;

namespace AudioSwitcher.AudioApi.Session;

public interface IAudioSession : IDisposable
{
}

/// <summary>
/// Polls the processes that own audio sessions and tells subscribers which ones have exited.
/// </summary>
public static class ProcessMonitor
{
    private static readonly object Gate = new();
    private static readonly HashSet<int> Watched = [];
    private static Action<int>[] _subscribers = [];
    private static readonly System.Threading.Timer _processExitTimer = new(_ => CheckProcesses(), null, 1000, 1000);

    internal static void Watch(int processId)
    {
        lock (Gate)
        {
            Watched.Add(processId);
        }
    }

    internal static IDisposable Subscribe(Action<int> processTerminated)
    {
        lock (Gate)
        {
            _subscribers = [.. _subscribers, processTerminated];
        }

        return new ActionDisposable(() =>
        {
            lock (Gate)
            {
                _subscribers = [.. _subscribers.Where(item => item != processTerminated)];
            }
        });
    }

    private static void CheckProcesses()
    {
        int[] exited;
        Action<int>[] subscribers;
        lock (Gate)
        {
            exited = [.. Watched.Where(id => !IsRunning(id))];
            Watched.ExceptWith(exited);
            subscribers = _subscribers;
        }

        foreach (var id in exited)
        {
            foreach (var subscriber in subscribers)
            {
                subscriber(id);
            }
        }
    }

    private static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
