/*
 * Runs each wireless adapter the manager lists through one fixed sequence. It scans and prints the
 * visible networks, stores a WPA2-PSK profile and connects with it, prints the connection, then
 * turns on Wi-Fi Direct and prints the peers found while discovery runs. An adapter without Wi-Fi
 * Direct skips only its own peer step.
 */
using System;
using Pritebex.DCWlan;

// What an application does first: list the adapters, scan, connect with a profile, then find
// Wi-Fi Direct peers. Run it with DCWLAN_AIR naming an air file (stubs/air.xml).
class Program
{
    static void Main()
    {
        // The using block disposes the manager after every adapter has been handled, and also when
        // an exception leaves the loop.
        using (DCAdaptersManager manager = new DCAdaptersManager())
        {
            foreach (DCAdapter adapter in manager.wlanAdapters)
            {
                DCWlanVInterface wlan = adapter.wlanInterface;
                Console.WriteLine("Adapter: {0} {1}", adapter.name, adapter.guid);

                wlan.ScanNetwork();
                foreach (DCNetwork n in wlan.GetNetworkList())
                    Console.WriteLine("  Network: {0} {1} channel {2} {3} {4}", n.ssid.ssidStr, BitConverter.ToString(n.bssid), n.channel, n.band, n.authentication);

                DCProfile profile = new DCProfile();
                profile.profileName = "HomeNet";
                profile.ssid = "HomeNet";
                profile.authentication = DCAuthMethod.DC_Auth_WPA2PSK;
                profile.encryption = DCEncryptionMethod.DC_Encrypt_AES;
                profile.wpapsk = "secret123";
                wlan.CreateProfile(profile);
                // The profile is applied by its profileName, so this string must match the one
                // stored above.
                wlan.ApplyProfile("HomeNet");
                Console.WriteLine("  Connection: {0} to {1} ({2}) channel {3}", wlan.connectionStatus, wlan.currentSSID, wlan.currentBSSID, wlan.currentChannel);

                // A null result is the only sign that the adapter has no Wi-Fi Direct, and
                // continue then moves on to the next adapter.
                DCP2PVInterface p2p = wlan.EnableP2PMode(true, new DCP2PConfig());
                if (p2p == null)
                {
                    Console.WriteLine("  No Wi-Fi Direct");
                    continue;
                }
                // Peers are read between StartDiscovery and StopDiscovery, while discovery is
                // running.
                p2p.StartDiscovery();
                foreach (DCP2PDevice peer in p2p.peers)
                    Console.WriteLine("  Peer: {0} {1} {2}", peer.name, peer.Address, peer.Category);
                p2p.StopDiscovery();
            }
        }
    }
}
