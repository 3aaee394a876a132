/*
 * Models devices seen on a wireless network and parses the text the supplicant reports about them.
 * DCP2PDeviceImpl describes a discovered peer, built from a name=value description, a bare address
 * or a tag_p2p_device record. It turns its raw display bytes into DCWFDInfoElements on demand.
 * DCDeviceImpl describes a connected station whose type and friendly name are refined as
 * DCFDDevice reports arrive through UpdateMyProperties. Its setters raise PropertyChanged for the
 * property and for derived properties that depend on it. Utils.SubStringNameValuePair pulls one
 * value out of a description string, and both the peer constructor and P2PProfile use it to read
 * group credentials and owner address.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections.ObjectModel;
using DCFDHelper;
using DCWpaSupplicantLib;
using Pritebex.DCWiFiDisplay;

namespace Pritebex.DCWlan
{
    	internal partial class DCP2PDeviceImpl : DCP2PDevice
    	{
        	/// <summary>
        	/// The peer's identity: Equals and GetHashCode compare only this address.
        	/// </summary>
        	protected PhysicalAddress _p2pDevAddr;
        	/// <summary>
        	/// Device address of the group owner the peer belongs to, or the peer's own address
        	/// when it is the owner. Only the tag_p2p_device constructor sets this and
        	/// _networkOwner, so they stay null for peers built any other way.
        	/// </summary>
        	protected PhysicalAddress _p2pOwner;
        	protected PhysicalAddress _networkOwner;
        	/// <summary>
        	/// Interface addresses of the peer. The tag_p2p_device constructor seeds it with
        	/// interface_addr; the other constructors leave it empty.
        	/// </summary>
        	protected List<PhysicalAddress> v_macs;
        	protected Int64 _startTime;
        	protected Int64 _lastTime;

        	protected string _name;

        	protected DCDeviceType _type;
        	protected Boolean _go;
        	/// <summary>
        	/// WPS config-method bit flags, each tested by one configMethodSupport property.
        	/// </summary>
        	protected int _configMethod;
        	protected string _ssid;

        	protected string _model;
        	protected string _modelNum;
        	protected string _serialNum;
        	protected string _manufacturer;
        	/// <summary>
        	/// Raw display sub-element bytes, null when the peer reported none. DCWFDInfo parses
        	/// them again on every read.
        	/// </summary>
        	protected Byte[] _displayIEs;
        	protected ReadOnlyObservableCollection<string> r_upnpServices;
        	/// <summary>
        	/// Writable backing list. r_upnpServices wraps it read-only, so changes made here show
        	/// through UpnpServices along with their change notifications.
        	/// </summary>
        	public ObservableCollection<string> _upnpServices;

        	public DCP2PDeviceImpl(string description)
        	{
			string macStr = Utils.SubStringNameValuePair(description, "p2p_dev_addr", '=');
        		try
        		{
                		// The colon-separated text is converted to upper-case, hyphen-separated
                		// form before PhysicalAddress.Parse. If parsing fails, the address is
                		// None.
                		_p2pDevAddr = PhysicalAddress.Parse(macStr.ToUpper().Replace(':', '-'));
        		}
        		catch (Exception)
        		{
                		_p2pDevAddr = PhysicalAddress.None;
        		}
			_name = Utils.SubStringNameValuePair(description, "name", '=');
			string tridString = Utils.SubStringNameValuePair(description, "pri_dev_type", '=');
			// SetTypeFromWPS gets only a non-empty string here, since Split on a null string would
			// throw.
			if(String.IsNullOrEmpty(tridString))
			{
				_type = DCDeviceType.DC_DeviceUnknown;
			}
			else
			{
				_type = SetTypeFromWPS(tridString);
			}
		        _startTime = 0;
		        _lastTime = 0;
		        v_macs = new List<PhysicalAddress>();

		        _upnpServices = new ObservableCollection<string>();
		        r_upnpServices = new ReadOnlyObservableCollection<string>(_upnpServices);
        	}

        	public DCP2PDeviceImpl(PhysicalAddress a)
        	{
                	// Only the address is known; name is empty, type is unknown, and owner, SSID
                	// and display fields keep their default values.
                	_p2pDevAddr = a;
		        _name = "";
		        _type = DCDeviceType.DC_DeviceUnknown;
		        _startTime = 0;
		        _lastTime = 0;
        		v_macs = new List<PhysicalAddress>();
			_upnpServices = new ObservableCollection<string>();
			r_upnpServices = new ReadOnlyObservableCollection<string>(_upnpServices);
        	}


        	public DCP2PDeviceImpl(tag_p2p_device d)
        	{
			// Text fields of the record pass through UTF8OctecsToString so that multi-byte names
			// decode into the right characters.
			v_macs = new List<PhysicalAddress>();
			v_macs.Add(new PhysicalAddress(d.interface_addr));
			_p2pDevAddr = new PhysicalAddress(d.p2p_device_addr);
			_name = this.UTF8OctecsToString(d.device_name);
			_p2pOwner = new PhysicalAddress(d.member_in_go_dev);
			_networkOwner = new PhysicalAddress(d.member_in_go_iface);
			// Bit 0 of group_capab marks the peer as group owner. In that case the owner address
			// becomes the peer's own device address, replacing member_in_go_dev.
			byte go = (byte)(d.group_capab & 1);
			_go = go != 0;
			if(go != 0)
			{
				_p2pOwner = new PhysicalAddress(d.p2p_device_addr);
			}

			if(!String.IsNullOrEmpty(d.oper_ssid))
			{
				_ssid = d.oper_ssid;
			}
			else
			{
				_ssid = "";
			}

			_lastTime = d.last_seen;
			_configMethod = d.config_methods;

			_type = SetTypeFromWPS(d.pri_dev_type);
			_upnpServices = new ObservableCollection<string>();
			r_upnpServices = new ReadOnlyObservableCollection<string>(_upnpServices);
			_model = this.UTF8OctecsToString(d.model_name);
			_manufacturer = this.UTF8OctecsToString(d.manufacturer);
			_modelNum = this.UTF8OctecsToString(d.model_number);
			_serialNum = this.UTF8OctecsToString(d.serial_number);
			Byte[] displayIEs = d.displayIEs;
			// An empty array is stored as null so that DCWFDInfo returns null instead of an object
			// with every slot empty.
			if((displayIEs != null) && (displayIEs.Length > 0))
			{
				_displayIEs = displayIEs;
			}
			else
			{
				_displayIEs = null;
			}
        	}

        	/// <summary>
        	/// Expects a type string of three dash-separated fields and maps the first, the
        	/// category number, to DCDeviceType; the middle field is never read. Example: "10-x-5"
        	/// splits into three words with "10" first, giving DC_SmartPhone. Any other field count
        	/// or an unlisted category gives DC_DeviceUnknown. A null string throws from Split.
        	/// </summary>
        	public static DCDeviceType SetTypeFromWPS(string wpsType)
        	{
                	DCDeviceType type = DCDeviceType.DC_DeviceUnknown;
                	char[] delimiters = {'-'};
                	String[] words = wpsType.Split(delimiters);
                	if (words != null)
                	{
                        	if (words.Length == 3)
                        	{
                        		if (words[0] == "1")
                        		{
                                		type = DCDeviceType.DC_DeskTop;
                                		// Only category 1 looks at the third field: 5 or 8 give
                                		// DC_Notebook, anything else stays DC_DeskTop. Example:
                                		// "1-x-8" gives DC_Notebook.
                                		if(words[2] == "5" || words[2] == "8")
                                		{
                                        		type = DCDeviceType.DC_Notebook;
                               			}
                        		} 
                        		else if (words[0] == "2")
                        		{
                        			type = DCDeviceType.DC_InputDevice;
                        		}
                        		else if (words[0] == "3")
                        		{
                        			type = DCDeviceType.DC_Printer;
                        		}
                        		else if (words[0] == "4")
                        		{
                        			type = DCDeviceType.DC_Camera;
                        		}
                        		else if (words[0] == "5")
                        		{
                        			type = DCDeviceType.DC_Storage;
                        		}
                        		else if (words[0] == "6")
                        		{
                        			type = DCDeviceType.DC_NetworkInfrastructure;
                        		}
                        		else if (words[0] == "7")
                        		{
                        			type = DCDeviceType.DC_Display;
                        		}
                        		else if (words[0] == "8")
                        		{
                        			type = DCDeviceType.DC_MediaDevice;
                        		}
                        		else if (words[0] == "9")
                        		{
                        			type = DCDeviceType.DC_Xbox;
                        		}
                        		else if (words[0] == "10")
                        		{
                        			type = DCDeviceType.DC_SmartPhone;
                        		}
                        		else if (words[0] == "11")
                        		{
                        			type = DCDeviceType.DC_IPod;
                        		}
                		}
        		}
	       		return type;
        	}

#region DCHostDevice Properties
        	public virtual string Description
        	{
            		get 
            		{
               			return _name;
            		}
        	}

        	public virtual PhysicalAddress Address
        	{
            		get
            		{
            			return _p2pDevAddr;
            		}
        	}

        	public virtual DCDeviceType Category
        	{
            		get 
            		{
                		return _type;
            		}
        	}
#endregion // DCHostDevice Properties

        	// The supplicant names peers in UTF-8, one octet per char.
        	internal string UTF8OctecsToString(string s)
        	{
        		if (s == null)
        			return null;
        		// Each char holds one byte, so ISO-8859-1 turns chars 0..255 back into those
        		// bytes, which are then decoded as UTF-8. Example: the chars U+00C3 U+00A9 become
        		// bytes C3 A9 and decode to "é". Null comes back as null.
        		return System.Text.Encoding.UTF8.GetString(System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(s));
        	}

        	public virtual PhysicalAddress p2pDeviceAddress
        	{
            		get 
            		{
                		return _p2pDevAddr;
            		}
        	}

        	public virtual PhysicalAddress HostAddress
        	{
            		get
            		{
                		return _p2pOwner;
            		}
        	}

        	public virtual PhysicalAddress HostNetworkAddress
        	{
            		get
               	 	{
               			return _networkOwner;
            		}
        	}

        	public virtual Boolean isNetworkHost
        	{
            		[return:MarshalAs(UnmanagedType.U1)]
            		get 
            		{
                		return _go;
            		}
        	}

        	public virtual string networkSSID
        	{
            		get 
            		{
                		return _ssid;
            		}
        	}

        	public virtual string name
        	{
            		get 
            		{
                		return _name;
        		}
        	}

        	public virtual DCDeviceType type
        	{
            		get 
           		{
                		return _type;
            		}
        	}

        	public virtual Int64 StartTime
        	{
            		get 
            		{
                		return _startTime;
            		}
        	}

        	public virtual Int64 LastTime
        	{
            		get 
            		{
                		return _lastTime;
            		}
        	}

        	public virtual List<PhysicalAddress> networkAddresses
        	{
            		get 
            		{
                		return this.v_macs;
            		}
        	}

        	public virtual Boolean configMethodSupportStaticPin
        	{
            		[return:MarshalAs(UnmanagedType.U1)]
            		get 
            		{
                		// Each config-method property tests one bit of _configMethod. Example:
                		// 0x0188 has bits 3, 7 and 8 set, so display PIN, PBC and enter PIN are
                		// true and static PIN (bit 2) is false.
                		return ((_configMethod >> 2 ) & 1) != 0;
            		}
        	}

        	public virtual Boolean configMethodSupportPBC
        	{
            		[return:MarshalAs(UnmanagedType.U1)]
            		get
            		{
                		return ((_configMethod >> 7 ) & 1) != 0;
            		}
        	}

        	public virtual Boolean configMethodSupportDisplayPin
        	{
            		[return:MarshalAs(UnmanagedType.U1)]
            		get 
            		{
                		return ((_configMethod >> 3 ) & 1) != 0;
            		}
        	}

        	public virtual Boolean configMethodSupportEnterPin
        	{
            		[return:MarshalAs(UnmanagedType.U1)]
            		get 
            		{
                		return ((_configMethod >> 8 ) & 1) != 0;
            		}
        	}

        	[return:MarshalAs(UnmanagedType.U1)]
	        public override bool Equals(object a)
	        {
	                // Equality requires the same runtime type and equal device addresses.
	                // GetHashCode uses the same address, so equal peers hash alike.
	                if ((a == null) || (a.GetType() != this.GetType()))
	                        return false;
	
	                DCP2PDeviceImpl b = (DCP2PDeviceImpl)a;
	
	                return this.p2pDeviceAddress.Equals((PhysicalAddress)b.p2pDeviceAddress);
	        }

        	public override int GetHashCode()
        	{
                	return _p2pDevAddr.GetHashCode();
        	}

        	public virtual ReadOnlyObservableCollection<string> UpnpServices
        	{
            		get 
            		{
                		return this.r_upnpServices;
            		}
        	}

        	public virtual string model
        	{
        		get
        		{
                		return (_model);
			}
       		}


        	public virtual string manufacturer
        	{
        		get
        		{
                		return (_manufacturer);
			}
       		}


        	public virtual string modelNumber
        	{
        		get
	        	{
                		return (_modelNum);
			}
       		}

        	public virtual string serialNumber
        	{
        		get
        		{
                		return (_serialNum);
			}
       		}

        	public virtual DCWFDInfoElements DCWFDInfo
        	{
        		get
        		{
				// Builds a new DCWFDInfoElements on every read, so changes made to a returned
				// object are not kept and each call parses the bytes again.
				if(_displayIEs != null)
				{
					return new DCWFDInfoElements(_displayIEs);
				}

				return null;
			}
		}
    	}


	/// <summary>
	/// Snapshot of one DCFDDevice report, copied field by field. UpdateMyProperties keeps one of
	/// these per distinct device.
	/// </summary>
	public class DCDeviceProperties:INotifyPropertyChanged
	{
    		public string name;
    		public string friendlyName;
    		public string manufacturer;
    		public string deviceModel;
    		public Uri deviceUri;
    		public string category;
	    	public string uuid;

    		internal DCDeviceProperties(DCFDDevice fdDevice)
    		{
        		name = fdDevice.name;
        		friendlyName = fdDevice.friendlyName;
        		manufacturer = fdDevice.manufacturer;
        		deviceModel = fdDevice.deviceModel;
            		category = fdDevice.catergory;
            		uuid = fdDevice.uuid;
            		try
            		{
            		// A null or malformed URI string leaves deviceUri null; the exception only
            		// goes to debug output.
            		if (fdDevice.deviceUri.Length > 0)
            		{
                		deviceUri = new Uri(fdDevice.deviceUri);
            		}
            		}
            		catch (Exception e)
            		{
                		Debug.WriteLine(e.Message);
            		}
    		}

    		public virtual event PropertyChangedEventHandler PropertyChanged;

    		protected virtual void raise_PropertyChanged(object sender, PropertyChangedEventArgs args)
    		{
        		// The handler is copied first so that a subscriber removed between the null check
        		// and the call cannot cause a null invocation.
        		PropertyChangedEventHandler handler = PropertyChanged;
        		if (handler != null)
        		{
                		handler(sender, args);
        		}
    		}

    		private void OnPropertyChanged(string name)
    		{
        		raise_PropertyChanged(this, new PropertyChangedEventArgs(name));
    		}
	}

	/// <summary>
	/// A station keyed by its MAC address whose type, names and shared folders are filled in as
	/// reports arrive. Each setter raises PropertyChanged for its own name and for any derived
	/// property it feeds.
	/// </summary>
	internal class DCDeviceImpl:DCDevice
	{
    		private PhysicalAddress mac;
    		private UInt32 _AID;
    		private Int64 _startTime;
    		private Int64 _lastTime;
    		private string _name;
    		private string _friendlyName;
	    	private IPAddress _ipAddress;
    		private IPAddress _ip6;
    		private DCDeviceType _type;
    		private ObservableCollection<DCDeviceProperties> _props;
    		private ReadOnlyObservableCollection<DCDeviceProperties> _properties;

    		private List<string> _sharedResources;

    		private DCP2PDevice _p2pDev;

    		public DCDeviceImpl(WlanSta s)
    		{
        		// WlanSta is assigned straight to the PhysicalAddress field, so it converts to
        		// one.
        		mac = s;
        		_name = s._name;
        		try
        		{
                		// Any exception from the category lookup, such as a missing key, falls
                		// back to DC_DeviceUnknown.
                		_type = DCHostVInterfaceImpl.deviceTypeCategory[s._type];
        		}
        		catch (Exception e)
        		{
                		Debug.WriteLine(e.Message);
                		_type = DCDeviceType.DC_DeviceUnknown;
        		}
        		_ipAddress = new IPAddress(0);
        		_ip6 = new IPAddress(0);
        		_friendlyName = "";
		        _startTime = 0;
		        _lastTime = 0;
		        _AID = 0;
		        _props = new ObservableCollection<DCDeviceProperties>();
		        _properties = new ReadOnlyObservableCollection<DCDeviceProperties>(_props);
		        _sharedResources = new List<string>();
		        _p2pDev = null;
    		}

    		public DCDeviceImpl(PhysicalAddress a)
    		{
        		mac = a;
        		_ipAddress = new IPAddress(0);
        		_ip6 = new IPAddress(0);
        		_name = _friendlyName = "";
		        _type = DCDeviceType.DC_DeviceUnknown;
		        _startTime = 0;
        		_lastTime = 0;
        		_AID = 0;
        		_props = new ObservableCollection<DCDeviceProperties>();
        		_properties = new ReadOnlyObservableCollection<DCDeviceProperties>(_props);
        		_sharedResources = new List<string>();
        		_p2pDev = null;
    		}

    		public void OnPropertyChanged(string name)
    		{
        		this.raise_PropertyChanged(this, new PropertyChangedEventArgs(name));
    		}

    		public void UpdateMyProperties(DCFDDevice fdDevice)
    		{
        		// A report counts as already held when its non-empty uuid matches a stored one;
        		// without a uuid, name and category must both match. A new report that is the
        		// first one held may set the type (only while _type is the enum's zero value) and
        		// always sets friendlyName. Later reports of category "Computers" can mark the
        		// device a notebook.
        		bool found = false;

        		foreach (DCDeviceProperties p in (_props))
        		{
        			if (!string.IsNullOrEmpty(fdDevice.uuid))
        			{
        				if (p.uuid == fdDevice.uuid)
        				{
        					found = true;
        					break;
        				}
        			}
        			else
        			{
        				if ((p.name == fdDevice.name) && (p.category == fdDevice.catergory))
        				{
                				found = true;
                				break;
        				}
        			}
        		}
        		if (!found)
        		{
                		_props.Add(new DCDeviceProperties(fdDevice));
                		if (_props.Count == 1)
                		{
                        		if ((_type == 0))
                        		{
                                		try
                                		{
                                        		// Assigning through the type and friendlyName
                                        		// properties, not the fields, raises their change
                                        		// events. A failed lookup leaves the type unchanged.
                                        		type = DCHostVInterfaceImpl.deviceTypeCategory[_props[0].category];
                                		}
                                		catch (Exception e)
                                		{
                                        		Debug.WriteLine("Unknown device type string:" + e.Message + " + " + _props[0].category);
                                		}
                        		}
                        		friendlyName = _props[0].friendlyName;
                		}
                		else
                		{
                        		if (fdDevice.catergory == "Computers")
                        		{
                        				char[] delimiter = {'\\'};
                                		// Leading backslashes are trimmed from deviceUri, and the
                                		// rest is compared with the upper-cased name; deviceUri's
                                		// own case is kept. Example: deviceUri \\HOST1 and name
                                		// "host1" both give "HOST1", so the type becomes
                                		// DC_Notebook.
                                		if (fdDevice.deviceUri.TrimStart(delimiter) == (name.ToUpper()))
                                		{
                                        		type = DCDeviceType.DC_Notebook;
                                		}
                        		}
                		}
        		}
        		// This check runs on every call, even for a report already held, so a device with
        		// shared folders and no known type becomes a notebook.
        		if (((DCDeviceType.DC_DeviceUnknown == _type)) && ((_sharedResources.Count > 0)))
        		{
                		type = DCDeviceType.DC_Notebook;
        		}

    		}

    		public void AddSharedResource(string path)
    		{
        		// Duplicate paths are ignored. browsable is raised too, because it is derived from
        		// the number of shared folders.
        		if (!(_sharedResources.Contains(path)))
        		{
                		_sharedResources.Add(path);
				raise_PropertyChanged(this, new PropertyChangedEventArgs("sharedFolders"));
				raise_PropertyChanged(this, new PropertyChangedEventArgs("browsable"));
        		}
    		}
#region DCHostDevice Properties
    		public virtual PhysicalAddress macAddress
    		{
        		get
        		{
                		return mac;
        		}
    		}

    		public virtual string name
    		{
        		get
        		{
                		return _name;
        		}
        		set
        		{
                		_name = value;
				// Description reads name, so both change events are raised.
				raise_PropertyChanged(this, new PropertyChangedEventArgs("name"));
				raise_PropertyChanged(this, new PropertyChangedEventArgs("Description"));
        		}
    		}

    		public virtual string friendlyName
    		{
        		get
        		{
                		return _friendlyName;
        		}
        		set
        		{
                		_friendlyName = value;
				// friendlyName also feeds Description, which prefers it when it is non-empty.
				raise_PropertyChanged(this, new PropertyChangedEventArgs("friendlyName"));
				raise_PropertyChanged(this, new PropertyChangedEventArgs("Description"));
        		}
    		}

    		public virtual IPAddress ipAddress
    		{
        		get
        		{
                		return _ipAddress;
        		}
        		set
        		{
                		_ipAddress = value;
				raise_PropertyChanged(this, new PropertyChangedEventArgs("ipAddress"));
        		}
    		}

    		public virtual IPAddress ip6Address
    		{
        		get
        		{
                		return _ip6;
        		}
        		set
        		{
                		_ip6 = value;
				raise_PropertyChanged(this, new PropertyChangedEventArgs("ip6Address"));
        		}
    		}

    		public virtual DCDeviceType type
    		{
        		get
        		{
                		return _type;
        		}
        		set
        		{
                		_type = value;
				// Category returns the same field, so both names are raised.
				raise_PropertyChanged(this, new PropertyChangedEventArgs("type"));
				raise_PropertyChanged(this, new PropertyChangedEventArgs("Category"));
        		}
    		}

    		public virtual Int64 StartTime
    		{
        		get
        		{
                		return _startTime;
        		}
    		}

    		public virtual Int64 LastTime
    		{
        		get
        		{
                		return _lastTime;
        		}
    		}

    		public virtual UInt32 AID
    		{
        		get
        		{
                		return _AID;
        		}
    		}

    		public virtual ReadOnlyObservableCollection<DCDeviceProperties> properties
    		{
        		get
        		{
                		return _properties;
        		}
    		}

    		public virtual List<string> sharedFolders
    		{
        		get
	        	{
                		// Returns the internal list itself. Adding to it directly raises no change
                		// events, unlike AddSharedResource.
                		return _sharedResources;
        		}
    		}

    		public virtual Boolean browsable
    		{
        		[return:MarshalAs(UnmanagedType.U1)]
        		get
        		{
                		return this._sharedResources.Count > 0;
        		}
    		}

    		public virtual DCP2PDevice p2pDevice
    		{
        		get
        		{
                		return _p2pDev;
        		}
        		set
        		{
                		_p2pDev = value;
        		}
    		}

    		public virtual string Description
    		{
        		get
        		{
                		// friendlyName wins when it is non-empty; otherwise the name is returned.
                		if(_friendlyName.Length > 0)
                		{
					return _friendlyName;
                		}
                		else
                		{
					return _name;
				}
        		}
    		}

    		public virtual PhysicalAddress Address
    		{
        		get
        		{
                		return mac;
        		}
    		}

    		public virtual DCDeviceType Category
    		{
        		get
        		{
                		return _type;
        		}
    		}
#endregion // DCHostDevice Properties

    		public virtual event PropertyChangedEventHandler PropertyChanged;

    		protected virtual void raise_PropertyChanged(object sender, PropertyChangedEventArgs args)
    		{
        		PropertyChangedEventHandler handler = PropertyChanged;
        		if (handler != null)
        		{
                		handler(sender, args);
        		}
    		}
	}

	internal class Utils
	{
        	public static string SubStringNameValuePair(string src, string name, [MarshalAs(UnmanagedType.U2)]char delimiter)
        	{
                	int i;
                	string value = "";
               	 	// Finds the first occurrence of name anywhere in src, even inside a longer
               	 	// key, then skips whitespace and delimiter characters. The value runs to the
               	 	// next whitespace or the end of src, and surrounding double quotes are
               	 	// trimmed, so a quoted value with a space is cut at the space. A missing key
               	 	// gives "". Example: in src name="Tv" x with name "name", the key ends at
               	 	// index 4, the '=' is skipped, the value spans 5..8, and Tv is returned.
               	 	i = src.IndexOf(name);
                	if (i >= 0)
                	{
                        	i = i + name.Length;
                        	if (i < src.Length)
                        	{
                                	while(char.IsWhiteSpace(src[i]) || (src[i] == delimiter))
                                	{
                                        	i++;
                                        	if (i >= src.Length)
                                                	break;
                                	}
                        	}
                        	int len;
                        	int k = i;
                        	if (i < src.Length)
                        	{
                                	while(!char.IsWhiteSpace(src[i]))
                                	{
                                        	i++;
                                        	if (i >= src.Length)
                                                	break;
                                	}
                        	}
                        	len = i - k;
                        	char[] quotes = {'"'};
                        	value = src.Substring(k, len);
                        	value = value.Trim(quotes);
                	}
                	return value;
        	}
	}

	/// <summary>
	/// Credentials and owner address of one group, read from a description string or copied from a
	/// DCHostProfile.
	/// </summary>
	[System.Serializable]
	public struct P2PProfile
	{
        	public string ssid;
        	public string psk;
        	public Boolean goMode;
        	public string bssidStr;

        	internal P2PProfile(string description)
        	{
                	// bssidStr is set first so that the struct has a value in that field even when
                	// the address step below leaves it unset.
                	this.bssidStr = null;
                	try
                	{
                		string ssidStr = Utils.SubStringNameValuePair(description,"ssid",'=');
                		char[] quotes = {'"'};
                        	ssid = ssidStr.TrimStart(quotes).TrimEnd(quotes);
				string passphrase = Utils.SubStringNameValuePair(description,"passphrase",'=');

				// A passphrase shorter than 8 characters, including the empty string when the key
				// is missing, is replaced by the psk value.
				if((passphrase != null) && (passphrase.Length >= 8))
				{
					char[] delimeters = {'"'};
                        		psk = passphrase.TrimStart(delimeters).TrimEnd(delimeters);
				}
				else
				{
					string keyStr = Utils.SubStringNameValuePair(description,"psk",'=');
					psk = keyStr;
				}
                		// Group-owner mode comes from the literal text " GO ssid" appearing
                		// anywhere in the description.
                		if(description.Contains(" GO ssid"))
                		{
                        		goMode = true;
                		}
                		else
                		{
                        		goMode = false;
                		}

                		string bssidStr = Utils.SubStringNameValuePair(description, "go_dev_addr", '=');
                		// The address is normalised to hyphenated upper case before parsing.
                		// PhysicalAddress.ToString then writes bare hex, so "aa:bb:cc:dd:ee:ff" is
                		// stored as "AABBCCDDEEFF".
                		PhysicalAddress paf = PhysicalAddress.Parse(bssidStr.ToUpper().Replace(':', '-'));
                		if(paf != null)
                		{
                        		bssidStr = paf.ToString();
                        		this.bssidStr = bssidStr;
                		}
        		}
        		catch(Exception _e)
        		{
                		// Any exception on the way replaces every field, including values already
                		// read: ssid becomes null, psk empty, goMode false, and bssidStr holds the
                		// exception message.
                		this.ssid = null;
               			this.psk = "";
                		this.goMode = false;
                		this.bssidStr = _e.Message;
        		}
        	}

		internal P2PProfile(DCHostProfile p)
		{
        		this.ssid = p.ssid;
			this.psk = p.wpapsk;
			this.goMode = p.hostMode;
			this.bssidStr = p.bssid.ToString();
		}
	}
}
