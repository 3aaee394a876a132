// Stand-in for Windows Function Discovery, WPS by Windows and the HTTP helper (DCFDHelper). The
// devices it discovers are the air's peers with a discovery entry, matched by their MAC; a peer
// in the "Computers" category also shows as a WNet resource that shares its folders.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace DCFDHelper
{
    public class DCFDDevice
    {
        public string name = "";
        public string friendlyName = "";
        public string manufacturer = "";
        public string deviceModel = "";
        public string deviceUri = "";
        public string catergory = "";
        public string uuid = "";
        public PhysicalAddress macAddress = PhysicalAddress.None;
        public IPAddress ipAddress;
    }

    public delegate void DCFDEventHandler(DCFDDevice device);

    public class DCFunctionDiscovery
    {
        public enum WPSPinType { DCFD_WPS_PIN_PBC, DCFD_WPS_PIN_SELF_REG }

        // One WPS session at a time on the whole system.
        static readonly object wpsSync = new object();
        static string wpsInterface;

        string interfaceId;

        public event DCFDEventHandler fdEventHandler;

        public DCFunctionDiscovery(string interfaceId, bool discoverNow)
        {
            this.interfaceId = interfaceId;
            if (discoverNow)
                RefreshAllDiscovery();
        }

        static DCFDDevice Device(AirPeer p)
        {
            return new DCFDDevice
            {
                name = p.hostName,
                friendlyName = p.discovery.friendlyName,
                manufacturer = p.discovery.manufacturer,
                deviceModel = p.discovery.model,
                deviceUri = p.discovery.uri,
                catergory = p.discovery.category,
                uuid = p.discovery.uuid,
                macAddress = new PhysicalAddress(p.iface)
            };
        }

        static DCFDDevice Share(AirPeer p)
        {
            return new DCFDDevice
            {
                name = p.hostName,
                friendlyName = p.discovery.friendlyName,
                deviceUri = "\\\\" + p.hostName.ToUpper(),
                catergory = "Computers",
                macAddress = new PhysicalAddress(p.iface)
            };
        }

        static IEnumerable<AirPeer> Discoverable()
        {
            Air.Refresh();
            return Air.Peers.Where(p => p.discovery != null).ToList();
        }

        public List<DCFDDevice> GetDeviceProperties(PhysicalAddress mac, IPAddress ip)
        {
            byte[] m = mac.GetAddressBytes();
            return Discoverable().Where(p => p.iface.SequenceEqual(m) || p.address.SequenceEqual(m)).Select(Device).ToList();
        }

        // The computer of that name on the network, or an empty entry.
        public DCFDDevice GetWNetResource(string name)
        {
            AirPeer p = Discoverable().FirstOrDefault(x => x.discovery.category == "Computers" && x.hostName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return p == null ? new DCFDDevice() : Share(p);
        }

        void Raise(DCFDDevice d)
        {
            if (fdEventHandler != null)
                fdEventHandler(d);
        }

        public void RefreshAllDiscovery()
        {
            foreach (AirPeer p in Discoverable())
            {
                Raise(Device(p));
                if (p.discovery.category == "Computers")
                    Raise(Share(p));
            }
        }

        public void RefreshSMBSharedFolders()
        {
            foreach (AirPeer p in Discoverable().Where(x => x.discovery.category == "Computers"))
                Raise(Share(p));
        }

        public bool StartWPSSession(WPSPinType type, string pin, string profileXml)
        {
            lock (wpsSync)
            {
                if (wpsInterface != null)
                    return false;
                // This stub ignores type, pin and profileXml and runs no WPS exchange. The session
                // is only a mark held for this interface until CancelWPSSession clears it.
                wpsInterface = interfaceId;
                return true;
            }
        }

        public bool CancelWPSSession()
        {
            lock (wpsSync)
            {
                if (wpsInterface != interfaceId)
                    return false;
                wpsInterface = null;
                return true;
            }
        }

        public void DeRegisterBonjourHttpService()
        {
        }
    }

    // The HTTP server that shares files with the neighbours; it runs from its creation until
    // stopped.
    public class DCHttpServerHelper
    {
        TraceSource trace;
        bool running = true;

        public DCHttpServerHelper(TraceSource trace)
        {
            this.trace = trace;
        }

        public bool IsRunning()
        {
            return running;
        }

        public bool Stop()
        {
            bool wasRunning = running;
            running = false;
            trace.TraceInformation("HTTP server stopped");
            return wasRunning;
        }
    }
}
