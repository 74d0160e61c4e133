/*
 * Records pending device-refresh work and hands it out one item at a time, telling window messages
 * that call for a rescan apart from those that only call for a state reload. Requests set flags
 * rather than queueing entries, so repeated requests of one kind collapse into a single pending
 * item.
 */
namespace ua.ixnonix.sonactl;

public sealed class DeviceRefreshQueue
{
    private const int WmDeviceChange = 0x0219;
    private const int WmPowerBroadcast = 0x0218;
    private const long DeviceNodesChanged = 0x0007L;
    private const long DeviceArrival = 0x8000L;
    private const long DeviceRemovalComplete = 0x8004L;
    private const long ResumeSuspend = 0x0007L;
    private const long ResumeAutomatic = 0x0012L;

    public bool RequiresReenumeration { get; private set; }

    public bool HasPendingStateRead { get; private set; }

    public bool HasPending => RequiresReenumeration || HasPendingStateRead;

    public void Request(bool reenumerate = true)
    {
        if (reenumerate)
        {
            RequiresReenumeration = true;
        }
        else
        {
            HasPendingStateRead = true;
        }
    }

    public bool TryTake()
    {
        return TryTake(out _);
    }

    /// <summary>
    /// A pending state read is handed out before a pending rescan; when both are pending, the
    /// rescan stays queued for a later call. Passing false for an allow flag leaves that kind of
    /// work pending.
    /// </summary>
    public bool TryTake(out bool reenumerate, bool allowStateRead = true, bool allowRescan = true)
    {
        reenumerate = false;

        if (HasPendingStateRead && allowStateRead)
        {
            HasPendingStateRead = false;
            return true;
        }

        if (!RequiresReenumeration || !allowRescan)
        {
            return false;
        }

        RequiresReenumeration = false;
        reenumerate = true;
        return true;
    }

    public static bool ShouldRefreshAfterMessage(int message, long parameter)
    {
        // Device-change broadcasts trigger a rescan only for node changes, arrivals and completed
        // removals; other device events are ignored.
        return message == WmDeviceChange && parameter is DeviceNodesChanged or DeviceArrival or DeviceRemovalComplete;
    }

    public static bool ShouldReloadStateAfterMessage(int message, long parameter)
    {
        // The power-broadcast resume codes call for a state reload, not a full re-enumeration.
        return message == WmPowerBroadcast && parameter is ResumeSuspend or ResumeAutomatic;
    }
}
