/*
 * Picks one network interface that is up and not a loopback, putting Ethernet first and then
 * ordering by name, and formats its hardware address as colon-joined uppercase hex pairs, falling
 * back to "NA".
 */
using System.Net.NetworkInformation;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// The MAC address. Returns the first interface that is up and not a loopback with a 48-bit
/// physical address, Ethernet first, then by name; its address is written as six pairs in
/// hexadecimal joined by colons. Returns "NA" when none exists.
/// </summary>
public static class MacAddress
{
    /// <summary>Returns the MAC address, or "NA" when there is none.</summary>
    public static string Get()
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
            .ThenBy(n => n.Name);

        foreach (var adapter in adapters)
        {
            var bytes = adapter.GetPhysicalAddress().GetAddressBytes();
            // Only a six-byte address that is not all zeros is taken; an adapter reporting an
            // empty, longer or zero address is passed over and the next one in the ordering is
            // tried.
            if (bytes.Length == 6 && bytes.Any(b => b != 0))
            {
                return string.Join(":", bytes.Select(b => b.ToString("X2")));
            }
        }
        return "NA";
    }
}
