/*
 * Checks how DCWFDInfoElements splits Wi-Fi Display information-element bytes into typed
 * sub-elements, using hand-built byte arrays. SubElement frames each body with its id and length,
 * and the tests join such frames and parse them. They then compare the typed fields, the round
 * trip of each sub-element through ToByteArray, how truncated input is handled, and the descriptor
 * list inside session info. Sub-elements that are not in the bytes are expected to come back null.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Pritebex.DCWiFiDisplay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DCWlan.Tests
{
    public class WiFiDisplayEncodingTests
    {
        /// <summary>
        /// Frames a body as its id, then its length as two big-endian bytes, then the body: a
        /// six-byte body with id 1 gives 1, 0, 6 followed by the six bytes. Only the low 16 bits of
        /// the length are kept, so a body over 65535 bytes would carry a wrapped length.
        /// </summary>
        static byte[] SubElement(byte id, params byte[] body)
        {
            return new byte[] { id, (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray();
        }

        [Fact]
        public void ElementsFromIEBytesGiveTheirFieldsBack()
        {
            // The frames are out of id order (0, 1, 6, 8, 7), so each sub-element must be picked
            // by its id, not by its position.
            byte[] ies = SubElement(0, 0x00, 0x11, 0x1C, 0x44, 0x00, 0xC8)
                .Concat(SubElement(1, 1, 2, 3, 4, 5, 6))
                .Concat(SubElement(6, 0x03, 9, 8, 7, 6, 5, 4))
                .Concat(SubElement(8, 1, 192, 168, 13, 2))
                .Concat(SubElement(7, 0x00, 0x21))
                .ToArray();

            DCWFDInfoElements e = new DCWFDInfoElements(ies);

            DCWFDDeviceInfo d = e.DCWFDDeviceInfoSub;
            Assert.Equal(DCDisplayType.PrimarySink, d.type);
            Assert.True(d.sessionAvailable);
            Assert.True(d.preferP2P);
            // The body bytes 0x1C, 0x44 read big-endian as 7236, and 0x00, 0xC8 as the 200 checked
            // next.
            Assert.Equal(7236, d.tcpPortNumber);
            Assert.Equal(200, d.maxAverageThroughput);
            Assert.Equal("010203040506", e.DCWFDAssociatedBSSIDSub.associatedBSSID.ToString());
            Assert.True(e.DCWFDCoupledSinkInfoSub.coupled);
            Assert.True(e.DCWFDCoupledSinkInfoSub.teardownCoupling);
            Assert.Equal("090807060504", e.DCWFDCoupledSinkInfoSub.coupledDeviceAddress.ToString());
            Assert.Equal(IPAddress.Parse("192.168.13.2"), e.DCWFDLocalIPAddressSub.ipAddress);
            Assert.True(e.DCWFDExtendedCapabilitySub.extendedCapabilityUIBCSupported);
            Assert.True(e.DCWFDExtendedCapabilitySub.extendedCapabilityTDLSPersistentBSSIDSupported);
            // Sub-elements absent from the bytes stay absent.
            Assert.Null(e.DCWFDVideoFormatsSub);
            Assert.Null(e.DCWFDSessionInfoSub);
        }
    
        [Fact]
        public void EachSubElementWritesTheBytesItWasReadFrom()
        {
            // Body i becomes sub-element id i, so each array must be one that its type writes back
            // unchanged, byte for byte.
            byte[][] bodies =
            {
                new byte[] { 0x01, 0x93, 0x1C, 0x44, 0x00, 0x32 },
                new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E },
                new byte[] { 0, 0, 0, 3, 5, 0, 0, 0, 0x0F, 7, 0, 0, 0, 0x07, 9 },
                new byte[] { 0x00, 0x01, 0x00, 0x21, 0x00, 0x00, 0x00, 0x03, 0x00, 0x00, 0x0F, 0xFF, 0x01, 0x03, 0x1F, 0x40, 0x01, 0x2C, 0x0C, 0x05, 0x1B },
                new byte[] { 0x00, 0x00, 0x40, 0x01, 0x02, 0x03, 0x11, 0x10, 0x00, 0x64, 0x08, 0x03, 0x13 },
                new byte[] { 0x03 },
                new byte[] { 0x01, 0x02, 0x04, 0x06, 0x08, 0x0A, 0x0C },
                new byte[] { 0x00, 0x3F },
                new byte[] { 0x01, 10, 0, 0, 7 },
            };
            byte[] ies = bodies.SelectMany((b, id) => SubElement((byte)id, b)).ToArray();

            DCWFDInfoElements e = new DCWFDInfoElements(ies);

            // Ordered by id 0 to 8 so that read[id] lines up with bodies[id].
            DCWFDInfoSubElement[] read = { e.DCWFDDeviceInfoSub, e.DCWFDAssociatedBSSIDSub, e.DCWFDAudioFormatsSub, e.DCWFDVideoFormatsSub,
                e.DCWFD3DVideoFormatsSub, e.DCWFDContentProtectionSub, e.DCWFDCoupledSinkInfoSub, e.DCWFDExtendedCapabilitySub, e.DCWFDLocalIPAddressSub };
            for (int id = 0; id < bodies.Length; id++)
            {
                Assert.Equal(id, read[id].SubElementId());
                Assert.Equal(bodies[id], read[id].ToByteArray());
            }
        }

        [Fact]
        public void TruncatedSubElementsAreNotRead()
        {
            // A sub-element whose length runs past the end is not read, nor a header cut short.
            DCWFDInfoElements e = new DCWFDInfoElements(new byte[] { 0, 0, 6, 0x01, 0x93 });
            // The header announces six body bytes but only two follow, so device info is left
            // unread.
            Assert.Null(e.DCWFDDeviceInfoSub);
            e = new DCWFDInfoElements(SubElement(5, 0x01).Concat(new byte[] { 8, 0 }).ToArray());
            // The complete content-protection frame is still read even though the trailing 8, 0 is
            // a header cut short, and that partial header yields no local IP address.
            Assert.True(e.DCWFDContentProtectionSub.contentProtectionHDCP20Supported);
            Assert.Null(e.DCWFDLocalIPAddressSub);
            // Two bytes cannot hold a three-byte header, so nothing is read.
            Assert.Null(new DCWFDInfoElements(new byte[] { 0, 0 }).DCWFDDeviceInfoSub);
            // An address shorter than six bytes is none.
            Assert.Equal(PhysicalAddress.None, new DCWFDInfoElements(SubElement(1, 1, 2, 3)).DCWFDAssociatedBSSIDSub.associatedBSSID);
        }

        [Fact]
        public void SessionInfoReadsEveryDescriptor()
        {
            // Each descriptor is 23 bytes: six of device address, six of associated BSSID, two of
            // device info, two of throughput (0x00C8 = 200, 0x012C = 300), one of coupled sink
            // info and six of coupled sink address.
            byte[] first = { 2, 0, 0, 0, 0, 1, 2, 0, 0, 0, 0, 2, 0x00, 0x11, 0x00, 0xC8, 0x01, 3, 0, 0, 0, 0, 3 };
            byte[] second = { 4, 0, 0, 0, 0, 1, 4, 0, 0, 0, 0, 2, 0x00, 0x10, 0x01, 0x2C, 0x00, 0, 0, 0, 0, 0, 0 };
            // Each descriptor is preceded by its length byte 23, giving a 48-byte session-info
            // body.
            byte[] body = new byte[] { 23 }.Concat(first).Concat(new byte[] { 23 }).Concat(second).ToArray();

            DCWFDInfoElements e = new DCWFDInfoElements(SubElement(9, body).Concat(SubElement(1, 1, 2, 3, 4, 5, 6)).ToArray());
            DCWFDSessionInfo s = e.DCWFDSessionInfoSub;

            // The descriptors end with the sub-element; the next one is read as itself.
            Assert.Equal(2, s.descriptorSet.Count);
            Assert.Equal("010203040506", e.DCWFDAssociatedBSSIDSub.associatedBSSID.ToString());
            Assert.Equal("020000000001", s.descriptorSet[0].deviceAddress.ToString());
            Assert.Equal("020000000002", s.descriptorSet[0].associatedBSSID.ToString());
            Assert.Equal(DCDisplayType.PrimarySink, s.descriptorSet[0].deviceInfo.type);
            Assert.Equal(200, s.descriptorSet[0].deviceInfo.maxAverageThroughput);
            Assert.True(s.descriptorSet[0].coupledSinkInfo.coupled);
            Assert.Equal("030000000003", s.descriptorSet[0].coupledSinkAddress.ToString());
            Assert.Equal(DCDisplayType.Source, s.descriptorSet[1].deviceInfo.type);
            Assert.Equal(300, s.descriptorSet[1].deviceInfo.maxAverageThroughput);
            // Writing the session info back must reproduce the body exactly, length bytes
            // included.
            Assert.Equal(body, s.ToByteArray());
        }
    }
}
