// Stand-in for the AudioSwitcher.AudioApi.CoreAudio package's endpoint device and its audio
// session controller. Each holds its endpoint or session in AudioEndpointTable open until it is
// disposed, as the real ones hold Windows' COM objects.
using AudioSwitcher.AudioApi.Session;

namespace AudioSwitcher.AudioApi.CoreAudio;

public sealed class CoreAudioDevice : Device
{
    private readonly AudioEndpoint _endpoint;
    private readonly Broadcaster<DeviceVolumeChangedArgs> _volumeChanged = new();
    private readonly Broadcaster<DeviceMuteChangedArgs> _muteChanged = new();
    private int _disposed;

    internal CoreAudioDevice(AudioEndpoint endpoint)
    {
        _endpoint = endpoint;
        AudioEndpointTable.Open(endpoint, this);
        SessionController = new CoreAudioSessionController(endpoint);
    }

    public override Guid Id => _endpoint.Id;

    public string FullName => _endpoint.FullName;

    public DeviceState State => _endpoint.State;

    public double Volume
    {
        get => _endpoint.Volume;
        set => AudioEndpointTable.SetVolume(Id, value);
    }

    public bool IsMuted => _endpoint.IsMuted;

    public IObservable<DeviceVolumeChangedArgs> VolumeChanged => _volumeChanged;

    public IObservable<DeviceMuteChangedArgs> MuteChanged => _muteChanged;

    public CoreAudioSessionController SessionController { get; }

    public Task<bool> ToggleMuteAsync()
    {
        var muted = !IsMuted;
        AudioEndpointTable.SetMute(Id, muted);
        return Task.FromResult(muted);
    }

    public override void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        SessionController.Dispose();
        AudioEndpointTable.Close(_endpoint, this);
    }

    internal void OnVolumeChanged(double volume) => _volumeChanged.OnNext(new DeviceVolumeChangedArgs(this, volume));

    internal void OnMuteChanged(bool muted) => _muteChanged.OnNext(new DeviceMuteChangedArgs(this, muted));
}

/// <summary>
/// Keeps the endpoint's sessions in a cache that is built on first use, and follows new sessions
/// and ended processes until the session notifications are unregistered.
/// </summary>
public sealed class CoreAudioSessionController : IDisposable
{
    private readonly AudioEndpoint _audioSessionManager;
    private readonly IDisposable _processTerminatedSubscription;
    private readonly ReaderWriterLockSlim _lock = new();
    private readonly Broadcaster<IAudioSession> _sessionCreated = new();
    private List<IAudioSession>? _sessionCache;

    internal CoreAudioSessionController(AudioEndpoint endpoint)
    {
        _audioSessionManager = endpoint;
        AudioEndpointTable.RegisterSessionNotification(endpoint, this, register: true);
        _processTerminatedSubscription = ProcessMonitor.Subscribe(OnProcessTerminated);
    }

    public IObservable<IAudioSession> SessionCreated => _sessionCreated;

    public IEnumerable<IAudioSession> All()
    {
        _lock.EnterWriteLock();
        try
        {
            return [.. GetCache()];
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    public void Dispose()
    {
        _audioSessionManager.UnregisterSessionNotification(this);
        _processTerminatedSubscription.Dispose();
        _lock.EnterWriteLock();
        IAudioSession[] sessions;
        try
        {
            sessions = [.. _sessionCache ?? []];
            _sessionCache?.Clear();
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        foreach (var session in sessions)
        {
            session.Dispose();
        }
    }

    internal void OnSessionCreated(AudioSessionEntry entry)
    {
        IAudioSession? created = null;
        _lock.EnterWriteLock();
        try
        {
            // A cache built now already holds the new session.
            if (_sessionCache is not null)
            {
                created = new CoreAudioSession(entry);
                _sessionCache.Add(created);
            }
            else
            {
                created = GetCache().FirstOrDefault(session => ((CoreAudioSession)session).Entry == entry);
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        if (created is not null)
        {
            _sessionCreated.OnNext(created);
        }
    }

    private void OnProcessTerminated(int processId)
    {
        IAudioSession[] ended;
        _lock.EnterWriteLock();
        try
        {
            ended = [.. (_sessionCache ?? []).Where(session => ((CoreAudioSession)session).Entry.ProcessId == processId)];
            _sessionCache?.RemoveAll(ended.Contains);
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        foreach (var session in ended)
        {
            session.Dispose();
        }
    }

    private List<IAudioSession> GetCache() =>
        _sessionCache ??= [.. AudioEndpointTable.GetSessions(_audioSessionManager).Select(entry => new CoreAudioSession(entry))];
}

internal sealed class CoreAudioSession : IAudioSession
{
    private int _disposed;

    public CoreAudioSession(AudioSessionEntry entry)
    {
        Entry = entry;
        AudioEndpointTable.ChangeHandles(entry, 1);
    }

    public AudioSessionEntry Entry { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            AudioEndpointTable.ChangeHandles(Entry, -1);
        }
    }
}
