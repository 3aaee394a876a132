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
        static byte[] SubElement(byte id, params byte[] body)
        {
            return new byte[] { id, (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray();
        }

        [Fact]
        public void ElementsFromIEBytesGiveTheirFieldsBack()
        {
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
    }
}
