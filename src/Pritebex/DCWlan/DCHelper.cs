/*
 * Defines the data types the DCWlan component passes around: an SSID wrapper that trims input to
 * 32 byte-sized characters, and error and exception types that carry Win32 wlan error codes. It
 * also holds a signal-strength mapping, a scan-result record, event arguments, encryption key
 * slots and profiles. DCProfile holds client connection settings with a random default passphrase.
 * DCHostProfile extends it with soft AP settings and owns DHCP, file sharing, ICS and P2P settings
 * objects, reachable both through enable flags and through live references. The Serializable
 * classes form the graph that WlanAdapter.GetHostProfile decrypts and deserializes, and
 * hostXmlProfile turns a host profile into a WLAN profile XML string.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.ComponentModel;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Runtime.Serialization.Formatters.Binary;
using System.Data.OleDb;
using System.Management;
using System.Net.Sockets;

namespace Pritebex.DCWlan
{
    /// <summary>
    /// Explicit class to help construct a SSID.
    /// </summary>
    [Serializable]
    [Description("This is a helper class for construct a 802.11 SSID string object")]
    public class DCSsid
    {
        private string _ssid;

        /// <summary>
        /// Keeps at most the first 32 characters and casts each through byte, so only its low 8
        /// bits survive: U+0141 becomes 0x41, 'A'. The loop breaks after the last character or
        /// after index 31, so a 40-character input yields 32 characters. An empty string gives an
        /// empty SSID, and null throws NullReferenceException on s.Length.
        /// </summary>
        [Description("Public constructor. Initialize the DCSsid object using a string.")]
        public DCSsid(string s)
        {
            _ssid = "";
            if (s.Length > 0)
            {
                for (int j=0; j < 32; j++)
                {
                    char c = (char)(byte)s[j];
                    _ssid += c;
                    if ((j >= s.Length - 1) || (j == 31))
                        break;
                }
            }
        }

        public string ssidStr
        {
            get { return _ssid; }
        }
    }

    /// <summary>
    /// len is a separate field, and nothing here keeps it equal to channel.Length.
    /// </summary>
    public class DCAllowedChannels
    {
        public byte[] channel;
        public int len;

        public DCAllowedChannels()
        {

        }
    }

    /// <summary>
	/// Explicit class for DCWlan exception handling.
    /// A call to Wlan Component can return a non-zero error which can then be 
    /// mapped to an error string.
	/// </summary>
    [Description("This is a helper class used by DCWlan component.\n\t\t\t\t It encapuslates wlan error code and a string of \n\t\t\t\t Descrpiton if any. It is to be used for 'read only'.")]
	public class StringWlanError: IDisposable
	{
        public UInt32 dwWlanErrorCode;
        public String errorMsg;

        /// <summary>
        /// Win32Exception looks up the system message text for the code, so errorMsg holds that
        /// text, or a generic unknown-error message when Windows has none.
        /// </summary>
        public StringWlanError(UInt32 code)
        {
            dwWlanErrorCode = code;
            errorMsg = new Win32Exception((int)code).Message;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds no resources, so disposing only suppresses finalization.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

	}

	/**
	 * Wireless LAN user mode exceptions.
	 */
	public class DCException : Exception
	{
        /// <summary>
        /// The Win32 code becomes HResult, so GetErrorCode returns it unchanged; a code above
        /// Int32.MaxValue comes back negative after the cast.
        /// </summary>
        public DCException(StringWlanError wlanError)
            : base(wlanError.errorMsg)
        {
            HResult = (int)wlanError.dwWlanErrorCode;
        }

        public DCException(String errMsg)
			: base(errMsg)
		{
			// -1 marks errors that carry only a message, such as the key-length and passphrase
			// checks below.
			HResult = -1;
		}

		/// <summary>
		/// HResult stays at the value Exception's constructor gives it, and the caught exception is
		/// kept as InnerException.
		/// </summary>
		public DCException(Exception e)
			: base("Caught system exception", e)
		{
		}

		public DCException()
			: base()
		{
		}

		/// <summary>
        /// Get internval wlan error code (or generic HResult code in case
        /// of unknown error or system error.
		/// </summary>
		/// <returns>error deat for this exception.</returns>
		public Int32 GetErrorCode()
		{
			return this.HResult;
		}
	}

	/// <summary>
	/// Explicit class maps a physical link status signal to an enumeration
	/// of signal strength.
	/// </summary>
    public struct DCSignal
	{
		public DCSignalStrength strength;
		public Int32 signalDB;

        /// <summary>
        /// Each band of 20 in s is one strength step, and the step number is cast straight to
        /// DCSignalStrength; anything past step 4 is clamped to DC_Signal_Excellant. signalDB is
        /// half of s minus 100. Example: s = 70 gives step 3 and 35 - 100 = -65; s = 100 gives step
        /// 5, clamped, and -50; s = 0 gives step 0 and -100.
        /// </summary>
        public DCSignal(UInt32 s)
		{
			Int32 sIndex = (Int32)(s / 20);
			strength = (DCSignalStrength) sIndex;
			if (sIndex > 4)
            {
				strength = DCSignalStrength.DC_Signal_Excellant;
            }

			signalDB = ((Int32)(s >> 1)) - 100;
		}
	}

	/// <summary>
	/// Explicit class for IHV-specific wireless device type and its radio state.
	/// </summary>
    public class DCRadio
	{
        public DCWirelessBand type;
        public DCRadioState state;

        public DCRadio()
		{ }
	}

	/// <summary>
	/// An explicit class that contains some basic information about a 802.11 network adapter
	/// that was found during a network scan.
	/// </summary>
    class DCNetworkImpl: DCNetwork
	{
		/// <summary>
		/// Fields are public so scan code can fill them directly; the virtual read-only properties
		/// below only return them.
		/// </summary>
		public DCSsid _ssid;
		public byte[] _bssid;
		public Boolean _securityEnabled;
        public DCAuthMethod _authentication;
		public DCEncryptionMethod _encryption;
		/// <summary>
		/// Typed as ValueType, so any struct stored here is boxed, and the signal property returns
		/// that box for the caller to unbox.
		/// </summary>
		public ValueType _signal;
		public DCWirelessBand _band;
	    public uint _channel;
        public double[] _rates_mbps;
		public Boolean _wpsEnabled;
        public DCNetworkType _type;
        public bool _athSuperG;
        public bool _athXR;
        public bool _wpa;
        public bool _dot11n;

        #region IDCNetwork Members

        public virtual DCSsid ssid
        {
            get
            {
                return _ssid;
            }
        }

        /// <summary>
        /// Returns the array itself, not a copy, so changes made by a caller show up in this
        /// object. The same holds for rates_mbps.
        /// </summary>
        public virtual byte[] bssid
        {
            get
            {
                return _bssid;
            }
        }

        public virtual Boolean securityEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _securityEnabled;
            }
        }

        public virtual DCAuthMethod authentication
        {
            get
            {
                return _authentication;
            }
        }

        public virtual DCEncryptionMethod encryption
        {
            get
            {
                return _encryption;
            }
        }

        public virtual ValueType signal
        {
            get
            {
                return _signal;
            }
        }

        public virtual DCWirelessBand band
        {
            get
            {
                return _band;
            }
        }

        public virtual UInt32 channel
        {
            get
            {
                return _channel;
            }
        }

        public virtual double[] rates_mbps
        {
            get
            {
                return _rates_mbps;
            }
        }

        public virtual Boolean wpsEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _wpsEnabled;
            }
        }

        public virtual DCNetworkType type
        {
            get
            {
                return _type;
            }
        }

        public virtual bool athSuperG
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _athSuperG;
            }
        }

        public virtual bool athXR
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _athXR;
            }
        }

        public virtual bool wpa
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _wpa;
            }
        }

        public virtual bool dot11n
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _dot11n;
            }
        }
        #endregion
    }


    /// <summary>
	/// Event arguments for DCWlan events.
	/// </summary>
    public class DCEventArgs : EventArgs
	{
		protected object _description;
		protected DCEventType _type;

        /// <summary>
        /// The description is kept as an object; description turns it into text on demand, and
        /// eventObj returns it unchanged.
        /// </summary>
        public DCEventArgs(DCEventType type, object description)
		{
			_type = type;
			_description = description;
		}

        public String description
		{
			get
			{
				// Calls ToString on every read, so a null description throws
				// NullReferenceException here while eventObj still returns null.
				return _description.ToString();
			}
		}

        public DCEventType type
		{
			get
			{
				return _type;
			}
		}

        public Object eventObj
        {
            get
            {
                return _description;
            }
        }

    }


    /// <summary>
    /// Adapter event arguments.
    /// </summary>
	public class DCAdapterEventArgs : DCEventArgs
	{
		private Guid _guid;

        /// <summary>
        /// Passes a.description, which is the ToString text, so eventObj on the new args is that
        /// string rather than the original object.
        /// </summary>
        internal DCAdapterEventArgs(Guid id, DCEventArgs a)
            : base(a.type, a.description)
        {
			_guid = id;
		}

		public Guid adapterId
		{
			get
			{
				return _guid;
			}
		}
	}

	/// <summary>
	/// Explicit class for DCWlan interface encryption keys.
	/// </summary>
	[Serializable]
    public class DCEncryptionKey
	{
		private Byte[] _key;
		private Int32 _len;

        public DCEncryptionKey()
		{
			// The default is a 16-byte zero array with _len 16, a length the len setter itself
			// would refuse.
			_key = new Byte[16];
            _len = 16;
        }

        public Byte[] key
        {
            get
            {
                return _key;
            }
            // The array is stored as given; its size is not checked against len.
            set
            {
                _key = value;
            }
        }

        public UInt32 len
		{
			get
			{
				return (uint)_len;
			}
			set
			{
				// Only 5 and 13 are accepted. Any other value throws DCException with HResult -1
				// and leaves _len unchanged.
				switch (value)
				{
					case 5:
					case 13:
						_len = (Int32)value;
						break;
					default:
						throw new DCException("Invalid key length");
				}
			}
		}

    }

    /// <summary>
    /// Explicit class representing a DCWlan configuration profile.
    /// </summary>
    [Serializable]
    public class DCProfile : IDisposable
    {
        #region private variables
        protected string name;
        private String clientName;
        protected DCSsid _ssid;
        protected Boolean bBroadcast;
        protected DCAuthMethod _authentication;
        protected DCEncryptionKey[] keyEncryptions;
        protected Int32 keyindex;
        protected DCEncryptionMethod _encryption;
        private Boolean bAutoConnect;
        private DCNetworkType type;
        private DCWirelessBand band;
        protected Boolean bHostProfile;
        private DCEapType _eap;
        private DCProfileUserType _userType;
        protected String _psk;
        protected String _bssidStr;
        #endregion


        /// <summary>
        /// The 4 key slots match the 4 WEP key indexes. The default passphrase is 16 random hex
        /// digits, different for every profile, and satisfies the 8 to 64 length rule of wpapsk.
        /// </summary>
        public DCProfile()
        {
            String s = "";
            name = s;
            clientName = s;
            // With name and SSID both empty, profileName returns an empty string until one of them
            // is set.
            _ssid = new DCSsid(s);
            bAutoConnect = true;
            _eap = DCEapType.DC_EapUnknown;
            _userType = DCProfileUserType.DC_AllUser;
            _authentication = DCAuthMethod.DC_Auth_Unknown;
            _encryption = DCEncryptionMethod.DC_Encrypt_Unknown;
            keyEncryptions = new DCEncryptionKey[4];
            keyEncryptions[0] = new DCEncryptionKey();
            keyEncryptions[1] = new DCEncryptionKey();
            keyEncryptions[2] = new DCEncryptionKey();
            keyEncryptions[3] = new DCEncryptionKey();
            keyindex = 0;
            byte[] rnd = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(rnd);
            // BitConverter.ToString writes the 8 bytes as uppercase hex pairs joined by hyphens,
            // such as 1A-2B-..., and removing the hyphens leaves the passphrase.
            _psk = BitConverter.ToString(rnd).Replace("-", "");
            _bssidStr = "";
            bHostProfile = false;
        }

        /// <summary>
        /// MemberwiseClone copies field values only, so the clone shares the keys array, its
        /// DCEncryptionKey objects and the DCSsid with this profile. Changing a key's bytes through
        /// one profile changes it in both, while assigning a new ssid or keys array affects only
        /// the profile assigned.
        /// </summary>
        public DCProfile ShallowClone()
        {
            return (DCProfile)this.MemberwiseClone();
        }


        public Boolean hostMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return bHostProfile;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                bHostProfile = value;
            }
        }

        public DCProfileUserType userType
        {
            get
            {
                return _userType;
            }
            set
            {
                _userType = value;
            }
        }

        public String profileName
        {
            get
            {
                // Falls back to the SSID when no name is set, so a profile with name "" and SSID
                // Home reports Home.
                return string.IsNullOrEmpty(name) ? _ssid.ssidStr : name;
            }
            set
            {
                name = value;
            }
        }

        public String ssid
        {
            get
            {
                return _ssid.ssidStr;
            }
            set
            {
                // Goes through DCSsid, so the 32-character limit and 8-bit truncation apply to
                // values set here.
                _ssid = new DCSsid(value);
            }
        }

        public PhysicalAddress bssid
        {
            get
            {
                // Parsed again on every read. PhysicalAddress.ToString in the setter writes
                // uppercase hex with no separators, such as 001122AABBCC, which Parse accepts, so
                // an address set here reads back equal. Setting null throws
                // NullReferenceException.
                return PhysicalAddress.Parse(this._bssidStr);
            }
            set
            {
                this._bssidStr = value.ToString();
            }
        }

        public DCAuthMethod authentication
        {
            get
            {
                return _authentication;
            }
            set
            {
                _authentication = value; 
            }
        }

        public DCEncryptionMethod encryption
        {
            get
            {
                return _encryption;
            }
            set
            {
                _encryption = value; 
            }
        }

        public DCEncryptionKey[] keys
        {
            get
            {
                return keyEncryptions;
            }
            set
            {
                keyEncryptions = value;
            }
        }

        public String wpapsk
        {
            get
            {
                return _psk;
            }
            set
            {
                // Length must be 8 to 64 inclusive: a 7-character phrase throws, while a
                // 64-character one is kept. Null throws NullReferenceException on value.Length,
                // and the characters themselves are not checked.
                if ((value.Length >= 8) && (value.Length <= 64)) 
                {
                _psk = value;
                }
                else
                {
                    throw  new DCException("Invalid Key Phrase Length.");
                }
            }
        }

        public DCEapType eap
        {
            get
            {
                return _eap;
            }
            set
            {
                _eap = value;
            }
        }

        public DCWirelessBand preferedBand
        {
            get
            {
                return band;
            }
            set
            {
                band = value;
            }
        }

        public Boolean autoConnect
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return bAutoConnect;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                bAutoConnect = value;
            }
        }

        public DCNetworkType networkType
        {
            get
            {
                return type;
            }
            set
            {
                type=value;
            }
        }

        public Boolean enableBroadcast
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return bBroadcast;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                bBroadcast = value;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

    }

    /// <summary>
    /// Explicit class for DCUpnpServer Dhcp server settings.
    /// </summary>
    [Serializable]
    public class DCDhcpConfig
    {
        public IPAddress subnet;
        public IPAddress gateway;
        public IPAddress mask;
        public DCIPRange range;
        public UInt32 leaseTime;
        public Boolean enabled;
        public Boolean autoIPAddress;

        public DCDhcpConfig()
        {
            byte[] ipSubNet = new byte[4] { 192, 168, 13, 1 };
            byte[] ipMask = new byte[4] { 255, 255, 255, 0 };

            subnet = new IPAddress(ipSubNet);
            mask = new IPAddress(ipMask);
            gateway = new IPAddress(0);
            range.from = 2;
            range.to = 101;
            enabled = true;
            autoIPAddress = true;
        }
    }

    /// <summary>
    /// Explicit class for DCWlan AP's UPnP SMB server settings.
    /// </summary>
    [Serializable]
    public class DCFileSharingConfig
    {
        public Boolean enabled;
        public Boolean @readonly;
        public String folderName;
        public String folderPath;
        public UInt32 port;
        public Int32 maxUploadFileSize;
        public String subFolderPathForUpload;

        public DCFileSharingConfig()
        {
            enabled = false;
            @readonly = true;
            folderName = "DirectConnect";
            // Personal is the user's Documents folder, resolved when the object is created.
            folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            port = 80;
            maxUploadFileSize = 10;
            subFolderPathForUpload = "";
        }
    }

    /// <summary>
    /// Explicit class for DCWlan AP's Internet Connection Sharing Service settings.
    /// </summary>
    [Serializable]
    public class DCICSConfig
    {
        public Boolean enabled;
        public String wanInterfaceId;

        public DCICSConfig()
        {
            enabled = false;
            wanInterfaceId = null;
        }
    }

    /// <summary>
    /// Explicit class for DCUpnpServer P2P setttings.
    /// </summary>
    [Serializable]
    public class DCP2PConfig
    {
        public Boolean enabled;
        public String devName;
        /// <summary>
        /// Typed as the general Enum, so it holds a boxed DCDeviceType that readers must cast back.
        /// </summary>
        public Enum type;
        public Int32 go_intent;
        public Int32 listen_channel;
        public Int32 op_channel;
        public Int32 listen_class;
        public Int32 op_class;
        public String ssidPostfix;
        public String manufacturer;
        public String model;
        public String modelNum;
        public String SerialNum;
        public WPSMethod wps_method;

        public DCP2PConfig()
        {
            enabled = true;
            devName = Environment.MachineName;
            type = DCDeviceType.DC_Notebook;
            go_intent = 0;
            listen_channel = 0;
            op_channel = 0;
            listen_class = 81;
            op_class = 81;
            ssidPostfix = "-DC3x";

            // Builds a WMI object path for this machine's Win32_ComputerSystem instance. Any
            // failure, such as WMI being unavailable or a property value being null, is swallowed
            // and leaves model and manufacturer null. modelNum and SerialNum are never set by this
            // constructor.
            string wmiMachine = "Win32_ComputerSystem.Name=\"" + Environment.MachineName + "\"";
            try
            {
                ManagementObject mo = new ManagementObject(wmiMachine);
                model = mo.Properties["Model"].Value.ToString();
                manufacturer = mo.Properties["Manufacturer"].Value.ToString();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Runs the parameterless constructor first, including the WMI lookup, then replaces type;
        /// the int is cast without checking that DCDeviceType defines it.
        /// </summary>
        public DCP2PConfig(int p2pDeviceType)
            : this()
        {
            type = (DCDeviceType)p2pDeviceType;
        }
    }


    /// <summary>
    /// Explicit class for DC WLAN 3.x's hostable profile.
    /// </summary>
    [Serializable]
    public class DCHostProfile : DCProfile
    {
        private DCAPWirelessBand  apband;        
        private UInt32 channel;
        private DCPreamble preamble;

        private Int32 BeaconInterval;
        private Int32 DTIM;

        private Int32 maxClients;
        private DCDhcpConfig dhcp;
        private DCFileSharingConfig fileSharing;
        private DCICSConfig ics;
        private DCP2PConfig p2p;

        /// <summary>
        /// Only the profile name and SSID come from p. Authentication, encryption, keys and the
        /// passphrase keep the base() defaults, so the passphrase is a fresh random one. Because
        /// profileName falls back to the SSID, an unnamed p gives a name equal to its SSID.
        /// maxClients is not set here and stays 0, unlike the parameterless constructor's 20.
        /// </summary>
        public DCHostProfile(DCProfile p)
            : base()
        {
            // With null p nothing below runs: dhcp, fileSharing, ics and p2p stay null, so
            // enableDHCP and the other properties that read them throw NullReferenceException, and
            // beacon interval and DTIM stay 0.
            if (p != null)
            {
                name = p.profileName;
                _ssid = new DCSsid(p.ssid);
                BeaconInterval = 100;
                DTIM = 1;
                preamble = DCPreamble.DC_LONG_SHORT_Preamble;
                bHostProfile = true;
                dhcp = new DCDhcpConfig();
                fileSharing = new DCFileSharingConfig();
                ics = new DCICSConfig();
                p2p = new DCP2PConfig();
            }
        }

        public DCHostProfile()
            : base()
        {
            BeaconInterval = 100;
            DTIM = 1;
            preamble = DCPreamble.DC_LONG_SHORT_Preamble;
            bHostProfile = true;
            maxClients = 20;
            dhcp = new DCDhcpConfig();
            fileSharing = new DCFileSharingConfig();
            ics = new DCICSConfig();
            p2p = new DCP2PConfig();
        }

        


        /// <summary>
        /// User-settable key index by station index.
        /// </summary>
        public Int32 hostKeyindex
        {
            get
            {
                return keyindex;
            }
            // Not range-checked; the base profile has 4 key slots, indexes 0 to 3.
            set
            {
                keyindex = value;
            }
        }

        /// <summary>
        /// Enable/Disable WPS for SoftAP host profile.
        /// </summary>
        public Boolean enableWPS
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                 throw new DCException("Not Implemented.");
            }
        }

        /// <summary>
        /// Get/Set SoftAP's pin number.
        /// </summary>
        public UInt32 wpsPin
        {
            get
            {
                return 0;
            }
            set
            {
                throw new DCException("Not Implemented.");
            }
        }

        /// <summary>
        /// User-settable SoftAP Channel
        /// </summary>
        public UInt32 hostChannel
        {
            get
            {
                return channel;
            }
            // Stored as given, with no check against hostapBand.
            set
            {
                channel = value;
            }
        }

        /// <summary>
        /// User-settable SoftAP 802.11 band
        /// </summary>
        public DCAPWirelessBand hostapBand
        {
            get
            {
                return apband;
            }
            set
            {
                apband = value;
            }
        }

        /// <summary>
        /// User-settable SoftAP Preamble. Supported by G mode AP only
        /// </summary>
        public DCPreamble hostpreamble
        {
            get
            {
                return preamble;
            }
            set
            {
                preamble = value;
            }
        }

        /// <summary>
        /// User-settable SoftAP Beacon Interval.
        /// </summary>
        public Int32 hostBeaconInterval
        {
            get
            {
                return BeaconInterval;
            }
            set
            {
                BeaconInterval = value;
            }
        }

        /// <summary>
        /// User-settable SoftAP DTIM / beacon period.
        /// </summary>
        public Int32 hostDTIM
        {
            get
            {
                return DTIM;
            }
            set
            {
                DTIM = value;
            }
        }

        /// <summary>
        /// Autoenable DHCP server
        /// </summary>
        public Boolean enableDHCP
        {
            // The enable flags read and write the same objects that dhcpSettings,
            // fileSharingSettings and icsSettings return, so a change made through either path is
            // seen by both.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return dhcp.enabled;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                dhcp.enabled = value;
            }
        }

        /// <summary>
        /// Autoenable UPnP SMB file sharing.
        /// </summary>
        public Boolean enableFileSharing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return fileSharing.enabled;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                fileSharing.enabled = value; 
            }
        }

        /// <summary>
        /// Autoenable MS Internet connection Sharing.
        /// </summary>
        public Boolean enableICS
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return ics.enabled;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                ics.enabled = value;
            }
        }

        /// <summary>
        /// Get Reference to DHCP configuration.
        /// </summary>
        public DCDhcpConfig dhcpSettings
        {
            // Returns the live object, not a copy, as do the three getters below.
            get
            {
                return dhcp;
            }
        }

        /// <summary>
        /// Get Reference to File Sharing configuration.
        /// </summary>
        public DCFileSharingConfig fileSharingSettings
        {
            get
            {
                return fileSharing;
            }
        }

        /// <summary>
        /// Get Reference to ICS configuration.
        /// </summary>
        public DCICSConfig icsSettings
        {
            get
            {
                return ics;
            }
        }

        /// <summary>
        /// Get Reference to P2P configuration.
        /// </summary>
        public DCP2PConfig p2pSettings
        {
            get
            {
                return p2p;
            }
        }

        public UInt32 hostMaxNumPeers
        {
            get
            {
                // Stored as Int32. In the default unchecked context, 2147483648 is stored as
                // -2147483648 and reads back as 2147483648 after the reverse cast.
                return (UInt32)maxClients;
            }
            set
            {
                maxClients = (Int32)value;
            }
        }

        /// <summary>
        /// A string representation of soft-ap config xml profile.
        /// </summary>
        public String hostXmlProfile
        {
            get
            {
                String xmlprofile;
                String s = _psk;
                // This local holds the SSID and hides the inherited name field, so {0} receives
                // profileName and {1} receives the SSID.
                String name = _ssid.ssidStr;


                // SecurityElement.Escape replaces &, <, >, quotes and apostrophes with XML
                // entities, so an SSID of A&B is written as A&amp;B. The output is fixed to
                // WPA2PSK with AES and an unprotected passphrase, whatever authentication and
                // encryption the profile holds. The tab runs sit between elements, where XML
                // ignores whitespace.
                xmlprofile = String.Format("<?xml version=\"1.0\"?>\t\t\t\t\t\t\t  " +
                    "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">\t\t\t\t\t\t\t        " +
                    "<name>{0}</name>\t\t\t\t\t\t\t\t\t" +
                    "<SSIDConfig>\t\t\t\t\t\t\t\t\t\t" +
                    "<SSID>\t\t\t\t\t\t\t\t\t\t" +
                    "<name>{1}</name>\t\t\t\t\t\t\t\t\t\t" +
                    "</SSID>\t\t\t\t\t\t\t\t\t" +
                    "</SSIDConfig>\t\t\t\t\t\t\t\t\t" +
                    "<connectionType>ESS</connectionType>\t\t\t\t\t\t\t\t\t" +
                    "<connectionMode>auto</connectionMode>\t\t\t\t\t\t\t\t\t" +
                    "<MSM>\t\t\t\t\t\t\t\t\t\t" +
                    "<security>\t\t\t\t\t\t\t\t\t\t\t" +
                    "<authEncryption>\t\t\t\t\t\t\t\t\t\t\t\t" +
                    "<authentication>WPA2PSK</authentication>\t\t\t\t\t\t\t\t\t\t\t\t" +
                    "<encryption>AES</encryption>\t\t\t\t\t\t\t\t\t\t\t\t" +
                    "<useOneX>false</useOneX>\t\t\t\t\t\t\t\t\t\t\t" +
                    "</authEncryption>\t\t\t\t\t\t\t\t\t\t\t" +
                    "<sharedKey>\t\t\t\t\t\t\t\t\t\t\t\t" +
                    "<keyType>passPhrase</keyType>\t\t\t\t\t\t\t\t\t\t\t\t" +
                    "<protected>false</protected>\t\t\t\t\t\t\t\t\t\t\t\t" +
                    "<keyMaterial>{2}</keyMaterial>\t\t\t\t\t\t\t\t\t\t\t" +
                    "</sharedKey>\t\t\t\t\t\t\t\t\t\t" +
                    "</security>\t\t\t\t\t\t\t\t\t" +
                    "</MSM>\t\t\t\t\t\t\t\t\t" +
                    "</WLANProfile>\n",
                    SecurityElement.Escape(profileName), SecurityElement.Escape(name), SecurityElement.Escape(s));
                return xmlprofile;
            }
        }




        /// <summary>
        /// Holds no resources of its own; both branches only forward to DCProfile.Dispose.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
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
