/*
 * Serves as the shared base for Wi-Fi Display subelements: each subclass supplies its id, its
 * default state through Reset and its payload bytes, while this class keeps the payload size given
 * at construction. ToIEString joins the id, FieldSize and ToByteArray output into one text line. A
 * subclass that changes its payload length must override FieldSize and ToByteArray together so the
 * two stay in step.
 */
using System;

namespace Pritebex.DCWiFiDisplay
{
    public abstract class DCWFDInfoSubElement
    {
        protected byte _fieldSize;
        
        internal abstract byte SubElementId();
                
        protected abstract void Reset();

        internal DCWFDInfoSubElement(int fieldSize)
        {
            // The cast keeps only the low byte, so a size of 300 is stored as 44.
            _fieldSize = (byte)fieldSize;
        }
        
        /// <summary>
        /// Convert the object to a string by formating the subElementId, fieldSize and payload into string
        /// Sample:
        ///     subElementID  fieldSize  payload
        ///     00              0005   0008C43401(00080B002f00)
        /// </summary>
        /// <returns></returns>
        internal string ToIEString()
        {
            // The id is written in decimal, while the size and payload that follow are in hex.
            string s = this.SubElementId().ToString();
            s += " " + FieldSize().ToString("X4");
            
            byte[] temp = ToByteArray();
            for (int i = 0; i < temp.Length; i++)
            {
                byte b = temp[i];
                s += b.ToString("X2");
            }
            
            return s; 
        }

        internal virtual byte[] ToByteArray()
        {
            return new byte[FieldSize()];
        }
        
        /// <summary>
        /// The actual size of the sub element payload
        /// </summary>
        /// <returns></returns>
        internal virtual byte FieldSize()
        {
            return _fieldSize;
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        protected virtual bool InitObjectFromByteArray(byte[] source, int start, int len)
        {
            // On any failed check, Reset runs first, so the caller sees default field values
            // rather than a partly parsed object.
            if (source == null || source.Length <= start)
            {
                Reset();
                return false;
            }
            
            if ((source.Length - start) < len)
            {
                Reset();
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Index 0 gives the most significant byte: for 0x12345678, index 1 gives 0x34. Any other
        /// index gives 0.
        /// </summary>
        public static byte GetByteOf(uint v, int ind) {
          if (ind == 3) {
            return (byte) v;
          }
          if (ind == 2) {
            return (byte) (v >> 8);
          }
          if (ind == 1) {
            return (byte) (v >> 16);
          }
          if (ind == 0) {
            return (byte) (v >> 24);
          }
          return 0;
        }

        /// <summary>
        /// Index 0 gives the high byte and 1 the low byte: 450 (0x01C2) gives 0x01 and 0xC2.
        /// </summary>
        public static byte GetByteOf(ushort v, int ind) {
          if (ind == 0) {
            return (byte) (v >> 8);
          }
          if (ind == 1) {
            return (byte) (v % 256);
          }
          return 0;
        }
    }
}
