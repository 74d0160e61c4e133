/*
 * Tests SettingsStorage against a settings.json in a temp folder that is made per test and deleted
 * on Dispose. It covers how device participation lands in four id lists, the defaults for a file
 * that is not JSON, a failed save leaving the stored settings as they were, and an installation id
 * that is made once and then kept.
 */
using Xunit;

namespace ua.ixnonix.sonactl.Tests;

public sealed class SettingsStorageTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and file.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("sonactl-");
    private readonly string _path;
    private readonly SettingsStorage _storage;

    public SettingsStorageTests()
    {
        _path = Path.Combine(_folder.FullName, "settings.json");
        _storage = new SettingsStorage(_path);
    }

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public void DeviceParticipation_ChangesTheOneListThatKindAndDirectionName()
    {
        Guid physicalOutput = Guid.NewGuid(), virtualOutput = Guid.NewGuid();
        Guid physicalInput = Guid.NewGuid(), virtualInput = Guid.NewGuid();

        // Twice each, so a repeated request is seen to change nothing.
        for (var pass = 0; pass < 2; pass++)
        {
            // Arguments are the id, output or input, virtual, and whether it takes part: a
            // physical device is stored only when left out, a virtual one only when let in.
            Assert.True(_storage.TrySetDeviceParticipation(physicalOutput, true, false, false, out _));
            Assert.True(_storage.TrySetDeviceParticipation(virtualOutput, true, true, true, out _));
            Assert.True(_storage.TrySetDeviceParticipation(physicalInput, false, false, false, out _));
            Assert.True(_storage.TrySetDeviceParticipation(virtualInput, false, true, true, out _));
        }

        var settings = _storage.Load();
        // Each id appears once after two passes, so a repeat adds no duplicate.
        Assert.Equal([physicalOutput], settings.DisabledOutputDeviceIds);
        Assert.Equal([virtualOutput], settings.EnabledVirtualOutputDeviceIds);
        Assert.Equal([physicalInput], settings.DisabledInputDeviceIds);
        Assert.Equal([virtualInput], settings.EnabledVirtualInputDeviceIds);

        // The opposite choice removes each id, leaving all four lists empty.
        Assert.True(_storage.TrySetDeviceParticipation(physicalOutput, true, false, true, out _));
        Assert.True(_storage.TrySetDeviceParticipation(virtualOutput, true, true, false, out _));
        Assert.True(_storage.TrySetDeviceParticipation(physicalInput, false, false, true, out _));
        Assert.True(_storage.TrySetDeviceParticipation(virtualInput, false, true, false, out _));

        settings = _storage.Load();
        Assert.Empty(settings.DisabledOutputDeviceIds.Concat(settings.EnabledVirtualOutputDeviceIds)
            .Concat(settings.DisabledInputDeviceIds).Concat(settings.EnabledVirtualInputDeviceIds));
    }

    [Fact]
    public void Load_GivesTheDefaults_ForAFileThatIsNotJson()
    {
        File.WriteAllText(_path, "theme = dark");

        var settings = _storage.Load();

        // An unreadable file gives the defaults: empty theme, restore on, telemetry off.
        Assert.Equal(("", true, false), (settings.Theme, settings.EnableRestore, settings.EnableTelemetry));
    }

    [Fact]
    public void FailedSave_ReturnsAMessage_AndKeepsTheStoredSettings()
    {
        // This first save also creates the file, which FileMode.Open below needs.
        Assert.True(_storage.TryUpdate(settings => settings.Theme = "Dark", out _));

        bool saved;
        string? error;
        // An exclusive handle held elsewhere keeps the file from being written, even for root.
        using (new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // The save fails while the handle is held, returning false with a message instead of
            // throwing.
            saved = _storage.TryUpdate(settings => settings.Theme = "Light", out error);
        }

        Assert.False(saved);
        Assert.False(string.IsNullOrWhiteSpace(error));
        // With the handle released, the file still reads Dark.
        Assert.Equal("Dark", _storage.Load().Theme);
    }

    [Fact]
    public void Resolve_MakesAndStoresTheInstallationIdOnce()
    {
        // The first call makes an id and saves it; the second finds it in the loaded settings and
        // returns it unchanged.
        var first = TelemetryStartupPolicy.Resolve(_storage, _storage.Load());
        var second = TelemetryStartupPolicy.Resolve(_storage, _storage.Load());

        Assert.False(string.IsNullOrEmpty(first.InstallationId));
        Assert.Equal(first.InstallationId, second.InstallationId);
        Assert.Equal(first.InstallationId, _storage.Load().InstallationId);
    }
}
