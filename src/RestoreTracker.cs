namespace ua.ixnonix.sonactl;

/// <summary>
/// Decides whether a default that another app moved to a hidden device is switched back. Without
/// Always restore it answers yes once, then not again until the user picks a device, so the program
/// doesn't fight the other app for ever.
/// </summary>
public sealed class RestoreTracker
{
    private bool _restoredSinceUserSelection;

    public bool ShouldRestore(bool enableRestore, bool alwaysRestore, bool hasDevicesAndDefault,
        bool defaultIsVisible, bool hasVisibleRestoreTarget)
    {
        if (!enableRestore || !hasDevicesAndDefault || defaultIsVisible || !hasVisibleRestoreTarget)
        {
            return false;
        }

        if (alwaysRestore)
        {
            return true;
        }

        if (_restoredSinceUserSelection)
        {
            return false;
        }

        _restoredSinceUserSelection = true;
        return true;
    }

    public void ResetAfterUserSelection() => _restoredSinceUserSelection = false;
}
