/*
 * Tracks three facts: whether a device snapshot was ever applied, whether the first load failed,
 * and whether a scan is running. The bindable flags and the status text are all derived from
 * these, and every change raises PropertyChanged for all of them.
 */
using System.ComponentModel;

namespace ua.ixnonix.sonactl;

public sealed class DeviceLoadingState : INotifyPropertyChanged
{
    private bool _hasSnapshot;
    private bool _initialFailure;
    private bool _isScanning;

    public bool HasSnapshot => _hasSnapshot;

    /// <summary>
    /// An error shows only before the first snapshot and while no scan runs, so a later scan
    /// failure never counts as an initial error.
    /// </summary>
    public bool IsInitialError => !_hasSnapshot && _initialFailure && !_isScanning;

    /// <summary>
    /// Fail with no snapshot gives error, and a following BeginScan clears the failure, making this
    /// true again.
    /// </summary>
    public bool IsInitialLoading => !_hasSnapshot && !IsInitialError;

    public bool IsBusy => _isScanning || IsInitialLoading;

    public bool ShowSections => !IsInitialError;

    public string StatusText => _hasSnapshot
        ? "Refreshing audio devices…"
        : "Detecting audio devices…";

    public event PropertyChangedEventHandler? PropertyChanged;

    public void BeginScan()
    {
        _isScanning = true;
        _initialFailure = false;
        Notify();
    }

    public void EndScan()
    {
        _isScanning = false;
        Notify();
    }

    public void ApplySnapshot()
    {
        _hasSnapshot = true;
        _initialFailure = false;
        Notify();
    }

    public void Fail()
    {
        _initialFailure = true;
        Notify();
    }

    private void Notify()
    {
        // All properties are raised each time because each one is derived from the same fields.
        foreach (var property in new[] {
            nameof(HasSnapshot), nameof(IsInitialError), nameof(IsInitialLoading),
            nameof(IsBusy), nameof(ShowSections), nameof(StatusText) })
            PropertyChanged?.Invoke(this, new(property));
    }
}
