/*
 * Drives one WLAN interface through a native supplicant object for station links, Wi-Fi Direct
 * discovery, groups, services and display information elements, and turns the supplicant's
 * control-interface lines into DC events raised through NativeWifi. UsingP2PInterface must run
 * first: it starts the supplicant and, in P2P mode, configures the device, creates the peer
 * collection, loads saved P2P profiles and pushes them to the supplicant. UpdateP2PPeerList takes
 * DC event arguments for discovered devices and services and refreshes the observable peer list.
 * Saved groups live in two dictionaries, profile name to profile and device address to profile
 * name, written under the user's local application data and read by the reconnect methods. Many
 * calls catch and trace native exceptions and report failure through a return value, while the
 * connect and join paths throw DCException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;

using Pritebex.DCWiFiDisplay;
using DCWpaSupplicantLib;

// the WlanAdapter is in charge of the WLAN network access, 
// including profiles management.

internal class WpaWlanAdapter : WlanAdapter, Pritebex.DCWlan.DCP2PVInterface, Pritebex.DCWiFiDisplay.DCWFDInterface
{
    /// <summary>
    /// Set from the native thread count returned by Start in UsingP2PInterface, and cleared again
    /// when that start or the device configuration throws.
    /// </summary>
    public bool _wpa_supplicant_running = false;

    /// <summary>
    /// Native adapter object that carries every supplicant command; it is created in the
    /// constructor and never reassigned, so the null check in UsingP2PInterface only guards
    /// construction failure.
    /// </summary>
    WpaAdapterClass _wpaAdapter = null;
    /// <summary>
    /// Source of the WpaCtlEvent and WpaTraceEvent callbacks handled by _WpaCtlMsg and
    /// _WpaTraceMsg.
    /// </summary>
    DCWpaCtlMsgClass _wpaCtl = null;

    /// <summary>
    /// Holds the delegate instance added to WpaCtlEvent in the constructor, so the exact instance
    /// subscribed stays referenced by this adapter.
    /// </summary>
    _IDCWpaCtlMsgEvents_WpaCtlEventEventHandler _eventHandler = null;
    _IDCWpaCtlMsgEvents_WpaTraceEventEventHandler _traceEventHandler = null;

    /// <summary>
    /// Discovered peers, created only on a successful P2P start in UsingP2PInterface;
    /// StartDiscovery and UpdateP2PPeerList use it, so they need that start first.
    /// </summary>
    ObservableCollection<Pritebex.DCWlan.DCP2PDevice> _peers;
    /// <summary>
    /// Read-only view over _peers handed out through the peers property; it reflects later adds and
    /// removes on _peers.
    /// </summary>
    ReadOnlyObservableCollection<Pritebex.DCWlan.DCP2PDevice> _rpeers;

    /// <summary>
    /// Profile name to saved P2P group profile; replaced wholesale by _LoadP2pProfiles and
    /// persisted by _SaveP2pProfiles.
    /// </summary>
    Dictionary<String, Pritebex.DCWlan.P2PProfile> _p2pProfiles;
    /// <summary>
    /// Device address string in PhysicalAddress.ToString form (twelve hex digits, no separators) to
    /// the name of its profile in _p2pProfiles.
    /// </summary>
    Dictionary<String, String> _p2pDeviceProfileNames;

    /// <summary>
    /// Id of the outstanding broadcast service discovery request from EnableServiceDiscovery; -1
    /// means none is pending.
    /// </summary>
    int _pendingServiceDiscReq;

    // The MAC of the OS interface that carries the group the supplicant started last.
    internal PhysicalAddress groupInterfaceAddress = PhysicalAddress.None;

    public WpaWlanAdapter(WlanAdapter from)
	: base(from)
    {
	// The supplicant objects are shared by adapter name, which is the interface GUID.
	String name = m_intfGuid.ToString("B");
	// Both native objects are opened with the same name, so the control messages and commands
	// refer to the same supplicant adapter.
	_wpaAdapter = new WpaAdapterClass(name);
	_wpaCtl = new DCWpaCtlMsgClass(name);
	// No service discovery request is pending yet.
	_pendingServiceDiscReq = -1;
	// Empty maps let the reconnect lookups run before _LoadP2pProfiles fills them.
	_p2pDeviceProfileNames = new Dictionary<String, String>();
	_p2pProfiles = new Dictionary<String, Pritebex.DCWlan.P2PProfile>();
	_eventHandler = new _IDCWpaCtlMsgEvents_WpaCtlEventEventHandler(_WpaCtlMsg);
	_traceEventHandler = new _IDCWpaCtlMsgEvents_WpaTraceEventEventHandler(_WpaTraceMsg);
	// Subscribed last, after all fields are set, so a callback arriving at once finds the
	// dictionaries and handlers in place.
	_wpaCtl.WpaCtlEvent += _eventHandler;
	_wpaCtl.WpaTraceEvent += _traceEventHandler;
    }

    // The supplicant names peers and devices in UTF-8, one octet per char.
    public static String StringToUTF8Octecs(String s)
    {
	// Null passes through so the optional config strings can be handed on unchanged.
	if (s == null)
	    return null;
	// Each UTF-8 byte becomes one Latin-1 char, so the string length equals the byte count; for
	// example "é" encodes to 0xC3 0xA9 and comes back as the two chars U+00C3 U+00A9.
	return Encoding.GetEncoding("iso-8859-1").GetString(Encoding.UTF8.GetBytes(s));
    }

    // Control-interface lines of the supplicant become DC events of this adapter.
    void _WpaCtlMsg(String msg)
    {
	// Every line is traced before parsing, including the ones no case below handles.
	NativeWifi.traceSrcSupplicant.TraceEvent(TraceEventType.Verbose, 0, msg);
	// The first space-separated word selects the event; words[1] is the first argument, used by
	// the address and interface cases.
	String[] words = msg.Split(' ');
	// Everything after the event word, trimmed; for "AP-STA-CONNECTED aa:bb:cc:dd:ee:ff" rest is
	// "aa:bb:cc:dd:ee:ff".
	String rest = msg.Substring(words[0].Length).Trim();
	try
	{
	    // Unlisted words fall through and raise nothing; any parse error from the event objects or
	    // addresses lands in the catch and that line is dropped.
	    switch (words[0])
	    {
		case "P2P-DEVICE-FOUND":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Device_Discovered, new Pritebex.DCWlan.DCP2PDeviceImpl(rest));
		    break;
		case "P2P-GO-NEG-REQUEST":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_GO_Negotiation_Request, new Pritebex.DCWlan.DCP2PConnectionRequest(rest));
		    break;
		// The three provision-discovery words raise the same event type and differ only in the
		// method text appended to the peer word.
		case "P2P-PROV-DISC-PBC-REQ":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Provision_Discovery_Request, new Pritebex.DCWlan.DCP2PConnectionRequest(words[1] + " method=PushButton"));
		    break;
		case "P2P-PROV-DISC-SHOW-PIN":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Provision_Discovery_Request, new Pritebex.DCWlan.DCP2PConnectionRequest(words[1] + " method=RegistrarSpecified"));
		    break;
		case "P2P-PROV-DISC-ENTER-PIN":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Provision_Discovery_Request, new Pritebex.DCWlan.DCP2PConnectionRequest(words[1] + " method=UserSpecified"));
		    break;
		case "P2P-INVITATION-RECEIVED":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Invitation_Request, new Pritebex.DCWlan.DCP2PInvitationRequest(rest));
		    break;
		case "P2P-GROUP-STARTED":
		    // Reset first so a group whose interface is not found does not keep the previous
		    // group's MAC.
		    groupInterfaceAddress = PhysicalAddress.None;
		    // words[1] is matched against OS interface names; with no match the address stays
		    // None, and it is updated before the event is raised so handlers see the new value.
		    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			if (ni.Name == words[1])
			    groupInterfaceAddress = ni.GetPhysicalAddress();
		    // The whole line, not just rest, is parsed into the profile.
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Group_Started, new Pritebex.DCWlan.P2PProfile(msg));
		    break;
		case "P2P-GROUP-REMOVED":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Group_Removed, rest);
		    break;
		case "P2P-SERV-DISC-RESP":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_P2P_Service_Discovered, new Pritebex.DCWlan.DCP2PServiceDiscResp(rest));
		    break;
		case "AP-STA-CONNECTED":
		    // Colon-separated lowercase MACs are turned into the upper-case, dash-separated form
		    // PhysicalAddress.Parse accepts, for example "aa:bb:cc:dd:ee:ff" becomes
		    // "AA-BB-CC-DD-EE-FF".
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_Device_Connected, PhysicalAddress.Parse(words[1].ToUpper().Replace(':', '-')));
		    break;
		case "AP-STA-DISCONNECTED":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_Device_Disconnected, PhysicalAddress.Parse(words[1].ToUpper().Replace(':', '-')));
		    break;
		case "CTRL-EVENT-CONNECTED":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_ConnectionComplete, rest);
		    break;
		case "CTRL-EVENT-SSID-TEMP-DISABLED":
		    _RaiseEvent(Pritebex.DCWlan.DCEventType.DC_Event_ConnectionAttemptFail, rest);
		    break;
	    }
	}
	catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}
    }

    /// <summary>
    /// All DC events of this adapter are tagged with its interface GUID.
    /// </summary>
    void _RaiseEvent(Pritebex.DCWlan.DCEventType type, Object desc)
    {
	NativeWifi.RaiseDCEvent(m_intfGuid, type, desc);
    }

    /// <summary>
    /// Starts the supplicant on the interface chosen by bStartP2P and, in P2P mode, configures the
    /// device; returns whether the supplicant reported at least one native thread, which can be
    /// true even when P2P setup failed.
    /// </summary>
    public bool UsingP2PInterface(bool bStartP2P, Pritebex.DCWlan.DCP2PConfig config)
    {
        NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::UsingP2PInterface:  {0}  {1} ", bStartP2P, config);

	if (_wpaAdapter != null)
	{
	    Exception _lastException = null;
	    try
	    {
		String intf_name;

		// The P2P and non-P2P modes run the supplicant on different interface names, set on the
		// adapter before Start.
		if (bStartP2P)
		    intf_name = "wi0";
		else
		    intf_name = "wi2";

		_wpaAdapter.adapterName = intf_name;

		tag_wpa_trace_level traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_LAST_ENTRY;
		// SourceLevels are flag combinations, so only an exact match of these values is mapped;
		// Off or a custom mix falls to the default.
		switch (NativeWifi.traceSrcSupplicant.Switch.Level)
		{
		    case SourceLevels.Critical:
		    case SourceLevels.Error:
			    traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_ERROR;
			    break;
		    case SourceLevels.Warning:
			    traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_WARNING;
			    break;
		    case SourceLevels.All:
			    traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO;
			    break;
		    case SourceLevels.Information:
			    traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO;
			    break;
		    case SourceLevels.Verbose:
			    traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_DEBUG;
			    break;
		    case SourceLevels.ActivityTracing:
			    traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_EXCESSIVE;
			    break;
		    default:
			    traceLevel = tag_wpa_trace_level.WPA_TRACE_LEVEL_LAST_ENTRY;
			    break;
		}

		Int32 nthread = 0;

		nthread = _wpaAdapter.Start(traceLevel);
		// A positive thread count is taken as the supplicant running.
		_wpa_supplicant_running = (nthread > 0);
		NativeWifi.traceSrc.TraceInformation("p2p supplicant server started, native thread {0}", nthread);

		// With the separate-log attribute set to "yes", tracing goes to the log file (whose
		// previous copy is backed up first); otherwise an empty path is passed.
		if (NativeWifi.traceSrcSupplicant.UseSeperatedLogFileAttribute.ToLower() == "yes")
		{
		    nthread = _wpaCtl.EnableTrace(GetSupplicantLogFilePath());
		}
		else
		    nthread = _wpaCtl.EnableTrace("");
		NativeWifi.traceSrc.TraceInformation("wpa ctl trace enabled, native thread {0}, tracelLevel {1}", nthread, traceLevel);

		// Set before P2PConfigDevice because that method, and P2PConfigUpdate below, do nothing
		// unless _p2pMode is true.
		_p2pMode = bStartP2P;

		if (bStartP2P == true && P2PConfigDevice(config) == true) 
		{
		    // The device address is read from the supplicant only after configuration succeeded.
		    _p2p_dev_addr = new PhysicalAddress(_wpaAdapter.p2pDevAddr);
		    _peers = new ObservableCollection<Pritebex.DCWlan.DCP2PDevice>();
		    _rpeers = new ReadOnlyObservableCollection<Pritebex.DCWlan.DCP2PDevice>(_peers);

		    // Loading needs the running supplicant, since every saved profile is pushed to it as a
		    // persisted group.
		    _LoadP2pProfiles();
		    // Applies listen/operating channels and group owner intent after the device identity
		    // is set.
		    P2PConfigUpdate(config);
		} else
		{
		    // Non-P2P start or failed configuration leaves no device address and turns P2P mode
		    // off.
		    _p2p_dev_addr = PhysicalAddress.None;
		    _p2pMode = false;
		}
	    } catch (Exception exp)
	    {
		// Any failure, including log file backup, marks the supplicant as not running.
		_lastException = exp;
		_wpa_supplicant_running = false;
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	    }
	}

	return _wpa_supplicant_running;
    }

    public void UpdateP2PPeerList(Pritebex.DCWlan.DCEventArgs arg)
    {
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::UpdateP2PPeerList:  {0} ", arg.eventObj);

	// Only the discovered-device and service-discovered event types change the list; others are
	// ignored.
	if (arg.eventObj != null && 
		arg.type == Pritebex.DCWlan.DCEventType.DC_Event_P2P_Device_Discovered)
	{
	    // The event object must be a DCRawDevice; another type throws InvalidCastException out of
	    // this method.
	    Pritebex.DCWlan.DCRawDevice cur_node = (Pritebex.DCWlan.DCRawDevice)arg.eventObj;
	    PhysicalAddress _d_addr = cur_node.Address;

	    // Skips our own device: exact match, or a match of the hex strings from the second digit
	    // on, so "12AABBCCDDEE" and "22AABBCCDDEE" count as the same device.
	    if ((_d_addr != PhysicalAddress.None)
		    && (!_p2p_dev_addr.Equals(_d_addr))
		    && (string.Compare(_d_addr.ToString(), 1, _p2p_dev_addr.ToString(), 1, _d_addr.ToString().Length - 1) != 0))
	    {
		if (arg.type == Pritebex.DCWlan.DCEventType.DC_Event_P2P_Device_Discovered)
		{
		    Exception _lastException = null;
		    Pritebex.DCWlan.DCP2PDeviceImpl p2PDevice = null;
		    try
		    {
			// The event only gives the address; the full peer record is fetched from the
			// supplicant, and a failed fetch leaves the list unchanged.
			tag_p2p_device peer = _wpaAdapter.get_p2pPeerDevice(_d_addr.GetAddressBytes());

			p2PDevice = new Pritebex.DCWlan.DCP2PDeviceImpl(peer);
		    } catch (Exception exp)
		    {
			_lastException = exp;
			NativeWifi.traceSrc.TraceInformation(_lastException.Message);
		    }

		    if (p2PDevice != null)
		    {
			// Remove then Add replaces a stale entry and moves the device to the end of the
			// observable list, using DCP2PDeviceImpl equality.
			if (_peers.Contains(p2PDevice))
			{
			    _peers.Remove(p2PDevice);
			}
			_peers.Add(p2PDevice);
		    }
		}
	    }
	}
	else if (arg.eventObj != null &&
		arg.type == Pritebex.DCWlan.DCEventType.DC_Event_P2P_Service_Discovered)
	{
	    Pritebex.DCWlan.DCP2PServiceDiscResp serviceResp = (Pritebex.DCWlan.DCP2PServiceDiscResp)arg.eventObj;

	    NativeWifi.traceSrc.TraceInformation("Update peer serivce, service address: {0}, {1} ", serviceResp.peerAddr.ToString(), serviceResp.serviceDesc);

	    // Only the first peer with the response's address is updated; the loop ends at it.
	    foreach (Pritebex.DCWlan.DCP2PDevice curPeer in _peers)
	    {
		if (curPeer.Address.Equals(serviceResp.peerAddr) == true)
		{
		    // Only UPnP responses are stored; other service types are matched but not recorded.
		    if (serviceResp.serviceType == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_Upnp)
		    {
			ObservableCollection<String> _upnpServices = ((Pritebex.DCWlan.DCP2PDeviceImpl)curPeer)._upnpServices;
			if (_upnpServices != null)
			    _upnpServices.Add(serviceResp.serviceDesc);
		    }
		    break;
		}
	    }
	}
    }

    /// <summary>
    /// A null pin starts push-button WPS and returns ""; otherwise PIN WPS returns the device PIN
    /// from the supplicant, or "" when the call throws.
    /// </summary>
    public String StartWPSMethod(String pin, PhysicalAddress bssid)
    {
	// An empty BSSID is passed when none is given.
	byte[] _bssid = new byte[0];

	String devicePin = "";
	try
	{
	    if (bssid != null)
		_bssid = bssid.GetAddressBytes();

	    if (pin == null)
		_wpaAdapter.StartWPSPushButtonControl(_bssid);
	    else
		devicePin = _wpaAdapter.StartWPSPinMethod(_bssid, pin);
	}
	catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}

	return devicePin;
    }

    /// <summary>
    /// Records a group profile and which devices belong to it, tells the supplicant about the
    /// persisted group, then writes both maps to disk.
    /// </summary>
    public void SaveP2pNetwork(Pritebex.DCWlan.DCHostProfile profile, List<Pritebex.DCWlan.DCDevice> devices)
    {
	String profileName = profile.profileName;

	Pritebex.DCWlan.P2PProfile _new_myProfile = new Pritebex.DCWlan.P2PProfile(profile);

	// Overwrites any profile saved under the same name.
	_p2pProfiles[profileName] = _new_myProfile;

	try
	{
	    // A supplicant failure is only traced; the profile and device map are still saved.
	    _wpaAdapter.P2PConfigPersistedGroup(profile.ssid, profile.wpapsk, profile.hostMode, profile.bssid.GetAddressBytes());
	} catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}

	foreach (Pritebex.DCWlan.DCDevice d in devices)
	{
	    if (d.p2pDevice != null)
	    {
		// Devices without a P2P device are skipped; a device already mapped is moved to this
		// profile.
		_p2pDeviceProfileNames[d.p2pDevice.Address.ToString()] = profileName;
	    }
	}

	_SaveP2pProfiles();
    }

    /// <summary>
    /// True only while the supplicant runs in P2P mode with a configured device; it gates
    /// P2PConfigDevice and P2PConfigUpdate.
    /// </summary>
    bool _p2pMode = false;

    /// <summary>
    /// Own P2P device address; PhysicalAddress.None outside P2P mode. Peer filtering compares
    /// against it.
    /// </summary>
    PhysicalAddress _p2p_dev_addr;

    /// <summary>
    /// Null until EnableDisplay(true); UpdateDisplayIEs reads it.
    /// </summary>
    DCWFDInfoElements _displayIEs;

    /// <summary>
    /// Sends device identity and WPS settings to the supplicant; returns true only in P2P mode and
    /// only when the native call did not throw.
    /// </summary>
    bool P2PConfigDevice(Pritebex.DCWlan.DCP2PConfig config)
    {
	bool bRet = false;
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCP2PVInterface::P2PConfigDevice:  {0} ", config);

	if (_p2pMode == true)
	{
	    Pritebex.DCWlan.DCP2PConfig new_config;
	    // A config without a manufacturer is replaced by default settings rather than partly used.
	    if (config != null && config.manufacturer != null)
		new_config =  config;
	    else
		new_config = new Pritebex.DCWlan.DCP2PConfig();

	    {
		String peer_keypad_pin = "1-0050F204-1";
		String fix_process_req = "-";

		String devName = StringToUTF8Octecs(new_config.devName);
		// Written back into the config object, which is the caller's object when it was accepted
		// above.
		new_config.devName = devName;

		String wps_method = null;
		// Unknown methods leave wps_method null.
		switch (new_config.wps_method)
		{
		    case Pritebex.DCWlan.WPSMethod.WPS_PIN_DISPLAY:
			wps_method = "display";
			break;
		    case Pritebex.DCWlan.WPSMethod.WPS_PIN_KEYPAD:
			wps_method = "keypad";
			break;
		    case Pritebex.DCWlan.WPSMethod.WPS_PUSH_BUTTON:
			wps_method = "push_button";
			break;
		}

		if (devName.Length != devName.Length)
		    fix_process_req += "DC3.X";
		else
		    fix_process_req += devName;

		// Capped at 20 chars: a 20-char devName gives "-" plus 20 chars, 21 in all, cut to the
		// dash and the first 19 chars of the name.
		if (fix_process_req.Length > 20)
		    fix_process_req = fix_process_req.Substring(0, 20);

		int listen_channel = new_config.listen_channel;
		// Channels 0 to 11 get class 81 on the config object; other channels keep their class.
		if (listen_channel >= 0 && listen_channel <= 11)
		{
		    new_config.listen_class = 81;
		}

		int op_channel = new_config.op_channel;
		if (op_channel >= 0 && op_channel <= 11)
		{
		    new_config.op_class = 81;
		}

		bool supportDiff = false;
		try
		{
		    // Use wpa lib function
		    _wpaAdapter.P2PConfig(devName,
								peer_keypad_pin, 
								StringToUTF8Octecs(new_config.manufacturer), 
								StringToUTF8Octecs(new_config.model), 
								StringToUTF8Octecs(new_config.modelNum), 
								StringToUTF8Octecs(new_config.SerialNum), 
								fix_process_req, 
								wps_method);
								
		    // Reached only when P2PConfig returned without throwing.
		    supportDiff = true;
		}
		catch (Exception exp)
		{
		    _lastException = exp;
		    // A failed configuration marks the supplicant as not running, which UsingP2PInterface
		    // then returns.
		    _wpa_supplicant_running = false;
		    bRet = false;
		    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
		}

		if (supportDiff)
		    bRet = true;
	    }
	}
	return bRet;
    }

    /// <summary>
    /// Maps native trace levels to TraceEventType: 0-1 Verbose, 2-3 Information, 4 Warning, 5
    /// Error, any other value Information.
    /// </summary>
    public static void _WpaTraceMsg(uint level, String msg)
    {
	TraceEventType t = TraceEventType.Information;
	switch (level)
	{
	    case 0:
	    case 1:
		t = TraceEventType.Verbose;
		break;
	    case 2:
	    case 3:
		t = TraceEventType.Information;
		break;
	    case 4:
		t = TraceEventType.Warning;
		break;
	    case 5:
		t = TraceEventType.Error;
		break;
	}
	NativeWifi.traceSrcSupplicant.TraceEvent(t, 0, msg);
    }

    #region WLAN Adapter implementation
    // get the state of the current interface
    // returns 0 if succeed, WLAN error code if failed.
    public override uint GetState()
    {
	// Only the supplicant's completed state counts as connected; every other state, including
	// scanning or associating, reads as disconnected.
	uint retval = 0;

	try
	{
	    tag_wpa_states state = _wpaAdapter.state;

	    if (state == tag_wpa_states.WPA_COMPLETED)
		m_state = _WLAN_INTERFACE_STATE.wlan_interface_state_connected;
	    else if (state == tag_wpa_states.WPA_DISCONNECTED)
		m_state = _WLAN_INTERFACE_STATE.wlan_interface_state_disconnected;
	    else
		m_state = _WLAN_INTERFACE_STATE.wlan_interface_state_disconnected;
	} catch (Exception exp)
	{
	    // On failure the native last-error value is returned and m_state keeps its previous value.
	    retval = NativeRuntime.GetLastError();
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}
	return retval;
    }

    // get current SSID.
    // returns the SSID if successful; "" if not connected or failed.
    public override string GetCurrentSsid()
    {
	String retval = "";
	// GetState returns 0 on success, so the BSS is read only after the state query worked, whether
	// or not the state is connected.
	if (0 == GetState())
	{
	    try
	    {
		tag_WPA_BSS current_bss = _wpaAdapter.current_bss;
		retval = current_bss.ssid;
		if (retval == null)
		    retval = "";
	    } catch (Exception exp)
	    {
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	    }
	}
	return retval;
    }

    public override byte[] GetCurrentBssid()
    {
	byte[] bssid;

	Exception _lastException = null;

	bssid = null;

	if (0 == GetState())
	{
	    try
	    {
		tag_WPA_BSS current_bss = _wpaAdapter.current_bss;
		// A missing BSSID gives the bytes of PhysicalAddress.None; null is returned only when the
		// state query or the BSS read fails.
		bssid = current_bss.bssid;
		if (bssid == null)
		    bssid = System.Net.NetworkInformation.PhysicalAddress.None.GetAddressBytes();
	    } catch (Exception exp)
	    {
		_lastException = exp;
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	    }
	}
	return bssid;
    }

    // get radio channel. 
    // return channel if successful; 0 if not connected or failed.
    public override uint GetCurrentChannel()
    {
	uint retval = 0;
	if (0 == GetState())
	{
	    try
	    {
		tag_WPA_BSS current_bss = _wpaAdapter.current_bss;
		retval = (uint)current_bss.freq;
	    } catch (Exception exp)
	    {
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	    }
	    // The frequency selects the band for the conversion: 5180 is above 5000 and uses DOT11A,
	    // 2437 uses DOT11G.
	    if (retval > 5000)
		return ConvertGHztoCh(retval, Pritebex.DCWlan.DCWirelessBand.DC_DOT11A);
	}
	// A failed state query or BSS read converts 0 with DOT11G.
	return ConvertGHztoCh(retval, Pritebex.DCWlan.DCWirelessBand.DC_DOT11G);
    }

    // get signal strength. 
    // return strength (0 weakest, 254 strongest) if successful; 0 if not connected or failed.
    public override uint GetCurrentSignal()
    {
	uint retval = 0;
	if (0 == GetState())
	{
	    try
	    {
		tag_WPA_BSS current_bss = _wpaAdapter.current_bss;
		// The supplicant's quality value is returned as it is, cast to uint.
		retval = (uint)current_bss.qual;
	    } catch (Exception exp)
	    {
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	    }
	}
	return retval;
    }

    // get profile name of the current interface
    // returns name if succeed, null if the interface doesn't recognize the current profile. 
    public override string GetCurrentProfileName()
    {
	return null;
    }

    // create a new profile
    // returns 0 if succeed, WLAN error code if failed.
    public override uint CreateNewProfile(Pritebex.DCWlan.DCProfile profile)
    {
	return base.CreateNewProfile(profile);
    }

    // launch the UI for profle editing
    // returns 0 if succeed, AddProfileErr if failed.
    public override unsafe uint EditProfileUI(string name, HWND__ *hWnd)
    {
	return base.EditProfileUI(name, hWnd);
    }

    // delete a profile
    // returns 0 if succeed, WLAN error code if failed.
    public override uint DeleteProfile(String name)
    {
	return base.DeleteProfile(name);
    }

    public override uint ConnectProfile(String name)  // DeviceInterface
    {
	Exception _lastException = null;

	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::ConnectProfile:  {0} ", name);

	// Only PSK profiles can be connected; profiles without a PSK throw DCException.
	Pritebex.DCWlan.DCProfile profile = GetProfile(name);

	if (profile.wpapsk != null && profile.wpapsk.Length > 0) 
	{
	    uint rt = 0;

	    try
	    {
		// The profile always overwrites supplicant network 0, which is then connected.
		_wpaAdapter.ConfigNetwork0_PSK(profile.ssid, profile.wpapsk);
		_wpaAdapter.ConnectNetwork(0);
	    } catch (Exception exp)
	    {
		_lastException = exp;
		// Any supplicant failure is reported with this fixed error code.
		rt = 0x54F;
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	    }
	    return rt;
	}
	else
	{
	    throw new Pritebex.DCWlan.DCException("WPA Supplicant does not support this profile");
	}
    }

    public override uint RenameProfile(String oldname, String newname) 
    {
        return base.RenameProfile(oldname, newname);
    }
    
    public override uint SetProfilePosition(String profileName, uint pos)
    {
	throw new Pritebex.DCWlan.DCException("WPA Supplicant function not implemented");
    }

    public override String ExportProfile(String name)
    {
        return base.ExportProfile(name);
    }

    public override uint ImportProfile(String xmlProfile, bool overWrite)
    {
        return base.ImportProfile(xmlProfile, overWrite);
    }

    public override Pritebex.DCWlan.DCProfile GetProfile(String profileName)
    {
        return base.GetProfile(profileName);
    }

    // disconnect from current network connection.
    // returns 0 if succeed, WLAN error code if failed.
    public override uint DisconnectNetwork()
    {
	uint retval = 0;
	Exception _lastException = null;

	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::DisconnectNetwork: ");

	try
	{
	    _wpaAdapter.Disconnect();

	} catch (Exception exp)
	{
	    _lastException = exp;
	    // Any supplicant failure is reported with this fixed error code, like Scan and
	    // ConnectProfile.
	    retval = 0x54F;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return retval;
    }

    // update the visible network list. this method will flush any existing network list
    public override uint Scan()	//DeviceInterface
    {
	uint retval = 0;
	Exception _lastException = null;

	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::Scan: ");

	try
	{
	    _wpaAdapter.Scan();
	} catch (Exception exp)
	{
	    _lastException = exp;
	    retval = 0x54F;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return retval;
    }

    public override String[] GetProfiles()
    {
        return base.GetProfiles();
    }

    // get the visible networks from this interface. return visible network list, null if error
    public override Pritebex.DCWlan.DCNetwork[] GetNetworkList()
    {
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::GetNetworkList: ");
	throw new Pritebex.DCWlan.DCException("WPA Supplicant function not implemented");
    }

    public override bool IsSoftAPRunning()
    {
	return false;
    }
    
    public override string GetAPssid()
    {
	Exception _lastException = null;
	string ssid = null;
	bool goMode = false;
	byte[] psk = null;

	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::GetAPssid: ");

	try
	{
	    // Only the SSID is used; the GO state and PSK are discarded, and the SSID stays null when
	    // the call throws.
	    goMode = _wpaAdapter.P2PGetGOState(out ssid, out psk);
	}
	catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}

	return ssid;
    }

    public override WlanSta[] GetAPDeviceList()
    {
	tag_sta_info[] _list = null;
	WlanSta[] _ret_list = null;

	Exception _lastException = null;

	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::GetAPDeviceList: ");

	_ret_list = null;
	try
	{
	    // Each station record becomes a WlanSta; null is returned when the supplicant gives no
	    // list or throws.
	    _list = _wpaAdapter.staList;

	    if (_list != null)
	    {
		_ret_list = new WlanSta[_list.Length];
		for (int i = 0; i < _list.Length; i++)
		{
		    _ret_list[i] = new WlanSta(_list[i]);
		}
	    }
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return _ret_list;
    }

    #endregion

    #region Pritebex.DCWlan.DCP2PVInterface implementation

    // P2P interface related
    public virtual	void	StartDiscovery()
    {
	// The no-argument form passes timeout 0 and full discovery.
	StartDiscovery((uint)0, Pritebex.DCWlan.DCP2PVInterface.P2PDiscoveryType.Full);
    }

    public virtual	void	StartDiscovery(uint timeout, Pritebex.DCWlan.DCP2PVInterface.P2PDiscoveryType t)
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartDiscovery:  {0}  {1} ", timeout, t);

	// Cleared first so the list is rebuilt only from devices found by this search.
	_peers.Clear();

	tag_p2p_discovery_type eD;
	// Social and Progressive map to their supplicant modes; any other type starts with a full
	// search.
	if (t == Pritebex.DCWlan.DCP2PVInterface.P2PDiscoveryType.Social)
	    eD = tag_p2p_discovery_type.P2P_FIND_ONLY_SOCIAL ;
	else if (t == Pritebex.DCWlan.DCP2PVInterface.P2PDiscoveryType.Progressive)
	    eD = tag_p2p_discovery_type.P2P_FIND_PROGRESSIVE;
	else
	    eD = tag_p2p_discovery_type.P2P_FIND_START_WITH_FULL;

	try
	{
	    _wpaAdapter.P2PDiscover(timeout, eD);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
    }

    public virtual	void	ConnectPeer(Pritebex.DCWlan.DCP2PDevice peer, bool persistent)
    {
	String pin = "";
	tag_p2p_wps_method method = tag_p2p_wps_method.P2P_WPS_PUSH_BUTTON;
	// An empty pin makes _ConnectPeer use push button regardless of the method passed.
	_ConnectPeer(peer.p2pDeviceAddress, pin, method, persistent);
    }

    public virtual	String	ConnectPeerUsingRandomPin(Pritebex.DCWlan.DCP2PDevice peer, bool persistent)
    {
	// A null pin makes _ConnectPeer use the supplicant's own PIN and return the PIN it generated.
	return _ConnectPeer(peer.p2pDeviceAddress, null, tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN, persistent);
    }

    public virtual	void	ConnectPeerUsingPeerPin(Pritebex.DCWlan.DCP2PDevice peer, String pin, bool persistent)
    {
	tag_p2p_wps_method method = tag_p2p_wps_method.P2P_WPS_USE_PEER_DISPLAY_PIN;
	_ConnectPeer(peer.p2pDeviceAddress, pin, method, persistent);
    }

    public virtual	void	ConnectPeerUsingMyPin(Pritebex.DCWlan.DCP2PDevice peer, String pin, bool persistent)
    {
	tag_p2p_wps_method method = tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN;
	// The pin must be 8 chars or _ConnectPeer throws; the supplicant-PIN method is kept as given.
	_ConnectPeer(peer.p2pDeviceAddress, pin, method, persistent);
    }

    public virtual	Pritebex.DCWlan.DCP2PDevice	GetPeerInfo(System.Net.NetworkInformation.PhysicalAddress mac)
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::GetPeerInfo: {0}", mac);

	Pritebex.DCWlan.DCP2PDeviceImpl p2pInfo = null;
	tag_p2p_device peer = default(tag_p2p_device);

	try
	{
	    // A peer record with no device name counts as unknown and gives null, as does a failed
	    // lookup.
	    peer = _wpaAdapter.get_p2pPeerDevice(mac.GetAddressBytes());

	    if (!String.IsNullOrEmpty(peer.device_name))
	    {
		p2pInfo = new Pritebex.DCWlan.DCP2PDeviceImpl(peer);
	    }
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}

	return p2pInfo;
    }

    public virtual	Pritebex.DCWlan.DCP2PDevice[]	GetPeerList()
    {
	tag_p2p_device[] _list = null;
	Pritebex.DCWlan.DCP2PDeviceImpl[] _ret_list = null;
	Exception _lastException = null;

	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::GetPeerList: ");

	_ret_list = null;
	try
	{
	    // Our own device can appear in the supplicant's list; its entries are counted first to
	    // size the result, then skipped.
	    _list = _wpaAdapter.get_p2pPeerList(true);

	    if (_list != null && _list.Length > 0)
	    {
		PhysicalAddress peer_mac;

		Int32 valid_peers = 0;

		for (int c = 0; c < _list.Length; c++)
		{
		    peer_mac = new PhysicalAddress(_list[c].interface_addr);
		    // Same comparison as in UpdateP2PPeerList, from the second hex digit on.
		    if ((string.Compare(peer_mac.ToString(), 1, _p2p_dev_addr.ToString(), 1, peer_mac.ToString().Length - 1) == 0))
		    {
			valid_peers++;
		    }
		}

		Int32 peer_cnt = _list.Length;

		// With 3 peers of which 1 is our own address, the result has 2 entries; when every entry
		// is our own, or the list is empty, null is returned.
		if (peer_cnt > valid_peers)
		{
		    _ret_list = new Pritebex.DCWlan.DCP2PDeviceImpl[peer_cnt-valid_peers];

		    int j = 0;
		    for (int i = 0; i < _list.Length; i++)
		    {
			PhysicalAddress cur_mac = new PhysicalAddress(_list[i].interface_addr);

			if (string.Compare(cur_mac.ToString(), 1, _p2p_dev_addr.ToString(), 1, cur_mac.ToString().Length - 1) != 0)
			{
			    _ret_list[j] = new Pritebex.DCWlan.DCP2PDeviceImpl(_list[i]);
			    j++;
			}
		    }
		}
	    }
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return _ret_list;
    }

    public virtual	void	StopDiscovery()
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StopDiscovery: ");

	try
	{
	    _wpaAdapter.P2PStopDiscover();
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
    }

    public virtual	void	FlushDeviceList()
    {
	try
	{
	    _wpaAdapter.P2PFlushDeviceList();
	} catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}
    }

    public virtual	void	StartNewGroup(bool persistent, int freq)
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartNewGroup:  {0} ", persistent);

	try
	{
	    _wpaAdapter.P2PAddGroup(persistent, freq);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
    }

    public virtual	void	StartNewGroup(bool persistent)
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartNewGroup:  {0} ", persistent);

	try
	{
	    int freq = 0;
	    // Frequency 0 is passed when none is given.
	    _wpaAdapter.P2PAddGroup(persistent, 0);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
    }

    public virtual	bool	StartPersistedGroup(String name, int freq)
    {
	bool started = false;
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartPersistedGroup:  {0} ", name);

	try
	{
	    // Returns false when the supplicant refuses or throws.
	    started = _wpaAdapter.P2PStartPersitedGroup(name, freq);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return started;
    }

    public virtual	bool	StartPersistedGroup(String ssidName)
    {
	bool started = false;
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartPersistedGroup:  {0} ", ssidName);

	try
	{
	    int freq = 0;
	    started = _wpaAdapter.P2PStartPersitedGroup(ssidName, freq);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return started;
    }

    public virtual	bool	StartPersistedGroup(Pritebex.DCWlan.P2PProfile myProfile)
    {
	bool started = false;
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartPersistedGroup:  {0} ", myProfile.ssid);

	try
	{
	    // The group is registered with the supplicant before starting it by SSID; an unparsable
	    // bssidStr throws, is traced and leaves started false.
	    _wpaAdapter.P2PConfigPersistedGroup(myProfile.ssid, myProfile.psk, myProfile.goMode, 
						System.Net.NetworkInformation.PhysicalAddress.Parse(myProfile.bssidStr).GetAddressBytes());

	    int freq = 0;
	    started = _wpaAdapter.P2PStartPersitedGroup(myProfile.ssid, freq);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return started;
    }

    public virtual	bool	StartPersistedGroup()
    {
	bool started = false;
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartPersistedGroup:   ");

	try
	{
	    int freq = 0;
	    // An empty name is passed to the supplicant when no group is named.
	    started = _wpaAdapter.P2PStartPersitedGroup("", freq);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return started;
    }

    public virtual	void	CancelConnecting()
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCP2PVInterface::CancelConnecting: ");

	try
	{
	    _wpaAdapter.P2PCancelConnecting();
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
    }

    public virtual	void	EnableHT40Mode(bool enable)
    {
	try
	{
	    _wpaAdapter.EnableHT40Mode(enable);
	} catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}
    }

    public virtual	void	JoinPeerGroup(Pritebex.DCWlan.DCP2PDevice peer, String pin, bool persistent)
    {
	int hr = -1;
	tag_p2p_wps_method method = tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN;
	String ssid = null;
	Exception _lastException = null;

	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::JoinPeerGroup:  {0}  {1} ", peer, pin);

	// A null pin throws; an empty pin joins by push button and an 8-char pin uses the peer's
	// displayed PIN; any other length throws before the supplicant is called.
	if (pin != null)
	{
	    if (pin.Length == 0)
		method = tag_p2p_wps_method.P2P_WPS_PUSH_BUTTON;
	    else if (pin.Length == 8)
		method = tag_p2p_wps_method.P2P_WPS_USE_PEER_DISPLAY_PIN;
	    else
		throw new Pritebex.DCWlan.DCException("Inavalid pin");

	    try
	    {
		// The join flag is true here, unlike _ConnectPeer; the SSID written through ref is not
		// used.
		hr = _wpaAdapter.P2PConnectPeer(peer.p2pDeviceAddress.GetAddressBytes(), pin, method, true, persistent, ref ssid);
	    } catch (Exception exp)
	    {
		_lastException = exp;
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	    }

	    // A negative result or a thrown call (hr stays -1) both end in DCException.
	    if (hr < 0)
	    {
		throw new Pritebex.DCWlan.DCException("P2P connect failed: reason unknown.");
	    }
	}
	else
	{
	    throw new Pritebex.DCWlan.DCException("Inavalid pin");
	}
    }

    public virtual	void	JoinPeerGroup(Pritebex.DCWlan.DCP2PDevice peer, bool persistent)
    {
	JoinPeerGroup(peer, "", persistent);
    }

    public virtual	String	JoinPeerGroupUsingRandomPin(Pritebex.DCWlan.DCP2PDevice peer, bool persistent)
    {
	int hr = -1;
	tag_p2p_wps_method method = tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN;
	Exception _lastException = null;

	NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCP2PVInterface::JoinPeerGroupUsingRandomPin:  {0} ", peer);

	String genPin = "";
	String returnPin = genPin;
	String _ssid = returnPin;

	try
	{
	    // An empty pin with the supplicant-PIN method; the PIN the supplicant writes through the
	    // ref is returned.
	    hr = _wpaAdapter.P2PConnectPeer(peer.p2pDeviceAddress.GetAddressBytes(), _ssid, method, true, persistent, ref returnPin);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}

	if (hr < 0)
	{
	    throw new Pritebex.DCWlan.DCException("P2P connect failed: reason unknown.");
	}
	return returnPin;
    }

    public virtual	bool	InvitePeer(Pritebex.DCWlan.DCP2PDevice peer)
    {
	// False when the supplicant refused the invitation; the error is logged.
	return InvitePeerToGroup("wi1", peer.p2pDeviceAddress, PhysicalAddress.None);
    }

    public virtual	void	SendP2PDiscProvRequest(PhysicalAddress peerAddr, Pritebex.DCWlan.WPSMethod method)
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::SendP2PDiscProvRequest:  {0}", peerAddr.ToString());

	// Display maps to the supplicant's own PIN, keypad to the peer's displayed PIN, and push
	// button or any other value to push button.
	tag_p2p_wps_method wpaMethod = tag_p2p_wps_method.P2P_WPS_PUSH_BUTTON;
	switch (method)
	{
	    case Pritebex.DCWlan.WPSMethod.WPS_PIN_DISPLAY: wpaMethod = tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN; break;
	    case Pritebex.DCWlan.WPSMethod.WPS_PIN_KEYPAD:  wpaMethod = tag_p2p_wps_method.P2P_WPS_USE_PEER_DISPLAY_PIN; break;
	    case Pritebex.DCWlan.WPSMethod.WPS_PUSH_BUTTON:
	    default:
		wpaMethod = tag_p2p_wps_method.P2P_WPS_PUSH_BUTTON; break;
	}

	try
	{
	    _wpaAdapter.P2PSendProvReq(peerAddr.GetAddressBytes(), wpaMethod);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
    }

    public virtual	ReadOnlyObservableCollection<Pritebex.DCWlan.DCP2PDevice>	peers
    {
	// Null until UsingP2PInterface succeeds in P2P mode.
	get { return _rpeers; }
    }

    public virtual	void	StartListen(uint timeoutSec)
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartListen: {0}", timeoutSec);

	try
	{
	    _wpaAdapter.P2PListen(timeoutSec);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
    }

    public virtual	void	StartListen()
    {
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::StartListen: ");

	// Listens for 300 seconds; unlike the timed overload, native exceptions are not caught here.
	_wpaAdapter.P2PListen(300);
    }

    // config device discoverability and group owner intent
    public virtual	bool	P2PConfigUpdate(Pritebex.DCWlan.DCP2PConfig config)
    {
	bool bRelt = false;
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("Pritebex::DCWlan::DCP2PVInterface::P2PConfigUpdate:  {0} ", config);

	if (_p2pMode)
	{
	    // A null config counts as success without touching the supplicant; outside P2P mode the
	    // method returns false.
	    if (config == null)
		return true;

	    {
		int op_channel;

		int listen_channel = config.listen_channel;
		// Listen class is set only for channels 0 to 11; other listen channels keep the class the
		// caller set.
		if (listen_channel >= 0 && listen_channel <= 11)
		{
		    config.listen_class = 81;
		}

		op_channel = config.op_channel;
		// Operating channel ranges pick the class: 0-11 gives 81, 36-48 gives 115, 149-161 gives
		// 124; for example op_channel 44 sets op_class 115. Other channels keep their class, and
		// the caller's config is changed in place.
		if (op_channel >= 0 && op_channel <= 11)
		{
		    config.op_class = 81;
		}
		else if (op_channel >= 36 && op_channel <= 48)
		{
		    config.op_class = 115;
		}
		else if (op_channel >= 149 && op_channel <= 161)
		{
		    config.op_class = 124;
		}

		try
		{
		    _wpaAdapter.P2PConfigOperation(config.go_intent, config.listen_channel, config.op_channel, 
						config.listen_class, config.op_class);

		    // True only when the supplicant accepted the settings.
		    bRelt = true;
		} catch (Exception exp)
		{
		    _lastException = exp;
		    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
		}
	    }
	}
	return bRelt;
    }

    public virtual	Pritebex.DCWlan.P2PProfile	Reconnect(Pritebex.DCWlan.DCRawDevice d)
    {
	String ssid;
	// P2PProfile is a value type, so this is an all-default profile, returned when no saved
	// profile matches or the invitation fails.
	Pritebex.DCWlan.P2PProfile profile = default(Pritebex.DCWlan.P2PProfile);

	try
	{
	    Pritebex.DCWlan.P2PProfile savedProfile = _GetSavedP2pProfile(d);
	    ssid = savedProfile.ssid;

	    if (!String.IsNullOrEmpty(ssid))
	    {
		// Invites the peer into the saved persisted group by SSID; the saved profile is returned
		// only when the supplicant reports success.
		if (_wpaAdapter.P2PInivtePersistedGroup(ssid, 
			d.Address.GetAddressBytes()) == true)
		{
		    profile = savedProfile;
		}
	    }
	}
	catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}

	return profile;
    }

    public virtual	Pritebex.DCWlan.P2PProfile	Reconnect(Pritebex.DCWlan.DCP2PDevice peer)
    {
	return Reconnect((Pritebex.DCWlan.DCRawDevice)peer);
    }

    public virtual	Pritebex.DCWlan.P2PProfile	AcceptReconnect(Pritebex.DCWlan.DCP2PDevice peer)
    {
	String ssid;
	Pritebex.DCWlan.P2PProfile profile = default(Pritebex.DCWlan.P2PProfile);

	try
	{
	    Pritebex.DCWlan.P2PProfile savedProfile = _GetSavedP2pProfile((Pritebex.DCWlan.DCRawDevice)peer);

	    ssid = savedProfile.ssid;
	    if (!String.IsNullOrEmpty(ssid))
	    {
		// Instead of inviting, this side starts the saved persisted group itself at frequency 0.
		if (_wpaAdapter.P2PStartPersitedGroup(ssid, 0) == true)
		{
		    profile = savedProfile;
		}
	    }
	}
	catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}

	return profile;
    }

    public virtual	bool	IsReconnectable(PhysicalAddress d)
    {
	// A profile boxed as ValueType; the result is true only when its ssid is neither null nor
	// empty.
	ValueType info = _GetSavedP2pProfile(d);

	if (info != null && 
		((Pritebex.DCWlan.P2PProfile)info).ssid != null &&
		((Pritebex.DCWlan.P2PProfile)info).ssid != "")
	    return true;

	return false;
    }

    public virtual	bool	IsReconnectable(Pritebex.DCWlan.DCRawDevice d)
    {
	if (!String.IsNullOrEmpty(_GetSavedP2pProfile(d.Address).ssid))
	    return true;

	return false;
    }

    public virtual	String	IsReconnectable(Pritebex.DCWlan.DCP2PDevice peer)
    {
	ValueType info = _GetSavedP2pProfile(peer.Address);
	// Returns the matched profile's SSID, or the default profile's SSID when the address has no
	// saved profile.
	return info == null ? null : ((Pritebex.DCWlan.P2PProfile)info).ssid;
    }

    public virtual	bool		RemoveReconnectable(Pritebex.DCWlan.DCRawDevice peer)
    {
	bool removed = false;

	// Exact address key first; otherwise the first key matching from the second hex digit on is
	// removed.
	if (_p2pDeviceProfileNames.ContainsKey(peer.Address.ToString()))
	{
	    _p2pDeviceProfileNames.Remove(peer.Address.ToString());
	    removed = true;
	}
	else
	{
	    foreach (KeyValuePair<String, String> ent in _p2pDeviceProfileNames)
	    {
		PhysicalAddress _d = PhysicalAddress.Parse(ent.Key);

		if (string.Compare(_d.ToString(), 1, peer.Address.ToString(), 1, peer.Address.ToString().Length - 1) == 0)
		{
		    _p2pDeviceProfileNames.Remove(ent.Key);
		    removed = true;
		    // Leaving the loop right after Remove is needed, since continuing to enumerate a
		    // changed Dictionary throws.
		    break;
		}
	    }
	}

	// Only the device mapping is removed; the profile stays in _p2pProfiles. The files are
	// rewritten only when something changed.
	if (removed)
	    _SaveP2pProfiles();

	return removed;
    }

    public virtual	List<PhysicalAddress>	GetReconnectableDevices()
    {
	List<PhysicalAddress> addrs = new List<PhysicalAddress>(0);

	foreach (KeyValuePair<String, String> ent in _p2pDeviceProfileNames)
	{
	    // Keys are in PhysicalAddress.ToString form, which Parse reads back.
	    PhysicalAddress addr = PhysicalAddress.Parse(ent.Key);

	    addrs.Add(addr);
	}

	return addrs;
    }

    public virtual	bool	EnableServiceDiscovery(Pritebex.DCWlan.DCP2PVInterface.P2PServiceType type, String service)
    {
	byte[] type_buf;
	int hr;
	bool bRelt = false;
	byte[] query_buf;
	int i;
	byte[] len_buf = null;

	Exception _lastException = null;

	try
	{
	    // A pending broadcast request is cancelled before a new one is sent, so at most one is
	    // tracked.
	    if (_pendingServiceDiscReq != -1)
	    {
		_pendingServiceDiscReq = -1;
		_wpaAdapter.P2PServiceDiscoveryCancel(-1);
	    }

	    if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_All)
	    {
		// Service_All sends no request and reports success.
		bRelt = true;
	    }
	    else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_Upnp)
	    {
		// Sent to PhysicalAddress.None, meaning no single peer; the returned id is kept so the
		// next call can cancel it, and -1 means failure.
		hr = _wpaAdapter.P2PServiceDiscoveryUpnp(PhysicalAddress.None.GetAddressBytes(), 0x10, service);
		_pendingServiceDiscReq = hr;
		bRelt = (hr == -1 ? false : true);
	    } else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_DnsSD)
	    {
		len_buf = new byte[1];
		type_buf = new byte[2];
		// The first two bytes of the int, in the machine's byte order, form the length field; on
		// little-endian hosts they are its low and high bytes.
		type_buf = BitConverter.GetBytes(service.Length + 5);
		byte srvtype = 1,
		    isneedrsp = 1;

		// create new query buffer
		query_buf = new byte[7+service.Length];

		i = 0;
		query_buf[0] = type_buf[0];
		i++;
		query_buf[1] = type_buf[1];
		i++;
		query_buf[2] = srvtype;
		i++;
		query_buf[3] = isneedrsp;
		i++;
		for (int j = 0; j < service.Length; j++)
		{
		    // Each char is cut to its low 8 bits, so only single-byte characters survive
		    // unchanged.
		    query_buf[i] = (byte)service[j];
		    i++;
		}
		query_buf[i] = 0;
		i++;
		query_buf[i] = 0x0c;
		i++;
		query_buf[i] = 0x01;
		i++;

		hr = _wpaAdapter.P2PServiceDiscoveryRaw(PhysicalAddress.None.GetAddressBytes(), query_buf);
		_pendingServiceDiscReq = hr;
		bRelt = (hr == -1 ? false : true);
	    }
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return bRelt;
    }

    public virtual	bool	AddP2PService(Pritebex.DCWlan.DCP2PVInterface.P2PServiceType type,
					      String service,
					      String query)
    {
	int hr;
	bool bRelt = false;
	byte[] buf = null;
	byte[] query_buf = null;
	int i;
	Exception _lastException = null;

	try
	{
	    if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_All)
	    {
		bRelt = false;
	    }
	    else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_Upnp)
	    {
		// Adds a UPnP service with the fixed value 0x10 and the service text; -1 means failure.
		hr = _wpaAdapter.P2PServiceAddUpnp(0x10, service);
		bRelt = (hr == -1 ? false : true);
	    } else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_DnsSD)
	    {
		buf = new byte[1];
		query_buf = new byte[1];
		// Query bytes are the query chars followed by 0, 0x0c, 0x01; a 9-char query gives 12
		// bytes.
		query_buf = new byte[query.Length + 3];
		i = 0;

		for (int j = 0; j < query.Length; j++)
		{
		    query_buf[i] = (byte)query[j];
		    i++;
		}
		query_buf[i] = 0;
		i++;
		query_buf[i] = 0x0c;
		i++;
		query_buf[i] = 0x01;
		i++;

		// service string
		int len = service.Length;
		byte[] _txtString = new byte[len];

		i = 0;
		for (int j = 0; j < service.Length; j++)
		{
		    // The service string becomes the text record, one byte per char.
		    _txtString[i] = (byte)service[j];
		    i++;
		}

		hr = _wpaAdapter.P2PServiceAddDnsSD(query_buf, _txtString);
		bRelt = (hr == -1 ? false : true);
	    }
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return bRelt;
    }

    public virtual	bool	AddP2PService(Pritebex.DCWlan.DCP2PVInterface.P2PServiceType type,
					      String service)
    {
	int hr;
	bool bRelt = false;
	byte[] query = null;
	int i;
	byte[] txtService = null;
	Exception _lastException = null;

	try
	{
	    if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_All)
	    {
		bRelt = false;
	    }
	    else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_Upnp)
	    {
		// Same UPnP add as the three-argument overload.
		hr = _wpaAdapter.P2PServiceAddUpnp(0x10, service);
		bRelt = (hr == -1 ? false : true);
	    } else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_DnsSD)
	    {
		query = new byte[1];
		txtService = new byte[1];
		// The service string is used as both query and text record: 3 extra bytes for the query
		// trailer.
		int len = service.Length + 3;
		query = new byte[len];
		i = 0;
		for (int j = 0; j < service.Length; j++)
		{
		    query[i] =(byte) service[j];
		    i++;
		}
		int len2 = len - 3;
		txtService = new byte[len2];
	// Copied before the trailer is written, so the text record holds only the service bytes, and
	// the query buffer then gets the trailer.
	System.Array.Copy(query, 0, txtService, 0, len2);
		query[i] = 0;
		i++;
		query[i] = 0x0c;
		i++;
		query[i] = 0x01;
		i++;

		hr = _wpaAdapter.P2PServiceAddDnsSD(query, txtService);
		bRelt = (hr == -1 ? false : true);
	    }
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return bRelt;
    }

    public virtual	bool	RemoveP2PService(Pritebex.DCWlan.DCP2PVInterface.P2PServiceType type, String service)
    {
	int hr;
	bool bRelt = false;
	byte[] query = null;
	int i;
	Exception _lastException = null;

	try
	{
	    // Service_All cannot be removed and returns false.
	    if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_All)
	    {
		bRelt = false;
	    }
	    else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_Upnp)
	    {
		hr = _wpaAdapter.P2PServiceDelUpnp(0x10, service);
		bRelt = (hr == -1 ? false : true);
	    } else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_DnsSD)
	    {
		query = new byte[1];
		// The query has the same layout used when adding, so it matches the added DNS-SD entry.
		query = new byte[service.Length + 3];
		i = 0;
		for (int j = 0; j < service.Length; j++)
		{
		    query[i] = (byte) service[j];
		    i++;
		}
		query[i] = 0;
		i++;
		query[i] = 0x0c;
		i++;
		query[i] = 0x01;
		i++;
		hr = _wpaAdapter.P2PServiceDelDnsSD(query);
		bRelt = (hr == -1 ? false : true);
	    }
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return bRelt;
    }

    public virtual	bool	QueryDeviceService(Pritebex.DCWlan.DCP2PDevice device, Pritebex.DCWlan.DCP2PVInterface.P2PServiceType type,
					       String service)
    {
	int hr;
	bool bRelt = false;
	byte[] query_buf = null;
	int i;
	byte[] len_buf = null;
	Exception _lastException = null;

	try
	{
	    // Like EnableServiceDiscovery, but aimed at one device, and the request id is not stored
	    // or cancelled later.
	    if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_All)
	    {
		bRelt = true;
	    }
	    else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_Upnp)
	    {
		hr = _wpaAdapter.P2PServiceDiscoveryUpnp(device.Address.GetAddressBytes(), 0x10, service);
		bRelt = (hr == -1 ? false : true);
	    } else if (type == Pritebex.DCWlan.DCP2PVInterface.P2PServiceType.Service_DnsSD) 
	    {
		len_buf = new byte[1];
		byte[] type_buf = new byte[2];
		type_buf = BitConverter.GetBytes(service.Length + 5);
		byte srvtype = 1,
		     isneedrsp = 1;

		// Same 7 + length layout as the broadcast DNS-SD query.
		query_buf = new byte[7+service.Length];
		int j;
		j = 0;
		query_buf[0] = type_buf[0];
		j++;
		query_buf[1] = type_buf[1];
		j++;
		query_buf[2] = srvtype;
		j++;
		query_buf[3] = isneedrsp;
		j++;
		for (i = 0; i < service.Length; i++)
		{
		    query_buf[j] = (byte) service[i];
		    j++;
		}
		query_buf[j] = 0;
		j++;
		query_buf[j] = 0x0c;
		j++;
		query_buf[j] = 0x01;
		j++;

		hr = _wpaAdapter.P2PServiceDiscoveryRaw(device.Address.GetAddressBytes(), query_buf);
		bRelt = (hr == -1 ? false : true);
	    } // if ... DnsSD services
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	return bRelt;
    }

    public virtual	DCWFDInfoElements	displayIEs 
    {
	get { return _displayIEs; }
    }

    /// <summary>
    /// The information element object is reset even when the native call fails; enabling creates a
    /// fresh, empty set each time.
    /// </summary>
    public virtual	bool	EnableDisplay(bool e)
    {
        bool b = false;
        
	try
	{
	    _wpaAdapter.EnableDisplay(e);
	    b = true;
	} catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	    b = false;
	}

	// Disabling drops the elements, so UpdateDisplayIEs must be preceded by EnableDisplay(true).
	if (e == false)
	    _displayIEs = null;
	else
	    _displayIEs = new DCWFDInfoElements();

        return b;
    }

    public virtual	bool	UpdateDisplayIEs()
    {
        bool b = false;
        
	try
	{
	    // Each of the nine subelements is set by its id, then committed by one UpdateDisplayIEs
	    // call; with no elements the null access is caught and false is returned.
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDDeviceInfoSub.SubElementId(), _displayIEs.DCWFDDeviceInfoSub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDLocalIPAddressSub.SubElementId(), _displayIEs.DCWFDLocalIPAddressSub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDExtendedCapabilitySub.SubElementId(), _displayIEs.DCWFDExtendedCapabilitySub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDContentProtectionSub.SubElementId(), _displayIEs.DCWFDContentProtectionSub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDAudioFormatsSub.SubElementId(), _displayIEs.DCWFDAudioFormatsSub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFD3DVideoFormatsSub.SubElementId(), _displayIEs.DCWFD3DVideoFormatsSub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDVideoFormatsSub.SubElementId(), _displayIEs.DCWFDVideoFormatsSub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDCoupledSinkInfoSub.SubElementId(), _displayIEs.DCWFDCoupledSinkInfoSub.ToByteArray());
	    _wpaAdapter.SetDisplayIEs(_displayIEs.DCWFDAssociatedBSSIDSub.SubElementId(), _displayIEs.DCWFDAssociatedBSSIDSub.ToByteArray());

	    _wpaAdapter.UpdateDisplayIEs();
	    b = true;
	} catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	    b = false;
	}

        return b;
    }
    
    public virtual	List<Pritebex.DCWlan.DCRawDevice>	GetDisplayDevices()
    {
        List<PhysicalAddress> addrs;

	// Display devices are the devices with a saved reconnect profile, wrapped by address only.
	addrs = GetReconnectableDevices();

        List<Pritebex.DCWlan.DCRawDevice> d = new List<Pritebex.DCWlan.DCRawDevice>(0);
        
        Pritebex.DCWlan.DCP2PDeviceImpl cur_dev;
        
        foreach (System.Net.NetworkInformation.PhysicalAddress t in addrs)
        {
            cur_dev = new Pritebex.DCWlan.DCP2PDeviceImpl(t);
            
            d.Add(cur_dev);
        }
	
	return d;
    }

    public virtual	bool	ConnectDisplay(Pritebex.DCWlan.DCRawDevice device)
    {
	// Succeeds only when the device has a saved profile and the invitation returned it; a failed
	// Reconnect returns the default profile, whose bssidStr is empty.
	if (IsReconnectable(device) == true)
	{
	    Pritebex.DCWlan.P2PProfile profile = Reconnect(device);

	    if (!String.IsNullOrEmpty(profile.bssidStr))
		return true;
	}

	return false;
    }

    #endregion

    #region row-level P2P operation

    String _ConnectPeer(PhysicalAddress mac, String pin,
				    tag_p2p_wps_method method,
				    bool persistent)
    {
	int retVal = -1;
	String returnPin = null;
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::_ConnectPeer:  {0}  {1} ", mac, pin);

	returnPin = null;

	// Pin rules: null uses the supplicant's PIN, empty uses push button, 8 chars keeps the method
	// or turns the default into the peer's displayed PIN, any other length throws.
	if (pin == null)
	{
	    method = tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN;
	    pin = "";
	}
	else if (pin.Length == 0)
	{
	    method = tag_p2p_wps_method.P2P_WPS_PUSH_BUTTON;
	}
	else if (pin.Length == 8)
	{
	    if (method == tag_p2p_wps_method.P2P_WPS_DEFAULT)
		method = tag_p2p_wps_method.P2P_WPS_USE_PEER_DISPLAY_PIN;
	}
	else
	    throw new Pritebex.DCWlan.DCException("Inavalid pin");

	retVal = -1;
	try
	{
	    // The station link is dropped before the P2P connect.
	    _wpaAdapter.Disconnect();
	    // The join flag is false here, unlike JoinPeerGroup; a generated PIN comes back through
	    // the ref.
	    retVal = _wpaAdapter.P2PConnectPeer(mac.GetAddressBytes(),
					    pin,
					    method,
					    false,
					    persistent,
					    ref returnPin);
	} catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}

	// A thrown call leaves retVal at -1 and gives the generic message; -3 and -2 have their own
	// messages.
	if (retVal < 0)
	{
	    String msg_str = "P2P Connection Failed: Unknwon Reason";
	    if (retVal == -3)
	    {
		msg_str = "P2P Connection Failed: used channel does not support P2P";
	    } else if (retVal == -2)
	    {
		msg_str = "P2P Connection Failed: con-current channel does not support P2P";
	    }
	    throw new Pritebex.DCWlan.DCException(msg_str);
	}

	return returnPin;
    }

    bool InvitePeerToGroup(String groupIntfName, PhysicalAddress peerAddr, PhysicalAddress goAddr)
    {
	Exception _lastException = null;
	NativeWifi.traceSrc.TraceInformation("WpaWlanAdapter::InvitePeerToGroup:  {0}  {1}  {2} ", groupIntfName, peerAddr, goAddr);

	try
	{
	    _wpaAdapter.P2PInvite(groupIntfName, peerAddr.GetAddressBytes(), goAddr.GetAddressBytes());
	}
	catch (Exception exp)
	{
	    _lastException = exp;
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	}
	// True when the invitation call did not throw.
	return _lastException == null;
    }

    #endregion

    #region WPA supplicant config file operator

    String GetSupplicantConfigFilePath()
    {
	Exception _lastException = null;
	String log_file_path = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	log_file_path += @"\Pritebex\DirectConnect\Profiles\P2P\WpaSupplicant.config";

	// A missing config file is created with two fixed settings; if the write fails, including when
	// the folder does not exist, null is returned.
	if (!File.Exists(log_file_path))
	{
	    NativeWifi.traceSrc.TraceInformation("Create new supplicant dummy config file");

	    try
	    {
		System.IO.File.AppendAllText(log_file_path, "ctrl_interface=dummyNoUse\nupdate_config=1\n");
	    } catch (Exception exp)
	    {
		_lastException = exp;
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
		log_file_path = null;
	    }
	}

	return log_file_path;
    }

    String GetSupplicantLogFilePath()
    {
	String log_file_path = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	log_file_path += @"\Pritebex\DirectConnect\DCWpaSupplicant.log";

	// The previous log is copied over LastDCWpaSupplicant.log, so one earlier run is kept; copy
	// errors propagate to the caller.
	if (File.Exists(log_file_path))
	{
	    NativeWifi.traceSrc.TraceInformation("Backup old supplicant log file");
	    File.Copy(log_file_path, log_file_path.Replace("DCWpaSupplicant.log", "LastDCWpaSupplicant.log"), true);
	}

	return log_file_path;
    }

    #endregion

    #region P2P objects management

    static Guid _wpa_adapter_id = new Guid();

    void _LoadP2pProfiles()
    {
	String path = null;
	Exception _lastException = null;

	try
	{
	    path = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	    // Profiles are stored per interface GUID, in a folder named after it.
	    path += @"\Pritebex\DirectConnect\Profiles\P2P\p2p_" + m_intfGuid.ToString();
	    path += @"\_profiles";

	    byte[] data = System.IO.File.ReadAllBytes(path);

	    Byte[] pin = m_intfGuid.ToByteArray();
	    // DPAPI user-scope decryption with the interface GUID bytes as extra entropy, so only the
	    // same user and interface GUID can read the file.
	    Byte[] plainText = ProtectedData.Unprotect(data, pin, DataProtectionScope.CurrentUser);

	    MemoryStream stream = new MemoryStream(plainText);
	    IFormatter formatter = new BinaryFormatter();

	    _p2pProfiles = (Dictionary<String, Pritebex.DCWlan.P2PProfile>)formatter.Deserialize(stream);

	    stream.Close();

	    // The device map sits beside it as "_profiles_devices", stored without DPAPI.
	    path = path + "_devices";

	    using (Stream devStrmm = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
	        _p2pDeviceProfileNames = (Dictionary<String,String>)formatter.Deserialize(devStrmm);
	}
	catch (Exception exp)
	{
	    // create new objects
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);

	    // Any failure, including a missing file on first use, resets both maps to empty, even if
	    // the profiles had already been read.
	    _p2pDeviceProfileNames = new Dictionary<String, String>();
	    _p2pProfiles = new Dictionary<String, Pritebex.DCWlan.P2PProfile>();
	}

	// Every loaded profile is registered with the supplicant as a persisted group; a bad bssidStr
	// or native failure skips only that profile.
	foreach (KeyValuePair<String, Pritebex.DCWlan.P2PProfile> sp in _p2pProfiles)
	{
	    ValueType _myProfile = sp.Value;

	    try
	    {
		var mac = PhysicalAddress.Parse(((Pritebex.DCWlan.P2PProfile)_myProfile).bssidStr);
		byte[] bssid = mac.GetAddressBytes();

		_wpaAdapter.P2PConfigPersistedGroup(((Pritebex.DCWlan.P2PProfile)_myProfile).ssid, 
		    ((Pritebex.DCWlan.P2PProfile)_myProfile).psk, 
		    ((Pritebex.DCWlan.P2PProfile)_myProfile).goMode, 
		    bssid);
	    }
	    catch (Exception exp)
	    {
		_lastException = exp;
		NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, _lastException.Message);
	    }
	}
    }

    void _SaveP2pProfiles()
    {
	String path = null;
	MemoryStream stream = null;
	IFormatter formatter = null;
	try
	{
	formatter = new BinaryFormatter();
	stream = new MemoryStream();
	// The profile map is serialized in memory, then encrypted the same way _LoadP2pProfiles
	// decrypts it.
	formatter.Serialize(stream, _p2pProfiles);

	stream.Close();
	// MemoryStream.ToArray still returns the data after Close.
	byte[] plainText = stream.ToArray();

	Byte[] pin = m_intfGuid.ToByteArray();
	Byte[] cipherText = ProtectedData.Protect(plainText, pin, DataProtectionScope.CurrentUser);
	
	path = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	path += @"\Pritebex\DirectConnect\Profiles\P2P\p2p_" + m_intfGuid.ToString();

	// The per-interface folder is created on first save.
	if (!Directory.Exists(path))
	{
	    Directory.CreateDirectory(path);
	}

	path += @"\_profiles";
	// FileMode.Create replaces the previous file.
	Stream fileStrmm = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
	fileStrmm.Write(cipherText, 0, cipherText.Length);
	fileStrmm.Close();

	path = path + "_devices";

	        Stream devStrmm = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
	// The device map is written with the formatter directly; a failure here leaves the new profile
	// file already on disk.
	formatter.Serialize(devStrmm, _p2pDeviceProfileNames);
	        devStrmm.Close();
	}
	catch (Exception exp)
	{
	    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, exp.Message);
	}
    }

    Pritebex.DCWlan.P2PProfile _GetSavedP2pProfile(PhysicalAddress d)
    {
	String saved_profile_name = null;

	Pritebex.DCWlan.P2PProfile ProfileRet = default(Pritebex.DCWlan.P2PProfile);

	// Exact address key first; otherwise the first key equal from the second hex digit on is used.
	if (_p2pDeviceProfileNames.ContainsKey(d.ToString()))
	{
	    saved_profile_name = _p2pDeviceProfileNames[d.ToString()];
	} else
	{
	    foreach (KeyValuePair<String, String> ent in _p2pDeviceProfileNames)
	    {
		PhysicalAddress _d = PhysicalAddress.Parse(ent.Key);

		if (string.Compare(_d.ToString(), 1, d.ToString(), 1, d.ToString().Length - 1) == 0)
		{
		    saved_profile_name = ent.Value;
		    break;
		}
	    }
	}

	if (null != saved_profile_name)
	{
	    // A device mapped to a profile name that no longer exists gets the default profile.
	    if (_p2pProfiles.ContainsKey(saved_profile_name))
	    {
		ProfileRet = _p2pProfiles[saved_profile_name];
	    }
	}

	// The all-default profile is returned when nothing matches; callers check its ssid or bssidStr
	// for emptiness.
	return ProfileRet;
    }

    Pritebex.DCWlan.P2PProfile _GetSavedP2pProfile(Pritebex.DCWlan.DCRawDevice d)
    {
	return _GetSavedP2pProfile(d.Address);
    }

    #endregion
}
