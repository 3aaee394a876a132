// Stand-in for the DHCP server and Internet Connection Sharing COM server (DCDhcpServiceLib). The
// server leases addresses from its configured range to the stations of the group that the WPA
// supplicant stand-in runs on the server's interface; ICS is switched for the named interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using DCWpaSupplicantLib;

namespace DCDhcpServiceLib
{
    // The numbers equal Pritebex.DCWlan.DHCPServerState's.
    public enum dhcp_server_state { DCDHCP_SERVER_STATE_STOPPED = 0, DCDHCP_SERVER_STATE_RUNNING = 1, DCDHCP_SERVER_STATE_STOPPING = 2 }

    public enum ics_state { DCICS_UNKNOWN, DCICS_DISABLED, DCICS_ENABLING, DCICS_ENABLED, DCICS_DISABLING, DCICS_FAILED }

    public enum dhcp_event_type { DCDHCP_EVENT_TYPE_INFORMATION, DCDHCP_EVENT_TYPE_WARNING, DCDHCP_EVENT_TYPE_ERROR }

    public enum ics_event_type { DCICS_EVENT_TYPE_INFORMATION, DCICS_EVENT_TYPE_WARNING, DCICS_EVENT_TYPE_ERROR }

    public struct DcDhcpInterfaceInfo
    {
        public string m_psAdapterName;
        public string m_psAdapterDesc;
        public string m_psListenOnIp;
        public uint m_psStartRange;
        public uint m_psEndRange;
    }

    public struct DcDhcpServerInfo
    {
        public uint m_numIntf;
        public string m_psDomainName;
        public uint m_dwLease;
        public uint m_clientPollInterval;
        public string m_psServerName;
        public string m_psIniFile;
        public string m_psLeaFile;
        public DcDhcpInterfaceInfo[] m_arrIntfInfo;
    }

    public struct DcDhcpClientInfo
    {
        public byte[] arrMacAddress;
        public string bstrIpAddr;
        public string bstrHostName;
    }

    public delegate void _IDcDhcpEvents_OnDhcpClientInfoEventHandler(DcDhcpClientInfo info);

    public delegate void _IDcDhcpEvents_OnDhcpMessageEventHandler(dhcp_event_type type, string msg);

    public delegate void _IDcDhcpEvents_OnIcsMessageEventHandler(ics_event_type type, ics_state state, string msg);

    public interface DcDhcpServer
    {
        event _IDcDhcpEvents_OnDhcpClientInfoEventHandler OnDhcpClientInfo;
        event _IDcDhcpEvents_OnDhcpMessageEventHandler OnDhcpMessage;
        event _IDcDhcpEvents_OnIcsMessageEventHandler OnIcsMessage;
        void Init(DcDhcpServerInfo info);
        void StartServer();
        void StopServer();
        dhcp_server_state GetServerState();
        void ReleaseDhcpServerIp(string adapterName);
        DcDhcpClientInfo[] GetClientInfoList(int intf);
        ics_state EnableMyICS(string publicIntf, string privateIntf, bool wait);
        ics_state DisableMyICS(string privateIntf, bool wait);
        ics_state GetICSState();
    }

    public class DcDhcpServerClass : DcDhcpServer, IDisposable
    {
        static readonly List<DcDhcpServerClass> servers = new List<DcDhcpServerClass>();

        // The MAC of the station that a running server leased ip to, or null.
        public static byte[] LeasedTo(string ip)
        {
            lock (servers)
                return servers.Where(d => d.state == dhcp_server_state.DCDHCP_SERVER_STATE_RUNNING).SelectMany(d => d.leases)
                    .Where(l => l.bstrIpAddr == ip).Select(l => l.arrMacAddress).FirstOrDefault();
        }

        DcDhcpServerInfo info;
        bool inited;
        dhcp_server_state state = dhcp_server_state.DCDHCP_SERVER_STATE_STOPPED;
        ics_state ics = ics_state.DCICS_DISABLED;
        List<DcDhcpClientInfo> leases = new List<DcDhcpClientInfo>();

        public event _IDcDhcpEvents_OnDhcpClientInfoEventHandler OnDhcpClientInfo;
        public event _IDcDhcpEvents_OnDhcpMessageEventHandler OnDhcpMessage;
        public event _IDcDhcpEvents_OnIcsMessageEventHandler OnIcsMessage;

        void Message(dhcp_event_type t, string msg)
        {
            if (OnDhcpMessage != null)
                OnDhcpMessage(t, msg);
        }

        public void Init(DcDhcpServerInfo info)
        {
            if (info.m_arrIntfInfo == null || info.m_arrIntfInfo.Length != info.m_numIntf || info.m_numIntf == 0)
                throw new ArgumentException("DHCP server needs one interface");
            IPAddress.Parse(info.m_arrIntfInfo[0].m_psListenOnIp);
            this.info = info;
            inited = true;
            lock (servers)
                if (!servers.Contains(this))
                    servers.Add(this);
            leases.Clear();
            Message(dhcp_event_type.DCDHCP_EVENT_TYPE_INFORMATION, "Configured for " + info.m_arrIntfInfo[0].m_psAdapterName + " on " + info.m_arrIntfInfo[0].m_psListenOnIp);
        }

        public void StartServer()
        {
            if (!inited)
                throw new InvalidOperationException("DHCP server not configured");
            state = dhcp_server_state.DCDHCP_SERVER_STATE_RUNNING;
            Message(dhcp_event_type.DCDHCP_EVENT_TYPE_INFORMATION, "Server started");
            Lease();
        }

        public void StopServer()
        {
            state = dhcp_server_state.DCDHCP_SERVER_STATE_STOPPED;
            leases.Clear();
            Message(dhcp_event_type.DCDHCP_EVENT_TYPE_INFORMATION, "Server stopped");
        }

        // A group's interface goes with the group, and a server on it stops.
        public dhcp_server_state GetServerState()
        {
            if (state == dhcp_server_state.DCDHCP_SERVER_STATE_RUNNING && Supplicant.GroupOn(info.m_arrIntfInfo[0].m_psAdapterName) == null)
                StopServer();
            return state;
        }

        public void ReleaseDhcpServerIp(string adapterName)
        {
            Message(dhcp_event_type.DCDHCP_EVENT_TYPE_INFORMATION, "Server address released on " + adapterName);
        }

        // Leases to every station of the group on the server's interface that has none yet, from
        // the first free host number of the range, and drops the leases of stations gone.
        void Lease()
        {
            if (state != dhcp_server_state.DCDHCP_SERVER_STATE_RUNNING)
                return;
            DcDhcpInterfaceInfo intf = info.m_arrIntfInfo[0];
            Group g = Supplicant.GroupOn(intf.m_psAdapterName);
            List<AirPeer> stations = g == null ? new List<AirPeer>() : g.stations.ToList();
            leases.RemoveAll(l => !stations.Any(p => p.iface.SequenceEqual(l.arrMacAddress)));
            byte[] net = IPAddress.Parse(intf.m_psListenOnIp).GetAddressBytes();
            foreach (AirPeer p in stations.Where(p => !leases.Any(l => l.arrMacAddress.SequenceEqual(p.iface))))
            {
                uint host = intf.m_psStartRange;
                while (host <= intf.m_psEndRange && leases.Any(l => l.bstrIpAddr.EndsWith("." + host)))
                    host++;
                if (host > intf.m_psEndRange || host > 254)
                {
                    Message(dhcp_event_type.DCDHCP_EVENT_TYPE_WARNING, "Address range exhausted");
                    return;
                }
                DcDhcpClientInfo lease = new DcDhcpClientInfo
                {
                    arrMacAddress = p.iface,
                    bstrIpAddr = new IPAddress(new byte[] { net[0], net[1], net[2], (byte)host }).ToString(),
                    bstrHostName = p.hostName
                };
                leases.Add(lease);
                Message(dhcp_event_type.DCDHCP_EVENT_TYPE_INFORMATION, "Leased " + lease.bstrIpAddr + " to " + lease.bstrHostName);
                if (OnDhcpClientInfo != null)
                    OnDhcpClientInfo(lease);
            }
        }

        public DcDhcpClientInfo[] GetClientInfoList(int intf)
        {
            Lease();
            return leases.ToArray();
        }

        void Ics(ics_event_type t, string msg)
        {
            if (OnIcsMessage != null)
                OnIcsMessage(t, ics, msg);
        }

        // Shares a public interface of this machine with the private one; without one sharing
        // stays off.
        public ics_state EnableMyICS(string publicIntf, string privateIntf, bool wait)
        {
            if (string.IsNullOrEmpty(publicIntf) || !NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Id == publicIntf))
            {
                ics = ics_state.DCICS_DISABLED;
                Ics(ics_event_type.DCICS_EVENT_TYPE_ERROR, "No public interface " + publicIntf);
                return ics;
            }
            // Only the state changes here: nothing is shared on the machine's interfaces, and wait
            // does not matter because the state is final at once. Windows Internet Connection
            // Sharing itself reconfigures the private interface and routes its traffic through the
            // public one.
            ics = ics_state.DCICS_ENABLED;
            Ics(ics_event_type.DCICS_EVENT_TYPE_INFORMATION, "Sharing " + publicIntf + " with " + privateIntf);
            return ics;
        }

        public ics_state DisableMyICS(string privateIntf, bool wait)
        {
            ics = ics_state.DCICS_DISABLED;
            Ics(ics_event_type.DCICS_EVENT_TYPE_INFORMATION, "Sharing stopped for " + privateIntf);
            return ics;
        }

        public ics_state GetICSState()
        {
            return ics;
        }

        public void Dispose()
        {
            state = dhcp_server_state.DCDHCP_SERVER_STATE_STOPPED;
            lock (servers)
                servers.Remove(this);
        }
    }
}
