using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Pritebex.DCWiFiDisplay
{
    public partial class DCWFDCoupledSinkInfo : DCWFDInfoSubElement
    {
        public bool coupled;
        public bool teardownCoupling;
        public PhysicalAddress coupledDeviceAddress;
        
        /// <summary>
        /// This is an optional WFD subelement frame, it is at least 1 bytes long if the device is a source.
        /// if the device is a sink, it should be at least 7 bytes long. Field for coupledDeviceAddress is added in this case.
        /// Bit 0: Coupled at source
        ///     0b indicates that WFD Source does not have a coupled sink status, 
        ///     1b indicates that the WFD Source has a coupled sink status.
        /// Bit 1: TearDownCoupling request
        ///     0b indicates that the device doesn’t request tearing down of WFD coupled session
        ///     1b indicates that the device requests tearing down of WFD coupled session
        /// Sink only: CoupledDeviceAddress - field is present only if sent by a WFD Source
        ///     This field contains the P2P Device Address of the WFD Source when the WFD source has detected a WFD Secondary Sink and has sent a coupling request.
        ///     The nonzero value of the Source Address in received frame is validated against the stored P2P Device Address as determined during WFD discovery, 
        ///     as well as the stored P2P Device Address since WFD discovery, as long as the WFD Secondary Sink has not been restarted.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool InitObjectFromByteArray(byte[] displayIEs, int start, int len)
        {
            if (displayIEs == null || displayIEs.Length <= start)
            {
                Reset();
                return false;
            }
            
            if ((displayIEs.Length - start) < len)
            {
                Reset();
                return false;
            }
            
            // Bit 0 of the first byte is the coupled status and bit 1 is the teardown request.
            byte info = displayIEs[start++];
            
            coupled = (info & (byte)WFDSinkStatusBitMaps.Coupled) != 0;
            teardownCoupling = (info >> 0x01 & 0x1) != 0;

            // The address is read only when len is exactly 7. For any other len,
            // coupledDeviceAddress keeps whatever value it had before.
            if (len == 7)
            {
                byte[] temp = new byte[6];
                
                for (int i = 0; i < 6; i ++)
                {
                    temp[i] = displayIEs[start++];
                }
                
                coupledDeviceAddress = new PhysicalAddress(temp);
            }

            return true;
        }
        
        protected override void Reset() 
        {
            coupled = false;
            teardownCoupling = false;
            coupledDeviceAddress = PhysicalAddress.None;
        }
        
        internal override byte SubElementId()
        {
            return (byte) WFDIPSubElementID.CoupledSinkInfoSubelement;
        }
        
        internal byte GetCoupledSinkStatus()
        {
            // Same bit layout as the parse: bit 0 is coupled and bit 1 is teardown.
            byte info = (byte)(coupled ? 1 : 0);
            
            if (teardownCoupling)
                info |= (byte)WFDSinkStatusBitMaps.TeardownCoupling;
            
            return info;
        }
        
        /// <summary>
        /// subElementID       1 byte
        /// fieldSize                1 bytes
        /// payload                  [CoupledDeviceAddress + SessionManagementControlPort]
        /// </summary>
        /// <returns></returns>
        internal override byte[] ToByteArray()
        {
            byte[] returnValue = null;
            returnValue = new byte[FieldSize()];
            
            returnValue[0] = GetCoupledSinkStatus();
            
            // The six address bytes go into indices 1 to 6, and only when a six-byte address other
            // than None is set.
            if (coupledDeviceAddress != PhysicalAddress.None)
            {
                byte[] temp = coupledDeviceAddress.GetAddressBytes();
                if (temp.Length == 6)
                {
                    int currentLen = returnValue.Length;
                    // FieldSize already adds six bytes when an address is present. This resize
                    // grows the array only when that total is still 6 or less, so that index 6
                    // exists.
                    if (currentLen <= 6)
                    {
                        Array.Resize(ref returnValue,currentLen + 6);
                    }
                    returnValue[1] = temp[0];
                    returnValue[2] = temp[1] ;
                    returnValue[3] = temp[2];
                    returnValue[4] = temp[3];
                    returnValue[5] = temp[4];
                    returnValue[6] = temp[5];
                    
                }
            }

            return returnValue;
        }

        internal override byte FieldSize()
        {
            // With a six-byte address the size grows by six; for example, 1 becomes 7. Otherwise
            // only the status byte size is returned.
            if (coupledDeviceAddress != PhysicalAddress.None)
            {
                byte[] temp = coupledDeviceAddress.GetAddressBytes();
                if (temp.Length == 6)
                {
                    return (byte)(this._fieldSize + 6);
                }
            }
            
            return _fieldSize;
        }

        
        enum WFDSinkStatusBitMaps
        {
            Coupled = 1,
            TeardownCoupling = 2
        }
    }
}
