/*
 * Tracks which update notices the UI shows and whether a toast is due. Dismissing the main banner
 * leaves the About notice showing, and later SetAvailable calls do not clear the dismissal.
 */
namespace ua.ixnonix.sonactl;
public sealed class UpdatePresentationState
{
    private bool _mainBannerDismissed;
    public AvailableUpdate? AvailableUpdate { get; private set; }
    public bool ShowMainBanner => AvailableUpdate is not null && !_mainBannerDismissed;
    public bool ShowAboutNotice => AvailableUpdate is not null;
    public void SetAvailable(AvailableUpdate update) => AvailableUpdate = update;
    public void DismissMainBanner() => _mainBannerDismissed = true;
}
public static class UpdateNotificationPolicy
{
    /// <summary>
    /// A toast is due when the stored version is unparsable or differs from the offered one.
    /// </summary>
    public static bool ShouldShowToast(Version availableVersion, string lastNotifiedVersion) =>
        !Version.TryParse(lastNotifiedVersion, out var previous) || previous != availableVersion;
}
