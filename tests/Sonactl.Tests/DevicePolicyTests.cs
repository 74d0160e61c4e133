/*
 * Feeds plain values to the device-switching rules: which devices DevicePolicy.Filter shows, which
 * one SelectNext picks when cycling, when RestoreTracker calls for restoring the default, how
 * DeviceRefreshQueue orders and gates pending refreshes and reads window messages, and what
 * DeviceLoadingState shows during and after scans. No audio endpoint is involved.
 */
using Xunit;

namespace ua.ixnonix.sonactl.Tests;

public sealed class DevicePolicyTests
{
    /// <summary>
    /// Each snapshot gets a new id; only the virtual flag varies, the other arguments stay fixed.
    /// </summary>
    private static AudioDeviceSnapshot Device(bool isVirtual = false) =>
        new(Guid.NewGuid(), "Device", isVirtual, false, 50, false);

    [Fact]
    public void Filter_ShowsVirtualDevicesOnlyWhenEnabled_AndPhysicalOnesUnlessDisabled()
    {
        AudioDeviceSnapshot shown = Device(), disabled = Device(), enabledVirtual = Device(true), otherVirtual = Device(true);

        // The second set lists disabled ids, the third virtual ids that are turned on: disabled is
        // dropped though it is in both sets, otherVirtual is dropped as it was never turned on,
        // and input order is kept.
        var visible = DevicePolicy.Filter([shown, disabled, enabledVirtual, otherVirtual],
            new HashSet<Guid> { disabled.Id, otherVirtual.Id }, new HashSet<Guid> { enabledVirtual.Id, disabled.Id });

        Assert.Equal([shown, enabledVirtual], visible);
    }

    [Fact]
    public void SelectNext_MovesOnAndWraps_FallsBackToTheLastCycled_ElseStartsAtTheFirst()
    {
        AudioDeviceSnapshot first = Device(), second = Device(), third = Device();
        AudioDeviceSnapshot[] devices = [first, second, third];

        // Arguments are the list, the current device's id and the last one cycled to: from first
        // the next, second, wins and the last-cycled id is ignored.
        Assert.Same(second, DevicePolicy.SelectNext(devices, first.Id, third.Id));
        Assert.Same(first, DevicePolicy.SelectNext(devices, third.Id, null));
        // With the current id missing, the device after the last-cycled one is taken: second gives
        // third.
        Assert.Same(third, DevicePolicy.SelectNext(devices, Guid.NewGuid(), second.Id));
        // With neither id found it starts at the first; an empty list gives null.
        Assert.Same(first, DevicePolicy.SelectNext(devices, Guid.NewGuid(), Guid.NewGuid()));
        Assert.Null(DevicePolicy.SelectNext([], first.Id, null));
    }

    [Fact]
    public void RestoreTracker_AnswersOnceUntilTheUserSelects_EveryTimeWithAlwaysRestore()
    {
        var tracker = new RestoreTracker();

        // Restore off, a visible default, no devices or default, or no target: never.
        Assert.False(tracker.ShouldRestore(false, false, true, false, true));
        Assert.False(tracker.ShouldRestore(true, false, true, true, true));
        Assert.False(tracker.ShouldRestore(true, false, false, false, true));
        Assert.False(tracker.ShouldRestore(true, true, true, false, false));

        // With restore on, devices present, the default not visible and a target known, the first
        // call answers true and the repeat false.
        Assert.True(tracker.ShouldRestore(true, false, true, false, true));
        Assert.False(tracker.ShouldRestore(true, false, true, false, true));
        // The user's own selection re-arms the tracker for one more true.
        tracker.ResetAfterUserSelection();
        Assert.True(tracker.ShouldRestore(true, false, true, false, true));
        // With the second argument set, every call answers true, even right after another true.
        Assert.True(tracker.ShouldRestore(true, true, true, false, true));
        Assert.True(tracker.ShouldRestore(true, true, true, false, true));
    }

    [Fact]
    public void RefreshQueue_ServesAStateReadFirst_AndKeepsABlockedKindPending()
    {
        var queue = new DeviceRefreshQueue();
        // The first request asks for a rescan, the second only for a state read.
        queue.Request();
        queue.Request(reenumerate: false);

        // With both kinds blocked nothing is taken; then the state read is served first though
        // requested second, its out value false meaning no rescan.
        Assert.False(queue.TryTake(out _, allowStateRead: false, allowRescan: false));
        Assert.True(queue.TryTake(out var first));
        Assert.False(first);
        // Blocking rescans leaves the rescan pending instead of dropping it.
        Assert.False(queue.TryTake(out _, allowRescan: false));
        Assert.True(queue.HasPending);
        Assert.True(queue.TryTake(out var second));
        Assert.True(second);
        // Once both are taken, nothing is left.
        Assert.False(queue.TryTake());
    }

    [Fact]
    public void RefreshQueue_AsksForARescanOnDeviceChanges_AndAStateReadOnResume()
    {
        // The Win32 device-change and power-broadcast message ids; each check answers only for its
        // own message, so 0x0007 counts for both checks but never across them.
        const int deviceChange = 0x0219, powerBroadcast = 0x0218;

        Assert.All([0x0007L, 0x8000L, 0x8004L], parameter =>
            Assert.True(DeviceRefreshQueue.ShouldRefreshAfterMessage(deviceChange, parameter)));
        Assert.False(DeviceRefreshQueue.ShouldRefreshAfterMessage(deviceChange, 0x0018));
        Assert.False(DeviceRefreshQueue.ShouldRefreshAfterMessage(powerBroadcast, 0x0007));
        Assert.All([0x0007L, 0x0012L], parameter =>
            Assert.True(DeviceRefreshQueue.ShouldReloadStateAfterMessage(powerBroadcast, parameter)));
        Assert.False(DeviceRefreshQueue.ShouldReloadStateAfterMessage(powerBroadcast, 0x0004));
        Assert.False(DeviceRefreshQueue.ShouldReloadStateAfterMessage(deviceChange, 0x0007));
    }

    [Fact]
    public void LoadingState_ShowsLoading_ThenTheError_ThenRefreshingOnceASnapshotExists()
    {
        var state = new DeviceLoadingState();
        // A new state starts as initial loading and busy.
        Assert.Equal((true, true, "Detecting audio devices…"), (state.IsInitialLoading, state.IsBusy, state.StatusText));

        state.BeginScan();
        state.Fail();
        state.EndScan();
        // A failed first scan shows the error and no sections, and stops being busy.
        Assert.Equal((true, false, false, false), (state.IsInitialError, state.ShowSections, state.IsInitialLoading, state.IsBusy));

        state.BeginScan();
        // A new scan clears the error and shows initial loading again.
        Assert.Equal((false, true), (state.IsInitialError, state.IsInitialLoading));

        state.ApplySnapshot();
        state.EndScan();
        // Once a snapshot is applied, sections show and later scans are reported as refreshing.
        Assert.Equal((false, false, true), (state.IsInitialLoading, state.IsBusy, state.ShowSections));

        state.BeginScan();
        Assert.Equal((true, "Refreshing audio devices…"), (state.IsBusy, state.StatusText));
    }
}
