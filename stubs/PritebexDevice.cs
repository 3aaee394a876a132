// Stand-in for the vendor Wi-Fi driver that PritebexDevice sends its OID requests to. No such
// driver is present here: every request is refused with ERROR_NOT_SUPPORTED.
using System.Diagnostics;
using System.Runtime.InteropServices;

unsafe partial class PritebexDevice
{
    // Sets or queries a driver OID on the vendor device.
    public uint AthQueryDeviceOid(uint oid, byte* buffer, uint size, [MarshalAs(UnmanagedType.U1)] bool set)
    {
        NativeWifi.traceSrc.TraceEvent(TraceEventType.Warning, 0, "PritebexDevice::AthQueryDeviceOid: no device for oid {0:x}", oid);
        return 50;
    }
}
