using System;

namespace Pritebex.DCWlan
{
    public enum DCEventType
    {
        DC_Event_AdapterArrival,
        DC_Event_AdapterRemove,
        DC_Event_ConnectionStart,
        DC_Event_ConnectionComplete,
        DC_Event_ConnectionAttemptFail,
        DC_Event_Auto_Scan_Fail,
        DC_Event_P2P_Device_Discovered,
        DC_Event_P2P_Service_Discovered,
        DC_Event_P2P_GO_Negotiation_Request,
        DC_Event_P2P_Provision_Discovery_Request,
        DC_Event_P2P_Invitation_Request,
        DC_Event_P2P_Group_Started,
        DC_Event_P2P_Group_Removed,
        DC_Event_Device_Connected,
        DC_Event_Device_Disconnected,
        DC_Event_Device_Server_IP_Found
    }

    public enum DCMode { DC_Client, DC_Host, DC_Dual, DC_P2P_GO, DC_P2P_Client, DC_P2P_InActive }

    public enum DCWirelessBand { DC_DOT11_Unknown, DC_DOT11A, DC_DOT11B, DC_DOT11G, DC_DOT11N, DC_Band_Unknown }

    public enum DCAPWirelessBand { }

    public enum DCRadioState { DC_Radio_Unknown, DC_Radio_On, DC_Radio_Off }

    public enum DCPowerSetting { DC_Power_Saving_Unknown, DC_Power_Saving_None, DC_Power_Saving_Low, DC_Power_Saving_High }

    public enum DCConnectionStatus { DC_UnknownStatus, DC_Connected, DC_Disconnected, DC_Associating, DC_Authenticating }

    /// <summary>
    /// DCSignal indexes it by link quality / 20.
    /// </summary>
    public enum DCSignalStrength { DC_Signal_VeryLow, DC_Signal_Low, DC_Signal_Good, DC_Signal_VeryGood, DC_Signal_Excellant }

    /// <summary>
    /// Zero is unknown: DCDeviceImpl takes a type from discovery only while it is still zero.
    /// </summary>
    public enum DCDeviceType
    {
        DC_DeviceUnknown,
        DC_DeskTop,
        DC_Notebook,
        DC_InputDevice,
        DC_Printer,
        DC_Camera,
        DC_Storage,
        DC_NetworkInfrastructure,
        DC_Display,
        DC_MediaDevice,
        DC_Xbox,
        DC_SmartPhone,
        DC_IPod
    }

    /// <summary>
    /// The WLAN profile authentication names, in the order of the profile schema.
    /// </summary>
    public enum DCAuthMethod { DC_Auth_Unknown, DC_Auth_Open, DC_Auth_Shared, DC_Auth_WPA, DC_Auth_WPAPSK, DC_Auth_WPA2, DC_Auth_WPA2PSK }

    public enum DCEncryptionMethod { DC_Encrypt_Unknown, DC_Encrypt_None, DC_Encrypt_WEP, DC_Encrypt_TKIP, DC_Encrypt_AES }

    public enum DCEapType { DC_EapUnknown }

    public enum DCProfileUserType { DC_AllUser }

    public enum DCPreamble { DC_LONG_SHORT_Preamble }

    public enum DCNetworkType { DC_Infrastructure, DC_Adhoc }

    public enum WPSMethod { WPS_PUSH_BUTTON, WPS_PIN_DISPLAY, WPS_PIN_KEYPAD }

    /// <summary>
    /// The WPS device password ids, so the supplicant's dev_passwd_id parses into it.
    /// </summary>
    public enum DCP2PDevicePasswordType { Default = 0, UserSpecified = 1, MachineSpecified = 2, Rekey = 3, PushButton = 4, RegistrarSpecified = 5, Unknown = 0xFFFF }

    public enum DCHostServiceType { ALL_SERVICE, DHCP_SERVICE, FILESHARING_SERVICE, ICS_SERVICE }

    /// <summary>
    /// The first three equal the DHCP server's own states.
    /// </summary>
    public enum DHCPServerState { Stopped = 0, Running = 1, Stopping = 2, Disabled = 3 }

    public enum DCDevicePropertyMethod { DC_AllFDDiscovery, DC_SMBSharedFolders }

    /// <summary>
    /// Host parts of the first and last address the DHCP server leases.
    /// </summary>
    [Serializable]
    public struct DCIPRange
    {
        public uint from;
        public uint to;
    }
}
