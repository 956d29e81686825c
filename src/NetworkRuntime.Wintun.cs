/*
 * Configures the Wintun adapter through the IP Helper API once it exists: the guest address IP
 * with a /24 on-link prefix, a default route through Gateway, and Gateway as the adapter's only
 * DNS server. Entries that are already present count as done, so a reconnect over the same
 * adapter succeeds; any other failing call throws NetworkConfigurationFailure with its status as
 * an HRESULT.
 */
using System.Runtime.InteropServices;

namespace Cage.GuestClipboard;

internal static partial class NetworkRuntime
{
    private sealed partial class Wintun
    {
        private const uint ERROR_OBJECT_ALREADY_EXISTS = 5010;
        private const ushort AF_INET = 2;

        /// <summary>
        /// MIB_UNICASTIPADDRESS_ROW, with only the fields set here named.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        private struct AddressRow
        {
            [FieldOffset(0)] internal ushort Family;
            [FieldOffset(4)] internal uint Address;
            [FieldOffset(40)] internal uint InterfaceIndex;
            [FieldOffset(60)] internal byte OnLinkPrefixLength;
            [FieldOffset(64)] internal int DadState;
        }

        /// <summary>
        /// MIB_IPFORWARD_ROW2: the destination prefix's address at 12 and length at 40, the next
        /// hop at 44.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 104)]
        private struct RouteRow
        {
            [FieldOffset(8)] internal uint InterfaceIndex;
            [FieldOffset(12)] internal ushort DestinationFamily;
            [FieldOffset(40)] internal byte DestinationPrefixLength;
            [FieldOffset(44)] internal ushort NextHopFamily;
            [FieldOffset(48)] internal uint NextHop;
            [FieldOffset(84)] internal uint Metric;
        }

        /// <summary>
        /// DNS_INTERFACE_SETTINGS, version 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DnsSettings
        {
            internal uint Version;
            internal ulong Flags;
            internal string? Domain;
            internal string? NameServer;
            internal string? SearchList;
            internal uint RegistrationEnabled, RegisterAdapterName, EnableLLMNR, QueryAdapterName;
            internal string? ProfileNameServer;
        }

        [DllImport("iphlpapi.dll")] private static extern void InitializeUnicastIpAddressEntry(ref AddressRow row);
        [DllImport("iphlpapi.dll")] private static extern uint CreateUnicastIpAddressEntry(ref AddressRow row);
        [DllImport("iphlpapi.dll")] private static extern void InitializeIpForwardEntry(ref RouteRow row);
        [DllImport("iphlpapi.dll")] private static extern uint CreateIpForwardEntry2(ref RouteRow row);
        [DllImport("iphlpapi.dll")] private static extern uint ConvertInterfaceIndexToLuid(uint index, out ulong luid);
        [DllImport("iphlpapi.dll")] private static extern uint ConvertInterfaceLuidToGuid(ref ulong luid, out Guid guid);
        [DllImport("iphlpapi.dll")] private static extern uint SetInterfaceDnsSettings(Guid adapter, ref DnsSettings settings);

        internal Task Configure(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var address = new AddressRow();
            InitializeUnicastIpAddressEntry(ref address);
            address.Family = AF_INET; address.Address = Address(IP); address.InterfaceIndex = Index;
            // IpDadStatePreferred: the address is usable at once, with no duplicate detection.
            address.OnLinkPrefixLength = 24; address.DadState = 4;
            Check(CreateUnicastIpAddressEntry(ref address), true);
            token.ThrowIfCancellationRequested();
            var route = new RouteRow();
            InitializeIpForwardEntry(ref route);
            route.InterfaceIndex = Index; route.DestinationFamily = AF_INET; route.DestinationPrefixLength = 0;
            route.NextHopFamily = AF_INET; route.NextHop = Address(Gateway); route.Metric = 0;
            Check(CreateIpForwardEntry2(ref route), true);
            token.ThrowIfCancellationRequested();
            Check(ConvertInterfaceIndexToLuid(Index, out var luid), false);
            Check(ConvertInterfaceLuidToGuid(ref luid, out var adapterGuid), false);
            // DNS_SETTING_NAMESERVER (0x2) is the only setting changed.
            var dns = new DnsSettings { Version = 1, Flags = 0x2, NameServer = Gateway };
            Check(SetInterfaceDnsSettings(adapterGuid, ref dns), false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The IPv4 address in network byte order, as the sockaddr_in field holds it.
        /// </summary>
        private static uint Address(string text) => BitConverter.ToUInt32(System.Net.IPAddress.Parse(text).GetAddressBytes());

        private static void Check(uint status, bool existingAllowed)
        {
            if (status == 0 || (existingAllowed && status == ERROR_OBJECT_ALREADY_EXISTS)) return;
            throw new NetworkConfigurationFailure(unchecked((int)(0x80070000 | status)));
        }
    }
}
