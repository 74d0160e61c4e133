/*
 * Bindable model of one audio endpoint. IsDefault, Volume and IsMuted raise PropertyChanged only
 * when their value really changes, while Label, Id, DeviceGlyph and IsVirtual raise nothing.
 */
using System.ComponentModel;

namespace ua.ixnonix.sonactl;

public class AudioDevice : INotifyPropertyChanged
{
    public required string Label { get; set; }

    public Guid Id { get; set; }

    private bool _isDefault;

    public bool IsDefault
    {
        get => _isDefault;
        set
        {
            if (_isDefault == value) return;

            _isDefault = value;
            PropertyChanged?.Invoke(this, new(nameof(IsDefault)));
        }
    }

    public string DeviceGlyph { get; init; } = "\uE767";

    public bool IsVirtual { get; init; }

    private double _volume;

    public double Volume
    {
        get => _volume;
        set
        {
            // Differences of 0.001 or less are ignored, so setting 0.5 and then 0.5005 keeps 0.5
            // and raises no event.
            if (Math.Abs(_volume - value) > 0.001)
            {
                _volume = value;
                PropertyChanged?.Invoke(this, new(nameof(Volume)));
            }
        }
    }

    private bool _isMuted;

    public bool IsMuted
    {
        get => _isMuted;

        set
        {
            if (_isMuted != value)
            {
                _isMuted = value;
                PropertyChanged?.Invoke(this, new(nameof(IsMuted)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
