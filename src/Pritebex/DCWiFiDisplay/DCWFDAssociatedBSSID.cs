using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Pritebex.DCWiFiDisplay
{
    public partial class DCWFDAssociatedBSSID : DCWFDInfoSubElement
    {
        /// <summary>
        /// Holds the six-byte network address read from the payload, or PhysicalAddress.None after
        /// a failed parse.
        /// </summary>
        public PhysicalAddress associatedBSSID;
        
        /// <summary>
        /// This is an optional WFD subelement frame, it is at least 8 bytes long.
        /// The field is the MAC of the WFD source or WFD primary sink’s Infrastructure network connection, 
        /// including when either device is operating in GO Mode.
        /// And it is present if either the WFD source or WFD primary sink currently has an Infrastructure connection such as if the source is a GO or the sink is a GC.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool InitObjectFromByteArray(byte[] displayIEs, int start, int len)
        {
            if (displayIEs == null || displayIEs.Length <= start)
            {
                Reset();
                return false;
            }
            
            // Exactly six bytes are copied from start, so a shorter len fails as well.
            if ((displayIEs.Length - start) < len || len < 6)
            {
                Reset();
                return false;
            }
            
            byte[] temp = new byte[6];
            
            for (int i = 0; i < 6; i ++)
            {
                temp[i] = displayIEs[i + start];
            }
            
            associatedBSSID = new PhysicalAddress(temp);
            
            return true;
        }
        
        protected override void Reset() 
        {
            // After a failed parse the address is None.
            associatedBSSID = PhysicalAddress.None;
        }
        
        internal override byte SubElementId()
        {
            return (byte) WFDIPSubElementID.AssociatedBSSID;
        }
        
        /// <summary>
        /// subElementID   1 byte
        /// fieldSize           2 bytes
        /// payload           [AssociatedBSSID]
        /// </summary>
        /// <returns></returns>
        internal override byte[] ToByteArray()
        {
            // If the address is not six bytes long, the payload stays all zeros.
            // PhysicalAddress.None, for example, yields no bytes.
            byte[] returnValue = new byte[FieldSize()];

            byte[] temp = associatedBSSID.GetAddressBytes();
            if (temp.Length == 6)
            {
                for (int i = 0; i < temp.Length; i++)
                {
                    returnValue[i] = temp[i];
                }   
            }
            
            return returnValue;
        }
    }
}
