/*
 * xUnit tests that drive the host virtual interface against a simulated radio environment,
 * described as an XDocument that TestAir loads and saves. The tests check four things: neighbours
 * and their leases in a group this host owns, switching the DHCP, ICS and HTTP services on and
 * off, the owner appearing as the only neighbour when joining someone else's group, and WPS pin
 * checks. Each test first enables the fixture, optionally editing the air, then discovers peers,
 * and only then connects, invites or joins.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Xml.Linq;
using Pritebex.DCWlan;
using Xunit;

namespace DCWlan.Tests
{
    /// <summary>
    /// Members such as p2p, wlan, events, Tv, Enable and Discover come from P2PFixture; each test
    /// reaches the interface under test through wlan.hostInterface.
    /// </summary>
    public class HostInterfaceTests : P2PFixture
    {
        // A laptop that shares folders, besides the TV.
        static void AddLaptop(XDocument air)
        {
            // The hostName and the discovery friendlyName are what the test later expects back as
            // the share path \\LAPTOP and as the friendly name after discovery.
            air.Root.Add(new XElement("peer", new XAttribute("address", "02-aa-00-00-00-01"), new XAttribute("interface", "02-aa-00-00-00-02"),
                new XAttribute("name", "Laptop"), new XAttribute("type", "1-0050F204-5"), new XAttribute("hostName", "laptop"),
                new XElement("discovery", new XAttribute("friendlyName", "My Laptop"), new XAttribute("category", "Computers"), new XAttribute("uuid", "1a"))));
        }

        /// <summary>
        /// Connecting to the discovered TV makes this host own a group with the TV as its first
        /// neighbour; change runs inside Enable so callers can add stations to the air before
        /// discovery.
        /// </summary>
        DCHostVInterface OwnGroup(Action<XDocument> change = null)
        {
            Enable(change);
            DCP2PDevice tv = Discover();
            p2p.ConnectPeer(tv, false);
            return wlan.hostInterface;
        }

        [Fact]
        public void OwnersNeighboursCarryTheirLeaseAndPeer()
        {
            DCHostVInterface host = OwnGroup(AddLaptop);
            // The laptop joins by invitation only after the group exists, so it comes second.
            p2p.InvitePeer(p2p.peers.Single(p => p.name == "Laptop"));

            Assert.Equal(2, host.GetNumofDevices());
            DCDevice tv = host.neighbors.Single(d => d.macAddress.Equals(PhysicalAddress.Parse("02-10-20-30-40-51")));
            // Leases follow join order here: the TV joined first and gets .2, the laptop .3.
            Assert.Equal(IPAddress.Parse("192.168.13.2"), tv.ipAddress);
            Assert.Equal("LivingRoomTV", tv.name);
            Assert.Equal(DCDeviceType.DC_Display, tv.Category);
            Assert.Equal(Tv, tv.p2pDevice.Address);
            Assert.Equal("Living Room TV", tv.properties.Single().friendlyName);
            Assert.Empty(tv.sharedFolders);
            DCDevice laptop = host.GetDeviceList().Single(d => d.name == "Laptop");
            Assert.Equal(IPAddress.Parse("192.168.13.3"), laptop.ipAddress);

            DCDevice neighbour = host.neighbors.Single(d => d.name == "Laptop");
            // Shared folders are filled only by this refresh; until then the list is empty, as the
            // TV shows.
            host.RefreshDeviceListProperties(DCDevicePropertyMethod.DC_SMBSharedFolders);
            Assert.Equal(@"\\LAPTOP", neighbour.sharedFolders.Single());
            Assert.True(neighbour.browsable);
            host.RefreshDeviceListProperties(DCDevicePropertyMethod.DC_AllFDDiscovery);
            Assert.Equal("My Laptop", neighbour.properties.First().friendlyName);

            // A station gone from the air leaves the group; the other one stays.
            XDocument air = TestAir.Current();
            // The first peer element is the TV, not the laptop added last; the disconnect event
            // checked below carries the TV's MAC.
            air.Root.Element("peer").Remove();
            TestAir.Save(air);
            // Leaving is noticed asynchronously, so poll for up to 5000 ms rather than assert at
            // once.
            Assert.True(SpinWait.SpinUntil(() => host.neighbors.Count == 1, 5000));
            // The surviving neighbour is the same object, not a rebuilt one.
            Assert.Same(neighbour, host.neighbors.Single());
            Assert.Equal(PhysicalAddress.Parse("02-10-20-30-40-51"), events.Last(e => e.type == DCEventType.DC_Event_Device_Disconnected).eventObj);
        }

        [Fact]
        public void HostServicesSwitchOnAndOff()
        {
            DCHostVInterface host = OwnGroup();
            DCHostProfile profile = host.p2pProfile;
            Assert.Equal(DHCPServerState.Running, host.DhcpState());

            Assert.True(host.EnableHostDhcpServer(false, profile));
            Assert.Equal(DHCPServerState.Stopped, host.DhcpState());
            profile.dhcpSettings.subnet = IPAddress.Parse("10.9.8.1");
            profile.dhcpSettings.range.from = 50;
            Assert.True(host.EnableHostDhcpServer(true, profile));
            Assert.Equal(DHCPServerState.Running, host.DhcpState());
            Assert.Equal(IPAddress.Parse("10.9.8.50"), host.GetDeviceList().Single().ipAddress);

            // ICS refuses to start until a WAN interface id is set; the first local adapter is
            // used.
            Assert.False(host.EnableHostICSServer(true, profile));
            profile.icsSettings.wanInterfaceId = NetworkInterface.GetAllNetworkInterfaces().First().Id;
            Assert.True(host.EnableHostICSServer(true, profile));
            Assert.True(host.EnableHostICSServer(false, profile));

            profile.enableDHCP = false;
            // With enableDHCP false, reconfiguring the DHCP service stops the server.
            Assert.True(host.ReconfigHostServices(profile, DCHostServiceType.DHCP_SERVICE));
            Assert.Equal(DHCPServerState.Stopped, host.DhcpState());
            Assert.True(host.ReconfigHostServices(profile, DCHostServiceType.ICS_SERVICE));
            // The HTTP server stopped when the group started; it is not running to stop again.
            Assert.False(host.IsHostHttpServerRunning());
            Assert.False(host.ReconfigHostServices(profile, DCHostServiceType.FILESHARING_SERVICE));
            Assert.False(host.EnableHostHttpServer(true, profile));
            profile.enableDHCP = true;
            // ALL_SERVICE reports false because the HTTP part fails, yet DHCP is still restarted
            // from enableDHCP.
            Assert.False(host.ReconfigHostServices(profile, DCHostServiceType.ALL_SERVICE));
            Assert.Equal(DHCPServerState.Running, host.DhcpState());
        }

        [Fact]
        public void ClientsNeighbourIsTheGroupOwner()
        {
            Enable(AddGroupOwner);
            Discover();
            DCHostVInterface host = wlan.hostInterface;
            // The server address is raised before joining, and the owner neighbour picks it up.
            NativeWifi.RaiseDCEvent(Guid.Empty, DCEventType.DC_Event_Device_Server_IP_Found, IPAddress.Parse("192.168.49.1"));

            p2p.JoinPeerGroup(p2p.peers.Single(p => p.name == "Phone"), false);

            DCDevice owner = host.neighbors.Single();
            Assert.Equal(PhysicalAddress.Parse("02-60-70-80-90-A1"), owner.macAddress);
            Assert.Equal("Phone", owner.name);
            Assert.Equal(IPAddress.Parse("192.168.49.1"), owner.ipAddress);
            // As a group client this host runs no DHCP server.
            Assert.Equal(DHCPServerState.Stopped, host.DhcpState());
            // A later event updates the existing owner object in place.
            NativeWifi.RaiseDCEvent(Guid.Empty, DCEventType.DC_Event_Device_Server_IP_Found, IPAddress.Parse("192.168.49.7"));
            Assert.Equal(IPAddress.Parse("192.168.49.7"), owner.ipAddress);
        }

        [Fact]
        public void WpsRunsThroughTheSupplicant()
        {
            DCHostVInterface host = OwnGroup();
            // A three-digit pin is rejected with the message "Invalid Pin".
            Assert.Equal("Invalid Pin", Assert.Throws<DCException>(() => host.StartWPSPinMode("123")).Message);
            Assert.Matches("^[0-9]{8}$", host.StartWPSPinModeGeneratePin());
            // Only a Windows WPS session could be cancelled.
            Assert.False(host.CancelWPSProcess());
        }

        [Fact]
        public void SavedNeighbourIsReconnectableAndDisconnectStopsServices()
        {
            DCHostVInterface host = OwnGroup();
            profileIcs(host);
            DCDevice tv = host.neighbors.Single();

            // Saving the neighbour's network info is what makes the TV reconnectable through p2p.
            host.SaveDeviceNetworkInfo(tv);
            Assert.True(p2p.IsReconnectable(Tv));

            // Disconnecting stops DHCP, sets the P2P mode inactive and empties the neighbour list.
            host.DisconnectNetwork();
            Assert.Equal(DHCPServerState.Stopped, host.DhcpState());
            Assert.Equal(DCMode.DC_P2P_InActive, host.p2pMode);
            Assert.Empty(host.neighbors);
        }

        /// <summary>
        /// Turns on ICS with the first local adapter as WAN and asserts that it started.
        /// </summary>
        static void profileIcs(DCHostVInterface host)
        {
            host.p2pProfile.icsSettings.wanInterfaceId = NetworkInterface.GetAllNetworkInterfaces().First().Id;
            Assert.True(host.EnableHostICSServer(true, host.p2pProfile));
        }
    }
}
