/*
 * Drives the Wi-Fi Display layer end to end on top of P2PFixture. It covers publishing display
 * information elements to the supplicant, reconnecting to a saved display, and running sessions on
 * display neighbours. Each session's handler pushes event types into the shared seen queue, and
 * Next takes them in order, so the assertions follow the order in which events are raised. Display
 * peers are added by editing the TestAir document before Enable. They are removed by saving that
 * document with the peer deleted, which the tests expect to close a session on that sink.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Pritebex.DCWiFiDisplay;
using Pritebex.DCWlan;
using Xunit;

namespace DCWlan.Tests
{
    public class WiFiDisplayTests : P2PFixture
    {
        /// <summary>
        /// Filled by the session event handlers and drained by Next, and by direct TryTake calls
        /// that check that no event arrived.
        /// </summary>
        BlockingCollection<DDEventType> seen = new BlockingCollection<DDEventType>();

        /// <summary>
        /// Waits up to five seconds for the next event type and fails the test if none comes, so a
        /// missing event fails an assertion instead of hanging the test.
        /// </summary>
        DDEventType Next()
        {
            DDEventType t;
            Assert.True(seen.TryTake(out t, 5000));
            return t;
        }

        /// <summary>
        /// Only the sink address varies between sessions; the rest is a fixed RTSP, MPEG-2 and AC-3
        /// over UDP setup with a 1920 by 1080 capture rectangle.
        /// </summary>
        static DCDisplayConfig Config(IPAddress sink)
        {
            return new DCDisplayConfig("", sink, IPAddress.Parse("192.168.13.1"), null, 7236,
                DDSessionMgmtType.DD_SessionMgmt_RTSP, DDVideoEncoderType.DD_VideoEncoder_MPEG2, false, false,
                DDAudioEncoderType.DD_AudioEncoder_AC3, DDTransportType.DD_Transport_UDP, new DCDisplayCapRect(0, 1920, 0, 1080));
        }

        // Another display peer, named name, whose addresses end in the byte given.
        static void AddDisplay(XDocument air, string name, int b)
        {
            // Copying the first peer keeps all its other attributes, and only the name and the two
            // addresses change: b = 0x41 puts 41 as the fifth byte of both, ending in 50 for the
            // address and 51 for the interface.
            XElement copy = new XElement(air.Root.Element("peer"));
            copy.SetAttributeValue("name", name);
            copy.SetAttributeValue("address", "02-10-20-30-" + b.ToString("X2") + "-50");
            copy.SetAttributeValue("interface", "02-10-20-30-" + b.ToString("X2") + "-51");
            air.Root.Add(copy);
        }

        void Remove(string name)
        {
            XDocument air = TestAir.Current();
            // Single throws unless exactly one peer has that name, so removing an unknown or
            // duplicated name fails the test.
            air.Root.Elements("peer").Single(p => (string)p.Attribute("name") == name).Remove();
            TestAir.Save(air);
        }

        DCDisplayDevice Neighbour(string name)
        {
            // The cast throws if the named neighbour is not a display device, and Single throws
            // unless exactly one neighbour has that name.
            return (DCDisplayDevice)wlan.hostInterface.neighbors.Single(d => d.name == name);
        }
        [Fact]
        public void DisplayIEsGoToTheSupplicant()
        {
            Enable();
            DCWFDInterface wfd = wlan.EnableDisplay(true);
            // Enabling display starts from port 49152 and the Source role, before any field is
            // changed.
            Assert.Equal(49152, wfd.displayIEs.DCWFDDeviceInfoSub.tcpPortNumber);
            Assert.Equal(DCDisplayType.Source, wfd.displayIEs.DCWFDDeviceInfoSub.type);

            wfd.displayIEs.DCWFDDeviceInfoSub.tcpPortNumber = 7236;
            wfd.displayIEs.DCWFDLocalIPAddressSub.ipAddress = IPAddress.Parse("192.168.13.1");
            wfd.displayIEs.DCWFDVideoFormatsSub.CEAResolutionRefreshRate1920x1080P24 = true;
            wfd.displayIEs.DCWFDAudioFormatsSub.AC3ModesSupport6Channel = true;
            // Edits to displayIEs are pushed by UpdateDisplayIEs, which reports true here, and the
            // published bytes are then parsed back for comparison.
            Assert.True(wfd.UpdateDisplayIEs());

            byte[] published = DCWpaSupplicantLib.Supplicant.For(wlan.dcAdapterGuid.ToString("B")).publishedIEs;
            DCWFDInfoElements sent = new DCWFDInfoElements(published);
            Assert.Equal(7236, sent.DCWFDDeviceInfoSub.tcpPortNumber);
            Assert.Equal(IPAddress.Parse("192.168.13.1"), sent.DCWFDLocalIPAddressSub.ipAddress);
            Assert.True(sent.DCWFDVideoFormatsSub.CEAResolutionRefreshRate1920x1080P24);
            Assert.True(sent.DCWFDAudioFormatsSub.AC3ModesSupport6Channel);
            // Sub-elements that the test never touched are still published.
            Assert.NotNull(sent.DCWFD3DVideoFormatsSub);
            Assert.NotNull(sent.DCWFDContentProtectionSub);
            Assert.NotNull(sent.DCWFDCoupledSinkInfoSub);
            Assert.NotNull(sent.DCWFDExtendedCapabilitySub);
            Assert.NotNull(sent.DCWFDAssociatedBSSIDSub);

            // Disabling hands back the same interface object but drops its elements, and an update
            // afterwards reports false.
            Assert.Same(wfd, wlan.EnableDisplay(false));
            Assert.Null(wfd.displayIEs);
            Assert.False(wfd.UpdateDisplayIEs());
        }

        [Fact]
        public void ReconnectableDevicesAreTheDisplaysToConnect()
        {
            Enable();
            DCP2PDevice tv = Discover();
            p2p.ConnectPeer(tv, true);
            // Saving the connected neighbour's network info and then disconnecting leaves a record
            // that GetDisplayDevices is expected to return as the only display.
            wlan.hostInterface.SaveDeviceNetworkInfo(wlan.hostInterface.neighbors.Single());
            wlan.hostInterface.DisconnectNetwork();
            DCWFDInterface wfd = wlan.EnableDisplay(true);

            DCRawDevice display = wfd.GetDisplayDevices().Single();
            Assert.Equal(Tv, display.Address);
            Assert.True(wfd.ConnectDisplay(display));
            // Connecting the saved display leaves the host as P2P group owner.
            Assert.Equal(DCMode.DC_P2P_GO, wlan.hostInterface.p2pMode);
            // An address with no saved record cannot be connected.
            Assert.False(wfd.ConnectDisplay(new DCP2PDeviceImpl(PhysicalAddress.Parse("02-00-00-00-00-99"))));
        }

        [Fact]
        public void SessionRunsOnADisplayNeighbour()
        {
            Enable(air => AddDisplay(air, "KitchenTV", 0x41));
            p2p.ConnectPeer(Discover(), false);
            DCDisplayDevice tv = Neighbour("LivingRoomTV");
            DCDisplayConfig config = Config(tv.ipAddress);

            // StartSession returns at once, and the open completes later and is reported through
            // the handler.
            Assert.Equal(DDStatus.DD_Success, tv.StartSession(config, e => seen.Add(e.Type)));
            Assert.Equal(DDEventType.DD_Event_Open_Complete, Next());
            Assert.Equal(DDState.SessionStarted, tv.CurrentState);
            DCDisplayDevice other = new DCDisplayDeviceImpl(PhysicalAddress.Parse("02-00-00-00-00-99"));
            // A device that is not a neighbour is refused, and its state never leaves NotInited.
            Assert.Equal(DDStatus.DD_ConnectWithOtherDevice, other.StartSession(config, e => { }));
            Assert.Equal(DDState.NotInited, other.CurrentState);

            // Another station joins: the neighbour in the session keeps its object.
            p2p.InvitePeer(p2p.peers.Single(p => p.name == "KitchenTV"));
            Assert.Same(tv, Neighbour("LivingRoomTV"));
            Assert.Equal(DDStatus.DD_Success, tv.StartStream());
            Assert.Equal(DDEventType.DD_Event_Play_Complete, Next());
            Assert.Equal(DDState.StreamStared, tv.CurrentState);
            Assert.Equal(DDStatus.DD_Success, tv.SetCaptureRect(new DCDisplayCapRect(0, 1280, 0, 720)));
            Assert.Equal(DDStatus.DD_Success, tv.StopStream());
            Assert.Equal(DDEventType.DD_Event_Stop_Complete, Next());
            Assert.Equal(DDStatus.DD_Success, tv.StopSession());
            Assert.Equal(DDEventType.DD_Event_Close_Complete, Next());
            Assert.Equal(DDState.NotInited, tv.CurrentState);
            // Once the session is closed the device is back to NotInited, and streaming is
            // refused.
            Assert.Equal(DDStatus.DD_Error, tv.StartStream());

            // A session that no sink answers fails to open and binds no device.
            Assert.Equal(DDStatus.DD_Success, tv.StartSession(Config(IPAddress.Parse("192.168.13.99")), e => seen.Add(e.Type)));
            // The failure arrives only as an Invalid event, even though StartSession itself
            // returned success.
            Assert.Equal(DDEventType.DD_Event_Invalid, Next());
            Assert.Equal(DDState.NotInited, tv.CurrentState);
        }

        [Fact]
        public void OnlyTheSessionsSinkClosesItOnceAndTheCallerStopsIt()
        {
            Enable(air => { AddDisplay(air, "KitchenTV", 0x41); AddDisplay(air, "Projector", 0x42); });
            p2p.ConnectPeer(Discover(), false);
            // Two displays join the group, LivingRoomTV by connect and KitchenTV by invite, and
            // each is taken through a session in turn.
            p2p.InvitePeer(p2p.peers.Single(p => p.name == "KitchenTV"));
            DDEventType t;
            // Each session's events reach its own handler, once.
            foreach (string name in new[] { "LivingRoomTV", "KitchenTV" })
            {
                DCDisplayDevice sink = Neighbour(name);
                Assert.Equal(DDStatus.DD_Success, sink.StartSession(Config(sink.ipAddress), e => seen.Add(e.Type)));
                Assert.Equal(DDEventType.DD_Event_Open_Complete, Next());
                if (name == "LivingRoomTV")
                {
                    // A display that is not in the session leaves.
                    Remove("Projector");
                    // A 300 ms wait with no event shows that the projector leaving does not touch
                    // this session.
                    Assert.False(seen.TryTake(out t, 300));
                }

                Remove(name);
                // Removing the session's own sink raises Closing, and the quiet wait after it
                // shows that Closing comes only once.
                Assert.Equal(DDEventType.DD_Event_Closing, Next());
                Assert.False(seen.TryTake(out t, 300));
                // The device stays in SessionClosing until the caller stops the session, and the
                // stop then completes the close.
                Assert.Equal(DDState.SessionClosing, sink.CurrentState);
                Assert.Equal(DDStatus.DD_Success, sink.StopSession());
                Assert.Equal(DDEventType.DD_Event_Close_Complete, Next());
                Assert.Equal(DDState.NotInited, sink.CurrentState);
            }
        }
    }
}
