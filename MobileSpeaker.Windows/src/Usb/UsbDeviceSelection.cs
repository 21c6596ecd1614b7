/*
 * Remembers the chosen USB device across list refreshes, matching by Identity first and keeping
 * the stored Id current; every member locks one gate.
 */
namespace MobileSpeaker.Windows.Usb;

public sealed class UsbDeviceSelection
{
    private readonly object gate = new();
    private string? identity;
    private int? selectedId;

    public int? SelectedId
    {
        get { lock (gate) return selectedId; }
    }

    public void Clear()
    {
        lock (gate)
        {
            identity = null;
            selectedId = null;
        }
    }

    /// <summary>
    /// An id missing from the list leaves the current choice unchanged.
    /// </summary>
    public void Select(IReadOnlyList<UsbDevice> devices, int id)
    {
        lock (gate)
        {
            var device = devices.FirstOrDefault(d => d.Id == id);
            if (device is null) return;
            identity = device.Identity;
            selectedId = device.Id;
        }
    }

    public UsbDevice? Resolve(IReadOnlyList<UsbDevice> devices)
    {
        lock (gate)
        {
            // An unmatched identity yields null with no Id fallback; without one, a sole device
            // wins, else the stored Id. Example: identity A stored with Id 3, listed again as Id
            // 5, is returned and 5 is stored.
            var device = identity is not null
                ? devices.FirstOrDefault(d => d.Identity == identity)
                : devices.Count == 1 ? devices[0]
                : devices.FirstOrDefault(d => d.Id == selectedId);
            if (device is not null)
            {
                identity = device.Identity;
                selectedId = device.Id;
            }
            return device;
        }
    }
}
