/*
 * Wraps one Native Wi-Fi interface. A constructor gets a client handle and binds to the first
 * interface that matches a description or GUID, and every later call passes that handle and the
 * stored interface GUID to the WLAN API. Results that arrive in API-allocated memory are copied
 * into buffers the object owns (connection, radio states, radio types, hosted-network status), and
 * the API memory is freed at once. Those buffers therefore hold only the latest query, and most
 * getters query again before reading. Profiles travel as WLAN profile XML, which WlanXmlProfile
 * writes from a DCProfile and parses back, and scan results join the available-network and BSS
 * lists by SSID.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml.Linq;
using Pritebex.DCWlan;

// the WlanAdapter is in charge of the WLAN network access through the Native Wi-Fi API,
// including profiles management. Methods return 0 or the WLAN error code.
unsafe partial class WlanAdapter
{
    /// <summary>
    /// All three constructors end in Open, so the object exists even when no interface was found;
    /// m_dwWlanError then holds the error.
    /// </summary>
    public WlanAdapter()
    {
        Open(null, Guid.Empty);
    }

    public WlanAdapter(string name)
    {
        Open(name, Guid.Empty);
    }

    public WlanAdapter(Guid id)
    {
        Open(null, id);
    }

    // Opens the client, takes the first interface with that description or GUID (with neither,
    // the first) and allocates the native buffers as the copy constructor does. The error,
    // ERROR_NOT_FOUND when nothing matches, stays in m_dwWlanError.
    void Open(string name, Guid id)
    {
        // The owned buffers are allocated before any API call, so they exist even when enumeration
        // fails.
        m_connection = (_WLAN_CONNECTION_ATTRIBUTES*)NativeRuntime.@new(604);
        m_radios = (_WLAN_RADIO_STATE*)NativeRuntime.@new(772);
        m_radioTypes = (_DOT11_PHY_TYPE*)NativeRuntime.@new(40);
        m_apConnection = (_WLAN_HOSTED_NETWORK_STATUS*)NativeRuntime.@new(52);
        m_state = _WLAN_INTERFACE_STATE.wlan_interface_state_not_ready;
        m_hWlanClient = NativeWifi.GetWlanHandle();

        _WLAN_INTERFACE_INFO[] list;
        m_dwWlanError = Wlanapi.WlanEnumInterfaces(m_hWlanClient, null, out list);
        if (m_dwWlanError != 0)
            return;
        // Preset to not-found so that a list with no match leaves that error; a match resets it to
        // 0.
        m_dwWlanError = Wlanapi.ERROR_NOT_FOUND;
        foreach (_WLAN_INTERFACE_INFO i in list)
        {
            // A description match or a GUID match is enough, and the loop stops at the first hit,
            // so among duplicate descriptions the earliest interface is used.
            if ((name == null && id == Guid.Empty) || i.strInterfaceDescription == name || i.InterfaceGuid == id)
            {
                m_intfGuid = i.InterfaceGuid;
                m_deviceId = i.InterfaceGuid;
                m_intfDesc = i.strInterfaceDescription;
                m_state = i.isState;
                m_dwWlanError = 0;
                // Runs only when an interface was chosen, after its GUID and description are
                // stored.
                GetAdapterMAC();
                break;
            }
        }
    }

    // Reads one opcode into a buffer the API allocates; the caller frees it.
    uint Query(_WLAN_INTF_OPCODE op, out void* data)
    {
        uint size;
        // Copied to a local because the API takes the GUID by ref, and the field must not be
        // passed that way.
        Guid g = m_intfGuid;
        return Wlanapi.WlanQueryInterface(m_hWlanClient, ref g, op, null, out size, out data, null);
    }

    uint QueryDword(_WLAN_INTF_OPCODE op, out uint value)
    {
        void* data;
        // Failure leaves value at 0, so a caller that ignores the error code reads 0.
        value = 0;
        uint err = Query(op, out data);
        if (err == 0)
        {
            // Only the first four bytes of the returned block are read.
            value = *(uint*)data;
            Wlanapi.WlanFreeMemory(data);
        }
        return err;
    }

    uint SetDword(_WLAN_INTF_OPCODE op, uint value)
    {
        Guid g = m_intfGuid;
        // Passes the address of the by-value parameter with a size of 4, so exactly one uint is
        // sent.
        return Wlanapi.WlanSetInterface(m_hWlanClient, ref g, op, 4, &value, null);
    }

    // Copies the current connection into m_connection; fails when not connected.
    uint QueryConnection()
    {
        void* data;
        uint err = Query(_WLAN_INTF_OPCODE.wlan_intf_opcode_current_connection, out data);
        if (err == 0)
        {
            *m_connection = *(_WLAN_CONNECTION_ATTRIBUTES*)data;
            Wlanapi.WlanFreeMemory(data);
        }
        return err;
    }

    public virtual uint GetState()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetState: ");
        uint state;
        uint err = QueryDword(_WLAN_INTF_OPCODE.wlan_intf_opcode_interface_state, out state);
        // m_state changes only on success and otherwise keeps the value from Open or from the last
        // good call.
        if (err == 0)
            m_state = (_WLAN_INTERFACE_STATE)state;
        return err;
    }

    public virtual string GetCurrentSsid()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetCurrentSsid: ");
        if (QueryConnection() != 0)
            return "";
        // Only uSSIDLength bytes are copied and decoded as UTF-8; the rest of the fixed buffer is
        // ignored, and a failed query gives "" rather than null.
        byte[] ssid = new byte[m_connection->uSSIDLength];
        Marshal.Copy((IntPtr)m_connection->ucSSID, ssid, 0, ssid.Length);
        return System.Text.Encoding.UTF8.GetString(ssid);
    }

    public virtual byte[] GetCurrentBssid()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetCurrentBssid: ");
        if (QueryConnection() != 0)
            return null;
        byte[] bssid = new byte[6];
        Marshal.Copy((IntPtr)m_connection->dot11Bssid, bssid, 0, 6);
        return bssid;
    }

    // The channel of the BSS the interface is associated with.
    public virtual uint GetCurrentChannel()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetCurrentChannel: ");
        byte[] bssid = GetCurrentBssid();
        _WLAN_BSS_ENTRY[] list;
        Guid g = m_intfGuid;
        // The BSS list is read only when there is a current BSSID, and any failure gives channel
        // 0.
        if (bssid == null || Wlanapi.WlanGetNetworkBssList(m_hWlanClient, ref g, null, 0, false, null, out list) != 0)
            return 0;
        foreach (_WLAN_BSS_ENTRY e in list)
        {
            // Wrapping both in PhysicalAddress compares the six bytes by content, not by array
            // reference.
            if (new PhysicalAddress(e.dot11Bssid).Equals(new PhysicalAddress(bssid)))
                return ConvertGHztoCh(e.ulChCenterFrequency / 1000, FromFrequencyToBand(e.ulChCenterFrequency, e.rates));
        }
        // A BSSID missing from the list gives 0, the same as a failure.
        return 0;
    }

    public virtual uint GetCurrentSignal()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetCurrentSignal: ");
        if (QueryConnection() != 0)
            return 0;
        return m_connection->wlanSignalQuality;
    }

    public virtual string GetCurrentProfileName()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetCurrentProfileName: ");
        if (QueryConnection() != 0)
            return null;
        // new string(char*) reads up to the first null character in the fixed profile-name field.
        return new string(m_connection->strProfileName);
    }

    public _DOT11_PHY_TYPE GetCurrentPhyType()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetCurrentPhyType: ");
        if (QueryConnection() != 0)
            return _DOT11_PHY_TYPE.dot11_phy_type_unknown;
        return m_connection->dot11PhyType;
    }

    #region profiles

    public virtual uint CreateNewProfile(DCProfile profile)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::CreateNewProfile:  {0} ", profile.profileName);
        // Overwrite is always requested, so an existing profile of the same name is replaced.
        return ImportProfile(WlanXmlProfile.ToXml(profile), true);
    }

    public virtual uint EditProfileUI(string name, HWND__* hWnd)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::EditProfileUI:  {0} ", name);
        uint reason;
        Guid g = m_intfGuid;
        // The reason code from the UI call is dropped, and only the return value reaches the
        // caller.
        return Wlanapi.WlanUIEditProfile(2, name, ref g, hWnd, 0, null, out reason);
    }

    public virtual uint DeleteProfile(String name)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::DeleteProfile:  {0} ", name);
        Guid g = m_intfGuid;
        return Wlanapi.WlanDeleteProfile(m_hWlanClient, ref g, name, null);
    }

    public virtual uint ConnectProfile(String name)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::ConnectProfile:  {0} ", name);
        Guid g = m_intfGuid;
        return Wlanapi.WlanConnect(m_hWlanClient, ref g, name, null);
    }

    public virtual uint RenameProfile(String oldname, String newname)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::RenameProfile:  {0}  {1} ", oldname, newname);
        Guid g = m_intfGuid;
        return Wlanapi.WlanRenameProfile(m_hWlanClient, ref g, oldname, newname, null);
    }

    public virtual uint SetProfilePosition(String profileName, uint pos)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::SetProfilePosition:  {0}  {1} ", profileName, pos);
        Guid g = m_intfGuid;
        return Wlanapi.WlanSetProfilePosition(m_hWlanClient, ref g, profileName, pos, null);
    }

    // The profile's WLAN XML, or null when there is no such profile.
    public virtual String ExportProfile(String name)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::ExportProfile:  {0} ", name);
        string xml;
        uint flags = 0, access;
        Guid g = m_intfGuid;
        // Unlike the methods that return uint, this one leaves its error in m_dwWlanError;
        // GetProfile reads it after a null result.
        m_dwWlanError = Wlanapi.WlanGetProfile(m_hWlanClient, ref g, name, null, out xml, ref flags, out access);
        return xml;
    }

    public virtual uint ImportProfile(String xmlProfile, bool overWrite)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::ImportProfile:  {0} ", overWrite);
        uint reason;
        Guid g = m_intfGuid;
        // Only the return code goes back to the caller; the reason code is dropped.
        return Wlanapi.WlanSetProfile(m_hWlanClient, ref g, 0, xmlProfile, null, overWrite, null, out reason);
    }

    public virtual DCProfile GetProfile(String profileName)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetProfile:  {0} ", profileName);
        string xml = ExportProfile(profileName);
        // A missing profile becomes a DCException carrying the error that ExportProfile stored.
        if (xml == null)
            throw new DCException(new StringWlanError(m_dwWlanError));
        return new WlanXmlProfile(xml);
    }

    public virtual String[] GetProfiles()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetProfiles: ");
        string[] names;
        Guid g = m_intfGuid;
        // The error goes to m_dwWlanError, and the caller gets only the names array.
        m_dwWlanError = Wlanapi.WlanGetProfileList(m_hWlanClient, ref g, null, out names);
        return names;
    }

    #endregion

    public virtual uint DisconnectNetwork()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::DisconnectNetwork: ");
        Guid g = m_intfGuid;
        return Wlanapi.WlanDisconnect(m_hWlanClient, ref g, null);
    }

    public virtual uint Scan()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::Scan: ");
        Guid g = m_intfGuid;
        // WlanScan returns before the scan completes, so lists read right after it may still show
        // earlier results.
        return Wlanapi.WlanScan(m_hWlanClient, ref g, null, null, null);
    }

    // One network per visible SSID.
    public virtual DCNetwork[] GetNetworkList()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetNetworkList: ");
        _WLAN_AVAILABLE_NETWORK[] list;
        _WLAN_BSS_ENTRY[] bss;
        Guid g = m_intfGuid;
        // Both lists must be read. A failure of either gives null, and m_dwWlanError keeps only
        // the available-list result.
        m_dwWlanError = Wlanapi.WlanGetAvailableNetworkList(m_hWlanClient, ref g, 0, null, out list);
        if (m_dwWlanError != 0 || Wlanapi.WlanGetNetworkBssList(m_hWlanClient, ref g, null, 0, false, null, out bss) != 0)
            return null;
        DCNetwork[] networks = new DCNetwork[list.Length];
        for (int i = 0; i < list.Length; i++)
        {
            // The first of the SSID's strongest BSSs stands for the network.
            int best = -1;
            for (int j = 0; j < bss.Length; j++)
            {
                // Strict > keeps the earlier BSS on a tie: matching entries at j = 0, 2, 5 with
                // qualities 60, 80, 80 give best = 2.
                if (bss[j].dot11Ssid == list[i].dot11Ssid && (best < 0 || bss[j].uLinkQuality > bss[best].uLinkQuality))
                    best = j;
            }
            // The whole available list goes along, so ToNetwork can look up auth and cipher by
            // SSID.
            networks[i] = ToNetwork(bss[best], list);
        }
        return networks;
    }

    // One network per BSS seen by the last scan.
    public DCNetwork[] GetBSSScanList()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetBSSScanList: ");
        _WLAN_AVAILABLE_NETWORK[] list;
        _WLAN_BSS_ENTRY[] bss;
        Guid g = m_intfGuid;
        // Reads the lists in the opposite order to GetNetworkList. There is one entry per BSS, so
        // an SSID with several access points appears several times.
        m_dwWlanError = Wlanapi.WlanGetNetworkBssList(m_hWlanClient, ref g, null, 0, false, null, out bss);
        if (m_dwWlanError != 0 || Wlanapi.WlanGetAvailableNetworkList(m_hWlanClient, ref g, 0, null, out list) != 0)
            return null;
        DCNetwork[] networks = new DCNetwork[bss.Length];
        for (int i = 0; i < bss.Length; i++)
            networks[i] = ToNetwork(bss[i], list);
        return networks;
    }

    static DCNetwork ToNetwork(_WLAN_BSS_ENTRY b, _WLAN_AVAILABLE_NETWORK[] list)
    {
        DCNetworkImpl n = new DCNetworkImpl();
        // When no available network has this SSID, a stays default. Its null auth and cipher
        // strings then match the empty first entry of each table and map to enum value 0.
        _WLAN_AVAILABLE_NETWORK a = default(_WLAN_AVAILABLE_NETWORK);
        foreach (_WLAN_AVAILABLE_NETWORK x in list)
        {
            // The first entry with the same SSID wins, so all BSSs of one SSID get the same auth
            // and cipher.
            if (x.dot11Ssid == b.dot11Ssid)
            {
                a = x;
                break;
            }
        }
        n._ssid = new DCSsid(b.dot11Ssid);
        n._bssid = b.dot11Bssid;
        n._signal = new DCSignal(b.uLinkQuality);
        n._rates_mbps = b.rates;
        n._band = FromFrequencyToBand(b.ulChCenterFrequency, b.rates);
        n._channel = ConvertGHztoCh(b.ulChCenterFrequency / 1000, n._band);
        n._securityEnabled = b.privacy;
        n._authentication = WlanXmlProfile.Auth(a.dot11DefaultAuthAlgorithm);
        n._encryption = WlanXmlProfile.Cipher(a.dot11DefaultCipherAlgorithm);
        // Depends on enum order: DC_Auth_WPA and every later value count as WPA.
        n._wpa = n._authentication >= DCAuthMethod.DC_Auth_WPA;
        n._dot11n = n._band == DCWirelessBand.DC_DOT11N;
        n._type = DCNetworkType.DC_Infrastructure;
        return n;
    }

    #region radios and power

    public uint GetRadioStates()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetRadioStates: ");
        void* data;
        uint err = Query(_WLAN_INTF_OPCODE.wlan_intf_opcode_radio_state, out data);
        if (err == 0)
        {
            *m_radios = *(_WLAN_RADIO_STATE*)data;
            Wlanapi.WlanFreeMemory(data);
        }
        return err;
    }

    // Keeps at most the ten PHY types m_radioTypes holds.
    public uint GetRadioTypes()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetRadioTypes: ");
        void* data;
        uint size;
        Guid g = m_intfGuid;
        uint err = Wlanapi.WlanQueryInterface(m_hWlanClient, ref g, _WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_phy_types, null, out size, out data, null);
        if (err == 0)
        {
            for (uint i = 0; i < 10; i++)
                m_radioTypes[i] = i < size / 4 ? ((_DOT11_PHY_TYPE*)data)[i] : _DOT11_PHY_TYPE.dot11_phy_type_unknown;
            Wlanapi.WlanFreeMemory(data);
        }
        return err;
    }

    public _DOT11_PHY_TYPE GetRadioPhyType(uint i)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetRadioPhyType:  {0} ", i);
        // Reads the cache from the last GetRadioTypes, and an index of 10 or more gives unknown.
        return i < 10 ? m_radioTypes[i] : _DOT11_PHY_TYPE.dot11_phy_type_unknown;
    }

    public _DOT11_RADIO_STATE GetSoftwareRadio(uint i)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetSoftwareRadio:  {0} ", i);
        // Uses the states from the last GetRadioStates, so that must run first; an index past the
        // reported phy count gives unknown.
        if (i >= m_radios->dwNumberOfPhys)
            return _DOT11_RADIO_STATE.dot11_radio_state_unknown;
        // Each phy holds three values (index, software state, hardware state), the order
        // EnableSoftRadio writes, so phy 1's software state is at 1 * 3 + 1 = 4.
        return (_DOT11_RADIO_STATE)m_radios->PhyRadioState[i * 3 + 1];
    }

    public _DOT11_RADIO_STATE GetHardwareRadio()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHardwareRadio: ");
        // Refreshes the states and reads the hardware slot of phy 0 only; a failed query or zero
        // phys gives unknown.
        if (GetRadioStates() != 0 || m_radios->dwNumberOfPhys == 0)
            return _DOT11_RADIO_STATE.dot11_radio_state_unknown;
        return (_DOT11_RADIO_STATE)m_radios->PhyRadioState[2];
    }

    public uint EnableSoftRadio(uint n, bool on)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::EnableSoftRadio:  {0}  {1} ", n, on);
        // Three uints, 12 bytes: the phy index, the requested software state and a zero third
        // value.
        uint* state = stackalloc uint[3];
        state[0] = n;
        state[1] = (uint)(on ? _DOT11_RADIO_STATE.dot11_radio_state_on : _DOT11_RADIO_STATE.dot11_radio_state_off);
        state[2] = 0;
        Guid g = m_intfGuid;
        return Wlanapi.WlanSetInterface(m_hWlanClient, ref g, _WLAN_INTF_OPCODE.wlan_intf_opcode_radio_state, 12, state, null);
    }

    public _WLAN_POWER_SETTING GetPowerSetting()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetPowerSetting: ");
        uint value;
        if (QueryDword(_WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_power_setting, out value) != 0)
            return _WLAN_POWER_SETTING.wlan_power_setting_invalid;
        return (_WLAN_POWER_SETTING)value;
    }

    public uint SetPowerSetting(_WLAN_POWER_SETTING setting)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::SetPowerSetting:  {0} ", setting);
        return SetDword(_WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_power_setting, (uint)setting);
    }

    public bool IsACMControlOn()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::IsACMControlOn: ");
        uint value;
        // False both when automatic configuration is off and when the query fails.
        return QueryDword(_WLAN_INTF_OPCODE.wlan_intf_opcode_autoconf_enabled, out value) == 0 && value != 0;
    }

    public uint EnableACMControl(bool enable)
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::EnableACMControl:  {0} ", enable);
        return SetDword(_WLAN_INTF_OPCODE.wlan_intf_opcode_autoconf_enabled, enable ? 1u : 0u);
    }

    // Whether the adapter has the IHV extension that runs Wi-Fi Direct.
    public bool IsIHVExtensionPresent()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::IsIHVExtensionPresent: ");
        uint value;
        // Like IsACMControlOn, a failed query reads as false.
        return QueryDword(_WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_start, out value) == 0 && value != 0;
    }

    #endregion

    #region hosted network

    // Fills m_apConnection and m_devices from the hosted network's status.
    public uint GetHostedNetworkState()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHostedNetworkState: ");
        _WLAN_HOSTED_NETWORK_STATUS* status;
        uint err = Wlanapi.WlanHostedNetworkQueryStatus(m_hWlanClient, out status, null);
        if (err == 0)
        {
            *m_apConnection = *status;
            // m_devices is replaced on every call, and its length is the peer count of this
            // status.
            m_devices = new WlanSta[status->dwNumberOfPeers];
            for (int i = 0; i < m_devices.Length; i++)
            {
                // Each peer state takes 12 bytes: its MAC, two bytes of padding and its auth state.
                byte[] mac = new byte[6];
                // Peer i's MAC starts at byte offset i * 12, so peer 2's starts at 24.
                Marshal.Copy((IntPtr)(status->PeerMacAddress + i * 12), mac, 0, 6);
                m_devices[i] = new WlanSta(mac);
            }
            // Freed only after the status and every MAC have been copied out.
            Wlanapi.WlanFreeMemory(status);
        }
        return err;
    }

    public string GetHostedNetworkSSID()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHostedNetworkSSID: ");
        uint size, peers;
        string ssid;
        // The error stays in m_dwWlanError, and the caller gets only the SSID string.
        m_dwWlanError = Wlanapi.WlanHostedNetworkQueryProperty(m_hWlanClient, 0, out size, out ssid, out peers, null);
        return ssid;
    }

    // The hosted network's virtual adapter, also kept in m_intfNativeHostedGuid; null when the
    // system has none.
    public Guid? GetHostedNetworkInterfaceId()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHostedNetworkInterfaceId: ");
        // Null covers both a failed status query and a hosted network reported as unavailable.
        if (GetHostedNetworkState() != 0 || m_apConnection->HostedNetworkState == _WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_unavailable)
            return null;
        m_intfNativeHostedGuid = m_apConnection->IPDeviceID;
        return m_intfNativeHostedGuid;
    }

    public _DOT11_PHY_TYPE GetHostRadioType()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHostRadioType: ");
        if (GetHostedNetworkState() != 0)
            return _DOT11_PHY_TYPE.dot11_phy_type_unknown;
        return m_apConnection->dot11PhyType;
    }

    public uint GetHostChannel()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHostChannel: ");
        if (GetHostedNetworkState() != 0)
            return 0;
        // The band here comes from the PHY type, and the frequency is passed exactly as the status
        // reports it.
        return ConvertGHztoCh(m_apConnection->ulChannelFrequency, ConvertPhyTypeToBand(m_apConnection->dot11PhyType));
    }

    #endregion
}

/// <summary>
/// A DCProfile read back from WLAN profile XML, and the XML written for one.
/// </summary>
[Serializable]
class WlanXmlProfile : DCProfile
{
    /// <summary>
    /// An array position is the enum value: Auth and Cipher cast the index to DCAuthMethod or
    /// DCEncryptionMethod, and ToXml indexes back with the enum, so both tables must follow the
    /// enum order.
    /// </summary>
    static readonly string[] auths = { "", "open", "shared", "WPA", "WPAPSK", "WPA2", "WPA2PSK" };
    static readonly string[] ciphers = { "", "none", "WEP", "TKIP", "AES" };

    public static DCAuthMethod Auth(string s)
    {
        int i = IndexOf(auths, s);
        // Null input matches the empty entry and gives value 0; DC_Auth_Unknown comes only for
        // text found in neither table.
        return i < 0 ? DCAuthMethod.DC_Auth_Unknown : (DCAuthMethod)i;
    }

    public static DCEncryptionMethod Cipher(string s)
    {
        int i = IndexOf(ciphers, s);
        return i < 0 ? DCEncryptionMethod.DC_Encrypt_Unknown : (DCEncryptionMethod)i;
    }

    // The index of s in names, whatever its case, or -1.
    static int IndexOf(string[] names, string s)
    {
        for (int i = 0; i < names.Length; i++)
        {
            // The comparison ignores case, so "wpa2psk" and "WPA2PSK" give the same index.
            if (names[i].Equals(s ?? "", StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    // The first element of that name, under an element named parent when one is given; null when
    // there is none.
    static XElement Find(XDocument x, string name, string parent)
    {
        foreach (XElement d in x.Descendants())
        {
            // Matches by local name, ignoring the profile namespace, and in document order. With
            // parent "SSID", "name" skips the profile's own name under WLANProfile.
            if (d.Name.LocalName == name && (parent == null || d.Parent.Name.LocalName == parent))
                return d;
        }
        return null;
    }

    static string Value(XDocument x, string name)
    {
        XElement e = Find(x, name, null);
        return e == null ? null : e.Value;
    }

    // A PSK profile carries its passphrase; a WEP one its key by index, in hex; an open one none.
    public static string ToXml(DCProfile p)
    {
        string key = "";
        // The passphrase branch tests the authentication and the WEP branch tests the encryption,
        // so a PSK auth takes the passphrase whatever the cipher.
        if (p.authentication == DCAuthMethod.DC_Auth_WPAPSK || p.authentication == DCAuthMethod.DC_Auth_WPA2PSK)
            key = "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>" + SecurityElement.Escape(p.wpapsk) + "</keyMaterial></sharedKey>";
        else if (p.encryption == DCEncryptionMethod.DC_Encrypt_WEP)
            key = "<sharedKey><keyType>networkKey</keyType><protected>false</protected><keyMaterial>" + BitConverter.ToString(p.keys[0].key, 0, (int)p.keys[0].len).Replace("-", "") + "</keyMaterial></sharedKey>";
        // Every text value passes through SecurityElement.Escape, so markup characters in names or
        // the passphrase stay text. enableBroadcast is written inverted as nonBroadcast, and enum
        // values below 1 are written as table index 1.
        return String.Format("<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">" +
            "<name>{0}</name><SSIDConfig><SSID><name>{1}</name></SSID><nonBroadcast>{2}</nonBroadcast></SSIDConfig>" +
            "<connectionType>{3}</connectionType><connectionMode>{4}</connectionMode><MSM><security><authEncryption>" +
            "<authentication>{5}</authentication><encryption>{6}</encryption><useOneX>false</useOneX></authEncryption>{7}" +
            "</security></MSM></WLANProfile>",
            SecurityElement.Escape(p.profileName), SecurityElement.Escape(p.ssid), p.enableBroadcast ? "false" : "true",
            p.networkType == DCNetworkType.DC_Adhoc ? "IBSS" : "ESS", p.autoConnect ? "auto" : "manual",
            auths[Math.Max(1, (int)p.authentication)], ciphers[Math.Max(1, (int)p.encryption)], key);
    }

    public WlanXmlProfile(string xml)
    {
        // XDocument.Parse throws for text that is not well-formed XML.
        XDocument x = XDocument.Parse(xml);
        name = Find(x, "name", "WLANProfile").Value;
        _ssid = new DCSsid(Find(x, "name", "SSID").Value);
        // Value gives null for a missing element, so a profile without nonBroadcast counts as
        // broadcast, one without connectionType as infrastructure, and one without connectionMode
        // as automatic.
        bBroadcast = Value(x, "nonBroadcast") != "true";
        networkType = Value(x, "connectionType") == "IBSS" ? DCNetworkType.DC_Adhoc : DCNetworkType.DC_Infrastructure;
        autoConnect = Value(x, "connectionMode") != "manual";
        _authentication = Auth(Value(x, "authentication"));
        _encryption = Cipher(Value(x, "encryption"));
        _psk = "";
        // The key type alone decides how keyMaterial is read; any other type leaves _psk empty and
        // the keys untouched.
        if (Value(x, "keyType") == "passPhrase")
            _psk = Value(x, "keyMaterial");
        else if (Value(x, "keyType") == "networkKey")
        {
            string hex = Value(x, "keyMaterial");
            // Two hex digits per byte, so "0A0B0C0D0E" gives five bytes.
            keyEncryptions[0].key = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length / 2; i++)
                keyEncryptions[0].key[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            // len is set only for 10 or 26 digits (5 or 13 bytes); other lengths fill the key
            // bytes but leave len as it was.
            if (hex.Length == 10 || hex.Length == 26)
                keyEncryptions[0].len = (uint)hex.Length / 2;
        }
    }
}
