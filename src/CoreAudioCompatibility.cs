/*
 * Reaches into private members of the AudioSwitcher CoreAudio library by reflection to change how
 * it delivers notifications, polls, and caches sessions. Endpoint notifications are redirected to
 * a queued proxy dispatched through the library's ComThread.BeginInvoke. The static peak-value and
 * process-exit timers are stopped. Each device's session controller is unhooked from session
 * notifications and its cached sessions are disposed, and ReleaseDevice disposes sessions before
 * the device itself. Every reflective lookup checks what it finds and throws NotSupportedException
 * when a member is missing or has an unexpected shape; Gate serializes the static timer changes.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using AudioSwitcher.AudioApi.CoreAudio.Threading;
using AudioSwitcher.AudioApi.Session;

namespace ua.ixnonix.sonactl;

public static class CoreAudioCompatibility
{
    private static readonly object Gate = new();
    /// <summary>
    /// Weakly keyed by session controller, so an entry lives only as long as its controller; the
    /// value keeps the SessionCreated listener alive, and the key's presence makes later calls skip
    /// that controller.
    /// </summary>
    private static readonly ConditionalWeakTable<object, IDisposable> InactiveSessionControllers = new();
    /// <summary>
    /// Set under Gate so the peak-polling handler is detached only on the first call.
    /// </summary>
    private static bool _peakPollingDisabled;

    public static IDisposable QueueEndpointNotifications(CoreAudioController controller)
    {
        var controllerType = typeof(CoreAudioController);
        // The chain read is controller._notificationClient._innerClient, a WeakReference whose
        // target must still be this controller.
        var client = controllerType.GetField("_notificationClient", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(controller);
        var proxy = client?.GetType().GetField("_innerClient", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(client) as WeakReference;
        var interfaceType = controllerType.Assembly.GetType("AudioSwitcher.AudioApi.CoreAudio.ISystemAudioEventClient");
        var comThread = controllerType.Assembly.GetType("AudioSwitcher.AudioApi.CoreAudio.Threading.ComThread");
        // Matches only a non-generic BeginInvoke taking a single Action; SingleOrDefault yields
        // null when nothing matches and throws if several do.
        var invoke = comThread?.GetMethods(BindingFlags.Static | BindingFlags.Public)
            .SingleOrDefault(method => method.Name == "BeginInvoke" && !method.IsGenericMethod
                && method.GetParameters() is [{ ParameterType: var type }] && type == typeof(Action));
        // Because the target must be the controller, a second call for the same controller finds
        // the queued callback there instead and throws.
        if (proxy is null || proxy.Target != controller || interfaceType is null || invoke is null)
        {
            throw new NotSupportedException("The audio library's endpoint notifications changed; its compatibility fix must be reviewed before use.");
        }

        var queued = QueuedAudioNotificationProxy.Create(
            interfaceType,
            controller,
            invoke.CreateDelegate<Func<Action, Task>>(),
            SentryTelemetry.CaptureException);
        // The queued callback takes the controller's place as the WeakReference target; a
        // WeakReference does not keep that callback alive by itself.
        proxy.Target = queued.Callback;
        return queued;
    }

    public static void DisableUnusedPolling()
    {
        DisableUnusedPeakPolling();

        lock (Gate)
        {
            if (typeof(ProcessMonitor).GetField("_processExitTimer", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) is not System.Threading.Timer timer)
            {
                throw new NotSupportedException("The audio library's process monitor changed; its compatibility fix must be reviewed before use.");
            }
            // Infinite due time and period stop the timer without disposing it, so this runs on
            // every call and simply leaves the timer stopped.
            timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
    }

    public static void DisableUnusedSessionTracking(IEnumerable<CoreAudioDevice> devices)
    {
        var comThread = typeof(CoreAudioController).Assembly.GetType("AudioSwitcher.AudioApi.CoreAudio.Threading.ComThread");
        var invoke = comThread?.GetMethods(BindingFlags.Static | BindingFlags.Public)
            .SingleOrDefault(method => method.Name == "Invoke" && !method.IsGenericMethod
                && method.GetParameters() is [{ ParameterType: var type }] && type == typeof(Action));
        var beginInvoke = comThread?.GetMethods(BindingFlags.Static | BindingFlags.Public)
            .SingleOrDefault(method => method.Name == "BeginInvoke" && !method.IsGenericMethod
                && method.GetParameters() is [{ ParameterType: var type }] && type == typeof(Action));
        if (invoke is null || beginInvoke is null)
        {
            throw new NotSupportedException("The audio library's COM dispatcher changed; its compatibility fix must be reviewed before use.");
        }

        // Invoke runs the two passes below, while BeginInvoke is handed to each session observer.
        var queueOnComThread = invoke.CreateDelegate<Action<Action>>();
        var queueDisposeOnComThread = beginInvoke.CreateDelegate<Func<Action, Task>>();
        // Filled by the first pass with the controllers unhooked there; the second pass releases
        // their cached sessions.
        var prepared = new List<object>();
        queueOnComThread(() =>
        {
            foreach (var coreDevice in devices)
            {
                // Skips devices without a session controller and controllers already in the table,
                // so a duplicate device or a repeated call unhooks a controller only once.
                if (coreDevice.SessionController is not { } controller || InactiveSessionControllers.TryGetValue(controller, out _))
                {
                    continue;
                }

                var controllerType = controller.GetType();
                var managerField = RequiredSessionField(controllerType, "_audioSessionManager");
                var subscriptionField = RequiredSessionField(controllerType, "_processTerminatedSubscription");
                var cacheField = RequiredSessionField(controllerType, "_sessionCache");
                // The lock and cache types are checked up front because ReleaseUnusedSessions
                // casts the lock to ReaderWriterLockSlim and the cache to IList.
                if (RequiredSessionField(controllerType, "_lock").GetValue(controller) is not ReaderWriterLockSlim)
                {
                    throw new NotSupportedException("The audio library's session lock changed; its compatibility fix must be reviewed before use.");
                }
                if (!typeof(System.Collections.IList).IsAssignableFrom(cacheField.FieldType))
                {
                    throw new NotSupportedException("The audio library's session cache changed; its compatibility fix must be reviewed before use.");
                }

                var manager = managerField.GetValue(controller);
                var unregister = managerField.FieldType.GetMethod("UnregisterSessionNotification");
                if (manager is null || unregister is null || subscriptionField.GetValue(controller) is not IDisposable subscription)
                {
                    throw new NotSupportedException("The audio library's session notifications changed; its compatibility fix must be reviewed before use.");
                }

                // The listener is subscribed before notifications are unregistered; its observer
                // gets BeginInvoke and a callback that releases only the reported session, passed
                // as lateSession.
                var listener = controller.SessionCreated.Subscribe(new UnusedAudioSessionObserver(
                    queueDisposeOnComThread,
                    session => ReleaseUnusedSessions(controller, session),
                    SentryTelemetry.CaptureException));
                try
                {
                    // The unregister call takes the controller as its argument and returns an
                    // HRESULT; ThrowExceptionForHR throws for failure codes and returns for
                    // success.
                    Marshal.ThrowExceptionForHR((int)unregister.Invoke(manager, [controller])!);
                    // The process-terminated subscription is disposed and the controller recorded
                    // only after unregistering succeeds; on any exception the listener is disposed
                    // and the error propagates, while controllers recorded earlier stay in the
                    // table.
                    subscription.Dispose();
                    InactiveSessionControllers.Add(controller, listener);
                    prepared.Add(controller);
                }
                catch
                {
                    listener.Dispose();
                    throw;
                }
            }
        });
        // A second pass empties and disposes the session cache of each controller unhooked above.
        queueOnComThread(() =>
        {
            foreach (var controller in prepared)
            {
                ReleaseUnusedSessions(controller, null);
            }
        });
    }

    /// <summary>
    /// With lateSession null, every cached session is taken and the cache cleared; otherwise only
    /// that session is removed, and it is disposed even if the cache field holds null.
    /// </summary>
    private static void ReleaseUnusedSessions(object controller, IAudioSession? lateSession)
    {
        var type = controller.GetType();
        var lockField = RequiredSessionField(type, "_lock");
        var cacheField = RequiredSessionField(type, "_sessionCache");
        var gate = (ReaderWriterLockSlim)lockField.GetValue(controller)!;
        // The controller's private _lock is held for writing only while the cache is read and
        // changed; disposal runs after it is released.
        gate.EnterWriteLock();
        IDisposable[] cachedSessions;
        try
        {
            var cache = cacheField.GetValue(controller) as System.Collections.IList;
            if (lateSession is not null)
            {
                cache?.Remove(lateSession);
                cachedSessions = [(IDisposable)lateSession];
            }
            else
            {
                cachedSessions = cache?.Cast<IDisposable>().ToArray() ?? [];
                cache?.Clear();
            }
        }
        finally
        {
            gate.ExitWriteLock();
        }

        // Each session is disposed even if an earlier one throws, and all failures are reported
        // together in one AggregateException.
        var errors = new List<Exception>();
        foreach (var session in cachedSessions)
        {
            try
            {
                session.Dispose();
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }
        if (errors.Count > 0)
        {
            throw new AggregateException("Failed to release unused audio sessions.", errors);
        }
    }

    /// <summary>
    /// Looks up a private instance field and throws NotSupportedException when it is absent, so
    /// callers never receive null.
    /// </summary>
    private static FieldInfo RequiredSessionField(Type type, string name)
        => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new NotSupportedException("The audio library's session implementation changed; its compatibility fix must be reviewed before use.");

    public static void DisableUnusedPeakPolling()
    {
        lock (Gate)
        {
            if (_peakPollingDisabled)
            {
                return;
            }

            var type = typeof(PeakValueTimer);
            var timer = type.GetField("_peakValueTimer", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as System.Timers.Timer;
            var handler = type.GetMethod("TimerTick", BindingFlags.Static | BindingFlags.NonPublic);
            if (timer is null || handler is null)
            {
                throw new NotSupportedException("The audio library's peak-polling implementation changed; its compatibility fix must be reviewed before use.");
            }
            // A delegate built from the same static MethodInfo compares equal to the subscribed
            // one, so -= detaches the library's TimerTick handler before the timer is stopped.
            timer.Elapsed -= (System.Timers.ElapsedEventHandler)handler.CreateDelegate(typeof(System.Timers.ElapsedEventHandler));
            timer.Stop();
            _peakPollingDisabled = true;
        }
    }

    /// <summary>
    /// Disposes the sessions cached by the device's session controller and then the device,
    /// attempting each step even after an earlier failure.
    /// </summary>
    public static void ReleaseDevice(CoreAudioDevice device)
    {
        var errors = new List<Exception>();
        try
        {
            var controller = device.SessionController;
            var cacheField = controller?.GetType().GetField("_sessionCache", BindingFlags.Instance | BindingFlags.NonPublic);
            // A controller without the _sessionCache field is treated as a library change; that
            // exception lands in errors and the device is still disposed.
            if (controller is not null && cacheField is null)
            {
                throw new NotSupportedException("The audio library's session cache changed; its compatibility fix must be reviewed before use.");
            }
            // Sessions are enumerated through All() only when a controller exists and its
            // _sessionCache is non-null; otherwise no sessions are disposed here.
            var cachedSessions = controller is not null && cacheField!.GetValue(controller) is not null
                ? controller.All().ToArray()
                : null;
            if (cachedSessions is not null)
            {
                foreach (var session in cachedSessions)
                {
                    try
                    {
                        ((IDisposable)session).Dispose();
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        // Device disposal is attempted whether or not releasing the sessions failed.
        try
        {
            ((AudioSwitcher.AudioApi.Device)device).Dispose();
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        // After every release has been attempted, all collected failures reach the caller in a
        // single AggregateException.
        if (errors.Count > 0)
        {
            throw new AggregateException("Failed to release some audio endpoint resources.", errors);
        }
    }
}
