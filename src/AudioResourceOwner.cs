/*
 * Collects release callbacks for native audio resources, taking each object once by reference
 * identity. Dispose runs them in reverse registration order outside the lock and gathers any
 * failures into one AggregateException.
 */
namespace ua.ixnonix.sonactl;

public sealed class AudioResourceOwner : IDisposable
{
    private readonly object _gate = new();
    private readonly HashSet<object> _identities = new(
        ReferenceEqualityComparer.Instance);
    private readonly List<Action> _releases = [];
    private bool _disposed;

    public bool TryOwn(object resource, Action release)
    {
        lock (_gate)
        {
            // Returns false and stores nothing when already disposed or when this same instance
            // was registered before, so that release is never run by this owner.
            if (_disposed || !_identities.Add(resource))
                return false;

            _releases.Add(release);
            return true;
        }
    }

    public void Dispose()
    {
        Action[] releases;
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            releases = [.. _releases.AsEnumerable().Reverse()];
            _releases.Clear();
            _identities.Clear();
        }

        List<Exception>? failures = null;
        // Every release runs even when earlier ones throw.
        foreach (var release in releases)
        {
            try { release(); }
            catch (Exception ex)
            {
                failures ??= [];
                failures.Add(ex);
            }
        }

        if (failures is not null)
            throw new AggregateException("Failed to release some native audio resources.", failures);
    }
}
