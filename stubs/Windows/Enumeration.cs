/*
 * Stand-in for Windows.Devices.Enumeration: finds the attached devices that fit a selector, and
 * watches for ones attached or detached after the watcher starts.
 */
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public class DeviceInformation
{
    internal DeviceInformation(string id)
    {
        Id = id;
    }

    public string Id { get; }

    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter) =>
        Task.FromResult<IReadOnlyList<DeviceInformation>>(Mr2Reader.Matching(aqsFilter).Select(d => new DeviceInformation(d.Id)).ToList());

    public static DeviceWatcher CreateWatcher(string aqsFilter) => new(aqsFilter);
}

public class DeviceInformationUpdate
{
}

public class DeviceWatcher
{
    private readonly string _selector;

    internal DeviceWatcher(string selector)
    {
        _selector = selector;
    }

    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
    /// <summary>
    /// The update passed to Removed here carries no Id, unlike Windows, whose
    /// DeviceInformationUpdate.Id names the device that left.
    /// </summary>
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;

    public void Start()
    {
        Mr2Reader.Plugged += (device, attached) =>
        {
            if (!device.Matches(_selector)) return;
            if (attached) Added?.Invoke(this, new DeviceInformation(device.Id));
            else Removed?.Invoke(this, new DeviceInformationUpdate());
        };
    }
}
