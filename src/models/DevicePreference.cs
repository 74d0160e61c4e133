/*
 * A bindable row for one device in the settings lists. Identity and flags are fixed when the row
 * is created; only IsEnabled changes, and each change raises notifications for itself and for the
 * derived Status text.
 */
using System.ComponentModel;

namespace ua.ixnonix.sonactl.models;

public class DevicePreference : INotifyPropertyChanged
{
    private bool _isEnabled = true;

    public Guid Id { get; init; }
    public required string Label { get; init; }
    public bool IsVirtual { get; init; }
    public bool IsOutput { get; init; }
    public bool IsDefault { get; init; }
    public bool IsAvailable { get; init; } = true;

    /// <summary>
    /// Checks run in order, so an excluded default device shows "Excluded" and an unavailable one
    /// always shows "Unavailable".
    /// </summary>
    public string Status => !IsAvailable ? "Unavailable" : !IsEnabled ? "Excluded" : IsDefault ? "Default" : IsVirtual ? "Virtual" : "";

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            // Status depends on IsEnabled, so bound status text refreshes only because this second
            // notification is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
