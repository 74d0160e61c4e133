/*
 * Chooses which audio devices the user can cycle through and picks the next one in a cycle. Filter
 * applies the user's choices, and SelectNext walks the filtered list round-robin, starting from
 * the current default device, or from the last cycled device when the default is not in the list.
 */
namespace ua.ixnonix.sonactl;

public static class DevicePolicy
{
    public static IReadOnlyList<AudioDeviceSnapshot> Filter(
        IEnumerable<AudioDeviceSnapshot> devices,
        IReadOnlySet<Guid> disabledPhysicalIds,
        IReadOnlySet<Guid> enabledVirtualIds)
    {
        // Virtual devices are opt-in and physical devices are opt-out: a virtual device stays only
        // when its id is in enabledVirtualIds, a physical one unless its id is in
        // disabledPhysicalIds.
        return devices
            .Where(device => device.IsVirtual
                ? enabledVirtualIds.Contains(device.Id)
                : !disabledPhysicalIds.Contains(device.Id))
            .ToArray();
    }

    public static AudioDeviceSnapshot? SelectNext(
        IReadOnlyList<AudioDeviceSnapshot> devices,
        Guid? currentDefaultId,
        Guid? lastCycledId)
    {
        if (devices.Count == 0)
        {
            return null;
        }

        var currentIndex = FindIndex(devices, currentDefaultId);
        if (currentIndex < 0)
        {
            currentIndex = FindIndex(devices, lastCycledId);
        }

        // Example with [A, B, C]: default B gives C; default C wraps to (2 + 1) % 3 = 0, which is
        // A; if neither id is found, A is returned.
        return currentIndex >= 0
            ? devices[(currentIndex + 1) % devices.Count]
            : devices[0];
    }

    private static int FindIndex(IReadOnlyList<AudioDeviceSnapshot> devices, Guid? id)
    {
        if (id is null)
        {
            return -1;
        }

        for (var index = 0; index < devices.Count; index++)
        {
            if (devices[index].Id == id.Value)
            {
                return index;
            }
        }

        return -1;
    }
}
