namespace ua.ixnonix.sonactl;

/// <summary>
/// Tells listeners whether the device list itself changed or only device state needs rereading.
/// </summary>
public sealed class AudioDevicesChangedEventArgs : EventArgs
{
    public AudioDevicesChangedEventArgs(bool requiresReenumeration)
    {
        RequiresReenumeration = requiresReenumeration;
    }

    public bool RequiresReenumeration { get; }
}
