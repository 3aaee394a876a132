/*
 * Declares the public contracts of the wireless library. An adapter exposes its WLAN interface,
 * and a scan yields DCNetwork entries. Devices appear either as neighbours on a hosted or joined
 * network (DCDevice) or as Wi-Fi Direct peers (DCP2PDevice), and both share DCRawDevice's
 * description, address and category. DCHostVInterface runs the services of the hosted network,
 * while DCP2PVInterface drives discovery, connections, groups, reconnection and service discovery.
 * The two dispatch interfaces give COM clients the events, and the property changes, that the
 * manager and the WLAN interface raise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Pritebex.DCWiFiDisplay;

namespace Pritebex.DCWlan
{
    /// <summary>
    /// The standard sender-plus-arguments shape; it matches BroadcastEvent and ProcessEvent in the
    /// dispatch interfaces below, so arguments pass straight through.
    /// </summary>
    public delegate void DCEventHandler(object sender, DCEventArgs e);

    /// <summary>
    /// A wireless adapter as the manager lists it.
    /// </summary>
    public interface DCAdapter
    {
        bool IsAdapterSupported();
        string name { get; }
        Guid guid { get; }
        bool vInterface { get; set; }
        bool supportDC { get; set; }
        DCMode type { get; set; }
        string Description { get; }
        /// <summary>
        /// The interface Program uses for scanning, profiles, connection status and the switch to
        /// Wi-Fi Direct.
        /// </summary>
        DCWlanVInterface wlanInterface { get; }
    }

    /// <summary>
    /// A network found by a scan.
    /// </summary>
    public interface DCNetwork
    {
        DCSsid ssid { get; }
        /// <summary>
        /// WlanAdapter.ToNetwork copies this straight from the BSS entry's dot11Bssid, and Program
        /// prints it with BitConverter.ToString.
        /// </summary>
        byte[] bssid { get; }
        /// <summary>
        /// MarshalAs U1 on the getter makes native and COM callers receive this bool as a single
        /// byte; the same holds for every bool marked this way below.
        /// </summary>
        Boolean securityEnabled { [return: MarshalAs(UnmanagedType.U1)] get; }
        DCAuthMethod authentication { get; }
        DCEncryptionMethod encryption { get; }
        /// <summary>
        /// Declared only as ValueType; networks built by WlanAdapter.ToNetwork hold a DCSignal made
        /// from the BSS link quality.
        /// </summary>
        ValueType signal { get; }
        DCWirelessBand band { get; }
        UInt32 channel { get; }
        double[] rates_mbps { get; }
        Boolean wpsEnabled { [return: MarshalAs(UnmanagedType.U1)] get; }
        /// <summary>
        /// Networks built by WlanAdapter.ToNetwork always report DC_Infrastructure here.
        /// </summary>
        DCNetworkType type { get; }
        bool athSuperG { [return: MarshalAs(UnmanagedType.U1)] get; }
        bool athXR { [return: MarshalAs(UnmanagedType.U1)] get; }
        /// <summary>
        /// In WlanAdapter.ToNetwork, wpa is true for DC_Auth_WPA and every later auth value, and
        /// dot11n is true only when the band is DC_DOT11N.
        /// </summary>
        bool wpa { [return: MarshalAs(UnmanagedType.U1)] get; }
        bool dot11n { [return: MarshalAs(UnmanagedType.U1)] get; }
    }

    /// <summary>
    /// What every device, a group neighbour or a P2P peer, shows.
    /// </summary>
    public interface DCRawDevice
    {
        string Description { get; }
        /// <summary>
        /// The one address that every device kind has; DCDevice and DCP2PDevice add their own
        /// address properties next to it.
        /// </summary>
        PhysicalAddress Address { get; }
        DCDeviceType Category { get; }
    }

    /// <summary>
    /// A neighbour on the host interface's network.
    /// </summary>
    public interface DCDevice : DCRawDevice, INotifyPropertyChanged
    {
        PhysicalAddress macAddress { get; }
        string name { get; }
        string friendlyName { get; }
        IPAddress ipAddress { get; }
        IPAddress ip6Address { get; }
        DCDeviceType type { get; }
        Int64 StartTime { get; }
        Int64 LastTime { get; }
        UInt32 AID { get; }
        /// <summary>
        /// A read-only view: callers can watch it change but cannot add or remove entries.
        /// </summary>
        ReadOnlyObservableCollection<DCDeviceProperties> properties { get; }
        List<string> sharedFolders { get; }
        Boolean browsable { [return: MarshalAs(UnmanagedType.U1)] get; }
        DCP2PDevice p2pDevice { get; }
    }

    /// <summary>
    /// A Wi-Fi Direct peer found by discovery.
    /// </summary>
    public interface DCP2PDevice : DCRawDevice
    {
        PhysicalAddress p2pDeviceAddress { get; }
        PhysicalAddress HostAddress { get; }
        PhysicalAddress HostNetworkAddress { get; }
        Boolean isNetworkHost { [return: MarshalAs(UnmanagedType.U1)] get; }
        string networkSSID { get; }
        string name { get; }
        DCDeviceType type { get; }
        Int64 StartTime { get; }
        Int64 LastTime { get; }
        List<PhysicalAddress> networkAddresses { get; }
        Boolean configMethodSupportStaticPin { [return: MarshalAs(UnmanagedType.U1)] get; }
        Boolean configMethodSupportPBC { [return: MarshalAs(UnmanagedType.U1)] get; }
        Boolean configMethodSupportDisplayPin { [return: MarshalAs(UnmanagedType.U1)] get; }
        Boolean configMethodSupportEnterPin { [return: MarshalAs(UnmanagedType.U1)] get; }
        ReadOnlyObservableCollection<string> UpnpServices { get; }
        string model { get; }
        string manufacturer { get; }
        string modelNumber { get; }
        string serialNumber { get; }
        DCWFDInfoElements DCWFDInfo { get; }
    }

    /// <summary>
    /// The network an adapter hosts or joins: its neighbours and its DHCP, ICS, HTTP and WPS
    /// services.
    /// </summary>
    public interface DCHostVInterface : INotifyPropertyChanged
    {
        /// <summary>
        /// Both the result and the enable parameter cross as one-byte bools, and the same applies
        /// to every method of this interface marked U1.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool EnableHostDhcpServer([MarshalAs(UnmanagedType.U1)] bool enable, DCHostProfile hostProfile);
        /// <summary>
        /// The DHCP server's state is read separately from the bool that EnableHostDhcpServer
        /// returns.
        /// </summary>
        DHCPServerState DhcpState();
        [return: MarshalAs(UnmanagedType.U1)]
        bool EnableHostHttpServer([MarshalAs(UnmanagedType.U1)] bool enable, DCHostProfile hostProfile);
        [return: MarshalAs(UnmanagedType.U1)]
        bool EnableHostICSServer([MarshalAs(UnmanagedType.U1)] bool enable, DCHostProfile hostProfile);
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsHostHttpServerRunning();
        [return: MarshalAs(UnmanagedType.U1)]
        bool ReconfigHostServices(DCHostProfile p, DCHostServiceType t);
        /// <summary>
        /// An observable live view of the neighbours, whereas GetDeviceList and GetNumofDevices
        /// give a snapshot array and a count.
        /// </summary>
        ReadOnlyObservableCollection<DCDevice> neighbors { get; }
        DCHostProfile p2pProfile { get; }
        bool persisted { [return: MarshalAs(UnmanagedType.U1)] get; [param: MarshalAs(UnmanagedType.U1)] set; }
        string GetVirtualMacAddress();
        DCMode p2pMode { get; set; }
        string hostSSID { get; }
        string hostBSSID { get; }
        DCWirelessBand hostBand { get; }
        uint hostChannel { get; }
        DCDevice[] GetDeviceList();
        int GetNumofDevices();
        void RefreshDeviceListProperties(DCDevicePropertyMethod m);
        /// <summary>
        /// The WPS start calls come in pairs, with and without a BSSID; the GeneratePin variants
        /// return a PIN string instead of taking one.
        /// </summary>
        void StartWPSPinMode(string pin, PhysicalAddress bssid);
        void StartWPSPinMode(string pin);
        string StartWPSPinModeGeneratePin();
        string StartWPSPinModeGeneratePin(PhysicalAddress bssid);
        void StartWPSPushButtonMode(PhysicalAddress bssid);
        void StartWPSPushButtonMode();
        /// <summary>
        /// The only WPS call that reports success, as a bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool CancelWPSProcess();
        /// <summary>
        /// Disconnect takes one neighbour, while DisconnectNetwork takes no device.
        /// </summary>
        void Disconnect(DCDevice device);
        void DisconnectNetwork();
        [return: MarshalAs(UnmanagedType.U1)]
        bool SaveDeviceNetworkInfo(DCDevice d);
    }

    /// <summary>
    /// Wi-Fi Direct through the WPA supplicant.
    /// </summary>
    public interface DCP2PVInterface
    {
        /// <summary>
        /// An enum nested in an interface needs C# 8 or later, and outside code names it as
        /// DCP2PVInterface.P2PServiceType or DCP2PVInterface.P2PDiscoveryType.
        /// </summary>
        public enum P2PServiceType { Service_All, Service_Upnp, Service_DnsSD }
        public enum P2PDiscoveryType { Full, Social, Progressive }

        void StartDiscovery();
        /// <summary>
        /// Program calls the parameterless overload; this one lets the caller choose the timeout
        /// and the discovery type.
        /// </summary>
        void StartDiscovery(uint timeout, P2PDiscoveryType t);
        void ConnectPeer(DCP2PDevice peer, bool persistent);
        /// <summary>
        /// Of the PIN-based connects, this one returns a String, while the two below take the pin
        /// as an argument.
        /// </summary>
        String ConnectPeerUsingRandomPin(DCP2PDevice peer, bool persistent);
        void ConnectPeerUsingPeerPin(DCP2PDevice peer, String pin, bool persistent);
        void ConnectPeerUsingMyPin(DCP2PDevice peer, String pin, bool persistent);
        DCP2PDevice GetPeerInfo(PhysicalAddress mac);
        DCP2PDevice[] GetPeerList();
        void StopDiscovery();
        void FlushDeviceList();
        /// <summary>
        /// The StartNewGroup overloads return nothing. The StartPersistedGroup overloads report
        /// success as a bool and name the group by name and frequency, by SSID, by P2PProfile, or
        /// not at all.
        /// </summary>
        void StartNewGroup(bool persistent, int freq);
        void StartNewGroup(bool persistent);
        bool StartPersistedGroup(String name, int freq);
        bool StartPersistedGroup(String ssidName);
        bool StartPersistedGroup(P2PProfile myProfile);
        bool StartPersistedGroup();
        void CancelConnecting();
        void EnableHT40Mode(bool enable);
        void JoinPeerGroup(DCP2PDevice peer, String pin, bool persistent);
        void JoinPeerGroup(DCP2PDevice peer, bool persistent);
        String JoinPeerGroupUsingRandomPin(DCP2PDevice peer, bool persistent);
        bool InvitePeer(DCP2PDevice peer);
        void SendP2PDiscProvRequest(PhysicalAddress peerAddr, WPSMethod method);
        /// <summary>
        /// An observable view of the discovered peers, which Program enumerates; GetPeerList
        /// returns an array instead.
        /// </summary>
        ReadOnlyObservableCollection<DCP2PDevice> peers { get; }
        void StartListen(uint timeoutSec);
        void StartListen();
        bool P2PConfigUpdate(DCP2PConfig config);
        /// <summary>
        /// Reconnect and AcceptReconnect return a P2PProfile. The IsReconnectable overload for a
        /// DCP2PDevice returns a String, where the other two return bool.
        /// </summary>
        P2PProfile Reconnect(DCRawDevice d);
        P2PProfile Reconnect(DCP2PDevice peer);
        P2PProfile AcceptReconnect(DCP2PDevice peer);
        bool IsReconnectable(PhysicalAddress d);
        bool IsReconnectable(DCRawDevice d);
        String IsReconnectable(DCP2PDevice peer);
        bool RemoveReconnectable(DCRawDevice peer);
        List<PhysicalAddress> GetReconnectableDevices();
        /// <summary>
        /// Every service call takes a P2PServiceType and a service string and reports success as a
        /// bool; AddP2PService can take a query as well.
        /// </summary>
        bool EnableServiceDiscovery(P2PServiceType type, String service);
        bool AddP2PService(P2PServiceType type, String service, String query);
        bool AddP2PService(P2PServiceType type, String service);
        bool RemoveP2PService(P2PServiceType type, String service);
        bool QueryDeviceService(DCP2PDevice device, P2PServiceType type, String service);
    }

    /// <summary>
    /// Event source of DCAdaptersManager for COM clients.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBroadCastEvents
    {
        /// <summary>
        /// Has the same parameters as DCEventHandler, so a handler can forward its arguments
        /// unchanged.
        /// </summary>
        void BroadcastEvent(object sender, DCEventArgs e);
    }

    /// <summary>
    /// Event source of DCWlanVInterface for COM clients.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWlanEvents
    {
        void ProcessEvent(object sender, DCEventArgs e);
        /// <summary>
        /// Carries property-change notifications next to ProcessEvent's events, using the standard
        /// PropertyChangedEventArgs.
        /// </summary>
        void PropertyChanged(object sender, PropertyChangedEventArgs e);
    }
}
