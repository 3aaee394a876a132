/*
 * Runs the host side of a Wi-Fi P2P or hosted-network virtual interface. It binds to a network
 * adapter, keeps the list of connected stations, fills in their details from DHCP leases, P2P peer
 * data and function discovery, and drives the DHCP, ICS and HTTP host services and WPS sessions.
 * The constructor creates the DHCP and HTTP helpers and subscribes to OS address changes.
 * OnP2PNetworkStart then binds the adapter, creates function discovery and sets the mode, which
 * the list, property and service methods branch on. Devices live in _ds, exposed read-only through
 * neighbors, with _deviceHistory kept for saving on stop; ReleaseHostServices, reached through
 * Dispose, undoes the constructor's subscriptions.
 */
using System;
using System.Collections.Generic;
using Pritebex.DCWlan;
using DCFDHelper;
using DCDhcpServiceLib;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.ServiceProcess;
using DCWpaSupplicantLib;

namespace Pritebex.DCWlan
{
    internal partial class DCHostVInterfaceImpl : DCHostVInterface , IDisposable 
    {
        /// <summary>
        /// Backing delegate for PropertyChanged; the accessors combine into it and
        /// raise_PropertyChanged reads it once before calling it.
        /// </summary>
        private PropertyChangedEventHandler propertyChangedHandler;
        /// <summary>
        /// Tears down what the constructor and the WPS code set up. The DHCP server is stopped, its
        /// three handlers are removed using the same cached delegates that were added, it is
        /// disposed when it implements IDisposable, and it is dropped; the HTTP helper is handled
        /// the same way. Any exception here is traced as a warning and the rest still runs. The
        /// native IE buffer is still freed and the static NetworkChange subscription is still
        /// removed, since that subscription otherwise keeps this object reachable.
        /// </summary>
        private unsafe void ReleaseHostServices()
        {
            NetworkAddressChangedEventHandler networkAddressChangedEventHandler;
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::~DCHostVInterfaceImpl: ");
            try
            {
                if (sDHCP != null)
                {
                    sDHCP.StopServer();
                    sDHCP.OnDhcpClientInfo -= this.myDhcpClientEventHanlder;
                    sDHCP.OnDhcpMessage -= this.myDhcpMessageHandler;
                    sDHCP.OnIcsMessage -= this.myIcsMessageHandler;
                    var disposable = sDHCP as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                    // Nulling the field makes every later DHCP and ICS method take its null
                    // branch, and makes a second release skip this block.
                    this.sDHCP = null;
                }
                if (sHTTP != null && sHTTP.IsRunning())
                {
                    sHTTP.Stop();
                    var disposable = sHTTP as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                    this.sHTTP = null;
                }
            }
            catch (Exception ex)
            {
                NativeWifi.traceSrc.TraceEvent(TraceEventType.Warning, 0, "Failed to stop host services {0}", new object[] { ex});
            }
            // pSavedWindowsIEs is native memory, so it must go back through NativeRuntime.delete.
            // The pointer is cleared, so a second call does not free it again.
            if (this.pSavedWindowsIEs != null)
            {
                NativeRuntime.delete((void*)this.pSavedWindowsIEs);
                this.pSavedWindowsIEs = null;
            }
            // Reads the cached handler, so the delegate removed is the exact one the constructor
            // added.
            networkAddressChangedEventHandler = this.myOSNetworkAddressChangedHandler;
            if (networkAddressChangedEventHandler != null)
            {
                NetworkChange.NetworkAddressChanged -= networkAddressChangedEventHandler;
            }
        }
        /// <summary>
        /// Turns the host DHCP server on or off for the bound adapter. Both paths first refresh ni
        /// through GetNicInfo, so a null result makes the adapter access throw and the method
        /// return false. Disabling stops a running server and releases the server IP on the
        /// adapter. Enabling builds a one-interface configuration from hostProfile, stops any
        /// running server, then calls Init before StartServer. The result is false when sDHCP is
        /// missing or any step throws.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool EnableHostDhcpServer([MarshalAs(UnmanagedType.U1)] bool enable, DCHostProfile hostProfile)
        {
            DcDhcpInterfaceInfo[] dcDhcpInterfaceInfo;
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::EnableHostDhcpServer:  {0}  {1} ", new object[] { enable, hostProfile});
            bool result = false;
            if (this.sDHCP != null)
            {
                try
                {
                    this.ni = this.GetNicInfo();
                    if (!enable)
                    {
                        if (this.sDHCP.GetServerState() == dhcp_server_state.DCDHCP_SERVER_STATE_RUNNING)
                        {
                            this.sDHCP.StopServer();
                        }
                        this.sDHCP.ReleaseDhcpServerIp(this.ni.Name);
                        result = true;
                    }
                    else
                    {
                        DcDhcpServerInfo dcDhcpServerInfo = default(DcDhcpServerInfo);
                        // m_numIntf must agree with the one-element m_arrIntfInfo built below.
                        dcDhcpServerInfo.m_numIntf = 1u;
                        dcDhcpServerInfo.m_psDomainName = "local";
                        dcDhcpServerInfo.m_dwLease = 360000u;
                        dcDhcpServerInfo.m_clientPollInterval = 3u;
                        string psServerName;
                        // An empty host name falls back to the profile SSID; OnP2PNetworkStart
                        // sets myHostName to the profile SSID, so both normally agree.
                        if (this.myHostName == "")
                        {
                            psServerName = hostProfile.ssid;
                        }
                        else
                        {
                            psServerName = this.myHostName;
                        }
                        dcDhcpServerInfo.m_psServerName = psServerName;
                        dcDhcpServerInfo.m_psIniFile = (dcDhcpServerInfo.m_psLeaFile = "");
                        // The array is stored in the config and also held locally, so its single
                        // entry can be filled in place before Init.
                        dcDhcpServerInfo.m_arrIntfInfo = (dcDhcpInterfaceInfo = new DcDhcpInterfaceInfo[1]);
                        dcDhcpInterfaceInfo[0].m_psAdapterName = this.ni.Name;
                        dcDhcpInterfaceInfo[0].m_psAdapterDesc = this.ni.Description;
                        // The server listens on the profile's subnet address given as text, and
                        // leases addresses from range.from to range.to.
                        dcDhcpInterfaceInfo[0].m_psListenOnIp = hostProfile.dhcpSettings.subnet.ToString();
                        dcDhcpInterfaceInfo[0].m_psStartRange = hostProfile.dhcpSettings.range.from;
                        dcDhcpInterfaceInfo[0].m_psEndRange = hostProfile.dhcpSettings.range.to;
                        // A running server is stopped first, so Init and StartServer always act on
                        // a stopped server.
                        if (this.sDHCP.GetServerState() == dhcp_server_state.DCDHCP_SERVER_STATE_RUNNING)
                        {
                            this.sDHCP.StopServer();
                        }
                        this.sDHCP.Init(dcDhcpServerInfo);
                        this.sDHCP.StartServer();
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceInformation(ex.ToString());
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Reports the server state by casting the library's dhcp_server_state straight to
        /// DHCPServerState, so the two enums must keep the same numeric values. Disabled is
        /// returned when no server object exists or the query throws.
        /// </summary>
        public virtual DHCPServerState DhcpState()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::DhcpState: ");
            DHCPServerState result = DHCPServerState.Disabled;
            if (this.sDHCP != null)
            {
                try
                {
                    result = (DHCPServerState)this.sDHCP.GetServerState();
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceInformation(ex.ToString());
                }
            }
            return result;
        }
        /// <summary>
        /// Returns false when no HTTP helper was created. Otherwise it returns the result of Stop,
        /// or false if Stop or the service deregistration throws.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool EnableHostHttpServer([MarshalAs(UnmanagedType.U1)] bool enable, DCHostProfile hostProfile)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::EnableHostHttpServer:  {0} xxxxx  {1} ", new object[] { false, hostProfile });
            bool result = false;
            if (this.sHTTP != null)
            {
                try
                {
                    result = this.sHTTP.Stop();
                    fd.DeRegisterBonjourHttpService();
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceInformation(ex.ToString());
                    result = false;
                }
            }
            return result;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool EnableHostICSServer([MarshalAs(UnmanagedType.U1)] bool enable, DCHostProfile hostProfile)
        {
            // Shares a connection through ICS: enabling passes the profile's WAN interface id
            // together with this interface's myId, while disabling passes only myId.
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::EnableHostICSServer:  {0}  {1} ", new object[] { enable, hostProfile });
            // ics_state starts as DCICS_UNKNOWN and succeeded as true. If sDHCP is null or a call
            // throws, ics_state stays UNKNOWN and the return is false even though succeeded still
            // logs as true.
            ics_state ics_state = ics_state.DCICS_UNKNOWN;
            bool succeeded = true;
            if (this.sDHCP != null)
            {
                try
                {
                    if (!enable)
                    {
                        ics_state = this.sDHCP.DisableMyICS(this.myId, true);
                        if (ics_state == ics_state.DCICS_FAILED || ics_state == ics_state.DCICS_ENABLING)
                        {
                            succeeded = false;
                            NativeWifi.traceSrc.TraceInformation("DisableMyICS failed ICS State is {0}", new object[] { ics_state });
                        }
                    }
                    else
                    {
                        ics_state = this.sDHCP.EnableMyICS(hostProfile.icsSettings.wanInterfaceId, this.myId, true);
                        // When enabling, FAILED, DISABLED or DISABLING counts as failure;
                        // ENABLING is accepted as progress.
                        if (ics_state == ics_state.DCICS_FAILED || ics_state == ics_state.DCICS_DISABLED || ics_state == ics_state.DCICS_DISABLING)
                        {
                            succeeded = false;
                            NativeWifi.traceSrc.TraceInformation("EnableMyICS failed ICS State is {0}", new object[] { ics_state });
                        }
                    }
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceInformation(ex.ToString());
                }
            }
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::EnableHostICSServer:  result = {0} ", new object[] { succeeded });
            // Example: enabling yields DCICS_ENABLING, so succeeded stays true and the state is
            // known, and the result is true. DCICS_DISABLED while enabling gives false.
            return succeeded && ics_state != ics_state.DCICS_UNKNOWN;
        }
        /// <summary>
        /// True only when the HTTP helper exists and reports running; an IsRunning call that throws
        /// counts as not running.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsHostHttpServerRunning()
        {
            bool running = false;
            if (this.sHTTP != null)
            {
                try
                {
                    running = this.sHTTP.IsRunning();
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceInformation(ex.ToString());
                    running = false;
                }
            }
            return running;
        }
        /// <summary>
        /// Applies one or all host services from profile p, each switched by its own enable flag.
        /// The non-short-circuit &amp; runs every selected service even after an earlier one
        /// failed, and the result is true only when all selected ones succeeded. Example:
        /// ALL_SERVICE where DHCP gives true, HTTP false and ICS true yields true &amp; false &amp;
        /// true = false, yet ICS is still applied. A type that selects no service returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool ReconfigHostServices(DCHostProfile p, DCHostServiceType t)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::ReconfigHostServices:  {0}  {1} ", new object[] { p, t });
            bool result = true;
            if (t == DCHostServiceType.ALL_SERVICE || t == DCHostServiceType.DHCP_SERVICE)
            {
                result = EnableHostDhcpServer(p.enableDHCP, p);
            }
            if (t == DCHostServiceType.ALL_SERVICE || t == DCHostServiceType.FILESHARING_SERVICE)
            {
                result = EnableHostHttpServer(p.enableFileSharing, p) & result;
            }
            if (t == DCHostServiceType.ALL_SERVICE || t == DCHostServiceType.ICS_SERVICE)
            {
                result = EnableHostICSServer(p.enableICS, p) & result;
            }
            return result;
        }
        /// <summary>
        /// Read-only view over _ds, so observers see additions and removals but cannot change the
        /// list.
        /// </summary>
        public virtual ReadOnlyObservableCollection<DCDevice> neighbors
        {
            get
            {
                return this._devices;
            }
        }
        public virtual DCHostProfile p2pProfile
        {
            get
            {
                return this._p2pProfile;
            }
        }
        /// <summary>
        /// When true, OnP2PNetworkStop saves the device history with the profile before clearing
        /// it.
        /// </summary>
        public virtual bool persisted
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this._persistence;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this._persistence = value;
            }
        }
        /// <summary>
        /// The bound adapter's MAC as PhysicalAddress text, which is hex digits with no separators.
        /// pa is set by OnP2PNetworkStart or GetNicInfo.
        /// </summary>
        public virtual string GetVirtualMacAddress()
        {
            return this.pa.ToString();
        }
        public virtual DCMode p2pMode
        {
            get
            {
                return this._p2pMode;
            }
            // Raises PropertyChanged on every assignment, even when the value is unchanged, so
            // mode changes made in OnP2PNetworkStart and OnP2PNetworkStop are announced.
            set
            {
                this._p2pMode = value;
                this.raise_PropertyChanged(this, new PropertyChangedEventArgs("p2pMode"));
            }
        }
        /// <summary>
        /// In Dual or Host mode the SSID is read live from the adapter. In every other mode it is
        /// the P2P profile's SSID, or empty before a profile is set.
        /// </summary>
        public virtual string hostSSID
        {
            get
            {
                DCMode dcmode = this._p2pMode;
                if (dcmode != DCMode.DC_Dual && dcmode != DCMode.DC_Host)
                {
                    if (this.p2pProfile != null)
                    {
                        return this.p2pProfile.ssid;
                    }
                    return "";
                }
                else
                {
                    return this.m_pAdapter.GetAPssid();
                }
            }
        }
        /// <summary>
        /// Unlike hostSSID, P2P group owner mode also reports a BSSID, which is the virtual MAC;
        /// other modes return an empty string.
        /// </summary>
        public virtual string hostBSSID
        {
            get
            {
                DCMode dcmode = this._p2pMode;
                if (dcmode != DCMode.DC_Dual && dcmode != DCMode.DC_Host && dcmode != DCMode.DC_P2P_GO)
                {
                    return "";
                }
                return this.GetVirtualMacAddress();
            }
        }
        /// <summary>
        /// Maps the adapter's host PHY type to a band, but only in Dual or Host mode: DSSS and
        /// HR-DSSS map to 802.11b, OFDM to 802.11a, ERP to 802.11g and HT to 802.11n. Any other PHY
        /// type, and every other mode, maps to unknown.
        /// </summary>
        public virtual DCWirelessBand hostBand
        {
            get
            {
                DCMode dcmode = this._p2pMode;
                if (dcmode != DCMode.DC_Dual && dcmode != DCMode.DC_Host)
                {
                    return DCWirelessBand.DC_DOT11_Unknown;
                }
                _DOT11_PHY_TYPE hostRadioType = this.m_pAdapter.GetHostRadioType();
                DCWirelessBand result;
                if (hostRadioType == _DOT11_PHY_TYPE.dot11_phy_type_dsss || hostRadioType == _DOT11_PHY_TYPE.dot11_phy_type_hrdsss)
                {
                    result = DCWirelessBand.DC_DOT11B;
                }
                else if (hostRadioType == _DOT11_PHY_TYPE.dot11_phy_type_ofdm)
                {
                    result = DCWirelessBand.DC_DOT11A;
                }
                else if (hostRadioType == _DOT11_PHY_TYPE.dot11_phy_type_erp)
                {
                    result = DCWirelessBand.DC_DOT11G;
                }
                else if (hostRadioType == _DOT11_PHY_TYPE.dot11_phy_type_ht)
                {
                    result = DCWirelessBand.DC_DOT11N;
                }
                else
                {
                    result = DCWirelessBand.DC_DOT11_Unknown;
                }
                return result;
            }
        }
        /// <summary>
        /// Outside Dual and Host mode 0 is returned in place of a channel; otherwise the adapter's
        /// host channel is returned.
        /// </summary>
        public virtual uint hostChannel
        {
            get
            {
                DCMode dcmode = this._p2pMode;
                if (dcmode != DCMode.DC_Dual && dcmode != DCMode.DC_Host)
                {
                    return 0u;
                }
                return this.m_pAdapter.GetHostChannel();
            }
        }
        /// <summary>
        /// Builds a fresh device list for the current mode, then fills in those new objects and, in
        /// a separate pass, the devices already in _ds, so both get current IP, name and type.
        /// Returns null when the mode has no list, which UpdateNeighbors treats as empty.
        /// </summary>
        public virtual DCDevice[] GetDeviceList()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::GetDeviceList: ");
            DCDevice[] rawDeviceList = this.GetRawDeviceList();
            if (rawDeviceList == null)
            {
                return null;
            }
            this.HostUpdateDeviceProperties(rawDeviceList);
            this.HostUpdateDeviceProperties();
            return rawDeviceList;
        }
        /// <summary>
        /// Counts a freshly built raw list without filling in its details; modes with no list give
        /// 0.
        /// </summary>
        public virtual int GetNumofDevices()
        {
            DCDevice[] rawDeviceList = this.GetRawDeviceList();
            if (rawDeviceList == null)
            {
                return 0;
            }
            return rawDeviceList.Length;
        }
        public virtual void RefreshDeviceListProperties(DCDevicePropertyMethod m)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::RefreshDeviceListProperties:  {0} ", new object[] { m });
            this.HostRefreshDeviceProperties(m);
        }
        /// <summary>
        /// A null PIN, or one shorter than 4 or longer than 8 characters, throws before any WPS
        /// work. Without a P2P interface the session runs through function discovery. With one, the
        /// WPA adapter runs the PIN method for the given BSSID, which may be null.
        /// </summary>
        public virtual void StartWPSPinMode(string pin, PhysicalAddress bssid)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::StartWPSPinMode:  {0}  {1} ", new object[] { pin, bssid });
            if (pin == null || pin.Length < 4 || pin.Length > 8)
            {
                throw new DCException("Invalid Pin");
            }
            DCP2PVInterface p2pIntf = this._p2pIntf;
            if (p2pIntf == null)
            {
                this.StartWPSSession(pin);
                return;
            }
            ((WpaWlanAdapter)p2pIntf).StartWPSMethod(pin, bssid);
        }
        public virtual void StartWPSPinMode(string pin)
        {
            this.StartWPSPinMode(pin, null);
        }
        public virtual string StartWPSPinModeGeneratePin()
        {
            return this.StartWPSPinModeGeneratePin(null);
        }
        /// <summary>
        /// Only the WPA path can generate a PIN: it is called with an empty pin, and its return
        /// value is the PIN handed back. Without a P2P interface this method throws.
        /// </summary>
        public virtual string StartWPSPinModeGeneratePin(PhysicalAddress bssid)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::StartWPSPinModeGeneratePin:  {0} ", new object[] { bssid });
            DCP2PVInterface p2pIntf = this._p2pIntf;
            if (p2pIntf == null)
            {
                throw new DCException("This method Not supported for windows WPS");
            }
            return ((WpaWlanAdapter)p2pIntf).StartWPSMethod("", bssid);
        }
        /// <summary>
        /// Without a P2P interface, push-button is requested by the eight-zero PIN string, which
        /// StartWPSSession maps to the PBC pin type. With a P2P interface, the WPA adapter is
        /// called with a null pin, where the generate path passes an empty one.
        /// </summary>
        public virtual void StartWPSPushButtonMode(PhysicalAddress bssid)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::StartWPSPushButtonMode:  {0} ", new object[] { bssid });
            DCP2PVInterface p2pIntf = this._p2pIntf;
            if (p2pIntf == null)
            {
                this.StartWPSSession("00000000");
                return;
            }
            ((WpaWlanAdapter)p2pIntf).StartWPSMethod(null, bssid);
        }
        public virtual void StartWPSPushButtonMode()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::StartWPSPushButtonMode: ");
            this.StartWPSPushButtonMode(null);
        }
        /// <summary>
        /// Only the function-discovery session can be cancelled here; with a P2P interface nothing
        /// is cancelled and false is returned.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool CancelWPSProcess()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::CancelWPSProcess: ");
            bool result = false;
            if (this._p2pIntf == null)
            {
                result = this.CancelWPSSession();
            }
            return result;
        }
        public virtual void Disconnect(DCDevice device)
        {
        }
        /// <summary>
        /// Tears down a P2P network. As group owner it first stops a running or stopping DHCP
        /// server and disables ICS when that is enabled or enabling, then disconnects the WPA
        /// adapter. Service errors are traced and do not block the disconnect, but a failed cast
        /// leaves the adapter null and the disconnect is skipped. Without a P2P interface nothing
        /// happens.
        /// </summary>
        public virtual void DisconnectNetwork()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::DisconnectNetwork: ");
            if (this._p2pIntf != null)
            {
                WpaWlanAdapter wpaWlanAdapter = null;
                try
                {
                    wpaWlanAdapter = (WpaWlanAdapter)this._p2pIntf;
                    if (this._p2pMode == DCMode.DC_P2P_GO)
                    {
                        if (this.sDHCP != null)
                        {
                            dhcp_server_state dhcp_server_state = this.sDHCP.GetServerState();
                            if (dhcp_server_state == dhcp_server_state.DCDHCP_SERVER_STATE_RUNNING || dhcp_server_state == dhcp_server_state.DCDHCP_SERVER_STATE_STOPPING)
                            {
                                NativeWifi.traceSrc.TraceInformation("Stopping dhcp server...");
                                this.sDHCP.StopServer();
                            }
                        }
                        if (this.sDHCP != null)
                        {
                            ics_state icsstate = this.sDHCP.GetICSState();
                            if (icsstate == ics_state.DCICS_ENABLED || icsstate == ics_state.DCICS_ENABLING)
                            {
                                NativeWifi.traceSrc.TraceInformation("Stopping ics sharing...");
                                ics_state ics_state = this.sDHCP.DisableMyICS(this.myId, false);
                                // The failure check is the same as EnableHostICSServer's disable
                                // path, but here the result is only traced.
                                if (ics_state == ics_state.DCICS_FAILED || ics_state == ics_state.DCICS_ENABLING)
                                {
                                    NativeWifi.traceSrc.TraceInformation("DisableMyICS failed during Disconnect Network ICS State is {0}", new object[] { ics_state });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, ex.Message);
                }
                NativeWifi.traceSrc.TraceInformation("Disconnecting p2p network ...");
                if (wpaWlanAdapter != null)
                {
                    wpaWlanAdapter.DisconnectNetwork();
                }
            }
        }
        /// <summary>
        /// Saves the P2P network for the device only when it is currently in neighbors; true when
        /// it was saved.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool SaveDeviceNetworkInfo(DCDevice d)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::SaveDeviceNetworkInfo {0}", new object[] { d.name });
            if (this.neighbors.Contains(d))
            {
                WpaWlanAdapter wpaWlanAdapter = (WpaWlanAdapter)this._p2pIntf;
                List<DCDevice> list = new List<DCDevice>();
                list.Add(d);
                wpaWlanAdapter.SaveP2pNetwork(this.p2pProfile, list);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Refreshes the details of the devices already in neighbors. _ds is copied into an array
        /// so the array overload works on a snapshot; an empty list is skipped.
        /// </summary>
        public void HostUpdateDeviceProperties()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::HostUpdateDeviceProperties: ");
            if (this._devices.Count > 0)
            {
                DCDevice[] array = new DCDevice[this._devices.Count];
                for (int i = 0; i < this._devices.Count; i++)
                {
                    array[i] = this._devices[i];
                }
                this.HostUpdateDeviceProperties(array);
            }
        }
        /// <summary>
        /// Fills in IP, name, type and properties for each device in this order. First come DHCP
        /// leases through UpdateDeviceIPAddress, then, as group owner, the AP station list's name
        /// and WPS type for the matching MAC. A matching P2P peer's description and category then
        /// override those, function discovery adds properties for the MAC and IP, and a WNet lookup
        /// by name is applied only for a computer. Each device then joins _deviceHistory once.
        /// Every element must be a DCDeviceImpl. Returns true in all cases, including null or empty
        /// input.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HostUpdateDeviceProperties(DCDevice[] devs)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::HostUpdateDeviceProperties:  {0} ", new object[] { devs });
            if (devs != null && devs.Length > 0)
            {
                this.UpdateDeviceIPAddress(devs);
                foreach (DCDevice device in devs)
                {
                    DCDeviceImpl dcdeviceImpl = (DCDeviceImpl)device;
                    DCP2PVInterface p2pIntf = this._p2pIntf;
                    if (p2pIntf != null)
                    {
                        WpaWlanAdapter wpaWlanAdapter = (WpaWlanAdapter)p2pIntf;
                        if (this._p2pMode == DCMode.DC_P2P_GO)
                        {
                            WlanSta[] apdeviceList = wpaWlanAdapter.GetAPDeviceList();
                            if (apdeviceList != null)
                            {
                                foreach (WlanSta wlanSta in apdeviceList)
                                {
                                    if (dcdeviceImpl.macAddress.Equals(wlanSta))
                                    {
                                        // A null or empty station name keeps the name the DHCP
                                        // lease gave.
                                        if (wlanSta._name != null && wlanSta._name != "")
                                        {
                                            dcdeviceImpl.name = wlanSta._name;
                                        }
                                        try
                                        {
                                            // A WPS type that SetTypeFromWPS rejects is traced and
                                            // the old type is kept; either way the station search
                                            // ends at the first MAC match.
                                            dcdeviceImpl.type = DCP2PDeviceImpl.SetTypeFromWPS(wlanSta._type);
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            NativeWifi.traceSrc.TraceInformation(ex.Message);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        DCP2PDevice dcp2PDevice = null;
                        // Peer matching is the same as in GetP2PDevice. The first peer wins whose
                        // address equals the device address, or any of whose network addresses
                        // does, or whose address text equals the device's from the second
                        // character on. Example: peer 12AABBCCDDEE and device 02AABBCCDDEE differ
                        // only in the first digit, so they match.
                        foreach (DCP2PDevice peer in wpaWlanAdapter.peers)
                        {
                            if (peer.Address.Equals(device.Address))
                            {
                                dcp2PDevice = peer;
                                break;
                            }
                            foreach (PhysicalAddress networkAddress in peer.networkAddresses)
                            {
                                if (networkAddress.Equals(device.Address))
                                {
                                    dcp2PDevice = peer;
                                    break;
                                }
                            }
                            if (dcp2PDevice != null)
                            {
                                break;
                            }
                            // Compare starts at index 1 and runs for the peer text's length minus
                            // one, so only the first hex digit is ignored.
                            if (string.Compare(peer.Address.ToString(), 1, device.Address.ToString(), 1, peer.Address.ToString().Length - 1) == 0)
                            {
                                dcp2PDevice = peer;
                                break;
                            }
                        }
                        if (dcp2PDevice != null)
                        {
                            dcdeviceImpl.p2pDevice = dcp2PDevice;
                            dcdeviceImpl.name = dcp2PDevice.Description;
                            dcdeviceImpl.type = dcp2PDevice.Category;
                        }
                    }
                    // Function discovery can return several records for one device; each is
                    // applied in turn through UpdateMyProperties.
                    List<DCFDDevice> deviceProperties = this.fd.GetDeviceProperties(dcdeviceImpl.macAddress, dcdeviceImpl.ipAddress);
                    if (deviceProperties.Count > 0)
                    {
                        foreach (DCFDDevice properties in deviceProperties)
                        {
                            dcdeviceImpl.UpdateMyProperties(properties);
                        }
                    }
                    // Only named devices get a WNet lookup, and only a result in the Computers
                    // category adds its URI as a shared resource.
                    if (dcdeviceImpl.name != "")
                    {
                        DCFDDevice wnetResource = this.fd.GetWNetResource(dcdeviceImpl.name);
                        if (wnetResource.catergory == "Computers")
                        {
                            dcdeviceImpl.AddSharedResource(wnetResource.deviceUri);
                            dcdeviceImpl.UpdateMyProperties(wnetResource);
                        }
                    }
                    // Contains keeps the history free of devices it already holds;
                    // OnP2PNetworkStop saves and clears it.
                    if (!this._deviceHistory.Contains(dcdeviceImpl))
                    {
                        this._deviceHistory.Add(dcdeviceImpl);
                        NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl, added device {0} to _deviceHistory ", new object[] { dcdeviceImpl.Address });
                    }
                }
                return true;
            }
            return true;
        }
        /// <summary>
        /// Asks function discovery to refresh either SMB shared folders or all discovery; any other
        /// method value does nothing.
        /// </summary>
        public void HostRefreshDeviceProperties(DCDevicePropertyMethod m)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::HostRefreshDeviceProperties:  {0} ", new object[] { m });
            if (m == DCDevicePropertyMethod.DC_SMBSharedFolders)
            {
                this.fd.RefreshSMBSharedFolders();
                return;
            }
            if (m == DCDevicePropertyMethod.DC_AllFDDiscovery)
            {
                this.fd.RefreshAllDiscovery();
            }
        }
        /// <summary>
        /// Starts a function-discovery WPS session: the eight-zero pin selects push-button mode,
        /// and any other pin selects self-registrar mode. It records the session type, creates a
        /// new PritebexDevice for this interface and clears winWPSModified before starting. If a
        /// session is already running, the new one is not started, but these fields are still
        /// reset.
        /// </summary>
        public void StartWPSSession(string pin)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::StartWPSSession:  {0} ", new object[] { pin });
            DCFunctionDiscovery.WPSPinType wpspinType = DCFunctionDiscovery.WPSPinType.DCFD_WPS_PIN_SELF_REG;
            // Example: "00000000" gives DCFD_WPS_PIN_PBC and "12345670" gives
            // DCFD_WPS_PIN_SELF_REG; the initial assignment is always replaced.
            wpspinType = ((!(pin == "00000000")) ? DCFunctionDiscovery.WPSPinType.DCFD_WPS_PIN_SELF_REG : DCFunctionDiscovery.WPSPinType.DCFD_WPS_PIN_PBC);
            // A new PritebexDevice is created for each session, and UnModifyWindowsWPS later uses
            // it to restore the saved IEs.
            this.wcnAdapter = new PritebexDevice(this.myId);
            this.wpsSessionType = wpspinType;
            this.winWPSModified = false;
            if (!this.fd.StartWPSSession(wpspinType, pin, this.hostXmlProfile))
            {
                NativeWifi.traceSrc.TraceInformation("WPS cannot start, it is already running");
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CancelWPSSession()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::CancelWPSSession: ");
            // The saved WPS IEs are restored before cancelling, so the driver data is put back
            // even when the cancel reports false.
            this.UnModifyWindowsWPS();
            return this.fd.CancelWPSSession();
        }
        /// <summary>
        /// Binds this object to the adapter a P2P network started on. The first interface in
        /// enumeration order that either has mac as its address or is a virtual miniport other than
        /// the native hosted network becomes ni, with pa set from it. The loop body then returns,
        /// so later interfaces are never checked. Binding sets myId, creates function discovery for
        /// that interface and, when a profile is given, sets the mode and host services. If no
        /// interface qualifies, DCException is thrown.
        /// </summary>
        public void OnP2PNetworkStart(PhysicalAddress mac, DCHostProfile profile)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::OnP2PNetworkStart:  {0}  {1} ", new object[] { mac, profile });
            NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            // pa holds the requested MAC until an interface matches; a direct match stores a copy
            // of its bytes.
            this.pa = mac;
            for (int i = 0; i < allNetworkInterfaces.Length; i++)
            {
                NetworkInterface networkInterface = allNetworkInterfaces[i];
                if (mac.Equals(networkInterface.GetPhysicalAddress()))
                {
                    this.pa = new PhysicalAddress(mac.GetAddressBytes());
                    this.ni = networkInterface;
                }
                else
                {
                    // While the native hosted network GUID is still empty, it is requested again
                    // for each interface, and the warning is traced each time.
                    if (this.m_pAdapter.m_intfNativeHostedGuid.Equals(Guid.Empty))
                    {
                        this.m_pAdapter.GetHostedNetworkInterfaceId();
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Warning, 0, "Native hosted network guid not found");
                    }
                    string id = networkInterface.Id.ToUpper();
                    // The GUID in "B" format is braced with hyphens; both sides are upper-cased,
                    // so the comparison ignores case.
                    string nativeHostedId = this.m_pAdapter.m_intfNativeHostedGuid.ToString("B").ToUpper();
                    // The description must contain the virtual miniport adapter text; the native
                    // hosted network's own interface is skipped and the loop goes on.
                    if (networkInterface.Description.Contains("Microsoft Virtual WiFi Miniport Adapter") && id != nativeHostedId)
                    {
                        this.ni = networkInterface;
                        this.pa = networkInterface.GetPhysicalAddress();
                    }
                    else
                    {
                        continue;
                    }
                }
                string interfaceId = this.ni.Id;
                this.myId = interfaceId;
                // A new function discovery instance is created on each start, and ProcessFDEvent
                // receives its events.
                this.fd = new DCFunctionDiscovery(interfaceId, false);
                this.fd.fdEventHandler += new DCFDEventHandler(this.ProcessFDEvent);
                if (profile != null)
                {
                    // hostMode true makes this side the group owner; false makes it a P2P client.
                    this.p2pMode = ((!profile.hostMode) ? DCMode.DC_P2P_Client : DCMode.DC_P2P_GO);
                    this.myHostName = profile.ssid;
                    this._p2pProfile = profile;
                    if (this._p2pMode == DCMode.DC_P2P_GO)
                    {
                        // As group owner, all host services are applied from the profile; a
                        // failure is only traced.
                        if (!this.ReconfigHostServices(profile, DCHostServiceType.ALL_SERVICE))
                        {
                            NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, "DCHostVInterface P2P virtual interface reconfig error");
                        }
                    }
                    else
                    {
                        // As a client, the DHCP server and ICS are switched off, and the single
                        // device, the group owner at the current BSSID, is added to _ds. If
                        // OnServerIpFound already ran, its saved IP is given to that device;
                        // otherwise OnServerIpFound sets it later.
                        if (!this.EnableHostDhcpServer(false, profile))
                        {
                            NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, "DCHostVInterface P2P virtual interface Dhcp disable error");
                        }
                        if (!this.EnableHostICSServer(false, profile))
                        {
                            NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, "DCHostVInterface P2P virtual interface ICS disable error");
                        }
                        DCDevice[] deviceList = this.GetDeviceList();
                        if (deviceList != null && deviceList.Length > 0)
                        {
                            DCDeviceImpl item = (DCDeviceImpl)deviceList[0];
                            IPAddress networkDhcpServerIp = this._networkDhcpServerIp;
                            if (networkDhcpServerIp != null)
                            {
                                item.ipAddress = networkDhcpServerIp;
                            }
                            this._ds.Add(item);
                        }
                    }
                    this.raise_PropertyChanged(this, new PropertyChangedEventArgs("p2pProfile"));
                }
                NativeWifi.traceSrc.TraceInformation("DCHostVInterface P2P virtual interface created on {0}, mac is {1}, p2p Mode is {2}", new object[]
				{
					this.myId,
					this.pa,
					this._p2pMode
				});
                return;
            }
            // Reached only when no interface matched, so ni, myId and fd keep their previous
            // values while pa holds mac.
            throw new DCException("Invalid adapter virtual mac or adapter is removed from system");
        }
        /// <summary>
        /// Ends the P2P network. Neighbors are cleared and the mode goes inactive with a
        /// PropertyChanged notice. When persisted, the device history is saved with the profile
        /// before it is cleared, so the history covers only one network.
        /// </summary>
        public void OnP2PNetworkStop()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::OnP2PNetworkStop: ");
            this._ds.Clear();
            this.p2pMode = DCMode.DC_P2P_InActive;
            if (this._persistence)
            {
                ((WpaWlanAdapter)this._p2pIntf).SaveP2pNetwork(this.p2pProfile, this._deviceHistory);
            }
            this._deviceHistory.Clear();
        }
        /// <summary>
        /// Maps a DHCP library event type to a trace level, with any other type staying
        /// Information. Messages go to the DHCP server trace source, not the main one.
        /// </summary>
        public void OnDcDhcpMessage(dhcp_event_type type, string msg)
        {
            TraceEventType eventType = TraceEventType.Information;
            switch (type)
            {
                case dhcp_event_type.DCDHCP_EVENT_TYPE_ERROR:
                    eventType = TraceEventType.Error;
                    break;
                case dhcp_event_type.DCDHCP_EVENT_TYPE_INFORMATION:
                    eventType = TraceEventType.Information;
                    break;
                case dhcp_event_type.DCDHCP_EVENT_TYPE_WARNING:
                    eventType = TraceEventType.Warning;
                    break;
            }
            NativeWifi.traceSrcDhcpServer.TraceEvent(eventType, 0, msg);
        }
        /// <summary>
        /// Uses the same mapping as OnDcDhcpMessage; ICS messages also go to the DHCP server trace
        /// source, with the state placed before the text.
        /// </summary>
        public void OnDcIcsMessage(ics_event_type type, ics_state state, string msg)
        {
            TraceEventType eventType = TraceEventType.Information;
            switch (type)
            {
                case ics_event_type.DCICS_EVENT_TYPE_ERROR:
                    eventType = TraceEventType.Error;
                    break;
                case ics_event_type.DCICS_EVENT_TYPE_INFORMATION:
                    eventType = TraceEventType.Information;
                    break;
                case ics_event_type.DCICS_EVENT_TYPE_WARNING:
                    eventType = TraceEventType.Warning;
                    break;
            }
            NativeWifi.traceSrcDhcpServer.TraceEvent(eventType, 0, "ICS State = {0} {1}", new object[]
			{
				state,
				msg
			});
        }
        public void OnOSNetworkAddressChanged(object sender, EventArgs ev)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::OnOSNetworkAddressChanged:  {0}  {1} ", new object[]
			{
				sender,
				ev
			});
            NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface networkInterface = null;
            for (int i = 0; i < allNetworkInterfaces.Length; i++)
            {
                NetworkInterface candidate = allNetworkInterfaces[i];
                NetworkInterface myInterface = this.ni;
                // Until OnP2PNetworkStart or GetNicInfo sets ni, nothing matches and the handler
                // does nothing.
                if (myInterface != null && candidate != null && candidate.Id == myInterface.Id)
                {
                    networkInterface = candidate;
                    break;
                }
            }
            if (networkInterface != null && networkInterface.OperationalStatus == OperationalStatus.Up)
            {
                IPInterfaceProperties iPProperties = networkInterface.GetIPProperties();
                IPv4InterfaceProperties iPv4Properties = iPProperties.GetIPv4Properties();
                if (iPv4Properties != null && iPv4Properties.IsDhcpEnabled && !iPv4Properties.IsAutomaticPrivateAddressingActive)
                {
                    IPAddressCollection dhcpServerAddresses = iPProperties.DhcpServerAddresses;
                    if (dhcpServerAddresses.Count > 0)
                    {
                        // The first IPv4 unicast address, or IPAddress.None when there is none, is
                        // used only in the trace.
                        IPAddress myAddress = IPAddress.None;
                        foreach (UnicastIPAddressInformation unicastAddress in iPProperties.UnicastAddresses)
                        {
                            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                myAddress = unicastAddress.Address;
                                break;
                            }
                        }
                        NativeWifi.traceSrc.TraceInformation("OS detected adapter ip address change my addr is {0}, dhcp server is {1}", new object[]
						{
							myAddress,
							dhcpServerAddresses[0]
						});
                        if (dhcpServerAddresses[0].Equals(IPAddress.None) || dhcpServerAddresses[0].Equals(IPAddress.Any))
                        {
                            GatewayIPAddressInformationCollection gatewayAddresses = iPProperties.GatewayAddresses;
                            if (gatewayAddresses.Count > 0)
                            {
                                NativeWifi.traceSrc.TraceInformation("OS detected adapter ip address got from gateway server is {0}", new object[]
								{
									gatewayAddresses[0].Address
								});
                                if (!gatewayAddresses[0].Address.Equals(IPAddress.None) && !gatewayAddresses[0].Address.Equals(IPAddress.Any))
                                {
                                    NativeWifi.RaiseDCEvent(Guid.Empty, DCEventType.DC_Event_Device_Server_IP_Found, gatewayAddresses[0].Address);
                                }
                            }
                        }
                        else
                        {
                            NativeWifi.RaiseDCEvent(Guid.Empty, DCEventType.DC_Event_Device_Server_IP_Found, dhcpServerAddresses[0]);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The synchronized accessors lock on this instance while combining or removing, so
        /// concurrent subscriptions do not lose a handler.
        /// </summary>
        public virtual event PropertyChangedEventHandler PropertyChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.propertyChangedHandler = (PropertyChangedEventHandler)Delegate.Combine(this.propertyChangedHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.propertyChangedHandler = (PropertyChangedEventHandler)Delegate.Remove(this.propertyChangedHandler, value);
            }
        }
        [SpecialName]
        protected virtual void raise_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // The handler is read once into a local, so a concurrent removal between the null
            // check and the call cannot make it null.
            PropertyChangedEventHandler propertyChanged = this.propertyChangedHandler;
            if (propertyChanged != null)
            {
                propertyChanged(sender, args);
            }
        }
        /// <summary>
        /// Returns the bound interface, searching only when none is bound: the first virtual
        /// miniport whose Id is not the native hosted network's becomes ni and pa. Returns null if
        /// no interface qualifies; callers such as EnableHostDhcpServer then throw inside their try
        /// block.
        /// </summary>
        internal NetworkInterface GetNicInfo()
        {
            NetworkInterface result;
            if (this.ni != null)
            {
                result = this.ni;
            }
            else
            {
                NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < allNetworkInterfaces.Length; i++)
                {
                    NetworkInterface networkInterface = allNetworkInterfaces[i];
                    if (this.m_pAdapter.m_intfNativeHostedGuid.Equals(Guid.Empty))
                    {
                        this.m_pAdapter.GetHostedNetworkInterfaceId();
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Warning, 0, "Native hosted network guid not found");
                    }
                    string id = networkInterface.Id.ToUpper();
                    string nativeHostedId = this.m_pAdapter.m_intfNativeHostedGuid.ToString("B").ToUpper();
                    if (networkInterface.Description.Contains("Microsoft Virtual WiFi Miniport Adapter") && id != nativeHostedId)
                    {
                        this.ni = networkInterface;
                        this.pa = networkInterface.GetPhysicalAddress();
                        break;
                    }
                }
                result = this.ni;
            }
            return result;
        }
        private void OnPropertyChanged(string name)
        {
            this.raise_PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Builds new device objects for the current mode without filling in their details. Host
        /// and P2P group owner modes wrap each station in the adapter's AP list, and P2P client
        /// mode wraps the current BSSID as its one device. Every other mode, Dual and InActive
        /// included, returns null. A device whose P2P peer has Wi-Fi Display info is built as a
        /// DCDisplayDeviceImpl instead.
        /// </summary>
        private DCDevice[] GetRawDeviceList()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::GetRawDeviceList: ");
            DCDeviceImpl[] devices = null;
            DCMode dcmode = this._p2pMode;
            if (dcmode != DCMode.DC_Host && dcmode != DCMode.DC_P2P_GO)
            {
                if (dcmode == DCMode.DC_P2P_Client)
                {
                    WlanAdapter pAdapter = this.m_pAdapter;
                    if (pAdapter != null)
                    {
                        DCDeviceImpl dcdeviceImpl = new DCDeviceImpl(new PhysicalAddress(pAdapter.GetCurrentBssid()));
                        DCP2PDevice p2PDevice = this.GetP2PDevice(dcdeviceImpl.Address);
                        if (p2PDevice != null && p2PDevice.DCWFDInfo != null)
                        {
                            dcdeviceImpl = new Pritebex.DCWiFiDisplay.DCDisplayDeviceImpl(new PhysicalAddress(this.m_pAdapter.GetCurrentBssid()));
                        }
                        // A BSSID equal to PhysicalAddress.None lists no device, and null is
                        // returned.
                        if (!dcdeviceImpl.Address.Equals(PhysicalAddress.None))
                        {
                            devices = new DCDeviceImpl[]
							{
								dcdeviceImpl
							};
                        }
                    }
                }
            }
            else
            {
                // A null station list returns null; an empty one gives an empty array.
                WlanSta[] apdeviceList = this.m_pAdapter.GetAPDeviceList();
                if (apdeviceList != null)
                {
                    devices = new DCDeviceImpl[apdeviceList.Length];
                    for (int i = 0; i < devices.Length; i++)
                    {
                        DCDeviceImpl dcdeviceImpl = new DCDeviceImpl(apdeviceList[i]);
                        DCP2PDevice p2PDevice = this.GetP2PDevice(dcdeviceImpl.Address);
                        if (p2PDevice != null && p2PDevice.DCWFDInfo != null)
                        {
                            dcdeviceImpl = new Pritebex.DCWiFiDisplay.DCDisplayDeviceImpl((PhysicalAddress)apdeviceList[i]);
                        }
                        devices[i] = dcdeviceImpl;
                    }
                }
            }
            return devices;
        }
        /// <summary>
        /// Writes the saved Windows WPS IEs back to the driver through wcnAdapter while holding a
        /// lock on myId. Only a zero status from the driver frees the buffer and drops wcnAdapter.
        /// Any other status or an exception keeps both, so a later call can try again. Nothing
        /// happens when either one is missing.
        /// </summary>
        private unsafe void UnModifyWindowsWPS()
        {
            Monitor.Enter(this.myId);
            if (this.wcnAdapter != null && this.pSavedWindowsIEs != null)
            {
                try
                {
                    if (this.wcnAdapter.AthQueryDeviceOid(235077895u, this.pSavedWindowsIEs, 256u, true) == 0u)
                    {
                        NativeWifi.traceSrc.TraceInformation("UnModified Windows WPS IEs");
                        NativeRuntime.deleteArray((void*)this.pSavedWindowsIEs);
                        this.pSavedWindowsIEs = null;
                        this.wcnAdapter = null;
                    }
                    else
                    {
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, "Unable to reset Windows WPS IEs, driver error");
                    }
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, ex.Message);
                }
            }
            Monitor.Exit(this.myId);
        }
        /// <summary>
        /// Copies the IP address and host name from DHCP leases to devices with the same MAC,
        /// taking the first matching lease. It runs only when a DHCP server exists and the mode is
        /// not P2P client. Any exception, such as an unparsable lease address, is traced and leaves
        /// the remaining devices unchanged.
        /// </summary>
        private void UpdateDeviceIPAddress(DCDevice[] devices)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::UpdateDeviceIPAddress:  {0} ", devices);
            DcDhcpClientInfo[] clients = null;
            if (this.sDHCP != null && this._p2pMode != DCMode.DC_P2P_Client)
            {
                try
                {
                    string[] macAddresses = new string[devices.Length];
                    for (int i = 0; i < devices.Length; i++)
                    {
                        macAddresses[i] = devices[i].macAddress.ToString();
                    }
                    clients = this.sDHCP.GetClientInfoList(0);
                    if (clients != null && clients.Length > 0)
                    {
                        foreach (DCDevice dcdevice in devices)
                        {
                            DCDeviceImpl dcdeviceImpl = (DCDeviceImpl)dcdevice;
                            foreach (DcDhcpClientInfo info in clients)
                            {
                                if (new PhysicalAddress(info.arrMacAddress).Equals(dcdeviceImpl.macAddress))
                                {
                                    dcdeviceImpl.ipAddress = IPAddress.Parse(info.bstrIpAddr);
                                    dcdeviceImpl.name = info.bstrHostName;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceInformation("HostUpdateIPAddress:" + ex.ToString());
                }
            }
        }
        /// <summary>
        /// Finds the P2P peer for an address in three steps: exact peer address, then any of the
        /// peer's network addresses, then equal text from the second hex digit on. The first peer
        /// in the adapter's order that matches wins; the result is null when there is no P2P
        /// interface or no match.
        /// </summary>
        private DCP2PDevice GetP2PDevice(PhysicalAddress pa)
        {
            DCP2PVInterface p2pIntf = this._p2pIntf;
            if (p2pIntf == null)
            {
                return null;
            }
            WpaWlanAdapter wpaWlanAdapter = (WpaWlanAdapter)p2pIntf;
            if (wpaWlanAdapter == null)
            {
                return null;
            }
            DCP2PDevice dcp2PDevice = null;
            foreach (DCP2PDevice peer in wpaWlanAdapter.peers)
            {
                if (peer.Address.Equals(pa))
                {
                    dcp2PDevice = peer;
                    break;
                }
                foreach (PhysicalAddress networkAddress in peer.networkAddresses)
                {
                    if (networkAddress.Equals(pa))
                    {
                        dcp2PDevice = peer;
                        break;
                    }
                }
                if (dcp2PDevice != null)
                {
                    break;
                }
                if (string.Compare(peer.Address.ToString(), 1, pa.ToString(), 1, peer.Address.ToString().Length - 1) == 0)
                {
                    dcp2PDevice = peer;
                    break;
                }
            }
            return dcp2PDevice;
        }
        /// <summary>
        /// Creates the DHCP server object and the HTTP helper in separate try blocks, so a failure
        /// in one leaves the other usable. A failed DHCP creation leaves sDHCP null, which makes
        /// every DHCP and ICS method skip its work and report failure or Disabled. Handlers are
        /// attached from the cached fields, so ReleaseHostServices removes the same delegates.
        /// </summary>
        private void GetServerObjects()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::GetServerObjects: ");
            try
            {
                DcDhcpServerClass dcDhcpServerClass = new DcDhcpServerClass();
                this.sDHCP = dcDhcpServerClass;
                dcDhcpServerClass.OnDhcpClientInfo += this.myDhcpClientEventHanlder;
                this.sDHCP.OnDhcpMessage += this.myDhcpMessageHandler;
                this.sDHCP.OnIcsMessage += this.myIcsMessageHandler;
            }
            catch (Exception ex)
            {
                NativeWifi.traceSrc.TraceInformation(ex.ToString());
                // A failure after creation, while attaching handlers, also drops the server
                // object.
                this.sDHCP = null;
            }
            try
            {
                this.sHTTP = new DCHttpServerHelper(NativeWifi.traceSrc);
            }
            catch (Exception ex)
            {
                NativeWifi.traceSrc.TraceInformation(ex.ToString());
                this.sHTTP = null;
            }
        }
        /// <summary>
        /// The host side of a P2P interface: inactive until a group starts on it.
        /// </summary>
        internal DCHostVInterfaceImpl(DCP2PVInterface p2pIntf)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::DCHostVInterfaceImpl:  {0} ", new object[] { p2pIntf });
            // The same object serves as both the P2P interface and the WLAN adapter; a null
            // argument passes through the cast and leaves both fields null.
            this._p2pIntf = p2pIntf;
            this.m_pAdapter = (WpaWlanAdapter)p2pIntf;
            this._p2pMode = DCMode.DC_P2P_InActive;
            this.myHostName = "";
            this._ds = new ObservableCollection<DCDevice>();
            // neighbors wraps _ds, so every change to _ds reaches its observers.
            this._devices = new ReadOnlyObservableCollection<DCDevice>(this._ds);
            this._deviceHistory = new List<DCDevice>();
            // Handlers are created once and kept in fields, so they can be removed later.
            this.myDhcpClientEventHanlder = new _IDcDhcpEvents_OnDhcpClientInfoEventHandler(this.OnDcDhcpClientInfo);
            this.myDhcpMessageHandler = new _IDcDhcpEvents_OnDhcpMessageEventHandler(this.OnDcDhcpMessage);
            this.myIcsMessageHandler = new _IDcDhcpEvents_OnIcsMessageEventHandler(this.OnDcIcsMessage);
            this.myOSNetworkAddressChangedHandler = new NetworkAddressChangedEventHandler(this.OnOSNetworkAddressChanged);
            // The static event keeps this object referenced until ReleaseHostServices
            // unsubscribes.
            NetworkChange.NetworkAddressChanged += this.myOSNetworkAddressChangedHandler;
            this.GetServerObjects();
        }
        /// <summary>
        /// A lease the DHCP server gave: the station with that MAC takes its address and host name.
        /// </summary>
        public void OnDcDhcpClientInfo(DcDhcpClientInfo info)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::OnDcDhcpClientInfo:  {0}  {1} ", new object[] { info.bstrIpAddr, info.bstrHostName });
            PhysicalAddress mac = new PhysicalAddress(info.arrMacAddress);
            // Every neighbor with this MAC is updated, not just the first; a lease for an unknown
            // MAC is ignored, and an unparsable IP throws out of the handler.
            foreach (DCDevice d in this._ds)
            {
                if (d.macAddress.Equals(mac))
                {
                    DCDeviceImpl device = (DCDeviceImpl)d;
                    device.ipAddress = IPAddress.Parse(info.bstrIpAddr);
                    device.name = info.bstrHostName;
                }
            }
        }
        /// <summary>
        /// What function discovery found about a device goes to the neighbour with its MAC or IP
        /// address: its properties, and a shared folder when it is a computer's.
        /// </summary>
        public void ProcessFDEvent(DCFDDevice fdDevice)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::ProcessFDEvent:  {0} ", new object[] { fdDevice.name });
            foreach (DCDevice d in this._ds)
            {
                // An IP match counts only when the event carries an IP; every matching neighbor is
                // updated.
                if (d.macAddress.Equals(fdDevice.macAddress) || (fdDevice.ipAddress != null && fdDevice.ipAddress.Equals(d.ipAddress)))
                {
                    DCDeviceImpl device = (DCDeviceImpl)d;
                    if (fdDevice.catergory == "Computers")
                    {
                        device.AddSharedResource(fdDevice.deviceUri);
                    }
                    device.UpdateMyProperties(fdDevice);
                }
            }
        }
        /// <summary>
        /// Stations joined or left the group. A station that left is removed and a new one added;
        /// one still in the group keeps its object, which GetDeviceList has refreshed in place.
        /// </summary>
        internal void UpdateNeighbors()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::UpdateNeighbors: ");
            DCDevice[] deviceList = this.GetDeviceList();
            if (deviceList == null)
            {
                deviceList = new DCDevice[0];
            }
            // Removal walks backwards, so RemoveAt never shifts an index still to be visited.
            // Example: _ds holds A, B, C and the new list holds A, C; C at index 2 is checked and
            // kept, then B at index 1 is removed.
            for (int i = this._ds.Count - 1; i >= 0; i--)
            {
                if (!HasDevice(deviceList, this._ds[i].macAddress))
                {
                    this._ds.RemoveAt(i);
                }
            }
            // Additions compare by MAC, so a new object for a station already listed is discarded
            // and the old object kept.
            foreach (DCDevice d in deviceList)
            {
                if (!HasDevice(this._ds, d.macAddress))
                {
                    this._ds.Add(d);
                }
            }
        }
        /// <summary>
        /// Linear search by MAC; PhysicalAddress equality compares the address bytes.
        /// </summary>
        private static bool HasDevice(IEnumerable<DCDevice> devices, PhysicalAddress mac)
        {
            foreach (DCDevice d in devices)
            {
                if (d.macAddress.Equals(mac))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The OS found the DHCP server of the group this side joined, which is the group owner.
        /// </summary>
        internal void OnServerIpFound(IPAddress ip)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCHostVInterfaceImpl::OnServerIpFound:  {0} ", new object[] { ip });
            // The saved address is used by OnP2PNetworkStart when it adds the group owner device.
            this._networkDhcpServerIp = ip;
            // In P2P client mode the list holds only the group owner, so _ds[0] is that device.
            if (this._p2pMode == DCMode.DC_P2P_Client && this._ds.Count > 0)
            {
                ((DCDeviceImpl)this._ds[0]).ipAddress = ip;
            }
        }
        /// <summary>
        /// Fills deviceTypeCategory with discovery category names and DNS-SD service types, each
        /// mapped to a device type; the empty key maps to unknown.
        /// </summary>
        static DCHostVInterfaceImpl()
        {
            DCHostVInterfaceImpl.deviceTypeCategory = new Dictionary<string, DCDeviceType>();
            DCHostVInterfaceImpl.deviceTypeCategory["Computers"] = DCDeviceType.DC_Notebook;
            DCHostVInterfaceImpl.deviceTypeCategory["_touch-remote._tcp"] = DCDeviceType.DC_IPod;
            DCHostVInterfaceImpl.deviceTypeCategory["_touch_able._tcp"] = DCDeviceType.DC_MediaDevice;
            DCHostVInterfaceImpl.deviceTypeCategory["_afpovertcp._tcp"] = DCDeviceType.DC_Notebook;
            DCHostVInterfaceImpl.deviceTypeCategory[""] = DCDeviceType.DC_DeviceUnknown;
            DCHostVInterfaceImpl.deviceTypeCategory["MediaDevices"] = DCDeviceType.DC_MediaDevice;
        }
        /// <summary>
        /// Host services are released only through an explicit Dispose; the false path does
        /// nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseHostServices();
            }
        }

        /// <summary>
        /// Runs ReleaseHostServices; since each released field is nulled, a second call skips those
        /// steps.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Id of the bound interface; it is also the ICS interface id, the PritebexDevice key and
        /// the lock object in UnModifyWindowsWPS.
        /// </summary>
        private string myId;
        private string myHostName;
        /// <summary>
        /// MAC of the bound interface, returned as text by GetVirtualMacAddress.
        /// </summary>
        private PhysicalAddress pa;
        /// <summary>
        /// The bound NetworkInterface; the DHCP server uses its name and description, and the
        /// address-change handler matches on its Id.
        /// </summary>
        private NetworkInterface ni;
        private PritebexDevice wcnAdapter;
        private DCFunctionDiscovery.WPSPinType wpsSessionType;
        private bool winWPSModified;
        /// <summary>
        /// Native buffer of saved Windows WPS IEs; it is freed and nulled after a successful
        /// restore or on release.
        /// </summary>
        private unsafe byte* pSavedWindowsIEs;
        private DCFunctionDiscovery fd;
        /// <summary>
        /// DHCP and ICS server; null when creation failed or after release.
        /// </summary>
        private DcDhcpServer sDHCP;
        private DCHttpServerHelper sHTTP;
        private string hostXmlProfile;
        private DCHostProfile _p2pProfile;
        /// <summary>
        /// Mode that the lists, properties and services branch on; set through p2pMode so that
        /// changes are announced.
        /// </summary>
        private DCMode _p2pMode;
        private bool _persistence;
        private WlanAdapter m_pAdapter;
        private DCP2PVInterface _p2pIntf;
        /// <summary>
        /// Live neighbor list, changed by UpdateNeighbors, OnP2PNetworkStart and OnP2PNetworkStop.
        /// </summary>
        private ObservableCollection<DCDevice> _ds;

        private ReadOnlyObservableCollection<DCDevice> _devices;

        /// <summary>
        /// Every device whose details were filled in during the current network; saved on stop when
        /// persisted.
        /// </summary>
        private List<DCDevice> _deviceHistory;

        private _IDcDhcpEvents_OnDhcpClientInfoEventHandler myDhcpClientEventHanlder;

        private _IDcDhcpEvents_OnDhcpMessageEventHandler myDhcpMessageHandler;

        private _IDcDhcpEvents_OnIcsMessageEventHandler myIcsMessageHandler;

        private NetworkAddressChangedEventHandler myOSNetworkAddressChangedHandler;
        /// <summary>
        /// The group owner's DHCP server address, as last reported to OnServerIpFound.
        /// </summary>
        private IPAddress _networkDhcpServerIp;
        private IPAddress _myIp;
        /// <summary>
        /// Maps category or service type text to a device type; filled by the static constructor.
        /// </summary>
        public static Dictionary<string, DCDeviceType> deviceTypeCategory;
    }
}
