/*
 * Lists the machine's IPv4 addresses on Wi-Fi and Ethernet adapters that are up. Each entry
 * records whether its adapter has an IPv4 gateway and whether Windows files its network as private
 * or domain. List first asks the Network List Manager, through COM interop, for one category per
 * adapter id. It then walks the .NET adapter list and matches each adapter by parsing its Id as a
 * Guid. If the COM query fails, Categories returns whatever it gathered, possibly nothing, and
 * unmatched adapters count as public. Default prefers the first Recommended entry, falls back to
 * the first entry, and returns null for an empty list.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace MobileSpeaker.Windows.Networking;

public static class NetworkAdapters
{
    /// <summary>
    /// One entry per IPv4 address of each Wi-Fi or Ethernet adapter that is up.
    /// </summary>
    public static IReadOnlyList<NetworkAdapter> List()
    {
        // The categories are read once before the loop, so a single COM session serves every
        // adapter.
        var categories = Categories();
        var adapters = new List<NetworkAdapter>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Skips adapters that are down, and every type other than the three listed, such as
            // loopback or tunnel adapters.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType is not
                (NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet))
                continue;
            var properties = nic.GetIPProperties();
            var gateway = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            // Category 1 is private and 2 domain; public or unknown networks count as public.
            var isPrivate = Guid.TryParse(nic.Id, out var id) && categories.TryGetValue(id, out var category) && category is 1 or 2;
            // Adds one entry per IPv4 unicast address. An adapter with two IPv4 addresses yields
            // two entries that share id, name, privacy and gateway, and an IPv6-only adapter
            // yields none.
            foreach (var address in properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                adapters.Add(new NetworkAdapter(nic.Id, nic.Name, address.Address, isPrivate, gateway));
        }
        return adapters;
    }

    /// <summary>
    /// On an empty list both FirstOrDefault calls give null.
    /// </summary>
    public static NetworkAdapter? Default(IReadOnlyList<NetworkAdapter> adapters) =>
        adapters.FirstOrDefault(a => a.Recommended) ?? adapters.FirstOrDefault();

    /// <summary>
    /// The network category of each connected adapter, from the Network List Manager; empty when
    /// it cannot be asked.
    /// </summary>
    private static Dictionary<Guid, int> Categories()
    {
        var result = new Dictionary<Guid, int>();
        INetworkListManager? manager = null;
        try
        {
            // A failed activation raises COMException and a missing interface raises
            // InvalidCastException. The catch below absorbs both and returns the map as filled so
            // far.
            manager = (INetworkListManager)new NetworkListManager();
            var connections = manager.GetNetworkConnections();
            var batch = new INetworkConnection[1];
            // Fetches one connection per call. Next returns 0 only when it filled the requested
            // count, so the end of the enumeration stops the loop, as does a zero fetch count.
            while (connections.Next(1, batch, out var fetched) == 0 && fetched == 1)
            {
                var network = batch[0].GetNetwork();
                // Keyed by adapter id, so if two connections share an adapter, the later one's
                // category wins.
                result[batch[0].GetAdapterId()] = network.GetCategory();
                // Each wrapper is released inside the loop rather than left to the garbage
                // collector.
                Marshal.ReleaseComObject(network);
                Marshal.ReleaseComObject(batch[0]);
            }
            Marshal.ReleaseComObject(connections);
        }
        catch (Exception e) when (e is COMException or InvalidCastException) { }
        finally { if (manager is not null) Marshal.ReleaseComObject(manager); }
        return result;
    }

    // Network List Manager declarations: dual interfaces, so the runtime places these slots after
    // IDispatch's; each lists its documented methods up to the last one called.

    [ComImport]
    [Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    private class NetworkListManager;

    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetworkListManager
    {
        /// <summary>
        /// GetNetworks and GetNetwork are never called. They are declared only so that
        /// GetNetworkConnections sits in the third slot, because calls bind by vtable position, not
        /// by name.
        /// </summary>
        object GetNetworks(int flags);
        object GetNetwork(Guid id);
        IEnumNetworkConnections GetNetworkConnections();
    }

    [ComImport]
    [Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IEnumNetworkConnections
    {
        object NewEnum();
        /// <summary>
        /// PreserveSig makes Next return its HRESULT instead of throwing, which lets the
        /// end-of-list result end the loop. SizeParamIndex 0 ties the array length to count.
        /// </summary>
        [PreserveSig] int Next(uint count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] INetworkConnection[] connections, out uint fetched);
    }

    [ComImport]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetworkConnection
    {
        INetwork GetNetwork();
        bool IsConnectedToInternet();
        bool IsConnected();
        int GetConnectivity();
        Guid GetConnectionId();
        /// <summary>
        /// GetAdapterId is the sixth method, so the five before it must stay in this order even
        /// though they go unused.
        /// </summary>
        Guid GetAdapterId();
    }

    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetwork
    {
        string GetName();
        void SetName(string name);
        string GetDescription();
        void SetDescription(string description);
        Guid GetNetworkId();
        int GetDomainType();
        object GetNetworkConnections();
        void GetTimeCreatedAndConnected(out uint createdLow, out uint createdHigh, out uint connectedLow, out uint connectedHigh);
        bool IsConnectedToInternet();
        bool IsConnected();
        int GetConnectivity();
        /// <summary>
        /// GetCategory is the twelfth method. The eleven above it fix its slot, and removing or
        /// reordering any of them would call a different method.
        /// </summary>
        int GetCategory();
    }
}
