/*
 * Constructors for three Wi-Fi Display subelements, each passing its fixed payload size to the
 * base class. The parameterless ones start from Reset; the others read their fields from len bytes
 * of source beginning at start.
 */
namespace Pritebex.DCWiFiDisplay
{
    // Device information: 6 payload bytes.
    public partial class DCWFDDeviceInfo
    {
        internal DCWFDDeviceInfo()
            : base(6)
        {
            Reset();
        }

        internal DCWFDDeviceInfo(byte[] source, int start, int len)
            : base(6)
        {
            InitObjectFromByteArray(source, start, len);
        }
    }

    // Associated BSSID: 6 payload bytes.
    public partial class DCWFDAssociatedBSSID
    {
        internal DCWFDAssociatedBSSID()
            : base(6)
        {
            Reset();
        }

        internal DCWFDAssociatedBSSID(byte[] source, int start, int len)
            : base(6)
        {
            InitObjectFromByteArray(source, start, len);
        }
    }

    // Coupled sink information: the status byte; FieldSize adds the address when there is one.
    public partial class DCWFDCoupledSinkInfo
    {
        internal DCWFDCoupledSinkInfo()
            : base(1)
        {
            Reset();
        }

        internal DCWFDCoupledSinkInfo(byte[] source, int start, int len)
            : base(1)
        {
            // Unlike the other two parsing constructors, this one resets first, so any field the
            // parse leaves unset keeps its reset value.
            Reset();
            InitObjectFromByteArray(source, start, len);
        }
    }
}
