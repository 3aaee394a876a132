/*
 * Turns text lines reported for peer-to-peer Wi-Fi events into objects. A connection request holds
 * a peer hardware address and a password method, an invitation request adds a persistent-group
 * flag, and a service discovery response decodes a hex payload into a service description. Each
 * constructor parses its own line and catches its parse failures, falling back to
 * PhysicalAddress.None, Unknown or an empty description.
 */
using System;
using System.Net.NetworkInformation;
using System.Globalization;


namespace Pritebex.DCWlan
{
    public class DCP2PConnectionRequest
    {
        protected PhysicalAddress _mac;
        protected DCP2PDevicePasswordType _method;
        /// <summary>
        /// Expects space-separated tokens: a hardware address first, then name=value. The value
        /// must match a DCP2PDevicePasswordType member; Enum.Parse here is case-sensitive, so a
        /// different case falls back to Unknown.
        /// </summary>
        internal DCP2PConnectionRequest(string desc)
        {
            string[] args, strs;
            string macstr = "";
            args = desc.Split(new char[] { ' ' });
            // Split always returns at least one element, so this holds for any non-null text; an
            // empty line gives an empty token that fails to parse.
            if (args.Length > 0)
            {
                // Parse wants dash-separated uppercase hex, so "aa:bb:cc:dd:ee:ff" becomes
                // "AA-BB-CC-DD-EE-FF".
                macstr = args[0].Replace(':','-').ToUpper();
            }
            try
            {
                 _mac = PhysicalAddress.Parse(macstr);
            }
            catch (Exception)
            {
                _mac = PhysicalAddress.None;
            }
            _method = DCP2PDevicePasswordType.Unknown;
            if (args.Length > 1)
            {
                strs = args[1].Split(new char[] { '=' });
                // A token without '=' leaves the method Unknown; with several '=' only the text
                // between the first and second is used.
                if (strs.Length > 1)
                {
                    try
                    {
                        _method = (DCP2PDevicePasswordType)Enum.Parse(typeof(DCP2PDevicePasswordType), strs[1]);
                    }
                    catch (Exception)
                    {
                        _method = DCP2PDevicePasswordType.Unknown;
                    }
                }
            }
        }
        /// <summary>
        /// Takes an address and method that are already known, with no parsing.
        /// </summary>
        internal DCP2PConnectionRequest(PhysicalAddress mac, DCP2PDevicePasswordType method)
        {
            _mac = mac;
            _method = method;
        }
        public PhysicalAddress deviceAddr {
            get { return _mac; }
        } 
        public DCP2PDevicePasswordType connMethod {
            get { return _method; }
        } 
    };

    // Summary:
    //     Indicates an Invitation request.
    public class DCP2PInvitationRequest : DCP2PConnectionRequest
    {
        protected Boolean bPersistentGroup;
        // Summary:
        //     A persistent group is a long term relationship between devices. Once established,
        //     the group owner hosts all group meetings or connections between the devices.
        public Boolean invokePersistent { get { return bPersistentGroup; } }

        /// <summary>
        /// Built from a supplicant line such as "sa=aa:bb:cc:dd:ee:ff persistent=0": a persistent
        /// invitation names the stored group it reinvokes.
        /// </summary>
        internal DCP2PInvitationRequest(string desc)
            : base(Utils.SubStringNameValuePair(desc, "sa", '='))
        {
            // True whenever the text contains "persistent=", whatever value follows, so
            // "persistent=0" also sets it.
            bPersistentGroup = desc.Contains("persistent=");
        }

    }
;
    // Summary:
    //     Indicates a Service Discovery response from a peer.
    public class DCP2PServiceDiscResp
    {
        public PhysicalAddress peerAddr;
        public DCP2PVInterface.P2PServiceType serviceType;
        public string serviceDesc;
        /// <summary>
        /// The second token parsed as a signed 16-bit number; a value outside that range throws and
        /// ends decoding.
        /// </summary>
        public Int16 updated;
        internal DCP2PServiceDiscResp(string desc)
        {
            string versionAndTextHex = null;
            char[] serviceChars = null;
            string textHex = null;

            Object[] args = new Object[1];

            args[0] = desc;
            NativeWifi.traceSrc.TraceInformation("DCP2PServiceDiscResp::DCP2PServiceDiscResp:  {0} ", args);

            this.peerAddr = PhysicalAddress.None;
            this.serviceDesc = "";

            string[] fields = desc.Split(new char[] { ' ' });
            // A line not split into exactly three tokens keeps PhysicalAddress.None and an empty
            // description.
            if (fields != null && fields.Length == 3) {
                try
                {
                    PhysicalAddress peerAddr = PhysicalAddress.Parse(fields[0].ToUpper().Replace(':','-'));
                    this.peerAddr = peerAddr;
                    if (peerAddr != PhysicalAddress.None)
                    {
                        this.updated = Int16.Parse(fields[1]);
                        // The first two payload bytes are a little-endian length, so the byte
                        // pairs are swapped before parsing: "1000" becomes "0010", which is 16.
                        string attrLen = fields[2].Substring(2, 2) + fields[2].Substring(0, 2);
                        UInt16 len = UInt16.Parse(attrLen, NumberStyles.HexNumber);
                        // Lengths up to 3 are rejected as too short to hold the three bytes read
                        // below; only a trace is written.
                        if (len <= 3)
                        {
                            args[0] = this.peerAddr;
                            NativeWifi.traceSrc.TraceInformation("Invalid service resp from {0}", args);
                        }
                        else
                        {
                            byte srtype = Byte.Parse(fields[2].Substring(4, 2), NumberStyles.HexNumber);
                            byte trans = Byte.Parse(fields[2].Substring(6, 2), NumberStyles.HexNumber);
                            byte status = Byte.Parse(fields[2].Substring(8, 2), NumberStyles.HexNumber);
                            if (srtype == 0x02)
                            {
                                // Four bytes are taken off the length, and text starts at hex
                                // offset 12; with length 16, twelve characters come from hex
                                // offsets 12 to 35.
                                len -= 4;
                                byte version = Byte.Parse(fields[2].Substring(10, 2), NumberStyles.HexNumber);
                                this.serviceType = DCP2PVInterface.P2PServiceType.Service_Upnp;
                                serviceChars = new char[len];
                                for (int i = 0; i < len; i++)
                                {
                                    // Each byte becomes the char with the same code, so bytes
                                    // above 0x7F map to Latin-1 characters.
                                    serviceChars[i] = (char)(Byte.Parse(fields[2].Substring((i + 6) * 2, 2), NumberStyles.HexNumber));
                                }
                                this.serviceDesc = new String(serviceChars);
                            }
                            else if (srtype == 0x01)
                            {
                                this.serviceType = DCP2PVInterface.P2PServiceType.Service_DnsSD;
                                string htype = "000c";
                                // The text after the first "000c" in the payload is read as one
                                // version byte followed by the text bytes. The length field plays
                                // no part here; the remaining hex decides the character count.
                                versionAndTextHex = fields[2].Substring(fields[2].IndexOf(htype) + 4);
                                byte version = Byte.Parse(versionAndTextHex.Substring(0, 2), NumberStyles.HexNumber);
                                textHex = versionAndTextHex.Substring(2);
                                // An odd number of hex digits drops the last digit.
                                len = (UInt16)(textHex.Length / 2);
                                serviceChars = new char[len];
                                for (int i = 0; i < len; i++)
                                {
                                    serviceChars[i] = (char)(Byte.Parse(textHex.Substring(i * 2, 2), NumberStyles.HexNumber));
                                }
                                this.serviceDesc = new String(serviceChars, 0, len);
                            }

                            // For any other type byte, serviceType keeps its default value and the
                            // description stays empty, but this trace still runs.
                            args = new Object[2];
                            args[0] = this.peerAddr;
                            args[1] = this.serviceDesc;
                            NativeWifi.traceSrc.TraceInformation("New service resp obj: {0}, {1}", args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A bad hex digit, a short payload or an out-of-range number ends decoding
                    // here. Fields set before the failure, such as peerAddr and updated, keep
                    // their values.
                    NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, ex.Message);
                }
            }
        }
    }


} // Pritebex.DCWlan
