/*
 * Tests the Wi-Fi Direct side of the interface against peers described in the air file. P2PFixture
 * writes the air, opens the manager, records events and enables P2P mode. The tests then drive the
 * P2P interface and read the results from the host interface: mode, neighbors, SSID and BSSID.
 * They also read the DCEventArgs objects raised for peer requests and service answers. The
 * supplicant trace tests change a static trace source and set it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Pritebex.DCWlan;
using Xunit;

namespace DCWlan.Tests
{
    /// <summary>
    /// An adapter of a fresh air with Wi-Fi Direct enabled, and the events it raised.
    /// </summary>
    public abstract class P2PFixture : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can release it. Since only one manager may live, a test disposes it
        /// before calling Enable again.
        /// </summary>
        internal DCAdaptersManager manager;
        internal DCWlanVInterface wlan;
        internal DCP2PVInterface p2p;
        internal List<DCEventArgs> events = new List<DCEventArgs>();
        /// <summary>
        /// The TV peer's device address in the sample air, used by Discover and by the lookups by
        /// address.
        /// </summary>
        internal static readonly PhysicalAddress Tv = PhysicalAddress.Parse("02-10-20-30-40-50");

        // Opens the adapter of a fresh air and enables Wi-Fi Direct on it.
        internal DCP2PVInterface Enable(Action<XDocument> change = null, DCP2PConfig config = null)
        {
            // Write applies the change before saving, so the manager opens an air that is already
            // edited.
            Guid g = TestAir.Write(change);
            manager = new DCAdaptersManager();
            wlan = manager.wlanAdapters.Single(a => a.guid == g).wlanInterface;
            wlan.ProcessEvent += (s, e) => events.Add(e);
            // A null config is replaced by a default one here, although EnableP2PMode also accepts
            // null itself.
            p2p = wlan.EnableP2PMode(true, config ?? new DCP2PConfig());
            return p2p;
        }

        internal DCP2PDevice Discover()
        {
            // Each call scans again, so peers reflects the air as it is now. Single throws if the
            // TV is missing or listed twice.
            p2p.StartDiscovery();
            return p2p.peers.Single(p => p.Address.Equals(Tv));
        }

        // A second peer that owns a group.
        internal static void AddGroupOwner(XDocument air)
        {
            // This peer has its own interface address and is marked as a group owner, which
            // JoinPeerGroup needs.
            air.Root.Add(new XElement("peer", new XAttribute("address", "02-60-70-80-90-a0"), new XAttribute("interface", "02-60-70-80-90-a1"),
                new XAttribute("name", "Phone"), new XAttribute("type", "10-0050F204-5"), new XAttribute("groupOwner", "true"), new XAttribute("hostName", "phone")));
        }

        public void Dispose()
        {
            if (manager != null)
                manager.Dispose();
            // The flag is set back because one test turns it off.
            DCWlanVInterface.wpaSupplicantEnabled = true;
        }
    }

    public class WiFiDirectTests : P2PFixture
    {
        [Fact]
        public void P2PModeIsOnlyForSupplicantAdaptersWithP2P()
        {
            Assert.NotNull(Enable());
            Assert.NotNull(wlan.hostInterface);
            Assert.Equal(DCMode.DC_P2P_InActive, wlan.hostInterface.p2pMode);
            // Turning P2P off ends the group this side owns.
            p2p.ConnectPeer(Discover(), false);
            // Disabling returns null and tears the group down: it raises an event, clears the mode
            // and neighbors, and stops DHCP.
            Assert.Null(wlan.EnableP2PMode(false, new DCP2PConfig()));
            Assert.Contains(events, e => e.type == DCEventType.DC_Event_P2P_Group_Removed);
            Assert.Equal(DCMode.DC_P2P_InActive, wlan.hostInterface.p2pMode);
            Assert.Empty(wlan.hostInterface.neighbors);
            Assert.Equal(DHCPServerState.Stopped, wlan.hostInterface.DhcpState());
            // Without a configuration P2P takes the default one.
            Assert.NotNull(wlan.EnableP2PMode(true, null));
            // Disposed before the next Enable, because only one manager may live.
            manager.Dispose();

            // An adapter marked p2p false in the air gets neither a P2P interface nor a host
            // interface.
            Assert.Null(Enable(air => air.Root.Element("adapter").SetAttributeValue("p2p", "false")));
            Assert.Null(wlan.hostInterface);
            manager.Dispose();

            DCWlanVInterface.wpaSupplicantEnabled = false;
            // With the supplicant flag off, P2P mode is unavailable even on this adapter.
            Assert.Null(Enable());
        }

        [Fact]
        public void DiscoveryListsTheAirsPeersButNotOurselves()
        {
            // The air holds our own P2P device too: the adapter's MAC, locally administered.
            Enable(air => air.Root.Add(new XElement("peer", new XAttribute("address", "02-11-22-33-44-55"), new XAttribute("name", "Me"))));

            DCP2PDevice tv = Discover();

            // Only the TV is listed, because the entry at our own address is skipped.
            Assert.Single(p2p.peers);
            Assert.Equal("LivingRoomTV", tv.name);
            Assert.Equal(DCDeviceType.DC_Display, tv.Category);
            Assert.True(tv.configMethodSupportPBC);
            Assert.True(tv.configMethodSupportDisplayPin);
            Assert.True(tv.configMethodSupportEnterPin);
            Assert.False(tv.configMethodSupportStaticPin);
            Assert.Equal("Acme", tv.manufacturer);
            // This address ends in 51, the TV's interface address, whereas its device address ends
            // in 50.
            Assert.Equal(PhysicalAddress.Parse("02-10-20-30-40-51"), tv.networkAddresses.Single());
            Assert.Equal(7236, tv.DCWFDInfo.DCWFDDeviceInfoSub.tcpPortNumber);
            Assert.Single(p2p.GetPeerList());
            Assert.Equal("LivingRoomTV", p2p.GetPeerInfo(Tv).name);

            p2p.FlushDeviceList();
            // After a flush, the list is null rather than empty, and a lookup by address gives
            // null.
            Assert.Null(p2p.GetPeerList());
            Assert.Null(p2p.GetPeerInfo(Tv));
        }
    
        [Fact]
        public void RediscoveryFollowsTheAir()
        {
            Enable(AddGroupOwner);
            Discover();
            XDocument air = TestAir.Current();
            // The first peer element is the TV. Renaming it and removing the last one, the phone
            // added by AddGroupOwner, changes what the next discovery sees.
            air.Root.Element("peer").SetAttributeValue("name", "BedroomTV");
            air.Root.Elements("peer").Last().Remove();
            TestAir.Save(air);

            // The second discovery replaces the list: the renamed TV stays and the phone is gone.
            Assert.Equal("BedroomTV", Discover().name);
            Assert.Single(p2p.peers);
            Assert.Equal("BedroomTV", p2p.GetPeerInfo(Tv).name);
            Assert.Null(p2p.GetPeerInfo(PhysicalAddress.Parse("02-60-70-80-90-A0")));
        }

        [Fact]
        public void ConnectingToAPeerFormsAGroup()
        {
            Enable(AddGroupOwner);
            DCP2PDevice tv = Discover();
            DCP2PDevice phone = p2p.peers.Single(p => p.name == "Phone");
            DCHostVInterface host = wlan.hostInterface;

            // The TV owns no group, so connecting to it makes this side the owner, with the TV as
            // its only neighbor.
            p2p.ConnectPeer(tv, false);
            Assert.Equal(DCMode.DC_P2P_GO, host.p2pMode);
            Assert.Equal(tv.name, host.neighbors.Single().p2pDevice.name);

            string pin = p2p.ConnectPeerUsingRandomPin(tv, false);
            Assert.Matches("^[0-9]{8}$", pin);
            // A four-digit peer PIN is refused.
            Assert.Throws<DCException>(() => p2p.ConnectPeerUsingPeerPin(tv, "1234", false));

            // Joining needs a peer that owns a group; this side is then its client.
            Assert.Throws<DCException>(() => p2p.JoinPeerGroup(tv, false));
            Assert.Throws<DCException>(() => p2p.JoinPeerGroup(phone, "123", false));
            // Joining the phone switches this side from owner to client and replaces the TV
            // neighbor with the phone.
            p2p.JoinPeerGroup(phone, false);
            Assert.Equal(DCMode.DC_P2P_Client, host.p2pMode);
            Assert.Equal("Phone", host.neighbors.Single().p2pDevice.name);
            Assert.Matches("^[0-9]{8}$", p2p.JoinPeerGroupUsingRandomPin(phone, false));

            // Disconnecting ends the group whichever role this side had.
            host.DisconnectNetwork();
            Assert.Equal(DCMode.DC_P2P_InActive, host.p2pMode);
            Assert.Empty(host.neighbors);
        }

        [Fact]
        public void PeersRequestsReachTheCaller()
        {
            Enable(AddGroupOwner);
            DCP2PDevice tv = Discover();

            // With no group running, a push-button provision request to the TV is followed by a GO
            // negotiation request event with the same method.
            p2p.SendP2PDiscProvRequest(Tv, WPSMethod.WPS_PUSH_BUTTON);
            // Filtering by type before Last picks the newest event of that kind and skips any
            // others raised since.
            DCP2PConnectionRequest negotiation = (DCP2PConnectionRequest)events.Last(e => e.type == DCEventType.DC_Event_P2P_GO_Negotiation_Request).eventObj;
            Assert.Equal(Tv, negotiation.deviceAddr);
            Assert.Equal(DCP2PDevicePasswordType.PushButton, negotiation.connMethod);

            // An invited peer provisions by push button and joins the group we own.
            p2p.StartNewGroup(false);
            Assert.True(p2p.InvitePeer(tv));
            DCP2PConnectionRequest join = (DCP2PConnectionRequest)events.Last(e => e.type == DCEventType.DC_Event_P2P_Provision_Discovery_Request).eventObj;
            Assert.Equal(Tv, join.deviceAddr);
            Assert.Equal(DCP2PDevicePasswordType.PushButton, join.connMethod);
            Assert.Single(wlan.hostInterface.neighbors);

            // A peer that owned a group stored with us invites us back into it.
            DCP2PDevice phone = p2p.peers.Single(p => p.name == "Phone");
            // Joining with persistent true stores the phone's group, which the invitation below
            // brings back.
            p2p.JoinPeerGroup(phone, true);
            p2p.SendP2PDiscProvRequest(phone.Address, WPSMethod.WPS_PIN_DISPLAY);
            DCP2PInvitationRequest invitation = (DCP2PInvitationRequest)events.Last(e => e.type == DCEventType.DC_Event_P2P_Invitation_Request).eventObj;
            Assert.Equal(phone.Address, invitation.deviceAddr);
            // invokePersistent marks an invitation into the stored group.
            Assert.True(invitation.invokePersistent);
        }

        [Fact]
        public void GroupsStartAsOwnerAndEnd()
        {
            // The caller's device name names the group; an OS interface that is not there falls back.
            DCP2PConfig config = new DCP2PConfig();
            config.devName = "BenchBox";
            // groupInterface names an interface that does not exist, and the group still starts.
            Enable(air => air.Root.Element("adapter").SetAttributeValue("groupInterface", "nosuch0"), config);
            DCHostVInterface host = wlan.hostInterface;

            p2p.StartNewGroup(true);
            Assert.Equal(DCMode.DC_P2P_GO, host.p2pMode);
            string ssid = host.hostSSID;
            // The SSID is "DIRECT-", two lowercase letters, a dash and the configured device name.
            Assert.Matches("^DIRECT-[a-z]{2}-BenchBox$", ssid);
            // The P2P interface here is a WpaWlanAdapter, and its group interface address is the
            // group's BSSID.
            Assert.Equal(((WpaWlanAdapter)p2p).groupInterfaceAddress.ToString(), host.hostBSSID);
            Assert.Equal(ssid, host.p2pProfile.ssid);
            Assert.True(host.p2pProfile.hostMode);
            Assert.Equal(ssid, ((WpaWlanAdapter)p2p).GetAPssid());
            host.DisconnectNetwork();
            Assert.Equal(DCMode.DC_P2P_InActive, host.p2pMode);
            // Once the group ends, the BSSID reads empty.
            Assert.Equal("", host.hostBSSID);

            // The group that just ended was stored, so it can be started again by its SSID.
            Assert.True(p2p.StartPersistedGroup(ssid));
            Assert.Equal(ssid, host.hostSSID);
            // The overload without an SSID and the one with an extra 2412 argument also succeed,
            // while an unknown SSID gives false.
            Assert.True(p2p.StartPersistedGroup());
            Assert.True(p2p.StartPersistedGroup(ssid, 2412));
            Assert.False(p2p.StartPersistedGroup("NoSuchGroup"));
            // A profile passed in is started as given, and its PSK becomes the host profile's key.
            P2PProfile stored = new P2PProfile { ssid = "DIRECT-xy-Stored", psk = "storedpass", goMode = true, bssidStr = "021122334455" };
            Assert.True(p2p.StartPersistedGroup(stored));
            Assert.Equal("DIRECT-xy-Stored", host.hostSSID);
            Assert.Equal("storedpass", host.p2pProfile.wpapsk);
        }
    
        [Fact]
        public void PersistedGroupsDevicesCanReconnect()
        {
            Enable();
            DCP2PDevice tv = Discover();
            // persisted is set before connecting so the group and the TV are saved for the
            // adapter.
            wlan.hostInterface.persisted = true;
            p2p.ConnectPeer(tv, true);
            string ssid = wlan.hostInterface.hostSSID;
            wlan.hostInterface.DisconnectNetwork();
            Guid g = wlan.dcAdapterGuid;
            // Disposing drops every object in memory, so only what was saved reaches the new
            // manager.
            manager.Dispose();

            // A new adapter instance reads the saved group and devices back.
            manager = new DCAdaptersManager();
            // The unchanged air still holds the same GUID, so the same adapter is found.
            wlan = manager.wlanAdapters.Single(a => a.guid == g).wlanInterface;
            p2p = wlan.EnableP2PMode(true, new DCP2PConfig());
            // Discovery runs again so that tv is a device from the new interface.
            tv = Discover();
            Assert.Equal(Tv, p2p.GetReconnectableDevices().Single());
            Assert.True(p2p.IsReconnectable(Tv));
            Assert.True(p2p.IsReconnectable((DCRawDevice)tv));
            // The overloads differ in their result: an address or a raw device gives a bool, while
            // the full device gives the SSID of its saved group.
            Assert.Equal(ssid, p2p.IsReconnectable(tv));

            // Reconnect starts the saved group again with this side as owner and returns the
            // group's profile.
            P2PProfile back = p2p.Reconnect(tv);
            Assert.Equal(ssid, back.ssid);
            Assert.Equal(DCMode.DC_P2P_GO, wlan.hostInterface.p2pMode);
            Assert.Equal(ssid, wlan.hostInterface.hostSSID);
            P2PProfile accepted = p2p.AcceptReconnect(tv);
            Assert.Equal(ssid, accepted.ssid);
            // 021122334455 is our own device address from the discovery test, written without
            // separators.
            Assert.Equal("021122334455", accepted.bssidStr);

            Assert.True(p2p.RemoveReconnectable(tv));
            Assert.False(p2p.IsReconnectable(Tv));
            // After removal, Reconnect still returns a profile, but its SSID is null.
            Assert.Null(p2p.Reconnect(tv).ssid);
            // A second removal reports false.
            Assert.False(p2p.RemoveReconnectable(tv));
        }

        [Fact]
        public void ServiceAnswersReachTheCallerAndThePeer()
        {
            Enable();
            DCP2PDevice tv = Discover();

            // A UPnP service takes one string. A DNS-SD service takes the TXT part and the name,
            // or the name alone.
            Assert.True(p2p.AddP2PService(DCP2PVInterface.P2PServiceType.Service_Upnp, "urn:schemas-upnp-org:device:MediaServer:1"));
            Assert.True(p2p.AddP2PService(DCP2PVInterface.P2PServiceType.Service_DnsSD, "txtvers=1", "_files._tcp.local"));
            Assert.True(p2p.AddP2PService(DCP2PVInterface.P2PServiceType.Service_DnsSD, "_ipp._tcp.local"));
            // Service_All cannot be added, though the queries below accept it.
            Assert.False(p2p.AddP2PService(DCP2PVInterface.P2PServiceType.Service_All, "x"));
            Assert.True(p2p.RemoveP2PService(DCP2PVInterface.P2PServiceType.Service_Upnp, "urn:schemas-upnp-org:device:MediaServer:1"));
            Assert.True(p2p.RemoveP2PService(DCP2PVInterface.P2PServiceType.Service_DnsSD, "_ipp._tcp.local"));
            // Removing a service that was never added gives false.
            Assert.False(p2p.RemoveP2PService(DCP2PVInterface.P2PServiceType.Service_Upnp, "urn:none"));

            Assert.True(p2p.EnableServiceDiscovery(DCP2PVInterface.P2PServiceType.Service_Upnp, "ssdp:all"));
            // The answer arrives as an event whose object carries the peer address, service type
            // and description.
            DCP2PServiceDiscResp upnp = (DCP2PServiceDiscResp)events.Last(e => e.type == DCEventType.DC_Event_P2P_Service_Discovered).eventObj;
            Assert.Equal(Tv, upnp.peerAddr);
            Assert.Equal(DCP2PVInterface.P2PServiceType.Service_Upnp, upnp.serviceType);
            Assert.Equal("uuid:5a1e::urn:schemas-upnp-org:device:MediaRenderer:1", upnp.serviceDesc);
            // The same answer is stored on the tv object returned by Discover, so that object is
            // updated in place.
            Assert.Equal(upnp.serviceDesc, tv.UpnpServices.Single());

            // A DNS-SD query to one device returns the TXT part of the TV's matching service.
            Assert.True(p2p.QueryDeviceService(tv, DCP2PVInterface.P2PServiceType.Service_DnsSD, "_display._tcp.local"));
            DCP2PServiceDiscResp dnssd = (DCP2PServiceDiscResp)events.Last(e => e.type == DCEventType.DC_Event_P2P_Service_Discovered).eventObj;
            Assert.Equal(DCP2PVInterface.P2PServiceType.Service_DnsSD, dnssd.serviceType);
            Assert.Equal("txtvers=1", dnssd.serviceDesc);
            // Service_All with an empty query is accepted.
            Assert.True(p2p.EnableServiceDiscovery(DCP2PVInterface.P2PServiceType.Service_All, ""));
        }

        [Fact]
        public void StationModeGoesThroughTheSupplicant()
        {
            Enable();
            wlan.CreateProfile(NativeWifiTests.Profile("Home", "secret123"));
            DCProfile cafe = new DCProfile();
            // This profile has no name and no key, yet it is later applied as "Cafe".
            cafe.ssid = "Cafe";
            cafe.authentication = DCAuthMethod.DC_Auth_Open;
            wlan.CreateProfile(cafe);
            wlan.CreateProfile(NativeWifiTests.Profile("Wrong", "wrongkey1"));
            // Disabling P2P returns null, but station connects still go through the supplicant.
            Assert.Null(wlan.EnableP2PMode(false, new DCP2PConfig()));

            wlan.ApplyProfile("Wrong");
            Assert.Equal(DCEventType.DC_Event_ConnectionAttemptFail, events.Last().type);
            Assert.Equal(DCConnectionStatus.DC_Disconnected, wlan.connectionStatus);
            wlan.ApplyProfile("Home");
            Assert.Equal(DCEventType.DC_Event_ConnectionComplete, events.Last().type);
            Assert.Equal(DCConnectionStatus.DC_Connected, wlan.connectionStatus);
            Assert.Equal("HomeNet", wlan.currentSSID);
            Assert.Equal("00-aa-bb-cc-dd-01", wlan.currentBSSID);
            Assert.Equal(6u, wlan.currentChannel);
            // The supplicant path refuses the open-network profile with this message.
            Assert.Equal("WPA Supplicant does not support this profile", Assert.Throws<DCException>(() => wlan.ApplyProfile("Cafe")).Message);
            wlan.Disconnect();
            Assert.Equal(DCConnectionStatus.DC_Disconnected, wlan.connectionStatus);
            // After disconnecting, the SSID reads empty.
            Assert.Equal("", wlan.currentSSID);
        }

        [Fact]
        public void SupplicantTraceGoesToItsOwnLogWhenConfigured()
        {
            string log = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Pritebex\DirectConnect\DCWpaSupplicant.log";
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            // Known text in the old log lets the test check where the old contents go.
            File.WriteAllText(log, "previous run");
            // Both settings belong to a static trace source, which is why the finally block resets
            // them for other tests.
            NativeWifi.traceSrcSupplicant.Switch.Level = System.Diagnostics.SourceLevels.Information;
            NativeWifi.traceSrcSupplicant.Attributes["UseSeperatedLogFileAttribute"] = "yes";
            try
            {
                Enable();
                Discover();
            }
            finally
            {
                NativeWifi.traceSrcSupplicant.Attributes.Remove("UseSeperatedLogFileAttribute");
                NativeWifi.traceSrcSupplicant.Switch.Level = System.Diagnostics.SourceLevels.Off;
            }
            // With a separate log configured, the old contents end up in LastDCWpaSupplicant.log
            // and a new log is started.
            Assert.Equal("previous run", File.ReadAllText(log.Replace("DCWpaSupplicant.log", "LastDCWpaSupplicant.log")));
            // The new log holds the supplicant's device-found line from the discovery.
            Assert.Contains("P2P-DEVICE-FOUND", File.ReadAllText(log));
        }

        [Fact]
        public void SupplicantLevelsMapToTraceEventTypes()
        {
            List<System.Diagnostics.TraceEventType> seen = new List<System.Diagnostics.TraceEventType>();
            Listener listener = new Listener(seen);
            NativeWifi.traceSrcSupplicant.Listeners.Add(listener);
            // Level All lets every call through, so each call adds one entry to the list.
            NativeWifi.traceSrcSupplicant.Switch.Level = System.Diagnostics.SourceLevels.All;
            try
            {
                // Levels 0 and 1 give Verbose, 2 and 3 give Information, 4 gives Warning and 5
                // gives Error. Level 9, outside that range, gives Information.
                foreach (uint level in new uint[] { 0, 1, 2, 3, 4, 5, 9 })
                    WpaWlanAdapter._WpaTraceMsg(level, "m");
            }
            finally
            {
                NativeWifi.traceSrcSupplicant.Listeners.Remove(listener);
                NativeWifi.traceSrcSupplicant.Switch.Level = System.Diagnostics.SourceLevels.Off;
            }
            Assert.Equal("Verbose Verbose Information Information Warning Error Information", string.Join(" ", seen));
        }

        /// <summary>
        /// Records only the event type of each trace. Write and WriteLine are empty because
        /// TraceListener declares them abstract.
        /// </summary>
        class Listener : System.Diagnostics.TraceListener
        {
            List<System.Diagnostics.TraceEventType> seen;
            public Listener(List<System.Diagnostics.TraceEventType> seen) { this.seen = seen; }
            public override void TraceEvent(System.Diagnostics.TraceEventCache c, string source, System.Diagnostics.TraceEventType t, int id, string message) { seen.Add(t); }
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }
    }
}
