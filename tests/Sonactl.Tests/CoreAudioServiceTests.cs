/*
 * Drives ReloadingAudioService, wrapped around a new CoreAudioService, by editing
 * AudioEndpointTable's endpoints, defaults, volumes and sessions and then reading the service's
 * device lists, command results and events. Endpoint notifications pass through the COM thread's
 * queue, so tests drain that queue after adding an endpoint or changing a default before checking
 * events. AudioEndpointTable.OpenHandles counts what is still open on an endpoint or session,
 * which is how disposal is seen. Every endpoint gets a new Guid and assertions look devices up by
 * id, so other endpoints in the shared table do not disturb them.
 */
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using AudioSwitcher.AudioApi.CoreAudio.Threading;
using Xunit;

namespace ua.ixnonix.sonactl.Tests;

// The endpoint table, the COM thread and Sentry are process-wide, so the tests that use them run
// one at a time.
[CollectionDefinition(nameof(ProcessWideState), DisableParallelization = true)]
public sealed class ProcessWideState;

[Collection(nameof(ProcessWideState))]
public sealed class CoreAudioServiceTests
{
    /// <summary>
    /// The factory makes a new CoreAudioService each time it is called; RefreshDevices swaps in a
    /// fresh one through it, as the last test shows.
    /// </summary>
    private static ReloadingAudioService CreateService() => new(() => new CoreAudioService());

    /// <summary>
    /// Active unless a state is given; the returned id is the one the service reports as the
    /// device's Id.
    /// </summary>
    private static Guid AddEndpoint(string name, DeviceType type, DeviceState state = DeviceState.Active)
    {
        var id = Guid.NewGuid();
        AudioEndpointTable.Add(id, name, type, state);
        return id;
    }

    // Endpoint notifications reach the service through the COM thread's queue.
    private static void DrainComThread() => ComThread.Invoke(() => { });

    [Fact]
    public void Lists_ShowActiveEndpoints_WithDefaultAndVirtualFlag()
    {
        var speakers = AddEndpoint("Speakers (Realtek Audio)", DeviceType.Playback);
        // Only the name sets these endpoints apart, and the cable and the second microphone are
        // expected back with IsVirtual true, the others false.
        var cable = AddEndpoint("CABLE Input (VB-Audio Virtual Cable)", DeviceType.Playback);
        // Unplugged endpoints are left out: the lists hold only active ones.
        var unplugged = AddEndpoint("Headphones", DeviceType.Playback, DeviceState.Unplugged);
        var microphone = AddEndpoint("Microphone (USB)", DeviceType.Capture);
        var voicemod = AddEndpoint("Microphone (Voicemod Virtual Audio Device)", DeviceType.Capture);
        AudioEndpointTable.SetDefault(speakers);
        // Defaults are kept per direction: making the microphone default leaves the speakers as
        // playback default.
        AudioEndpointTable.SetDefault(voicemod);
        using var service = CreateService();

        var playback = service.GetPlaybackDevices();
        var capture = service.GetCaptureDevices();

        Assert.Contains(playback, device => device is { IsDefault: true, IsVirtual: false } && device.Id == speakers);
        Assert.Contains(playback, device => device is { IsDefault: false, IsVirtual: true } && device.Id == cable);
        Assert.DoesNotContain(playback, device => device.Id == unplugged || device.Id == microphone);
        Assert.Contains(capture, device => device is { IsDefault: false, IsVirtual: false } && device.Id == microphone);
        Assert.Contains(capture, device => device is { IsDefault: true, IsVirtual: true } && device.Id == voicemod);
        Assert.Single(playback, device => device.IsDefault);
    }

    [Fact]
    public void Commands_ChangeTheEndpoint_AndRefuseUnknownIds()
    {
        var speakers = AddEndpoint("Speakers", DeviceType.Playback);
        var headset = AddEndpoint("Headset", DeviceType.Playback);
        var microphone = AddEndpoint("Headset Microphone", DeviceType.Capture);
        AudioEndpointTable.SetDefault(speakers);
        using var service = CreateService();

        Assert.True(service.TrySetDefaultPlaybackDevice(headset));
        Assert.True(service.TrySetDefaultCaptureDevice(microphone));
        Assert.True(service.TrySetVolume(headset, 30));
        Assert.True(service.TrySetMute(headset, true));
        // A repeated mute still returns true, so true means the endpoint was found and set, not
        // that its state changed.
        Assert.True(service.TrySetMute(headset, true));

        var device = Assert.Single(service.GetPlaybackDevices(), device => device.Id == headset);
        // Volume reads back as 30, on the same scale it was set with.
        Assert.Equal((true, 30d, true), (device.IsDefault, device.Volume, device.IsMuted));
        Assert.True(Assert.Single(service.GetCaptureDevices(), device => device.Id == microphone).IsDefault);
        var unknown = Guid.NewGuid();
        // An id with no endpoint makes every command return false instead of throwing.
        Assert.False(service.TrySetDefaultPlaybackDevice(unknown));
        Assert.False(service.TrySetDefaultCaptureDevice(unknown));
        Assert.False(service.TrySetVolume(unknown, 10));
        Assert.False(service.TrySetMute(unknown, true));
    }

    [Fact]
    public void TableChanges_RaiseTheMatchingEvents()
    {
        var speakers = AddEndpoint("Speakers", DeviceType.Playback);
        using var service = CreateService();
        var changes = new List<bool>();
        var volumes = new List<DeviceVolumeChanged>();
        // Each DevicesChanged is cast to read whether the change needs a full re-enumeration.
        service.DevicesChanged += (_, args) => changes.Add(((AudioDevicesChangedEventArgs)args).RequiresReenumeration);
        service.VolumeChanged += (_, change) => volumes.Add(change);
        service.GetPlaybackDevices();

        AddEndpoint("USB Speakers", DeviceType.Playback);
        // Drained after each table change so its notification is handled before the next change;
        // the volume change is checked with no drain, so its event reaches the handler before
        // SetVolume returns.
        DrainComThread();
        AudioEndpointTable.SetDefault(speakers);
        DrainComThread();
        AudioEndpointTable.SetVolume(speakers, 42);

        // A new endpoint asks for re-enumeration, a default change does not: true, then false.
        Assert.Equal([true, false], changes);
        // The event must carry the speakers' id and the new volume 42, compared by value.
        Assert.Equal([new DeviceVolumeChanged(speakers, 42)], volumes);
    }

    [Fact]
    public void SessionOnANewEndpoint_IsTakenOutOfTheCacheAndDisposed_ByTheNextRead()
    {
        using var service = CreateService();
        service.GetPlaybackDevices();
        var headset = AddEndpoint("Headset", DeviceType.Playback);
        DrainComThread();
        // The session opens on an endpoint the service learned of after its first read, and starts
        // with one handle open.
        var session = AudioEndpointTable.AddSession(headset, Environment.ProcessId);
        Assert.Equal(1, AudioEndpointTable.OpenHandles(session));

        // This next read disposes the session, leaving no handle open.
        service.GetPlaybackDevices();

        Assert.Equal(0, AudioEndpointTable.OpenHandles(session));
    }

    [Fact]
    public void Dispose_ReleasesTheDevices_AndNoEventArrivesAfterIt()
    {
        var speakers = AddEndpoint("Speakers", DeviceType.Playback);
        var service = CreateService();
        var events = 0;
        service.DevicesChanged += (_, _) => events++;
        service.VolumeChanged += (_, _) => events++;
        service.GetPlaybackDevices();
        // Reading the devices opens one handle on the speakers, which Dispose must close.
        Assert.Equal(1, AudioEndpointTable.OpenHandles(speakers));

        service.Dispose();
        AudioEndpointTable.SetVolume(speakers, 10);
        AddEndpoint("USB Speakers", DeviceType.Playback);
        // Draining lets any notification from the two changes run before events is checked.
        DrainComThread();

        Assert.Equal(0, AudioEndpointTable.OpenHandles(speakers));
        Assert.Equal(0, events);
        // Once disposed, both reading and refreshing throw ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => service.GetPlaybackDevices());
        Assert.Throws<ObjectDisposedException>(service.RefreshDevices);
    }

    [Fact]
    public void RefreshDevices_DisposesTheOldService_AndRelaysOnlyTheNewOne()
    {
        var speakers = AddEndpoint("Speakers", DeviceType.Playback);
        using var service = CreateService();
        var volumes = 0;
        service.VolumeChanged += (_, _) => volumes++;
        service.GetPlaybackDevices();

        // Refresh disposes the inner service, closing the speakers' handle at once, before the
        // next read opens one again.
        service.RefreshDevices();
        Assert.Equal(0, AudioEndpointTable.OpenHandles(speakers));
        service.GetPlaybackDevices();
        AudioEndpointTable.SetVolume(speakers, 20);

        // One event, not two: the outer handler is relayed from the new inner service only, and
        // the old one no longer raises events.
        Assert.Equal(1, volumes);
    }
}
