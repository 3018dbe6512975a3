// Stand-in for the TCMPortMapper library, which asks a UPnP router on the local network to map
// ports. No router answers here: a router search ends with no external address, no mapping is
// ever granted, and LocalIPAddress is this machine's own IPv4 address.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TCMPortMapper
{
    public enum PortMappingTransportProtocol { UDP, TCP, Both }

    public class PortMapping
    {
        public ushort LocalPort { get; private set; }
        public ushort DesiredExternalPort { get; private set; }
        public ushort ExternalPort { get; private set; }
        public PortMappingTransportProtocol TransportProtocol { get; private set; }

        public PortMapping(ushort localPort, ushort desiredExternalPort, PortMappingTransportProtocol protocol)
        {
            LocalPort = localPort;
            DesiredExternalPort = desiredExternalPort;
            TransportProtocol = protocol;
        }
    }

    public class ExistingUPnPPortMapping
    {
        public IPAddress LocalAddress { get; private set; }
        public ushort LocalPort { get; private set; }
        public ushort ExternalPort { get; private set; }
        public PortMappingTransportProtocol TransportProtocol { get; private set; }
    }

    public class PortMapper
    {
        public delegate void PMDidFinishSearchForRouter(PortMapper sender);
        public delegate void PMDidChangeMappingStatus(PortMapper sender, PortMapping mapping);
        public delegate void PMDidReceiveUPNPMappingTable(PortMapper sender, List<ExistingUPnPPortMapping> mappings);

        public event PMDidFinishSearchForRouter DidFinishSearchForRouter;
        public event PMDidChangeMappingStatus DidChangeMappingStatus;
        public event PMDidReceiveUPNPMappingTable DidReceiveUPNPMappingTable;

        public static readonly PortMapper SharedInstance = new PortMapper();

        public bool AllowMultithreadedCallbacks { get; set; }
        public bool IsRunning { get; private set; }
        public IPAddress ExternalIPAddress { get { return null; } }
        public IPAddress RouterIPAddress { get { return null; } }
        public string MappingProtocolName { get { return "None"; } }

        public IPAddress LocalIPAddress
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .Select(ua => ua.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
        }

        public void Start()
        {
            IsRunning = true;
            // The search finds no router.
            if (DidFinishSearchForRouter != null) DidFinishSearchForRouter(this);
        }

        public void Stop()
        {
            IsRunning = false;
        }

        /// <summary>
        /// No router grants the mapping, so its status never changes.
        /// </summary>
        public void AddPortMapping(PortMapping mapping) { }

        public void RemovePortMapping(PortMapping mapping) { }

        /// <summary>
        /// No router sends a mapping table.
        /// </summary>
        public void RequestUPnPMappingTable() { }
    }
}
