// Stand-in for the Windows Native Wi-Fi API (wlanapi.dll) and its structures, over the air that
// Air.cs reads: the interfaces are the air's adapters, the networks its networks. Profiles, radio,
// power and connection state are kept per interface for the life of the process, as the WLAN
// service keeps them. Structures that the project allocates by size keep their Windows layout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Native
{
    public enum _WLAN_INTERFACE_STATE
    {
        wlan_interface_state_not_ready = 0,
        wlan_interface_state_connected = 1,
        wlan_interface_state_ad_hoc_network_formed = 2,
        wlan_interface_state_disconnecting = 3,
        wlan_interface_state_disconnected = 4,
        wlan_interface_state_associating = 5,
        wlan_interface_state_discovering = 6,
        wlan_interface_state_authenticating = 7
    }

    public enum _DOT11_PHY_TYPE
    {
        dot11_phy_type_unknown = 0,
        dot11_phy_type_fhss = 1,
        dot11_phy_type_dsss = 2,
        dot11_phy_type_irbaseband = 3,
        dot11_phy_type_ofdm = 4,
        dot11_phy_type_hrdsss = 5,
        dot11_phy_type_erp = 6,
        dot11_phy_type_ht = 7
    }

    public enum _DOT11_RADIO_STATE { dot11_radio_state_unknown = 0, dot11_radio_state_on = 1, dot11_radio_state_off = 2 }

    public enum _WLAN_POWER_SETTING
    {
        wlan_power_setting_no_saving = 0,
        wlan_power_setting_low_saving = 1,
        wlan_power_setting_medium_saving = 2,
        wlan_power_setting_maximum_saving = 3,
        wlan_power_setting_invalid = 4
    }

    public enum _WLAN_HOSTED_NETWORK_STATE { wlan_hosted_network_unavailable = 0, wlan_hosted_network_idle = 1, wlan_hosted_network_active = 2 }

    public enum _WLAN_INTF_OPCODE
    {
        wlan_intf_opcode_autoconf_enabled = 1,
        wlan_intf_opcode_radio_state = 4,
        wlan_intf_opcode_interface_state = 6,
        wlan_intf_opcode_current_connection = 7,
        // Vendor range: the PHY types and power setting of the interface, and whether the IHV
        // extension (Wi-Fi Direct) is present.
        wlan_intf_opcode_ihv_start = 0x30000000,
        wlan_intf_opcode_ihv_phy_types = 0x30000001,
        wlan_intf_opcode_ihv_power_setting = 0x30000002
    }

    public struct HWND__
    {
        public int unused;
    }

    // 604 bytes, as in wlanapi.h.
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct _WLAN_CONNECTION_ATTRIBUTES
    {
        public _WLAN_INTERFACE_STATE isState;
        public uint wlanConnectionMode;
        public fixed char strProfileName[256];
        public uint uSSIDLength;
        public fixed byte ucSSID[32];
        public uint dot11BssType;
        public fixed byte dot11Bssid[6];
        public ushort padding;
        public _DOT11_PHY_TYPE dot11PhyType;
        public uint uDot11PhyIndex;
        public uint wlanSignalQuality;
        public uint ulRxRate;
        public uint ulTxRate;
        public int bSecurityEnabled;
        public int bOneXEnabled;
        public uint dot11AuthAlgorithm;
        public uint dot11CipherAlgorithm;
    }

    // 772 bytes: 64 WLAN_PHY_RADIO_STATE of (dwPhyIndex, software, hardware).
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct _WLAN_RADIO_STATE
    {
        public uint dwNumberOfPhys;
        public fixed uint PhyRadioState[64 * 3];
    }

    // 52 bytes, with room for one peer as in wlanapi.h.
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct _WLAN_HOSTED_NETWORK_STATUS
    {
        public _WLAN_HOSTED_NETWORK_STATE HostedNetworkState;
        public Guid IPDeviceID;
        public fixed byte wlanHostedNetworkBSSID[6];
        public ushort padding;
        public _DOT11_PHY_TYPE dot11PhyType;
        public uint ulChannelFrequency;
        public uint dwNumberOfPeers;
        public fixed byte PeerMacAddress[6];
        public ushort padding2;
        public uint PeerAuthState;
    }

    public struct _WLAN_INTERFACE_INFO
    {
        public Guid InterfaceGuid;
        public string strInterfaceDescription;
        public _WLAN_INTERFACE_STATE isState;
    }

    public struct _WLAN_BSS_ENTRY
    {
        public string dot11Ssid;
        public byte[] dot11Bssid;
        public uint uLinkQuality;
        public uint ulChCenterFrequency; // kHz
        public double[] rates; // Mbps
        public bool privacy;
    }

    public struct _WLAN_AVAILABLE_NETWORK
    {
        public string dot11Ssid;
        public string dot11DefaultAuthAlgorithm;
        public string dot11DefaultCipherAlgorithm;
    }

    public struct _WLAN_NOTIFICATION_DATA
    {
        public uint NotificationCode;
        public Guid InterfaceGuid;
        public string strProfileName;
        public uint reasonCode;
    }

    static unsafe class Wlanapi
    {
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_INVALID_HANDLE = 6;
        public const uint ERROR_INVALID_PARAMETER = 87;
        public const uint ERROR_ALREADY_EXISTS = 183;
        public const uint ERROR_BAD_PROFILE = 1206;
        public const uint ERROR_NOT_FOUND = 1168;
        public const uint ERROR_INVALID_STATE = 5023;

        public const uint WLAN_NOTIFICATION_SOURCE_ACM = 0x08;
        public const uint wlan_notification_acm_scan_fail = 8;
        public const uint wlan_notification_acm_connection_start = 9;
        public const uint wlan_notification_acm_connection_complete = 10;
        public const uint wlan_notification_acm_connection_attempt_fail = 11;
        public const uint wlan_notification_acm_interface_arrival = 13;
        public const uint wlan_notification_acm_interface_removal = 14;

        // The reason codes of a connection to a network that is not in sight and of one whose
        // security settings or key do not match.
        public const uint WLAN_REASON_CODE_NETWORK_NOT_AVAILABLE = 0x2800B;
        public const uint WLAN_REASON_CODE_KEY_MISMATCH = 0x2800D;

        class Interface
        {
            public _WLAN_INTERFACE_STATE state = _WLAN_INTERFACE_STATE.wlan_interface_state_disconnected;
            public AirNetwork network;
            public string profileName;
            public List<string> profiles = new List<string>();
            public bool softwareRadio;
            public _WLAN_POWER_SETTING power = _WLAN_POWER_SETTING.wlan_power_setting_no_saving;
            public bool autoconf = true;
        }

        static readonly object sync = new object();
        static Dictionary<Guid, Interface> interfaces = new Dictionary<Guid, Interface>();
        static Dictionary<IntPtr, NativeWlanEventHandler> clients = new Dictionary<IntPtr, NativeWlanEventHandler>();
        static long nextHandle = 0x1000;

        static Wlanapi()
        {
            Air.AdapterChanged += (g, arrived) => Notify(g, arrived ? wlan_notification_acm_interface_arrival : wlan_notification_acm_interface_removal, null, 0);
        }

        static Interface Find(void* h, Guid g, out AirAdapter a)
        {
            a = Air.Adapter(g);
            lock (sync)
            {
                if (!clients.ContainsKey((IntPtr)h) || a == null)
                    return null;
                Interface i;
                if (!interfaces.TryGetValue(g, out i))
                    interfaces[g] = i = new Interface { softwareRadio = a.softwareRadio };
                return i;
            }
        }

        /// <summary>
        /// Callbacks run synchronously on the caller's thread, with a zero context, and every
        /// registered client gets every code. Windows calls them on another thread with the context
        /// given at registration, and only for the sources registered.
        /// </summary>
        static void Notify(Guid g, uint code, string profile, uint reason)
        {
            _WLAN_NOTIFICATION_DATA data = new _WLAN_NOTIFICATION_DATA
            {
                NotificationCode = code,
                InterfaceGuid = g,
                strProfileName = profile,
                reasonCode = reason
            };
            NativeWlanEventHandler[] targets;
            lock (sync)
                targets = clients.Values.Where(c => c != null).ToArray();
            foreach (NativeWlanEventHandler c in targets)
                c(data, IntPtr.Zero);
        }

        public static uint WlanOpenHandle(uint dwClientVersion, void* pReserved, out uint pdwNegotiatedVersion, out void* phClientHandle)
        {
            Air.Refresh();
            pdwNegotiatedVersion = 2;
            lock (sync)
            {
                phClientHandle = (void*)nextHandle++;
                clients[(IntPtr)phClientHandle] = null;
            }
            return ERROR_SUCCESS;
        }

        public static uint WlanCloseHandle(void* hClientHandle, void* pReserved)
        {
            lock (sync)
                return clients.Remove((IntPtr)hClientHandle) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
        }

        public static uint WlanRegisterNotification(void* hClientHandle, uint dwNotifSource, bool bIgnoreDuplicate, NativeWlanEventHandler funcCallback, IntPtr pCallbackContext, void* pReserved, out uint pdwPrevNotifSource)
        {
            // Any nonzero dwNotifSource registers the callback for all notifications,
            // pdwPrevNotifSource always stays 0, and bIgnoreDuplicate and pCallbackContext are
            // ignored. Windows filters by source, returns the sources registered before and hands
            // the context back to the callback.
            pdwPrevNotifSource = 0;
            lock (sync)
            {
                if (!clients.ContainsKey((IntPtr)hClientHandle))
                    return ERROR_INVALID_HANDLE;
                clients[(IntPtr)hClientHandle] = dwNotifSource == 0 ? null : funcCallback;
            }
            return ERROR_SUCCESS;
        }

        public static uint WlanEnumInterfaces(void* hClientHandle, void* pReserved, out _WLAN_INTERFACE_INFO[] ppInterfaceList)
        {
            ppInterfaceList = null;
            Air.Refresh();
            lock (sync)
                if (!clients.ContainsKey((IntPtr)hClientHandle))
                    return ERROR_INVALID_HANDLE;
            ppInterfaceList = Air.Adapters.Select(a =>
            {
                AirAdapter x;
                Interface i = Find(hClientHandle, a.guid, out x);
                return new _WLAN_INTERFACE_INFO { InterfaceGuid = a.guid, strInterfaceDescription = a.description, isState = i.state };
            }).ToArray();
            return ERROR_SUCCESS;
        }

        static void* WlanAllocateMemory(uint dwMemorySize)
        {
            return NativeRuntime.@new(dwMemorySize);
        }

        public static void WlanFreeMemory(void* pMemory)
        {
            NativeRuntime.delete(pMemory);
        }

        public static uint WlanQueryInterface(void* hClientHandle, ref Guid pInterfaceGuid, _WLAN_INTF_OPCODE OpCode, void* pReserved, out uint pdwDataSize, out void* ppData, void* pWlanOpcodeValueType)
        {
            pdwDataSize = 0;
            ppData = null;
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            switch (OpCode)
            {
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_interface_state:
                    return Dword(out pdwDataSize, out ppData, (uint)i.state);
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_autoconf_enabled:
                    return Dword(out pdwDataSize, out ppData, i.autoconf ? 1u : 0u);
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_start:
                    return Dword(out pdwDataSize, out ppData, a.p2p ? 1u : 0u);
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_power_setting:
                    return Dword(out pdwDataSize, out ppData, (uint)i.power);
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_phy_types:
                    {
                        pdwDataSize = (uint)(4 * a.phyTypes.Length);
                        _DOT11_PHY_TYPE* p = (_DOT11_PHY_TYPE*)WlanAllocateMemory(pdwDataSize);
                        for (int k = 0; k < a.phyTypes.Length; k++)
                            p[k] = a.phyTypes[k];
                        ppData = p;
                        return ERROR_SUCCESS;
                    }
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_radio_state:
                    {
                        pdwDataSize = (uint)sizeof(_WLAN_RADIO_STATE);
                        _WLAN_RADIO_STATE* r = (_WLAN_RADIO_STATE*)WlanAllocateMemory(pdwDataSize);
                        r->dwNumberOfPhys = (uint)a.phyTypes.Length;
                        for (int k = 0; k < a.phyTypes.Length; k++)
                        {
                            r->PhyRadioState[k * 3] = (uint)k;
                            r->PhyRadioState[k * 3 + 1] = (uint)(i.softwareRadio ? _DOT11_RADIO_STATE.dot11_radio_state_on : _DOT11_RADIO_STATE.dot11_radio_state_off);
                            r->PhyRadioState[k * 3 + 2] = (uint)(a.hardwareRadio ? _DOT11_RADIO_STATE.dot11_radio_state_on : _DOT11_RADIO_STATE.dot11_radio_state_off);
                        }
                        ppData = r;
                        return ERROR_SUCCESS;
                    }
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_current_connection:
                    {
                        if (i.state != _WLAN_INTERFACE_STATE.wlan_interface_state_connected)
                            return ERROR_INVALID_STATE;
                        pdwDataSize = (uint)sizeof(_WLAN_CONNECTION_ATTRIBUTES);
                        _WLAN_CONNECTION_ATTRIBUTES* c = (_WLAN_CONNECTION_ATTRIBUTES*)WlanAllocateMemory(pdwDataSize);
                        c->isState = i.state;
                        for (int k = 0; k < i.profileName.Length && k < 255; k++)
                            c->strProfileName[k] = i.profileName[k];
                        byte[] ssid = System.Text.Encoding.UTF8.GetBytes(i.network.ssid);
                        c->uSSIDLength = (uint)Math.Min(32, ssid.Length);
                        for (int k = 0; k < c->uSSIDLength; k++)
                            c->ucSSID[k] = ssid[k];
                        c->dot11BssType = 1;
                        for (int k = 0; k < 6; k++)
                            c->dot11Bssid[k] = i.network.bssid[k];
                        double max = i.network.rates.DefaultIfEmpty(0).Max();
                        c->dot11PhyType = max > 54 ? _DOT11_PHY_TYPE.dot11_phy_type_ht
                            : i.network.frequency > 5000000 ? _DOT11_PHY_TYPE.dot11_phy_type_ofdm
                            : max > 11 ? _DOT11_PHY_TYPE.dot11_phy_type_erp : _DOT11_PHY_TYPE.dot11_phy_type_hrdsss;
                        c->wlanSignalQuality = i.network.quality;
                        c->ulRxRate = c->ulTxRate = (uint)(max * 1000);
                        c->bSecurityEnabled = i.network.auth == "open" ? 0 : 1;
                        ppData = c;
                        return ERROR_SUCCESS;
                    }
            }
            return ERROR_INVALID_PARAMETER;
        }

        static uint Dword(out uint size, out void* data, uint value)
        {
            size = 4;
            uint* p = (uint*)WlanAllocateMemory(4);
            *p = value;
            data = p;
            return ERROR_SUCCESS;
        }

        public static uint WlanSetInterface(void* hClientHandle, ref Guid pInterfaceGuid, _WLAN_INTF_OPCODE OpCode, uint dwDataSize, void* pData, void* pReserved)
        {
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null || pData == null)
                return ERROR_INVALID_PARAMETER;
            uint* v = (uint*)pData;
            switch (OpCode)
            {
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_autoconf_enabled:
                    i.autoconf = *v != 0;
                    return ERROR_SUCCESS;
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_ihv_power_setting:
                    if (*v >= (uint)_WLAN_POWER_SETTING.wlan_power_setting_invalid)
                        return ERROR_INVALID_PARAMETER;
                    i.power = (_WLAN_POWER_SETTING)(*v);
                    return ERROR_SUCCESS;
                case _WLAN_INTF_OPCODE.wlan_intf_opcode_radio_state:
                    // One WLAN_PHY_RADIO_STATE; as in Windows the software switch turns every PHY.
                    if (v[0] >= a.phyTypes.Length || v[1] == (uint)_DOT11_RADIO_STATE.dot11_radio_state_unknown)
                        return ERROR_INVALID_PARAMETER;
                    i.softwareRadio = v[1] == (uint)_DOT11_RADIO_STATE.dot11_radio_state_on;
                    // Turning the software radio off drops a connection without any notification,
                    // whereas Windows reports radio and connection changes by notification.
                    if (!i.softwareRadio && i.state == _WLAN_INTERFACE_STATE.wlan_interface_state_connected)
                        Disconnect(i);
                    return ERROR_SUCCESS;
            }
            return ERROR_INVALID_PARAMETER;
        }

        public static uint WlanScan(void* hClientHandle, ref Guid pInterfaceGuid, void* pDot11Ssid, void* pIeData, void* pReserved)
        {
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            // A scan that can run sends nothing, so this stub never delivers
            // wlan_notification_acm_scan_complete, unlike Windows. pDot11Ssid and pIeData are
            // ignored.
            if (!RadioOn(i, a))
                Notify(pInterfaceGuid, wlan_notification_acm_scan_fail, null, 0);
            return ERROR_SUCCESS;
        }

        static bool RadioOn(Interface i, AirAdapter a)
        {
            return i.softwareRadio && a.hardwareRadio;
        }

        public static uint WlanGetNetworkBssList(void* hClientHandle, ref Guid pInterfaceGuid, void* pDot11Ssid, uint dot11BssType, bool bSecurityEnabled, void* pReserved, out _WLAN_BSS_ENTRY[] ppWlanBssList)
        {
            ppWlanBssList = null;
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            // pDot11Ssid, dot11BssType and bSecurityEnabled are ignored, so every network in the
            // air is listed while the radio is on. Windows lists only the given SSID when one is
            // passed.
            ppWlanBssList = Air.Networks.Where(n => RadioOn(i, a)).Select(n => new _WLAN_BSS_ENTRY
            {
                dot11Ssid = n.ssid,
                dot11Bssid = (byte[])n.bssid.Clone(),
                uLinkQuality = n.quality,
                ulChCenterFrequency = n.frequency,
                rates = (double[])n.rates.Clone(),
                privacy = n.auth != "open" || n.cipher != "none"
            }).ToArray();
            return ERROR_SUCCESS;
        }

        public static uint WlanGetAvailableNetworkList(void* hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, void* pReserved, out _WLAN_AVAILABLE_NETWORK[] ppAvailableNetworkList)
        {
            ppAvailableNetworkList = null;
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            // dwFlags is ignored here.
            ppAvailableNetworkList = Air.Networks.Where(n => RadioOn(i, a)).GroupBy(n => n.ssid).Select(g => new _WLAN_AVAILABLE_NETWORK
            {
                dot11Ssid = g.Key,
                dot11DefaultAuthAlgorithm = g.First().auth,
                dot11DefaultCipherAlgorithm = g.First().cipher
            }).ToArray();
            return ERROR_SUCCESS;
        }

        // The first element of that name, under an element named parent when one is given.
        static string Value(XDocument x, string parent, string name = null)
        {
            IEnumerable<XElement> e = x.Descendants().Where(d => d.Name.LocalName == (name == null ? parent : name));
            if (name != null)
                e = e.Where(d => d.Parent.Name.LocalName == parent);
            return e.Select(d => d.Value).FirstOrDefault();
        }

        static string ProfileName(string xml)
        {
            try
            {
                XDocument x = XDocument.Parse(xml);
                if (x.Root.Name.LocalName != "WLANProfile" || Value(x, "SSID", "name") == null)
                    return null;
                return x.Root.Elements().First(e => e.Name.LocalName == "name").Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static uint WlanSetProfile(void* hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, string strProfileXml, string strAllUserProfileSecurity, bool bOverwrite, void* pReserved, out uint pdwReasonCode)
        {
            // dwFlags and strAllUserProfileSecurity are ignored, and pdwReasonCode stays 0 even
            // when the XML is rejected. Windows sets a reason code for a rejected profile.
            pdwReasonCode = 0;
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null || strProfileXml == null)
                return ERROR_INVALID_PARAMETER;
            string name = ProfileName(strProfileXml);
            if (name == null)
                return ERROR_BAD_PROFILE;
            lock (sync)
            {
                int k = i.profiles.FindIndex(p => ProfileName(p) == name);
                if (k >= 0 && !bOverwrite)
                    return ERROR_ALREADY_EXISTS;
                if (k >= 0)
                    i.profiles[k] = strProfileXml;
                else
                    i.profiles.Add(strProfileXml);
            }
            return ERROR_SUCCESS;
        }

        public static uint WlanGetProfile(void* hClientHandle, ref Guid pInterfaceGuid, string strProfileName, void* pReserved, out string pstrProfileXml, ref uint pdwFlags, out uint pdwGrantedAccess)
        {
            pstrProfileXml = null;
            pdwGrantedAccess = 0;
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            // The XML comes back exactly as stored, key material in plain text, whatever pdwFlags
            // asks, and pdwGrantedAccess stays 0. Windows protects the key unless plain text is
            // requested, and it reports the access granted.
            pstrProfileXml = i.profiles.FirstOrDefault(p => ProfileName(p) == strProfileName);
            return pstrProfileXml == null ? ERROR_NOT_FOUND : ERROR_SUCCESS;
        }

        public static uint WlanDeleteProfile(void* hClientHandle, ref Guid pInterfaceGuid, string strProfileName, void* pReserved)
        {
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            lock (sync)
                return i.profiles.RemoveAll(p => ProfileName(p) == strProfileName) > 0 ? ERROR_SUCCESS : ERROR_NOT_FOUND;
        }

        public static uint WlanRenameProfile(void* hClientHandle, ref Guid pInterfaceGuid, string strOldProfileName, string strNewProfileName, void* pReserved)
        {
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null || string.IsNullOrEmpty(strNewProfileName))
                return ERROR_INVALID_PARAMETER;
            lock (sync)
            {
                int k = i.profiles.FindIndex(p => ProfileName(p) == strOldProfileName);
                if (k < 0)
                    return ERROR_NOT_FOUND;
                if (i.profiles.Any(p => ProfileName(p) == strNewProfileName))
                    return ERROR_ALREADY_EXISTS;
                XDocument x = XDocument.Parse(i.profiles[k]);
                x.Root.Elements().First(e => e.Name.LocalName == "name").Value = strNewProfileName;
                i.profiles[k] = x.ToString();
            }
            return ERROR_SUCCESS;
        }

        public static uint WlanSetProfilePosition(void* hClientHandle, ref Guid pInterfaceGuid, string strProfileName, uint dwPosition, void* pReserved)
        {
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            lock (sync)
            {
                int k = i.profiles.FindIndex(p => ProfileName(p) == strProfileName);
                if (k < 0)
                    return ERROR_NOT_FOUND;
                if (dwPosition >= i.profiles.Count)
                    return ERROR_INVALID_PARAMETER;
                string p0 = i.profiles[k];
                i.profiles.RemoveAt(k);
                i.profiles.Insert((int)dwPosition, p0);
            }
            return ERROR_SUCCESS;
        }

        public static uint WlanGetProfileList(void* hClientHandle, ref Guid pInterfaceGuid, void* pReserved, out string[] ppProfileList)
        {
            ppProfileList = null;
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            lock (sync)
                ppProfileList = i.profiles.Select(ProfileName).ToArray();
            return ERROR_SUCCESS;
        }

        // wlan_connection_mode_profile with the profile's name: associates when the profile's SSID
        // is in the air and its key matches, reporting the outcome by notification.
        public static uint WlanConnect(void* hClientHandle, ref Guid pInterfaceGuid, string strProfile, void* pReserved)
        {
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            string xml = i.profiles.FirstOrDefault(p => ProfileName(p) == strProfile);
            if (xml == null)
                return ERROR_NOT_FOUND;
            XDocument x = XDocument.Parse(xml);
            string ssid = Value(x, "SSID", "name");
            string auth = Value(x, "authentication") ?? "open";
            string key = Value(x, "keyMaterial");
            AirNetwork n = Air.Networks.Where(w => w.ssid == ssid).OrderByDescending(w => w.quality).FirstOrDefault();
            // Both notifications go out before WlanConnect returns, and the interface jumps
            // straight to connected without the associating or authenticating states. In Windows
            // the connection completes asynchronously after the call.
            Notify(pInterfaceGuid, wlan_notification_acm_connection_start, strProfile, 0);
            if (n != null && RadioOn(i, a) && n.auth.Equals(auth, StringComparison.OrdinalIgnoreCase) && (n.key ?? "") == (auth == "open" ? "" : key ?? ""))
            {
                lock (sync)
                {
                    i.network = n;
                    i.profileName = strProfile;
                    i.state = _WLAN_INTERFACE_STATE.wlan_interface_state_connected;
                }
                Notify(pInterfaceGuid, wlan_notification_acm_connection_complete, strProfile, 0);
            }
            else
            {
                lock (sync)
                    i.state = _WLAN_INTERFACE_STATE.wlan_interface_state_disconnected;
                Notify(pInterfaceGuid, wlan_notification_acm_connection_attempt_fail, strProfile, n == null || !RadioOn(i, a) ? WLAN_REASON_CODE_NETWORK_NOT_AVAILABLE : WLAN_REASON_CODE_KEY_MISMATCH);
            }
            return ERROR_SUCCESS;
        }

        public static uint WlanDisconnect(void* hClientHandle, ref Guid pInterfaceGuid, void* pReserved)
        {
            AirAdapter a;
            Interface i = Find(hClientHandle, pInterfaceGuid, out a);
            if (i == null)
                return ERROR_INVALID_PARAMETER;
            // No disconnecting or disconnected notification is sent here, unlike Windows.
            if (i.state == _WLAN_INTERFACE_STATE.wlan_interface_state_connected)
                Disconnect(i);
            return ERROR_SUCCESS;
        }

        static void Disconnect(Interface i)
        {
            lock (sync)
            {
                i.state = _WLAN_INTERFACE_STATE.wlan_interface_state_disconnected;
                i.network = null;
                i.profileName = null;
            }
        }

        // No dialog here: a known profile "edits" successfully.
        public static uint WlanUIEditProfile(uint dwClientVersion, string wstrProfileName, ref Guid pInterfaceGuid, HWND__* hWnd, uint wlStartPage, void* pReserved, out uint pWlanReasonCode)
        {
            pWlanReasonCode = 0;
            lock (sync)
            {
                Interface i;
                if (!interfaces.TryGetValue(pInterfaceGuid, out i))
                    return ERROR_INVALID_PARAMETER;
                return i.profiles.Any(p => ProfileName(p) == wstrProfileName) ? ERROR_SUCCESS : ERROR_NOT_FOUND;
            }
        }

        // The hosted network of the first air adapter that can host one. It is never started here,
        // so it stays idle.
        static AirAdapter HostedAdapter()
        {
            Air.Refresh();
            return Air.Adapters.FirstOrDefault(a => a.hostedNetwork);
        }

        static Guid HostedDeviceId(AirAdapter a)
        {
            byte[] b = a.guid.ToByteArray();
            // The id is the adapter GUID with its last byte inverted, so it stays the same for an
            // adapter. In Windows it is the GUID of the hosted network's virtual adapter.
            b[15] ^= 0xff;
            return new Guid(b);
        }

        public static uint WlanHostedNetworkQueryStatus(void* hClientHandle, out _WLAN_HOSTED_NETWORK_STATUS* ppWlanHostedNetworkStatus, void* pvReserved)
        {
            ppWlanHostedNetworkStatus = null;
            lock (sync)
                if (!clients.ContainsKey((IntPtr)hClientHandle))
                    return ERROR_INVALID_HANDLE;
            AirAdapter a = HostedAdapter();
            _WLAN_HOSTED_NETWORK_STATUS* s = (_WLAN_HOSTED_NETWORK_STATUS*)WlanAllocateMemory((uint)sizeof(_WLAN_HOSTED_NETWORK_STATUS));
            s->HostedNetworkState = a == null ? _WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_unavailable : _WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_idle;
            if (a != null)
                s->IPDeviceID = HostedDeviceId(a);
            ppWlanHostedNetworkStatus = s;
            return ERROR_SUCCESS;
        }

        // wlan_hosted_network_opcode_connection_settings: the SSID (empty until one is set) and the
        // peer limit.
        public static uint WlanHostedNetworkQueryProperty(void* hClientHandle, uint OpCode, out uint pdwDataSize, out string ssid, out uint dwMaxNumberOfPeers, void* pvReserved)
        {
            pdwDataSize = 0;
            ssid = null;
            dwMaxNumberOfPeers = 0;
            // Only the connection-settings opcode answers here. Other opcodes fail with
            // ERROR_INVALID_STATE, and the SSID and peer limit are fixed values. Windows answers
            // the other opcodes as well and returns the configured settings.
            if (OpCode != 0 || HostedAdapter() == null)
                return ERROR_INVALID_STATE;
            pdwDataSize = 40;
            ssid = "";
            dwMaxNumberOfPeers = 100;
            return ERROR_SUCCESS;
        }
    }
}
