/*
 * Wraps one native wireless adapter as a component that reports connection state, radios and
 * power, and manages profiles and scans. It also switches Wi-Fi Direct (P2P) and display modes
 * through a WPA-supplicant adapter. Each constructor opens an adapter through a GetWlanAdapter
 * overload. That overload wraps the adapter in WpaWlanAdapter when an IHV extension is present and
 * the static supplicant switch is on. The constructor then registers the instance for native
 * adapter events. Incoming events pass through RaiseDCEvent onto the creating thread's dispatcher,
 * are routed to the P2P and host interfaces, and are re-raised as ProcessEvent. Dispose
 * unregisters events and frees the host interface and adapter.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Threading;

using Pritebex.DCWiFiDisplay;

namespace Pritebex.DCWlan
{
    [ComSourceInterfaces(typeof(IWlanEvents))]
    public partial class DCWlanVInterface : Component, INotifyPropertyChanged
    {
        private Container components;
        /// <summary>
        /// The open adapter, possibly a WpaWlanAdapter wrapper. It is null when opening failed and
        /// after ReleaseAdapter. Members that check it throw DCException when it is null.
        /// </summary>
        private WlanAdapter m_pAdapter;

        /// <summary>
        /// Starts as DC_Client in every constructor. Only EnableP2PMode changes it, to the host
        /// interface's p2pMode or to DC_P2P_InActive.
        /// </summary>
        private DCMode _mode;
        /// <summary>
        /// Read from the opened adapter. Together with wpaSupplicantEnabled it decides whether the
        /// adapter is wrapped for supplicant use.
        /// </summary>
        private bool _ihvExtension;
        /// <summary>
        /// True when the adapter reports a hosted network interface id. It selects how
        /// dcHostedAdapterGuid and SoftAPRunning get their answers.
        /// </summary>
        private bool _win7Support;
        //  radio HW and SW state indication
        private DCRadio[] _radios;
        private bool _hostedNetworkAlreadyEnabled;
        // subinterface in software AP
        private DCHostVInterfaceImpl _hostInterface;

        private PritebexDevice m_pVAdapter;
        private DCP2PVInterface _p2pInterface;
        /// <summary>
        /// Dispatcher.FromThread returns an existing dispatcher or null and never creates one. So
        /// this field is null when the creating thread had none, and RaiseDCEvent then calls
        /// handlers directly.
        /// </summary>
        private Dispatcher _dispatcher;

        /// <summary>
        /// Opens the default adapter and joins the given container. The newObject flag stays false
        /// until every step has succeeded, so the finally block disposes the component only when an
        /// exception is leaving the constructor.
        /// </summary>
        internal DCWlanVInterface(IContainer container)
        {
            _mode = DCMode.DC_Client;
            _dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            Boolean newObject = false;
            try
            {
                // Joins the container before anything can throw. If opening later fails,
                // Component's disposal in the finally removes the component from the container
                // again.
                container.Add(this);
                //
                // Required for Windows.Forms Class Composition Designer support
                //
                InitializeComponent();
                // get a wlan adapter
                GetWlanAdapter();
                // This overload discards GetWlanAdapter's return code, so every failure reports
                // the same message whatever the native cause.
                if (m_pAdapter == null)
                {
                    throw new DCException("System Error: Cannot open wlan interface");
                }
                // Registration is the last step, so event subscription only happens once an
                // adapter is open. If it throws, newObject is still false and the component is
                // disposed.
                NativeWifi.RegisterAdapterEvents(this);
                newObject = true;
            }
            finally
            {
                // Calls Component's Dispose(bool) directly rather than the override, so
                // ReleaseAdapter and event unregistration do not run on this failure path.
                if (newObject == false)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Opens the adapter by interface name. A nonzero native code becomes a DCException
        /// carrying its text. A zero code with no adapter, for example an interface in the
        /// not-ready state, gives "No Adapter found".
        /// </summary>
        internal DCWlanVInterface(string wlanInterfaceName)
        {
            _mode = DCMode.DC_Client;
            _dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            Boolean newObject = false;
            try
            {
                InitializeComponent();
                uint err = GetWlanAdapter(wlanInterfaceName);
                if (m_pAdapter == null)
                {
                    if (err != 0)
                        throw new DCException(new StringWlanError(err));
                    throw new DCException("No Adapter found");
                }
                NativeWifi.RegisterAdapterEvents(this);
                newObject = true;
            }
            finally
            {
                if (newObject == false)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Same sequence as the name overload, but selects the adapter by GUID; DCAdapterImpl
        /// creates its interface through this constructor.
        /// </summary>
        internal DCWlanVInterface(System.Guid guidInterface)
        {
            this._mode = DCMode.DC_Client;
            _dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            Boolean newObject = false;
            try
            {
                InitializeComponent();
                uint err = GetWlanAdapter(guidInterface);
                if (m_pAdapter == null)
                {
                    if (err != 0)
                        throw new DCException(new StringWlanError(err));
                    throw new DCException("No Adapter found");
                }
                NativeWifi.RegisterAdapterEvents(this);
                newObject = true;
            }
            finally
            {
                if (newObject == false)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Same sequence as the name overload, using whichever adapter the parameterless
        /// WlanAdapter constructor opens.
        /// </summary>
        internal DCWlanVInterface()
        {
            _mode = DCMode.DC_Client;
            _dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            Boolean newObject = false;
            try
            {
                InitializeComponent();
                uint err = GetWlanAdapter();
                if (m_pAdapter == null)
                {
                    if (err != 0)
                        throw new DCException(new StringWlanError(err));
                    throw new DCException("No Adapter found");
                }
                NativeWifi.RegisterAdapterEvents(this);
                newObject = true;
            }
            finally
            {
                if (newObject == false)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary> 
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Clears the extension flags and host interface first, so nothing from an earlier adapter
        /// survives. It then keeps the new adapter only when its error code is 0 and its state is
        /// not not-ready, and returns the code either way. For example, code 0 with state not_ready
        /// leaves m_pAdapter null and returns 0, which the constructors turn into "No Adapter
        /// found".
        /// </summary>
        private UInt32 GetWlanAdapter(String wlanInterfaceName)
        {
            _ihvExtension = false;
            _win7Support = false;
            _hostInterface = null;

            WlanAdapter wlanTemp = new WlanAdapter(wlanInterfaceName);

            // The error code is read before the state; a nonzero code rejects the adapter whatever
            // its state.
            UInt32 rc = wlanTemp.GetWlanErrorCode();
            if (rc == 0 && wlanTemp.m_state != Native._WLAN_INTERFACE_STATE.wlan_interface_state_not_ready)
            {
                // new WlanAdapter initialized successfully
                m_pAdapter = wlanTemp;
                // Must follow the assignment, because CheckIHVExtension reads m_pAdapter and may
                // replace it with a wrapper.
                CheckIHVExtension();
            }
            else
            {
                m_pAdapter = null;
            }

            return rc;
        }

        /// <summary>
        /// Same checks and flag resets as the name overload, with the adapter selected by GUID.
        /// </summary>
        private UInt32 GetWlanAdapter(System.Guid guidInterface)
        {
            _ihvExtension = false;
            _win7Support = false;
            _hostInterface = null;

            WlanAdapter wlanTemp = new WlanAdapter(guidInterface);

            UInt32 rc = wlanTemp.GetWlanErrorCode();
            if (rc == 0 && wlanTemp.m_state != Native._WLAN_INTERFACE_STATE.wlan_interface_state_not_ready)
            {
                // new WlanAdapter initialized successfully
                m_pAdapter = wlanTemp;
                CheckIHVExtension();
            }
            else
            {
                m_pAdapter = null;
            }

            return rc;
        }

        /// <summary>
        /// Same checks and flag resets as the name overload, with no selector given to WlanAdapter.
        /// </summary>
        private UInt32 GetWlanAdapter()
        {
            _ihvExtension = false;
            _win7Support = false;
            _hostInterface = null;

            WlanAdapter wlanTemp = new WlanAdapter();

            UInt32 rc = wlanTemp.GetWlanErrorCode();
            if ((rc == 0) && (wlanTemp.m_state != Native._WLAN_INTERFACE_STATE.wlan_interface_state_not_ready))
            {
                // new WlanAdapter initialized successfully
                m_pAdapter = wlanTemp;
                CheckIHVExtension();
            }
            else
            {
                m_pAdapter = null;
            }

            return rc;
        }

        /// <summary>
        /// Throws when no adapter is open. Otherwise it rebuilds _radios only when both native
        /// radio queries return 0 and the radio count is above zero. On any other result _radios
        /// keeps its previous contents, which are null until the first success.
        /// </summary>
        private void GetRadioStates()
        {
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            if (0 == m_pAdapter.GetRadioStates() && 0 == m_pAdapter.GetRadioTypes() &&
                m_pAdapter.GetRadioNumber() > 0)
            {
                // The array length follows the native radio count. Every entry is a fresh DCRadio,
                // so radio objects handed out earlier are not updated by later refreshes.
                _radios = new DCRadio[m_pAdapter.GetRadioNumber()];
                for (int i = 0; i < _radios.Length; ++i)
                {
                    _radios[i] = new DCRadio();
                    // PHY types map to bands this way: HR-DSSS and DSSS give DC_DOT11B, OFDM gives
                    // DC_DOT11A, ERP gives DC_DOT11G, HT gives DC_DOT11N. Any other type is
                    // DC_DOT11_Unknown. currentBand uses the same mapping.
                    Native._DOT11_PHY_TYPE type = m_pAdapter.GetRadioPhyType((uint)i);
                    if (type == Native._DOT11_PHY_TYPE.dot11_phy_type_hrdsss ||
                        type == Native._DOT11_PHY_TYPE.dot11_phy_type_dsss)
                    {
                        _radios[i].type = DCWirelessBand.DC_DOT11B;
                    }
                    else if (type == Native._DOT11_PHY_TYPE.dot11_phy_type_ofdm)
                    {
                        _radios[i].type = DCWirelessBand.DC_DOT11A;
                    }
                    else if (type == Native._DOT11_PHY_TYPE.dot11_phy_type_erp)
                    {
                        _radios[i].type = DCWirelessBand.DC_DOT11G;
                    }
                    else if (type == Native._DOT11_PHY_TYPE.dot11_phy_type_ht)
                    {
                        _radios[i].type = DCWirelessBand.DC_DOT11N;
                    }
                    else
                    {
                        _radios[i].type = DCWirelessBand.DC_DOT11_Unknown;
                    }
                    // Only the software radio state is stored per radio; radioHardware reads the
                    // hardware switch separately.
                    Native._DOT11_RADIO_STATE state = m_pAdapter.GetSoftwareRadio((uint)i);
                    if (state == Native._DOT11_RADIO_STATE.dot11_radio_state_on)
                    {
                        _radios[i].state = DCRadioState.DC_Radio_On;
                    }
                    else if (state == Native._DOT11_RADIO_STATE.dot11_radio_state_off)
                    {
                        _radios[i].state = DCRadioState.DC_Radio_Off;
                    }
                    else
                    {
                        _radios[i].state = DCRadioState.DC_Radio_Unknown;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the extensions of the adapter just opened: the IHV extension runs Wi-Fi Direct
        /// through the WPA supplicant, so with the supplicant enabled the adapter is wrapped into a
        /// WpaWlanAdapter; Win7 support is a hosted network on the system.
        /// </summary>
        private void CheckIHVExtension()
        {
            _ihvExtension = m_pAdapter.IsIHVExtensionPresent();
            // Any non-null hosted network interface id counts as hosted-network support.
            _win7Support = m_pAdapter.GetHostedNetworkInterfaceId() != null;
            if (_ihvExtension && wpaSupplicantEnabled)
            {
                // The wrapper is built from the plain adapter before that adapter is disposed, and
                // m_pAdapter then refers only to the wrapper.
                WlanAdapter plain = m_pAdapter;
                m_pAdapter = new WpaWlanAdapter(plain);
                plain.Dispose();
            }
        }

        /// <summary>
        /// Stops events to this interface and frees its host interface and adapter.
        /// </summary>
        private void ReleaseAdapter()
        {
            // Events are unregistered before the host interface and adapter they are routed to are
            // disposed.
            NativeWifi.UnRegisterAdapterEvents(this);
            if (_hostInterface != null)
            {
                _hostInterface.Dispose();
                _hostInterface = null;
            }
            // Both references are set to null after disposal, so members with null checks throw
            // DCException instead of using freed objects.
            if (m_pAdapter != null)
            {
                m_pAdapter.Dispose();
                m_pAdapter = null;
            }
        }

        /// <summary>
        /// Process-wide switch. CheckIHVExtension reads it when an adapter is opened, deciding
        /// whether to wrap. EnableP2PMode and EnableDisplay read it again on every call.
        /// </summary>
        private static bool _enable_wpa_supplicant = true;

        public static bool wpaSupplicantEnabled
        {
            private get
            {
                return _enable_wpa_supplicant;
            }
            // Setter parameter marshalled as a one-byte boolean for native and COM callers; the
            // getter is private.
            [param: MarshalAsAttribute(UnmanagedType.U1)]
            set
            {
                _enable_wpa_supplicant = value;
            }
        }
        /// <summary>
        /// When enabling, the config is built from the device type. When disabling, the type is
        /// ignored and a default config is passed.
        /// </summary>
        public DCP2PVInterface EnableP2PMode([MarshalAsAttribute(UnmanagedType.U1)] bool bP2PEnable, int p2pDeviceType)
        {
            if (bP2PEnable == true)
                return EnableP2PMode(bP2PEnable, new DCP2PConfig(p2pDeviceType));
            return EnableP2PMode(bP2PEnable, new DCP2PConfig());
        }
        
        public DCP2PVInterface EnableP2PMode([MarshalAsAttribute(UnmanagedType.U1)] bool bP2PEnable, DCP2PConfig config)
        {
            //  use WPA supplicant interface if availaible
            WpaWlanAdapter wpaAdapter = null;
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::EnableP2PMode:  {0}  {1} ", new Object[] { bP2PEnable, config });
            if (wpaSupplicantEnabled)
            {
                try
                {
                    // The explicit cast throws InvalidCastException for a plain WlanAdapter, that
                    // is, no IHV extension or the switch was off at open time. The catch below
                    // logs this as the supplicant not running, and the current _p2pInterface is
                    // returned unchanged. A null adapter casts to null and is skipped by the next
                    // check.
                    wpaAdapter = (WpaWlanAdapter)m_pAdapter;

                    if (wpaAdapter != null)
                    {
                        // When the switch is accepted, enabling keeps the wrapper itself as the
                        // P2P interface and builds a host interface around it. Disabling clears
                        // _p2pInterface and leaves _hostInterface and _mode as they were.
                        if (wpaAdapter.UsingP2PInterface(bP2PEnable,config))
                        {
                            _p2pInterface = bP2PEnable ? wpaAdapter : null;
                            if (bP2PEnable == true)
                            {
                                DCHostVInterfaceImpl hostVInterface = new DCHostVInterfaceImpl(_p2pInterface);
                                _hostInterface = hostVInterface;
                                // The host interface's OS address events come for Guid.Empty.
                                NativeWifi.RegisterAdapterHostedNetworkEvents(this);
                                // The mode is taken from the new host interface, not set to a
                                // fixed value.
                                _mode = hostVInterface.p2pMode;
                            }
                        }
                        else
                        {
                            // A refused switch, whether enabling or disabling, drops the P2P
                            // interface and marks the mode inactive.
                            _p2pInterface = null;
                            _mode = DCMode.DC_P2P_InActive;
                        }
                    }
                }
                catch (Exception ex)
                {
                    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "Wpa supplicant not running {0}", new Object[] { ex.Message });
                }
                
            }
            // Null when the supplicant switch is off, the adapter is plain, disabling succeeded,
            // or the switch was refused.
            return _p2pInterface;
        }

        /// <summary>
        /// Enabling uses an explicit cast, so a plain adapter throws and the exception is logged.
        /// Disabling uses "as", so a plain adapter just gives null. The result is the wrapper
        /// whenever the adapter is one, even if its EnableDisplay call then threw; otherwise it is
        /// null.
        /// </summary>
        public DCWFDInterface EnableDisplay([MarshalAsAttribute(UnmanagedType.U1)] bool bEnable)
        {
            //  use WPA supplicant interface if availaible
            WpaWlanAdapter wpaAdapter;
            DCWFDInterface wfdInterface = null;
            wpaAdapter = null;
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::EnableDisplay:  {0} ", new Object[] { bEnable });
            wfdInterface = null;
            if (wpaSupplicantEnabled)
            {
                if (bEnable)
                {
                    try
                    {
                        wpaAdapter = (WpaWlanAdapter)m_pAdapter;
                        if (wpaAdapter != null)
                        {
                            wfdInterface = wpaAdapter;
                            wfdInterface.EnableDisplay(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "Wpa supplicant not running {0}", new Object[] { ex.Message });
                    }
                }
                else
                {
                    wpaAdapter = m_pAdapter as WpaWlanAdapter;
                    try
                    {
                        if (wpaAdapter != null)
                        {
                            wfdInterface = wpaAdapter;
                            wfdInterface.EnableDisplay(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "Wpa supplicant not running {0}", new Object[] { ex.Message });
                    }
                }
            }
            return wfdInterface;
        }
        // return DC interface mode
        public DCMode mode
        {
            get { return _mode; }
        }

        // get Adapter name
        public string dcAdapterName
        {
            get
            {
                // Returns an empty string rather than null when no adapter is open.
                if (m_pAdapter != null)
                {
                    return m_pAdapter.m_intfDesc;
                }
                return "";
            }
        }

        public Guid dcAdapterGuid
        {
            get 
            {
                if (m_pAdapter != null)
                {
                    return m_pAdapter.m_intfGuid;
                }
                // Returns Guid.Empty when no adapter is open.
                return new Guid();
            }
        }

        public Guid dcHostedAdapterGuid
        {
            get
            {
                Guid value = new Guid();
                if (_win7Support == true)
                {
                    // The hosted id is read again on each call. If it is null now, the result
                    // stays Guid.Empty; the adapter's own GUID is not used in that case.
                    Guid? hostedId = m_pAdapter.GetHostedNetworkInterfaceId();
                    if (hostedId != null)
                        value = (Guid)hostedId;
                }
                else
                {
                    // Without hosted-network support, the adapter's own GUID stands in for the
                    // hosted one.
                    value = m_pAdapter.m_intfGuid;
                }
                return value;
            }
        }

        public DCConnectionStatus connectionStatus
        {
            get
            {
                DCConnectionStatus status = DCConnectionStatus.DC_UnknownStatus;
                // The state is refreshed first. Status stays DC_UnknownStatus when that query
                // fails or reports a state not listed below, such as not-ready.
                if (m_pAdapter.GetState() == 0)
                {
                    switch (m_pAdapter.m_state)
                    {
                        case Native._WLAN_INTERFACE_STATE.wlan_interface_state_connected:
                            status = DCConnectionStatus.DC_Connected;
                            break;
                        case Native._WLAN_INTERFACE_STATE.wlan_interface_state_disconnected:
                            status = DCConnectionStatus.DC_Disconnected;
                            break;
                        case Native._WLAN_INTERFACE_STATE.wlan_interface_state_associating:
                            status = DCConnectionStatus.DC_Associating;
                            break;
                        case Native._WLAN_INTERFACE_STATE.wlan_interface_state_authenticating:
                            status = DCConnectionStatus.DC_Authenticating;
                            break;
                    }
                }

                return status;
            }
        }

        public string currentSSID
        {
            get
            {
                return m_pAdapter.GetCurrentSsid();
            }
        }

        public string currentBSSID
        {
            get
            {
                // Formats the first six bytes as lowercase two-digit hex joined by hyphens. For
                // example, bytes 0x00,0x1A,0x2B,0x3C,0x4D,0x5E give "00-1a-2b-3c-4d-5e". Extra
                // bytes are ignored, and a null or shorter array gives an empty string.
                byte[] bssid = m_pAdapter.GetCurrentBssid();
                string strBssid = "";
                if ((bssid != null) && (bssid.Length >= 6))
                {
                    strBssid = String.Format("{0:x2}", bssid[0]);
                    for (int _numBssidByte = 1; _numBssidByte < 6; _numBssidByte++)
                        strBssid += String.Format("-{0:x2}", bssid[_numBssidByte]);
                }
                return strBssid;
            }
        }

        public DCWirelessBand currentBand
        {
            get
            {
                Native._DOT11_PHY_TYPE band = m_pAdapter.GetCurrentPhyType();
                if (band == Native._DOT11_PHY_TYPE.dot11_phy_type_hrdsss ||
                    band == Native._DOT11_PHY_TYPE.dot11_phy_type_dsss)
                    return DCWirelessBand.DC_DOT11B;
                else if (band == Native._DOT11_PHY_TYPE.dot11_phy_type_ofdm)
                    return DCWirelessBand.DC_DOT11A;
                else if (band == Native._DOT11_PHY_TYPE.dot11_phy_type_erp)
                    return DCWirelessBand.DC_DOT11G;                
                else if (band == Native._DOT11_PHY_TYPE.dot11_phy_type_ht)
                    return DCWirelessBand.DC_DOT11N;
                else
                    return DCWirelessBand.DC_DOT11_Unknown;
            }
        }

        public uint currentChannel
        {
            get
            {
                // Channel number exactly as the adapter reports it.
                return m_pAdapter.GetCurrentChannel();
            }
        }

        public DCRadio[] radios
        {
            get
            {
                // Refreshes first. If no refresh has ever succeeded, one placeholder radio (On,
                // unknown band) is stored and returned, so callers always get at least one
                // element. The placeholder stays in _radios until a later refresh succeeds.
                GetRadioStates();
                if (_radios == null)
                {
                    _radios = new DCRadio[1];
                    _radios[0] = new DCRadio();
                    _radios[0].state = DCRadioState.DC_Radio_On;
                    _radios[0].type = DCWirelessBand.DC_DOT11_Unknown;
                }

                return _radios;
            }
        }

        public DCRadioState radioHardware
        {
            get
            {
                // Called for its null-adapter check and its _radios refresh; the hardware state
                // itself comes from the separate query below.
                GetRadioStates();
                Native._DOT11_RADIO_STATE state = m_pAdapter.GetHardwareRadio();
                if (state == Native._DOT11_RADIO_STATE.dot11_radio_state_on)
                {
                    return DCRadioState.DC_Radio_On;
                }
                else if (state == Native._DOT11_RADIO_STATE.dot11_radio_state_off)
                {
                    return DCRadioState.DC_Radio_Off;
                }
                return DCRadioState.DC_Radio_Unknown;
            }
        }

        public DCPowerSetting power
        {
            get
            {
                // Medium and maximum saving both read as High. Invalid or unrecognised settings
                // read as Unknown.
                DCPowerSetting pwr = DCPowerSetting.DC_Power_Saving_Unknown;
                switch (m_pAdapter.GetPowerSetting())
                {
                    case Native._WLAN_POWER_SETTING.wlan_power_setting_no_saving:
                        pwr = DCPowerSetting.DC_Power_Saving_None;
                        break;
                    case Native._WLAN_POWER_SETTING.wlan_power_setting_low_saving:
                        pwr = DCPowerSetting.DC_Power_Saving_Low;
                        break;
                    case Native._WLAN_POWER_SETTING.wlan_power_setting_medium_saving:
                    case Native._WLAN_POWER_SETTING.wlan_power_setting_maximum_saving:
                        pwr = DCPowerSetting.DC_Power_Saving_High;
                        break;
                }

                return pwr;
            }
            set
            {
                // System Error: no mapping to maximum saving
                Native._WLAN_POWER_SETTING setting = Native._WLAN_POWER_SETTING.wlan_power_setting_invalid;
                // Round trip: an adapter at maximum saving reads as High and is written back as
                // medium. Unknown falls through and sends wlan_power_setting_invalid.
                switch (value)
                {
                    case DCPowerSetting.DC_Power_Saving_None:
                        setting = Native._WLAN_POWER_SETTING.wlan_power_setting_no_saving;
                        break;
                    case DCPowerSetting.DC_Power_Saving_Low:
                        setting = Native._WLAN_POWER_SETTING.wlan_power_setting_low_saving;
                        break;
                    case DCPowerSetting.DC_Power_Saving_High:
                        setting = Native._WLAN_POWER_SETTING.wlan_power_setting_medium_saving;
                        break;
                }

                m_pAdapter.SetPowerSetting(setting);
            }
        }


        public DCHostVInterface hostInterface
        {
            get { return _hostInterface; }
        }

        internal DCP2PVInterface p2pInterface
        {
            get { return _p2pInterface; }
        }
        public void SetSoftwareRadioState(uint n, DCRadioState s)
        {
            // Any state other than DC_Radio_On, including Unknown, turns radio n off. A nonzero
            // native code is thrown as a DCException with its text.
            uint err = m_pAdapter.EnableSoftRadio(n, s == DCRadioState.DC_Radio_On ? true : false);
            if (err != 0)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        /// <summary>
        /// The profile and scan methods share one pattern: trace the call, throw DCException when
        /// no adapter is open, then return the adapter's result or turn a nonzero native code into
        /// a DCException.
        /// </summary>
        public string GetCurrentActiveProfile()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::GetCurrentActiveProfile: ");
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            return m_pAdapter.GetCurrentProfileName();
        }

        public void CreateProfile(DCProfile profile)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::CreateProfile:  {0} ", new Object[] { profile });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.CreateNewProfile(profile);
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        public DCProfile GetProfile(string profileName)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::GetProfile:  {0} ", new Object[] { profileName });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            return m_pAdapter.GetProfile(profileName);
        }

        public DCHostProfile GetFirstHostProfile()
        {
            DCHostProfile ret;

            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::GetFirstHostProfile: ");
            // The adapter's host profile is returned as is; null passes straight through to the
            // caller.
            ret = m_pAdapter.GetHostProfile();
            if (ret == null)
                return ret;
            return ret;
        }

        public void EditProfile(string profileName, IntPtr ptrOfHWND)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::EditProfile:  {0}  {1} ", new Object[] { profileName, ptrOfHWND });

            unsafe
            {
                // The caller's window handle is reinterpreted as the native HWND pointer type that
                // the adapter's profile-editing UI call takes.
                Native.HWND__* hWnd = (Native.HWND__*)ptrOfHWND.ToPointer();
                if (m_pAdapter == null)
                {
                    throw new DCException("Cannot open adapter interface");
                }
                uint err = m_pAdapter.EditProfileUI(profileName, hWnd);
                if (0 != err)
                {
                    throw new DCException(new StringWlanError(err));
                }
            }
        }

        public void DeleteProfile(string profileName)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::DeleteProfile:  {0} ", new Object[] { profileName });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.DeleteProfile(profileName);
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        public void RenameProfile(string oldName, string newName)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::RenameProfile:  {0}  {1} ", new Object[] { oldName, newName });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.RenameProfile(oldName, newName);
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        public void SetProfilePosition(string profileName, uint pos)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::SetProfilePosition:  {0}  {1} ", new Object[] { profileName, pos });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.SetProfilePosition(profileName, pos);
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        public string ExportProfile(string profileName)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::ExportProfile:  {0} ", new Object[] { profileName });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            return m_pAdapter.ExportProfile(profileName);
        }

        public void ImportProfile(string xmlProfile, [MarshalAsAttribute(UnmanagedType.U1)] bool overWrite)
        {
            // Only the XML length is traced, 0 for null, not the profile content.
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::ImportProfile:  {0}  {1} ", new Object[] { xmlProfile == null ? 0 : xmlProfile.Length, overWrite });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.ImportProfile(xmlProfile, overWrite);
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        public void ApplyProfile(string profileName)
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::ApplyProfile:  {0} ", new Object[] { profileName });
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.ConnectProfile(profileName);
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        public DCNetwork[] GetNetworkList()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::GetNetworkList: ");
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            return m_pAdapter.GetBSSScanList();
        }

        public void Disconnect()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::Disconnect: ");
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.DisconnectNetwork();
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }

        public void ScanNetwork()
        {
            NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCWlanVInterface::ScanNetwork: ");
            if (m_pAdapter == null)
            {
                throw new DCException("Cannot open adapter interface");
            }

            uint err = m_pAdapter.Scan();
            if (0 != err)
            {
                throw new DCException(new StringWlanError(err));
            }
        }
    
        public bool SoftAPRunning
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // With hosted-network support the adapter is asked directly. Otherwise the answer
                // is inferred from _mode, which only EnableP2PMode changes.
                if (_win7Support == true)
                {
                    return m_pAdapter.IsSoftAPRunning();
                }
                else
                {
                    return mode == DCMode.DC_Host;
                }
            }
        }

        public bool acmControl
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // No null check here; this reads the adapter's current ACM control state on every
                // access.
                return m_pAdapter.IsACMControlOn();
            }

            [param: MarshalAsAttribute(UnmanagedType.U1)]
            set
            {
                // A nonzero native code from the change is thrown as a DCException carrying its
                // text.
                uint err = m_pAdapter.EnableACMControl(value);
                if (0 != err)
                {
                    throw new DCException(new StringWlanError(err));
                }
            }
        }

        public virtual event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void raise_PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {

            if ((PropertyChanged != null))
            {
                PropertyChanged(sender, args);
            }

        }

        // custom events
        public event DCEventHandler ProcessEvent;
        protected void raise_ProcessEvent(Object sender, DCEventArgs args)
        {
            if ((ProcessEvent != null))
            {
                ProcessEvent(sender, args);
            }
        }

        /// <summary>
        /// A concrete delegate type is needed to pass _wlanIntfEventHandler to
        /// Dispatcher.BeginInvoke.
        /// </summary>
        internal delegate void MyWpfEventHandler(DCEventArgs arg);

        internal void OnPropertyChanged(string name)
        {
            raise_PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Wraps the event type and payload in DCEventArgs before choosing a thread.
        /// </summary>
        internal void RaiseDCEvent(DCEventType type, Object description)
        {
            DCEventArgs args = new DCEventArgs(type, description);
            if (_dispatcher != null)
            {
                // Send is the dispatcher's highest priority, but BeginInvoke is still
                // asynchronous: the caller returns before routing and ProcessEvent handlers run on
                // the dispatcher's thread.
                _dispatcher.BeginInvoke(DispatcherPriority.Send, (MyWpfEventHandler)this._wlanIntfEventHandler, args);
            }
            else
            {
                // Without a dispatcher, routing and ProcessEvent run synchronously on the thread
                // that raised the event.
                _wlanIntfEventHandler(args);
            }
        }

        /// <summary>
        /// The host profile of a group the supplicant started.
        /// </summary>
        private static DCHostProfile HostProfile(P2PProfile p)
        {
            DCHostProfile profile = new DCHostProfile();
            profile.ssid = p.ssid;
            profile.hostMode = p.goMode;
            // bssidStr must be in a form PhysicalAddress.Parse accepts. Otherwise a
            // FormatException propagates, and the event handler's catch logs it.
            profile.bssid = System.Net.NetworkInformation.PhysicalAddress.Parse(p.bssidStr);
            // A null or empty psk leaves wpapsk at its default, giving a profile without a
            // passphrase.
            if (!String.IsNullOrEmpty(p.psk))
                profile.wpapsk = p.psk;
            return profile;
        }

        /// <summary>
        /// Passes an event on to the P2P interface's peer list and to the host interface, then to
        /// the caller's ProcessEvent, on the dispatcher's thread when there is one.
        /// </summary>
        private void _wlanIntfEventHandler(DCEventArgs arg)
        {
            // The cast gives null when P2P is off or the P2P interface is not the wrapper, so
            // peer-list and group-start handling are skipped.
            WpaWlanAdapter wpa = _p2pInterface as WpaWlanAdapter;
            try
            {
                switch (arg.type)
                {
                    case DCEventType.DC_Event_P2P_Device_Discovered:
                    case DCEventType.DC_Event_P2P_Service_Discovered:
                        if (wpa != null)
                            wpa.UpdateP2PPeerList(arg);
                        break;
                    case DCEventType.DC_Event_P2P_Group_Started:
                        if (wpa != null && _hostInterface != null)
                            _hostInterface.OnP2PNetworkStart(wpa.groupInterfaceAddress, HostProfile((P2PProfile)arg.eventObj));
                        break;
                    case DCEventType.DC_Event_P2P_Group_Removed:
                        if (_hostInterface != null)
                            _hostInterface.OnP2PNetworkStop();
                        break;
                    case DCEventType.DC_Event_Device_Connected:
                    case DCEventType.DC_Event_Device_Disconnected:
                        if (_hostInterface != null)
                            _hostInterface.UpdateNeighbors();
                        break;
                    case DCEventType.DC_Event_Device_Server_IP_Found:
                        if (_hostInterface != null)
                            _hostInterface.OnServerIpFound((System.Net.IPAddress)arg.eventObj);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Routing failures are logged at error level and do not stop the event from
                // reaching ProcessEvent.
                NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Event {0} not handled: {1}", arg.type, ex.Message);
            }
            // Runs for every event type, including ones the switch above ignores.
            raise_ProcessEvent(this, arg);
        }

        // Destructor
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // On explicit disposal, the adapter and host interface are released, and the finally
            // makes sure Component's disposal still runs if release throws. The finalizer path
            // only calls the base class.
            if (disposing)
            {
                try
                {
                    ReleaseAdapter();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
