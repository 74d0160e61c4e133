/*
 * Immutable snapshot records of the playback and capture device lists, with a shared Empty set
 * made of two zero-length arrays.
 */
using System.Collections.Generic;
using System;

namespace ua.ixnonix.sonactl;

public sealed record AudioDeviceSnapshot(
    Guid Id,
    string Label,
    bool IsVirtual,
    bool IsDefault,
    double Volume,
    bool IsMuted);

public sealed record AudioDeviceSet(
    IReadOnlyList<AudioDeviceSnapshot> Playback,
    IReadOnlyList<AudioDeviceSnapshot> Capture)
{
    public static AudioDeviceSet Empty { get; } = new(
        Array.Empty<AudioDeviceSnapshot>(),
        Array.Empty<AudioDeviceSnapshot>());
}
