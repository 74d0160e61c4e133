/*
 * Data passed to event listeners: whether a device change needs re-enumeration, single-device
 * volume and mute changes, and an available update with its version and links.
 */
namespace ua.ixnonix.sonactl;

public sealed class AudioDevicesChangedEventArgs : EventArgs
{
    public AudioDevicesChangedEventArgs(bool requiresReenumeration)
    {
        RequiresReenumeration = requiresReenumeration;
    }

    public bool RequiresReenumeration { get; }
}

public sealed record DeviceVolumeChanged(Guid DeviceId, double Volume);

public sealed record DeviceMuteChanged(Guid DeviceId, bool IsMuted);

public sealed record AvailableUpdate(Version Version, Uri PageUrl, Uri DownloadUrl);
