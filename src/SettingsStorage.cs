using System.IO;
using System.Text.Json;

namespace ua.ixnonix.sonactl;

/// <summary>
/// The program's settings, kept as one JSON file.
/// </summary>
public sealed partial class SettingsStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    /// <summary>
    /// A null path means Sonactl/settings.json under the user's application-data folder.
    /// </summary>
    public SettingsStorage(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sonactl", "settings.json");
    }

    /// <summary>
    /// A missing, unreadable or unparsable file gives the defaults.
    /// </summary>
    public StoredSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(_path), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public bool TrySave(StoredSettings settings, out string? error)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TryUpdate(Action<StoredSettings> update, out string? error)
    {
        var settings = Load();
        update(settings);
        return TrySave(settings, out error);
    }

    /// <summary>
    /// A physical device takes part unless its id is in the disabled list of its direction, a
    /// virtual one only while its id is in the enabled-virtual list, so the id is added to or
    /// removed from the one list that the device's kind and direction name.
    /// </summary>
    public bool TrySetDeviceParticipation(Guid id, bool isOutput, bool isVirtual, bool isEnabled, out string? error)
    {
        return TryUpdate(settings =>
        {
            var ids = (isOutput, isVirtual) switch
            {
                (true, true) => settings.EnabledVirtualOutputDeviceIds,
                (true, false) => settings.DisabledOutputDeviceIds,
                (false, true) => settings.EnabledVirtualInputDeviceIds,
                (false, false) => settings.DisabledInputDeviceIds
            };
            ids.Remove(id);
            if (isEnabled == isVirtual)
            {
                ids.Add(id);
            }
        }, out error);
    }

    public sealed class StoredSettings
    {
        public string Theme { get; set; } = "";
        public string? HotKey { get; set; }
        public string? HotKeyModifiers { get; set; }
        public bool EnableRestore { get; set; } = true;
        public bool AlwaysRestore { get; set; }
        public bool EnableTelemetry { get; set; }
        public List<Guid> DisabledOutputDeviceIds { get; set; } = [];
        public List<Guid> EnabledVirtualOutputDeviceIds { get; set; } = [];
        public List<Guid> DisabledInputDeviceIds { get; set; } = [];
        public List<Guid> EnabledVirtualInputDeviceIds { get; set; } = [];
        public string LastNotifiedUpdateVersion { get; set; } = "";
        public string? InstallationId { get; set; }
    }
}
