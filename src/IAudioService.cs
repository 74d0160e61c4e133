/*
 * Defines the contract for listing playback and capture devices as snapshots, setting default
 * device, volume and mute by device Guid with a success flag, and raising events when devices,
 * volume or mute change.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using Sentry;

namespace ua.ixnonix.sonactl;

public interface IAudioService : IDisposable
{
    event EventHandler? DevicesChanged;
    event EventHandler<DeviceVolumeChanged>? VolumeChanged;
    event EventHandler<DeviceMuteChanged>? MuteChanged;

    IReadOnlyList<AudioDeviceSnapshot> GetPlaybackDevices();
    IReadOnlyList<AudioDeviceSnapshot> GetCaptureDevices();
    bool TrySetDefaultPlaybackDevice(Guid deviceId);
    bool TrySetDefaultCaptureDevice(Guid deviceId);
    bool TrySetVolume(Guid deviceId, double volume);
    bool TrySetMute(Guid deviceId, bool muted);
}
