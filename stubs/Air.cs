// Stand-in: the radio neighbourhood that the other stand-ins see. It is read from the XML file that
// the environment variable DCWLAN_AIR names (stubs/air.xml is the sample) and read again when that
// file changes; adapters added or removed then reach the Native Wi-Fi stand-in as arrivals and
// removals.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Native
{
    class AirAdapter
    {
        public Guid guid;
        public string description;
        public byte[] mac;
        public bool p2p;
        public bool hostedNetwork;
        public string groupInterface;
        public bool hardwareRadio;
        public bool softwareRadio;
        public _DOT11_PHY_TYPE[] phyTypes;
    }

    class AirNetwork
    {
        public string ssid;
        public byte[] bssid;
        public uint frequency; // kHz
        public uint quality;
        public string auth;
        public string cipher;
        public string key;
        public double[] rates;
    }

    class AirService
    {
        public string type;
        public string query;
        public string text;
    }

    class AirDiscovery
    {
        public string friendlyName, manufacturer, model, category, uuid, uri;
    }

    class AirPeer
    {
        public byte[] address;
        public byte[] iface;
        public string name;
        public string type;
        public int configMethods;
        public bool groupOwner;
        public string hostName;
        public byte[] wfd;
        public List<AirService> services = new List<AirService>();
        public AirDiscovery discovery;
    }

    static class Air
    {
        static readonly object sync = new object();
        static string path;
        static DateTime stamp;
        static long length;
        static FileSystemWatcher watcher;

        public static List<AirAdapter> Adapters = new List<AirAdapter>();
        public static List<AirNetwork> Networks = new List<AirNetwork>();
        public static List<AirPeer> Peers = new List<AirPeer>();
        // <computer manufacturer="…" model="…"/>: this machine, as WMI describes it.
        public static XElement Computer;

        // An adapter that appeared (true) or went (false) when the file was read again.
        public static event Action<Guid, bool> AdapterChanged;
        // The file was read again.
        public static event Action Changed;

        // Reads the file again if DCWLAN_AIR now names another file or the file changed.
        public static void Refresh()
        {
            List<Guid> added, removed;
            lock (sync)
            {
                string p = Environment.GetEnvironmentVariable("DCWLAN_AIR");
                DateTime t = DateTime.MinValue;
                long l = -1;
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                {
                    FileInfo fi = new FileInfo(p);
                    t = fi.LastWriteTimeUtc;
                    l = fi.Length;
                }
                if (p == path && t == stamp && l == length)
                    return;
                List<Guid> before = Adapters.Select(a => a.guid).ToList();
                if (p != path)
                    Watch(p);
                Load(l < 0 ? null : p);
                path = p;
                stamp = t;
                length = l;
                List<Guid> after = Adapters.Select(a => a.guid).ToList();
                added = after.Except(before).ToList();
                removed = before.Except(after).ToList();
            }
            foreach (Guid g in removed)
                AdapterChanged?.Invoke(g, false);
            foreach (Guid g in added)
                AdapterChanged?.Invoke(g, true);
            Changed?.Invoke();
        }

        public static AirAdapter Adapter(Guid g)
        {
            Refresh();
            return Adapters.FirstOrDefault(a => a.guid == g);
        }

        public static AirPeer Peer(byte[] addr)
        {
            Refresh();
            return Peers.FirstOrDefault(p => p.address.SequenceEqual(addr) || p.iface.SequenceEqual(addr));
        }

        static void Watch(string p)
        {
            if (watcher != null)
                watcher.Dispose();
            watcher = null;
            if (string.IsNullOrEmpty(p))
                return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(p));
            if (!Directory.Exists(dir))
                return;
            watcher = new FileSystemWatcher(dir, Path.GetFileName(p));
            FileSystemEventHandler h = (s, e) => OnFileChanged();
            watcher.Changed += h;
            watcher.Created += h;
            watcher.Deleted += h;
            watcher.Renamed += (s, e) => OnFileChanged();
            watcher.EnableRaisingEvents = true;
        }

        static void OnFileChanged()
        {
            // A writer may still be busy with the file: try again shortly.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Refresh();
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
            }
        }

        static void Load(string p)
        {
            List<AirAdapter> adapters = new List<AirAdapter>();
            List<AirNetwork> networks = new List<AirNetwork>();
            List<AirPeer> peers = new List<AirPeer>();
            XElement air = new XElement("air");
            if (p != null)
                using (FileStream f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    air = XDocument.Load(f).Root;
            foreach (XElement a in air.Elements("adapter"))
            {
                adapters.Add(new AirAdapter
                {
                    guid = new Guid((string)a.Attribute("guid")),
                    description = (string)a.Attribute("description") ?? "",
                    mac = Mac((string)a.Attribute("mac")),
                    p2p = (bool?)a.Attribute("p2p") ?? false,
                    hostedNetwork = (bool?)a.Attribute("hostedNetwork") ?? false,
                    groupInterface = (string)a.Attribute("groupInterface"),
                    hardwareRadio = ((string)a.Attribute("hardwareRadio") ?? "on") == "on",
                    softwareRadio = ((string)a.Attribute("softwareRadio") ?? "on") == "on",
                    phyTypes = Words(a, "phyTypes").Select(w => (_DOT11_PHY_TYPE)Enum.Parse(typeof(_DOT11_PHY_TYPE), "dot11_phy_type_" + w)).ToArray()
                });
            }
            foreach (XElement n in air.Elements("network"))
            {
                networks.Add(new AirNetwork
                {
                    ssid = (string)n.Attribute("ssid"),
                    bssid = Mac((string)n.Attribute("bssid")),
                    frequency = (uint?)n.Attribute("frequency") ?? 2437000,
                    quality = (uint?)n.Attribute("quality") ?? 50,
                    auth = (string)n.Attribute("auth") ?? "open",
                    cipher = (string)n.Attribute("cipher") ?? "none",
                    key = (string)n.Attribute("key"),
                    rates = Words(n, "rates").Select(r => double.Parse(r, CultureInfo.InvariantCulture)).ToArray()
                });
            }
            foreach (XElement e in air.Elements("peer"))
            {
                AirPeer peer = new AirPeer
                {
                    address = Mac((string)e.Attribute("address")),
                    name = (string)e.Attribute("name") ?? "",
                    type = (string)e.Attribute("type") ?? "",
                    configMethods = Convert.ToInt32((string)e.Attribute("configMethods") ?? "0x188", 16),
                    groupOwner = (bool?)e.Attribute("groupOwner") ?? false,
                    hostName = (string)e.Attribute("hostName") ?? "",
                    wfd = Hex((string)e.Attribute("wfd"))
                };
                peer.iface = e.Attribute("interface") != null ? Mac((string)e.Attribute("interface")) : peer.address;
                foreach (XElement s in e.Elements("service"))
                    peer.services.Add(new AirService { type = (string)s.Attribute("type"), query = (string)s.Attribute("query") ?? "", text = (string)s.Attribute("text") ?? "" });
                XElement d = e.Element("discovery");
                if (d != null)
                    peer.discovery = new AirDiscovery
                    {
                        friendlyName = (string)d.Attribute("friendlyName") ?? "",
                        manufacturer = (string)d.Attribute("manufacturer") ?? "",
                        model = (string)d.Attribute("model") ?? "",
                        category = (string)d.Attribute("category") ?? "",
                        uuid = (string)d.Attribute("uuid") ?? "",
                        uri = (string)d.Attribute("uri") ?? ""
                    };
                peers.Add(peer);
            }
            Adapters = adapters;
            Networks = networks;
            Peers = peers;
            Computer = air.Element("computer");
        }

        static string[] Words(XElement e, string name)
        {
            return ((string)e.Attribute(name) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static byte[] Mac(string s)
        {
            return s.Split('-', ':').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        static byte[] Hex(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
