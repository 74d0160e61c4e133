// Stand-in for Windows' own audio endpoints, which these machines lack: one process-wide table of
// endpoints and their audio sessions. It starts empty; its public members change it the way
// Windows would and tell the registered clients, so that a test can drive the library.
using AudioSwitcher.AudioApi.Session;

namespace AudioSwitcher.AudioApi.CoreAudio;

public static class AudioEndpointTable
{
    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, AudioEndpoint> Endpoints = [];
    private static readonly Dictionary<DeviceType, Guid> Defaults = [];
    private static readonly List<SystemEventNotificationClient> Clients = [];

    public static void Add(Guid id, string fullName, DeviceType type, DeviceState state = DeviceState.Active,
        double volume = 50)
    {
        lock (Gate)
        {
            Endpoints.Add(id, new AudioEndpoint(id, fullName, type) { State = state, Volume = volume });
        }

        Notify(client => client.OnDeviceAdded(id));
    }

    public static void Remove(Guid id)
    {
        lock (Gate)
        {
            if (!Endpoints.Remove(id, out var endpoint))
            {
                return;
            }

            endpoint.State = DeviceState.NotPresent;
            if (Defaults.TryGetValue(endpoint.Type, out var defaultId) && defaultId == id)
            {
                Defaults.Remove(endpoint.Type);
            }
        }

        Notify(client => client.OnDeviceRemoved(id));
    }

    public static void SetState(Guid id, DeviceState state)
    {
        lock (Gate)
        {
            Endpoints[id].State = state;
        }

        Notify(client => client.OnDeviceStateChanged(id));
    }

    /// <summary>
    /// Makes an active endpoint the default of its type, as the sound settings or another app
    /// would; false for an unknown or inactive one.
    /// </summary>
    public static bool SetDefault(Guid id)
    {
        lock (Gate)
        {
            if (!Endpoints.TryGetValue(id, out var endpoint) || endpoint.State != DeviceState.Active)
            {
                return false;
            }

            Defaults[endpoint.Type] = id;
        }

        Notify(client => client.OnDefaultDeviceChanged(id));
        return true;
    }

    public static void SetVolume(Guid id, double volume)
    {
        CoreAudioDevice[] handles;
        lock (Gate)
        {
            var endpoint = Endpoints[id];
            endpoint.Volume = Math.Clamp(volume, 0, 100);
            volume = endpoint.Volume;
            handles = [.. endpoint.Handles];
        }

        foreach (var handle in handles)
        {
            handle.OnVolumeChanged(volume);
        }
    }

    public static void SetMute(Guid id, bool muted)
    {
        CoreAudioDevice[] handles;
        lock (Gate)
        {
            var endpoint = Endpoints[id];
            endpoint.IsMuted = muted;
            handles = [.. endpoint.Handles];
        }

        foreach (var handle in handles)
        {
            handle.OnMuteChanged(muted);
        }
    }

    /// <summary>
    /// Starts an audio session of the given process on the endpoint and returns its id.
    /// </summary>
    public static Guid AddSession(Guid endpointId, int processId)
    {
        var session = new AudioSessionEntry(Guid.NewGuid(), processId);
        CoreAudioSessionController[] clients;
        lock (Gate)
        {
            var endpoint = Endpoints[endpointId];
            endpoint.Sessions.Add(session);
            clients = [.. endpoint.SessionClients];
        }

        ProcessMonitor.Watch(processId);
        foreach (var client in clients)
        {
            client.OnSessionCreated(session);
        }

        return session.Id;
    }

    /// <summary>
    /// How many library objects still hold the endpoint or session with this id open.
    /// </summary>
    public static int OpenHandles(Guid id)
    {
        lock (Gate)
        {
            return Endpoints.TryGetValue(id, out var endpoint)
                ? endpoint.Handles.Count
                : Endpoints.Values.SelectMany(item => item.Sessions).Where(session => session.Id == id)
                    .Sum(session => session.Handles);
        }
    }

    internal static AudioEndpoint? Find(Guid id)
    {
        lock (Gate)
        {
            return Endpoints.GetValueOrDefault(id);
        }
    }

    internal static AudioEndpoint[] Find(DeviceType type, DeviceState state)
    {
        lock (Gate)
        {
            return [.. Endpoints.Values.Where(endpoint => type.HasFlag(endpoint.Type) && state.HasFlag(endpoint.State))];
        }
    }

    internal static Guid? GetDefault(DeviceType type)
    {
        lock (Gate)
        {
            return Defaults.TryGetValue(type, out var id) ? id : null;
        }
    }

    internal static AudioSessionEntry[] GetSessions(AudioEndpoint endpoint)
    {
        lock (Gate)
        {
            return [.. endpoint.Sessions];
        }
    }

    internal static void Open(AudioEndpoint endpoint, CoreAudioDevice handle)
    {
        lock (Gate)
        {
            endpoint.Handles.Add(handle);
        }
    }

    internal static void Close(AudioEndpoint endpoint, CoreAudioDevice handle)
    {
        lock (Gate)
        {
            endpoint.Handles.Remove(handle);
        }
    }

    internal static void ChangeHandles(AudioSessionEntry session, int change)
    {
        lock (Gate)
        {
            session.Handles += change;
        }
    }

    internal static void Register(SystemEventNotificationClient client)
    {
        lock (Gate)
        {
            Clients.Add(client);
        }
    }

    internal static void Unregister(SystemEventNotificationClient client)
    {
        lock (Gate)
        {
            Clients.Remove(client);
        }
    }

    internal static int RegisterSessionNotification(AudioEndpoint endpoint, CoreAudioSessionController client,
        bool register)
    {
        lock (Gate)
        {
            // HRESULT_FROM_WIN32(ERROR_NOT_FOUND) for a client that is not registered.
            return (register ? endpoint.SessionClients.Add(client) : endpoint.SessionClients.Remove(client))
                ? 0
                : unchecked((int)0x80070490);
        }
    }

    /// <summary>
    /// Windows calls its endpoint clients outside its own locks, so a client may read the table.
    /// </summary>
    private static void Notify(Action<SystemEventNotificationClient> notify)
    {
        SystemEventNotificationClient[] clients;
        lock (Gate)
        {
            clients = [.. Clients];
        }

        foreach (var client in clients)
        {
            notify(client);
        }
    }
}

internal sealed class AudioEndpoint(Guid id, string fullName, DeviceType type)
{
    public Guid Id { get; } = id;
    public string FullName { get; } = fullName;
    public DeviceType Type { get; } = type;
    public DeviceState State { get; set; }
    public double Volume { get; set; }
    public bool IsMuted { get; set; }
    public List<AudioSessionEntry> Sessions { get; } = [];
    public HashSet<CoreAudioDevice> Handles { get; } = [];
    public HashSet<CoreAudioSessionController> SessionClients { get; } = [];

    /// <summary>
    /// The endpoint's session manager: stops session notifications to the client and returns an
    /// HRESULT, as IAudioSessionManager2 does.
    /// </summary>
    public int UnregisterSessionNotification(CoreAudioSessionController client) =>
        AudioEndpointTable.RegisterSessionNotification(this, client, register: false);
}

internal sealed class AudioSessionEntry(Guid id, int processId)
{
    public Guid Id { get; } = id;
    public int ProcessId { get; } = processId;
    public int Handles { get; set; }
}
