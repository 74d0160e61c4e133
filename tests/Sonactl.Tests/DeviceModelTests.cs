/*
 * Checks two model rules: a device preference's Status picks the first matching state in the order
 * unavailable, excluded, default, virtual, else empty text, and an audio device's Volume ignores a
 * step under one thousandth.
 */
using ua.ixnonix.sonactl.models;
using Xunit;

namespace ua.ixnonix.sonactl.Tests;

public sealed class DeviceModelTests
{
    [Fact]
    public void PreferenceStatus_TakesTheFirstMatchingCondition()
    {
        Assert.Equal("Unavailable", new DevicePreference { Label = "a", IsAvailable = false, IsEnabled = false, IsDefault = true }.Status);
        // Being disabled wins over default and virtual, but an unavailable device reports
        // Unavailable first even when also disabled.
        Assert.Equal("Excluded", new DevicePreference { Label = "b", IsEnabled = false, IsDefault = true, IsVirtual = true }.Status);
        Assert.Equal("Default", new DevicePreference { Label = "c", IsDefault = true, IsVirtual = true }.Status);
        Assert.Equal("Virtual", new DevicePreference { Label = "d", IsVirtual = true }.Status);
        Assert.Equal("", new DevicePreference { Label = "e" }.Status);
    }

    [Fact]
    public void AudioDevice_RaisesNoChange_ForAVolumeStepUnderOneThousandth()
    {
        var device = new AudioDevice { Label = "Speakers", Volume = 50 };
        var changes = 0;
        device.PropertyChanged += (_, _) => changes++;

        // A step of 0.0005 keeps Volume at 50 and raises no PropertyChanged; a one-point step
        // raises one.
        device.Volume = 50.0005;
        Assert.Equal((0, 50d), (changes, device.Volume));
        device.Volume = 51;
        Assert.Equal(1, changes);
    }
}
