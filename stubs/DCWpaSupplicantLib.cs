// Stand-in for the WPA supplicant COM server (DCWpaSupplicantLib). WpaAdapterClass and
// DCWpaCtlMsgClass share one supplicant per adapter name (the interface GUID). It runs Wi-Fi
// Direct and station mode against the air's adapters, networks and peers, and reports what happens
// as wpa_supplicant control-interface lines through the WpaCtlEvent of the control object that
// enabled its trace last.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace DCWpaSupplicantLib
{
    public enum tag_wpa_states { WPA_DISCONNECTED, WPA_COMPLETED }

    // wpa_supplicant's message levels, least severe first.
    public enum tag_wpa_trace_level
    {
        WPA_TRACE_LEVEL_EXCESSIVE, WPA_TRACE_LEVEL_MSGDUMP, WPA_TRACE_LEVEL_DEBUG, WPA_TRACE_LEVEL_INFO,
        WPA_TRACE_LEVEL_WARNING, WPA_TRACE_LEVEL_ERROR, WPA_TRACE_LEVEL_LAST_ENTRY
    }

    public enum tag_p2p_discovery_type { P2P_FIND_START_WITH_FULL, P2P_FIND_ONLY_SOCIAL, P2P_FIND_PROGRESSIVE }

    public enum tag_p2p_wps_method { P2P_WPS_DEFAULT, P2P_WPS_PUSH_BUTTON, P2P_WPS_USE_SUPP_PIN, P2P_WPS_USE_PEER_DISPLAY_PIN }

    public struct tag_p2p_device
    {
        public byte[] p2p_device_addr;
        public byte[] interface_addr;
        public byte[] member_in_go_dev;
        public byte[] member_in_go_iface;
        public string device_name;
        public string pri_dev_type;
        public int config_methods;
        public int group_capab;
        public string oper_ssid;
        public long last_seen;
        public string model_name;
        public string manufacturer;
        public string model_number;
        public string serial_number;
        public byte[] displayIEs;
    }

    public struct tag_WPA_BSS
    {
        public string ssid;
        public byte[] bssid;
        public int freq; // MHz
        public int qual;
    }

    public struct tag_sta_info
    {
        public byte[] addr;
        public string device_name;
        public string pri_dev_type;
    }

    public delegate void _IDCWpaCtlMsgEvents_WpaCtlEventEventHandler(string msg);

    public delegate void _IDCWpaCtlMsgEvents_WpaTraceEventEventHandler(uint level, string msg);

    class Group
    {
        public string ifname;
        public string ssid;
        public string passphrase;
        public bool go;
        public int freq;
        public byte[] goDevAddr;
        public List<AirPeer> stations = new List<AirPeer>();
    }

    class Persisted
    {
        public string psk;
        public bool go;
        public byte[] bssid;
    }

    class Supplicant
    {
        static readonly Dictionary<string, Supplicant> all = new Dictionary<string, Supplicant>();

        public static Supplicant For(string name)
        {
            lock (all)
            {
                Supplicant s;
                if (!all.TryGetValue(name, out s))
                {
                    all[name] = s = new Supplicant { guid = new Guid(name) };
                    Air.Changed += s.StationsLeave;
                }
                return s;
            }
        }

        // The group running on an OS interface, for the DHCP server that serves it. An adapter
        // gone from the air has no group.
        public static Group GroupOn(string ifname)
        {
            lock (all)
                return all.Values.Where(s => Air.Adapter(s.guid) != null).Select(s => s.group).FirstOrDefault(g => g != null && g.ifname == ifname);
        }

        public Guid guid;
        public DCWpaCtlMsgClass monitor;
        public tag_wpa_trace_level level = tag_wpa_trace_level.WPA_TRACE_LEVEL_LAST_ENTRY;
        public string logPath = "";
        public string ifname = "";
        public Random random = new Random();

        public tag_wpa_states state = tag_wpa_states.WPA_DISCONNECTED;
        public tag_WPA_BSS bss;
        public string net0ssid, net0psk;

        public string devName = "", postfix = "";
        public int opChannel;
        public List<AirPeer> found = new List<AirPeer>();
        public Group group;
        public Dictionary<string, Persisted> persisted = new Dictionary<string, Persisted>();
        public List<KeyValuePair<string, string>> services = new List<KeyValuePair<string, string>>();
        public int nextRequest;
        public bool display;
        public SortedDictionary<byte, byte[]> displayIEs = new SortedDictionary<byte, byte[]>();
        public byte[] publishedIEs;

        public AirAdapter Adapter
        {
            get
            {
                AirAdapter a = Air.Adapter(guid);
                if (a == null)
                    throw new InvalidOperationException("adapter " + guid.ToString("B") + " is not present");
                return a;
            }
        }

        // The P2P device address: the adapter's MAC, locally administered.
        public byte[] DevAddr
        {
            get
            {
                byte[] mac = (byte[])Adapter.mac.Clone();
                mac[0] |= 0x02;
                return mac;
            }
        }

        public void Ctl(string line)
        {
            Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, line);
            DCWpaCtlMsgClass m = monitor;
            if (m != null)
                m.RaiseCtl(line);
        }

        public void Trace(tag_wpa_trace_level l, string msg)
        {
            DCWpaCtlMsgClass m = monitor;
            if (l < level || l == tag_wpa_trace_level.WPA_TRACE_LEVEL_LAST_ENTRY)
                return;
            if (logPath.Length > 0)
                File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + l + " " + msg + Environment.NewLine);
            else if (m != null)
                m.RaiseTrace((uint)l, msg);
        }

        public void P2PRequired()
        {
            if (ifname != "wi0" || !Adapter.p2p)
                throw new InvalidOperationException("P2P is not started");
        }

        public static string Addr(byte[] a)
        {
            return string.Join(":", a.Select(b => b.ToString("x2")));
        }

        public static string Octets(string s)
        {
            return s == null ? null : Encoding.GetEncoding("iso-8859-1").GetString(Encoding.UTF8.GetBytes(s));
        }

        // Seven random digits and the WPS checksum digit.
        public string Pin()
        {
            int p = random.Next(0, 10000000);
            int acc = 3 * (p / 1000000 % 10) + p / 100000 % 10 + 3 * (p / 10000 % 10) + p / 1000 % 10 + 3 * (p / 100 % 10) + p / 10 % 10 + 3 * (p % 10);
            return (p * 10 + (10 - acc % 10) % 10).ToString("D8");
        }

        public tag_p2p_device Device(AirPeer p)
        {
            byte[] none = new byte[6];
            return new tag_p2p_device
            {
                p2p_device_addr = p.address,
                interface_addr = p.iface,
                member_in_go_dev = p.groupOwner ? p.address : none,
                member_in_go_iface = p.groupOwner ? p.iface : none,
                device_name = Octets(p.name),
                pri_dev_type = p.type,
                config_methods = p.configMethods,
                group_capab = p.groupOwner ? 1 : 0,
                oper_ssid = p.groupOwner ? "DIRECT-" + p.name : "",
                last_seen = Environment.TickCount,
                model_name = Octets(p.discovery == null ? "" : p.discovery.model),
                manufacturer = Octets(p.discovery == null ? "" : p.discovery.manufacturer),
                model_number = "",
                serial_number = "",
                displayIEs = p.wfd
            };
        }

        // The OS interface that carries the groups of this adapter.
        string Carrier()
        {
            string name = Adapter.groupInterface;
            NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
            if (all.Any(n => n.Name == name))
                return name;
            return all.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .Select(n => n.Name).FirstOrDefault() ?? "";
        }

        // Starts a group as owner or client with peer; a client group's owner is the peer.
        public void StartGroup(bool go, AirPeer peer, bool persistent, int freq, string ssid = null, string passphrase = null)
        {
            RemoveGroup();
            const string letters = "abcdefghijklmnopqrstuvwxyz";
            Group g = new Group
            {
                ifname = Carrier(),
                go = go,
                ssid = ssid ?? "DIRECT-" + letters[random.Next(26)] + letters[random.Next(26)] + (go ? postfix : "-" + peer.name),
                passphrase = passphrase ?? new string(Enumerable.Range(0, 8).Select(i => letters[random.Next(26)]).ToArray()),
                freq = freq > 0 ? freq : opChannel > 0 ? 2407 + 5 * opChannel : 2437,
                goDevAddr = go ? DevAddr : peer.address
            };
            group = g;
            if (persistent)
                persisted[g.ssid] = new Persisted { psk = g.passphrase, go = go, bssid = g.goDevAddr };
            if (!go)
            {
                state = tag_wpa_states.WPA_COMPLETED;
                bss = new tag_WPA_BSS { ssid = g.ssid, bssid = peer.iface, freq = g.freq, qual = 100 };
            }
            Ctl(string.Format("P2P-GROUP-STARTED {0} {1} ssid=\"{2}\" freq={3} passphrase=\"{4}\" go_dev_addr={5}{6}",
                g.ifname, go ? "GO" : "client", g.ssid, g.freq, g.passphrase, Addr(g.goDevAddr), persistent ? " [PERSISTENT]" : ""));
            if (go && peer != null)
                AddStation(peer);
        }

        public void AddStation(AirPeer peer)
        {
            if (!group.stations.Contains(peer))
                group.stations.Add(peer);
            Ctl("AP-STA-CONNECTED " + Addr(peer.iface) + " p2p_dev_addr=" + Addr(peer.address));
        }

        // The stations of the group we own that are gone from the air leave it.
        void StationsLeave()
        {
            Group g = group;
            if (g == null || !g.go)
                return;
            List<AirPeer> gone;
            lock (g)
            {
                gone = g.stations.Where(p => !Air.Peers.Any(a => a.iface.SequenceEqual(p.iface))).ToList();
                g.stations = g.stations.Except(gone).ToList();
            }
            foreach (AirPeer p in gone)
                Ctl("AP-STA-DISCONNECTED " + Addr(p.iface) + " p2p_dev_addr=" + Addr(p.address));
        }

        public void RemoveGroup()
        {
            Group g = group;
            if (g == null)
                return;
            group = null;
            if (!g.go)
            {
                state = tag_wpa_states.WPA_DISCONNECTED;
                bss = default(tag_WPA_BSS);
            }
            Ctl("P2P-GROUP-REMOVED " + g.ifname + (g.go ? " GO" : " client") + " reason=REQUESTED");
        }

        // A service discovery response TLV from peer p, as wpa_supplicant prints it in hex.
        public void Answer(AirPeer p, string type, string query, int transaction)
        {
            foreach (AirService s in p.services.Where(s => s.type == type))
            {
                List<byte> tlv = new List<byte>();
                if (type == "upnp")
                {
                    if (query != "ssdp:all" && !s.text.Contains(query))
                        continue;
                    tlv.AddRange(new byte[] { 0x02, (byte)transaction, 0x00, 0x10 });
                    tlv.AddRange(Encoding.UTF8.GetBytes(s.text));
                }
                else
                {
                    if (s.query != query)
                        continue;
                    tlv.AddRange(new byte[] { 0x01, (byte)transaction, 0x00 });
                    tlv.AddRange(Encoding.UTF8.GetBytes(s.query));
                    tlv.AddRange(new byte[] { 0x00, 0x0c, 0x01 });
                    tlv.AddRange(Encoding.UTF8.GetBytes(s.text));
                }
                tlv.InsertRange(0, new byte[] { (byte)tlv.Count, (byte)(tlv.Count >> 8) });
                Ctl("P2P-SERV-DISC-RESP " + Addr(p.address) + " 0 " + string.Concat(tlv.Select(b => b.ToString("x2"))));
            }
        }

        public IEnumerable<AirPeer> Targets(byte[] addr)
        {
            if (addr.Length == 0 || addr.All(b => b == 0))
                return found.ToList();
            return found.Where(p => p.address.SequenceEqual(addr)).ToList();
        }
    }

    public class WpaAdapterClass
    {
        Supplicant s;

        public WpaAdapterClass(string name)
        {
            s = Supplicant.For(name);
        }

        // wi0 runs the P2P device, wi2 the station.
        public string adapterName
        {
            set
            {
                s.ifname = value;
                s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "interface " + value);
            }
        }

        // Starts the supplicant afresh; the return is its thread id.
        public int Start(tag_wpa_trace_level level)
        {
            AirAdapter a = s.Adapter;
            s.level = level;
            s.RemoveGroup();
            s.found.Clear();
            s.services.Clear();
            s.persisted.Clear();
            s.displayIEs.Clear();
            s.display = false;
            s.state = tag_wpa_states.WPA_DISCONNECTED;
            s.bss = default(tag_WPA_BSS);
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "Started on " + a.description);
            return Thread.CurrentThread.ManagedThreadId;
        }

        public byte[] p2pDevAddr
        {
            get { return s.DevAddr; }
        }

        public void P2PConfig(string devName, string peerKeypadPin, string manufacturer, string model, string modelNum, string serialNum, string ssidPostfix, string wpsMethod)
        {
            s.P2PRequired();
            s.devName = devName ?? "";
            s.postfix = ssidPostfix ?? "";
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "p2p device " + s.devName + " wps " + wpsMethod);
        }

        public void P2PConfigOperation(int goIntent, int listenChannel, int opChannel, int listenClass, int opClass)
        {
            s.P2PRequired();
            s.opChannel = opChannel;
        }

        public void P2PDiscover(uint timeout, tag_p2p_discovery_type type)
        {
            s.P2PRequired();
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "p2p_find " + type);
            // The peers found are those in the air now, one entry for each device address.
            s.found = Air.Peers.ToList();
            // This stub reports every peer in the air at once, before the call returns, with
            // dev_capab fixed at 0x25; timeout and type are ignored, and the list replaces the
            // peers met before. wpa_supplicant's p2p_find instead runs in the background and sends
            // P2P-DEVICE-FOUND as each device answers, keeping its peer table until p2p_flush or
            // expiry.
            foreach (AirPeer p in s.found)
            {
                s.Ctl(string.Format("P2P-DEVICE-FOUND {0} p2p_dev_addr={1} pri_dev_type={2} name='{3}' config_methods=0x{4:x} dev_capab=0x25 group_capab=0x{5:x}",
                    Supplicant.Addr(p.iface), Supplicant.Addr(p.address), p.type, p.name, p.configMethods, p.groupOwner ? 1 : 0));
            }
        }

        public void P2PStopDiscover()
        {
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "p2p_stop_find");
        }

        public void P2PListen(uint timeout)
        {
            s.P2PRequired();
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "p2p_listen " + timeout);
        }

        public void P2PFlushDeviceList()
        {
            s.found.Clear();
        }

        public tag_p2p_device get_p2pPeerDevice(byte[] addr)
        {
            AirPeer p = s.found.FirstOrDefault(x => x.address.SequenceEqual(addr));
            if (p == null)
                throw new ArgumentException("unknown peer " + Supplicant.Addr(addr));
            return s.Device(p);
        }

        public tag_p2p_device[] get_p2pPeerList(bool all)
        {
            return s.found.Select(s.Device).ToArray();
        }

        // GO negotiation, or with join a provisioning into the peer's group. A PIN asked of the
        // supplicant comes back in pin; the return is negative when the peer cannot be reached.
        public int P2PConnectPeer(byte[] addr, string pin, tag_p2p_wps_method method, bool join, bool persistent, ref string returnPin)
        {
            s.P2PRequired();
            AirPeer p = Air.Peer(addr);
            if (p == null || (join && !p.groupOwner))
                return -1;
            if (method == tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN && string.IsNullOrEmpty(pin))
                returnPin = s.Pin();
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "p2p_connect " + Supplicant.Addr(addr) + " " + method + (join ? " join" : ""));
            // This stub sends no GO negotiation events, and the PIN and method do not affect the
            // outcome. The group forms at once: we own it exactly when the peer is not already an
            // owner, and P2P-GROUP-STARTED reaches WpaCtlEvent handlers inside this call.
            // wpa_supplicant negotiates in the background and reports P2P-GO-NEG-SUCCESS before
            // the group starts.
            s.StartGroup(!p.groupOwner, p, persistent, 0);
            return 0;
        }

        public void P2PCancelConnecting()
        {
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "p2p_cancel: no negotiation pending");
        }

        // Invites a peer into the group we own: it provisions by push button and joins.
        public void P2PInvite(string groupIfname, byte[] peer, byte[] goDevAddr)
        {
            AirPeer p = Air.Peer(peer);
            if (s.group == null || !s.group.go || p == null)
                throw new InvalidOperationException("p2p_invite: no group to invite " + Supplicant.Addr(peer) + " to");
            s.Ctl("P2P-PROV-DISC-PBC-REQ " + Supplicant.Addr(p.address) + " p2p_dev_addr=" + Supplicant.Addr(p.address) + " pri_dev_type=" + p.type + " name='" + p.name + "'");
            s.AddStation(p);
        }

        public void P2PAddGroup(bool persistent, int freq)
        {
            s.P2PRequired();
            s.StartGroup(true, null, persistent, freq);
        }

        public void P2PConfigPersistedGroup(string ssid, string psk, bool go, byte[] bssid)
        {
            s.persisted[ssid] = new Persisted { psk = psk, go = go, bssid = bssid };
        }

        // "" starts the first stored group. A group stored as client needs its owner in the air.
        public bool P2PStartPersitedGroup(string ssid, int freq)
        {
            s.P2PRequired();
            KeyValuePair<string, Persisted> g = s.persisted.FirstOrDefault(x => ssid == "" || x.Key == ssid);
            if (g.Value == null)
                return false;
            AirPeer owner = g.Value.go ? null : Air.Peer(g.Value.bssid);
            if (!g.Value.go && owner == null)
                return false;
            s.StartGroup(g.Value.go, owner, true, freq, g.Key, g.Value.psk);
            return true;
        }

        public bool P2PInivtePersistedGroup(string ssid, byte[] peer)
        {
            s.P2PRequired();
            Persisted g;
            AirPeer p = Air.Peer(peer);
            if (!s.persisted.TryGetValue(ssid, out g) || p == null)
                return false;
            s.StartGroup(g.go, p, true, 0, ssid, g.psk);
            return true;
        }

        public bool P2PGetGOState(out string ssid, out byte[] psk)
        {
            Group g = s.group;
            ssid = g == null ? null : g.ssid;
            psk = g == null ? null : Encoding.ASCII.GetBytes(g.passphrase);
            return g != null && g.go;
        }

        public tag_sta_info[] staList
        {
            get
            {
                Group g = s.group;
                if (g == null || !g.go)
                    return null;
                return g.stations.Select(p => new tag_sta_info { addr = p.iface, device_name = Supplicant.Octets(p.name), pri_dev_type = p.type }).ToArray();
            }
        }

        // The peer answers: it reinvokes a group it owned with us, else it starts GO negotiation
        // with the password id that matches the method.
        public void P2PSendProvReq(byte[] addr, tag_p2p_wps_method method)
        {
            s.P2PRequired();
            AirPeer p = Air.Peer(addr);
            if (p == null)
                throw new ArgumentException("unknown peer " + Supplicant.Addr(addr));
            string stored = s.persisted.Where(x => !x.Value.go && x.Value.bssid.SequenceEqual(p.address)).Select(x => x.Key).FirstOrDefault();
            if (stored != null)
            {
                s.Ctl("P2P-INVITATION-RECEIVED sa=" + Supplicant.Addr(p.address) + " persistent=" + s.persisted.Keys.ToList().IndexOf(stored));
                return;
            }
            int id = method == tag_p2p_wps_method.P2P_WPS_USE_SUPP_PIN ? 1 : method == tag_p2p_wps_method.P2P_WPS_USE_PEER_DISPLAY_PIN ? 5 : 4;
            s.Ctl("P2P-GO-NEG-REQUEST " + Supplicant.Addr(p.address) + " dev_passwd_id=" + id);
        }

        public int P2PServiceAddUpnp(int version, string service)
        {
            s.services.Add(new KeyValuePair<string, string>("upnp", service));
            return s.services.Count;
        }

        public int P2PServiceAddDnsSD(byte[] query, byte[] txt)
        {
            s.services.Add(new KeyValuePair<string, string>("dnssd", Encoding.ASCII.GetString(query)));
            return s.services.Count;
        }

        public int P2PServiceDelUpnp(int version, string service)
        {
            return s.services.Remove(new KeyValuePair<string, string>("upnp", service)) ? 0 : -1;
        }

        public int P2PServiceDelDnsSD(byte[] query)
        {
            return s.services.Remove(new KeyValuePair<string, string>("dnssd", Encoding.ASCII.GetString(query))) ? 0 : -1;
        }

        public int P2PServiceDiscoveryUpnp(byte[] addr, int version, string service)
        {
            s.P2PRequired();
            int id = ++s.nextRequest;
            foreach (AirPeer p in s.Targets(addr))
                s.Answer(p, "upnp", service, id);
            return id;
        }

        // tlv: length (2 bytes, little endian), protocol type, transaction id, query data; for
        // Bonjour the query is the name, the record type (0x000c) and the version.
        public int P2PServiceDiscoveryRaw(byte[] addr, byte[] tlv)
        {
            s.P2PRequired();
            if (tlv.Length < 7 || tlv[2] != 0x01)
                return -1;
            int id = ++s.nextRequest;
            string query = Encoding.ASCII.GetString(tlv, 4, tlv.Length - 7);
            foreach (AirPeer p in s.Targets(addr))
                s.Answer(p, "dnssd", query, id);
            return id;
        }

        public int P2PServiceDiscoveryCancel(int request)
        {
            return 0;
        }

        public void StartWPSPushButtonControl(byte[] bssid)
        {
            // This stub only writes a trace line; bssid is ignored, and no WPS exchange or
            // connection follows. wpa_supplicant's wps_pbc runs the exchange and reports
            // WPS-SUCCESS or WPS-FAIL.
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "wps_pbc");
        }

        // An empty PIN asks the supplicant for one.
        public string StartWPSPinMethod(byte[] bssid, string pin)
        {
            if (string.IsNullOrEmpty(pin))
                pin = s.Pin();
            // The PIN is only traced and returned. No WPS exchange starts and bssid is ignored,
            // unlike wpa_supplicant's wps_pin.
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "wps_pin " + pin);
            return pin;
        }

        public void EnableHT40Mode(bool enable)
        {
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "ht40 " + enable);
        }

        public void EnableDisplay(bool enable)
        {
            s.display = enable;
            if (!enable)
            {
                s.displayIEs.Clear();
                s.publishedIEs = null;
            }
        }

        public void SetDisplayIEs(byte id, byte[] data)
        {
            if (!s.display)
                throw new InvalidOperationException("Wi-Fi Display is not enabled");
            s.displayIEs[id] = data;
        }

        // Publishes the sub-elements set: each as id, 16-bit big-endian length and body.
        public void UpdateDisplayIEs()
        {
            if (!s.display)
                throw new InvalidOperationException("Wi-Fi Display is not enabled");
            s.publishedIEs = s.displayIEs.SelectMany(e => new byte[] { e.Key, (byte)(e.Value.Length >> 8), (byte)e.Value.Length }.Concat(e.Value)).ToArray();
        }

        public void Scan()
        {
            // This stub only writes a trace line and never sends CTRL-EVENT-SCAN-RESULTS, which
            // wpa_supplicant reports when a scan ends. Connections look at the air directly
            // instead.
            s.Trace(tag_wpa_trace_level.WPA_TRACE_LEVEL_INFO, "scan");
        }

        public void ConfigNetwork0_PSK(string ssid, string psk)
        {
            s.net0ssid = ssid;
            s.net0psk = psk;
        }

        // Associates with network 0 when its SSID is in the air and its passphrase matches; a wrong
        // passphrase disables it, an SSID that is not in the air is not tried; either way no BSS is left.
        public void ConnectNetwork(int id)
        {
            if (id != 0 || s.net0ssid == null)
                throw new ArgumentException("no network " + id);
            // The outcome is settled and any event raised before this call returns, so a
            // WpaCtlEvent handler runs inside ConnectNetwork. wpa_supplicant connects in the
            // background and reports CTRL-EVENT-CONNECTED later.
            AirNetwork n = Air.Networks.Where(w => w.ssid == s.net0ssid).OrderByDescending(w => w.quality).FirstOrDefault();
            if (n != null && n.key == s.net0psk)
            {
                s.state = tag_wpa_states.WPA_COMPLETED;
                s.bss = new tag_WPA_BSS { ssid = n.ssid, bssid = n.bssid, freq = (int)(n.frequency / 1000), qual = (int)n.quality };
                s.Ctl("CTRL-EVENT-CONNECTED - Connection to " + Supplicant.Addr(n.bssid) + " completed");
            }
            else
            {
                s.state = tag_wpa_states.WPA_DISCONNECTED;
                s.bss = default(tag_WPA_BSS);
                if (n != null)
                    s.Ctl("CTRL-EVENT-SSID-TEMP-DISABLED id=0 ssid=\"" + s.net0ssid + "\" reason=WRONG_KEY");
            }
        }

        public void Disconnect()
        {
            s.RemoveGroup();
            s.state = tag_wpa_states.WPA_DISCONNECTED;
            s.bss = default(tag_WPA_BSS);
        }

        public tag_wpa_states state
        {
            get { return s.state; }
        }

        public tag_WPA_BSS current_bss
        {
            get { return s.bss; }
        }
    }

    public class DCWpaCtlMsgClass
    {
        Supplicant s;

        public DCWpaCtlMsgClass(string name)
        {
            s = Supplicant.For(name);
        }

        public event _IDCWpaCtlMsgEvents_WpaCtlEventEventHandler WpaCtlEvent;

        public event _IDCWpaCtlMsgEvents_WpaTraceEventEventHandler WpaTraceEvent;

        internal void RaiseCtl(string line)
        {
            _IDCWpaCtlMsgEvents_WpaCtlEventEventHandler h = WpaCtlEvent;
            if (h != null)
                h(line);
        }

        internal void RaiseTrace(uint level, string msg)
        {
            _IDCWpaCtlMsgEvents_WpaTraceEventEventHandler h = WpaTraceEvent;
            if (h != null)
                h(level, msg);
        }

        // Attaches this object to the supplicant's control interface. Trace goes to the file at
        // path, started afresh, or through WpaTraceEvent when path is empty.
        public int EnableTrace(string path)
        {
            s.monitor = this;
            s.logPath = path ?? "";
            if (s.logPath.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s.logPath));
                File.WriteAllText(s.logPath, "");
            }
            return Thread.CurrentThread.ManagedThreadId;
        }
    }
}
