/*
 * Parses a byte buffer of typed, length-prefixed sub-elements into one object per type, and writes
 * one type's data back to bytes. DCWFDInfoElements walks the buffer. Each entry is a one-byte ID
 * and a two-byte big-endian length, followed by a body that goes to the matching sub-element class
 * through its (source, start, len) constructor. DCWFDSessionInfo is one of those classes. Its body
 * is a run of descriptors, each led by a one-byte length, kept in descriptorSet. ToByteArray
 * writes them back in the same layout into a buffer sized by FieldSize.
 */
using System;
using System.Runtime.InteropServices;

namespace Pritebex.DCWiFiDisplay
{
	/// <summary>
	/// Holds the descriptors of one session sub-element. descriptorSet is null after Reset or a
	/// failed bounds check; after any parse that passes that check, it is a list, which may be
	/// empty.
	/// </summary>
	public class DCWFDSessionInfo:DCWFDInfoSubElement
    	{
		// The size comes from the descriptors, see FieldSize.
		internal DCWFDSessionInfo()
			: base(0)
		{
			// Reset leaves descriptorSet null, so FieldSize is 0 and ToByteArray returns an empty
			// array until descriptors are added.
			Reset();
		}

		internal DCWFDSessionInfo(Byte[] source, int start, int len)
			: base(0)
		{
			// The overridden parser runs from the constructor and fills descriptorSet from the
			// slice source[start, start+len). Its return value is dropped, so a range outside
			// source just leaves descriptorSet null.
			InitObjectFromByteArray(source, start, len);
		}

		/// <summary>
		/// Public and mutable. FieldSize and ToByteArray both walk this list, so entries added to
		/// it directly count the same as those added through AddDeviceInfoDescriptor.
		/// </summary>
		public System.Collections.Generic.List<DCWFDDeviceInfoDescriptor> descriptorSet;
        
        	[return:MarshalAs(UnmanagedType.U1)]
        	protected override Boolean InitObjectFromByteArray(byte[] displayIEs, int start, int len)
        	{
            		// start must be a valid index and the whole slice start..start+len must lie
            		// inside displayIEs; otherwise the object is reset and false is returned.
            		if (displayIEs == null || displayIEs.Length <= start || displayIEs.Length < (start + len))
            		{
                		Reset();
              			return false;
            		}
    
        		if (descriptorSet == null)
        		{
         			descriptorSet = new System.Collections.Generic.List<DCWFDDeviceInfoDescriptor>();
        		}
		        // Clearing instead of replacing keeps the same list instance when the object is
		        // parsed again.
		        descriptorSet.Clear();
    
		        // fieldByteLen is the end of this sub-element, start + len, so descriptors never
		        // run into the sub-elements that follow.
		        int end = 0;int tmpStart = 0;int tmpLen = 0;int fieldByteLen = start + len;
		        // Example: start 10 and len 9 give fieldByteLen 19. A length byte of 4 at index 10
		        // makes a descriptor from 11..14 with end 15. A length byte of 3 at index 15 makes
		        // one from 16..18 with end 19. Since 20 > 19, the loop stops with two descriptors.
		        tmpStart = start + 1;
		        // With len 0 there is no length byte, so false is returned, but descriptorSet
		        // stays an empty list instead of being reset to null.
		        if (fieldByteLen >= tmpStart)
		        {
		                tmpLen = displayIEs[start];
		                start = tmpStart;
		                end = start + tmpLen;
		
		                // If the first declared length runs past the sub-element, no descriptor is
		                // built, but the method still returns true with an empty list.
		                if (end <= fieldByteLen)
		                {
		                        while(true)
		                        {
		                                // Each descriptor parses its own slice. An exception it
		                                // throws is not caught here and leaves this method.
		                                DCWFDDeviceInfoDescriptor descriptor = new DCWFDDeviceInfoDescriptor(displayIEs, start, tmpLen );
		                                descriptorSet.Add(descriptor);
		        
		                                // A further length byte is needed to go on. The loop ends
		                                // when the last descriptor finishes exactly at the end of
		                                // the sub-element.
		                                if((end + 1) > fieldByteLen)
		                                {
		                                	break;
		                                }
		                                start = end;
						// end points at the next length byte, and the check above keeps it inside
						// the sub-element.
						tmpLen = displayIEs[start];
						start = start + 1;
						end = start + tmpLen;
		
						// A following descriptor that would run past the sub-element is not built, and
						// parsing stops after the ones already read.
						if (end > fieldByteLen) break;
		                        }
		                }
		                return true;
		        }
		        return false;

        	}
    
        	protected override void Reset()
        	{
            		descriptorSet = null;
        	}
    
        	internal override byte SubElementId()
        	{
           		return (Byte)DCWFDSubElementID.DCWFDSessionInfo;
        	}
    
        	internal override byte[] ToByteArray()
        	{
            		// The buffer size is the sum of each descriptor's FieldSize plus one length
            		// byte per descriptor. Each descriptor's ToByteArray must return exactly
            		// FieldSize bytes for the copies to fill this buffer.
            		byte[] bytes = new byte[FieldSize()];
            		int start = 0;
            		if (descriptorSet == null)
            		{
                		return bytes;
            		}
    
            		foreach (DCWFDDeviceInfoDescriptor descriptor in descriptorSet)
            		{
		                byte[] fieldBytes = descriptor.ToByteArray();
		                // Each entry is a length byte followed by the descriptor's bytes, the
		                // layout InitObjectFromByteArray reads.
		                bytes[start] = (Byte)fieldBytes.Length;
		                start = start + 1;
		                fieldBytes.CopyTo(bytes, start);
		                start = start + fieldBytes.Length;
            		}
            		return bytes;
        	}
    
        	internal override byte FieldSize()
        	{
        		byte iesLen = 0;
        		if (descriptorSet == null)
        		{
        			return iesLen;
        		}
		        foreach (DCWFDDeviceInfoDescriptor descriptor in descriptorSet)
		        {
		                // Example: descriptors of size 4 and 3 give (4+0+1)=5, then (3+5+1)=9. The
		                // sum is cast to byte at every step, so totals above 255 wrap around.
		                iesLen = (Byte)(descriptor.FieldSize() + iesLen + 1);
		        }
		        return iesLen;

        	}
    
        	/// <summary>
        	/// Creates the list on first use, so descriptors can be added to an object built by the
        	/// parameterless constructor.
        	/// </summary>
        	internal void AddDeviceInfoDescriptor(DCWFDDeviceInfoDescriptor descriptor)
        	{
            		if (descriptorSet == null)
            		{
                		descriptorSet = new System.Collections.Generic.List<DCWFDDeviceInfoDescriptor>();
            		}
            		descriptorSet.Add(descriptor);
        	}

	}
	/// <summary>
	/// Keeps one slot per sub-element ID, indexed by the ID's byte value; each typed property below
	/// casts its slot back to its class.
	/// </summary>
	public class DCWFDInfoElements
	{
		protected DCWFDInfoSubElement[] _subElems;

		/// <summary>
		/// Each of the ten listed IDs gets an empty default instance, so their typed properties
		/// return objects and not null.
		/// </summary>
		internal DCWFDInfoElements()
		{
			_subElems = new DCWFDInfoSubElement[(Byte)DCWFDSubElementID.DCWFDMaximumSubElements];
        
			_subElems[(Byte)DCWFDSubElementID.DCWFDDeviceInfo] = new DCWFDDeviceInfo();
			_subElems[(Byte)DCWFDSubElementID.DCWFDAssociatedBSSID] = new DCWFDAssociatedBSSID();
			_subElems[(Byte)DCWFDSubElementID.DCWFDAudioFormats] = new DCWFDAudioFormats();
			_subElems[(Byte)DCWFDSubElementID.DCWFDVideoFormats] = new DCWFDVideoFormats();
			_subElems[(Byte)DCWFDSubElementID.DCWFD3DVideoFormats] = new DCWFD3DVideoFormats();
			_subElems[(Byte)DCWFDSubElementID.DCWFDContentProtection] = new DCWFDContentProtection();
			_subElems[(Byte)DCWFDSubElementID.DCWFDCoupledSinkInfo] = new DCWFDCoupledSinkInfo();
			_subElems[(Byte)DCWFDSubElementID.DCWFDExtendedCapability] = new DCWFDExtendedCapability();
			_subElems[(Byte)DCWFDSubElementID.DCWFDLocalIPAddress] = new DCWFDLocalIPAddress();
			_subElems[(Byte)DCWFDSubElementID.DCWFDSessionInfo] = new DCWFDSessionInfo();
		}

		/// <summary>
		/// A slot stays null unless a sub-element with its ID is found and its constructor
		/// succeeds, so callers of the typed properties must check for null. A null buffer, or one
		/// shorter than a three-byte header, leaves every slot null.
		/// </summary>
		internal DCWFDInfoElements(byte[] displayIEs)
		{
			_subElems = new DCWFDInfoSubElement[(Byte)DCWFDSubElementID.DCWFDMaximumSubElements];
        
			if (displayIEs != null)
			{
		                int len;
		                
		                int fieldByteLen = displayIEs.Length;
				if(3 <= fieldByteLen)
				{
					int offset;
					DCWFDSubElementID fieldId = (DCWFDSubElementID)displayIEs[0];
					len = displayIEs[1];
					// The two length bytes are big-endian: bytes 0x01 0x02 give len 258.
					len = displayIEs[2] | (len << 8);
					offset = 3;
			
					// A sub-element is handled only while its whole body fits in the buffer. The
					// first one that does not fit ends parsing, and the ones after it are never
					// read.
					while( (len + offset) <= fieldByteLen)
					{
						// IDs without a case are skipped. A repeated ID overwrites the slot filled
						// by its earlier occurrence whenever the later one parses.
						switch(fieldId)
							{
								case DCWFDSubElementID.DCWFDDeviceInfo:
										// In every case, an exception from the constructor is
										// swallowed and the slot keeps its previous value, so one
										// malformed sub-element does not stop the rest from being
										// read.
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDDeviceInfo] = new DCWFDDeviceInfo(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDAssociatedBSSID:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDAssociatedBSSID] = new DCWFDAssociatedBSSID(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDAudioFormats:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDAudioFormats] = new DCWFDAudioFormats(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDVideoFormats:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDVideoFormats] = new DCWFDVideoFormats(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFD3DVideoFormats:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFD3DVideoFormats] = new DCWFD3DVideoFormats(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDContentProtection:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDContentProtection] = new DCWFDContentProtection(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDCoupledSinkInfo:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDCoupledSinkInfo] = new DCWFDCoupledSinkInfo(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDExtendedCapability:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDExtendedCapability] = new DCWFDExtendedCapability(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDLocalIPAddress:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDLocalIPAddress] = new DCWFDLocalIPAddress(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;

								case DCWFDSubElementID.DCWFDSessionInfo:
										try
										{
											_subElems[(Byte)DCWFDSubElementID.DCWFDSessionInfo] = new DCWFDSessionInfo(displayIEs, offset, len);
										}
										catch(Exception)
										{
										}
										break;
							}
					fieldByteLen = displayIEs.Length;
		                        // The next three-byte header must fit after the current body.
		                        if((offset + len + 3) > fieldByteLen) break;
		                        // Moves offset past the body to the next header (ID byte, then two
		                        // length bytes), ending with offset at the next body.
		                        offset = offset + len;
		                        fieldId = (DCWFDSubElementID)displayIEs[offset];
		                        offset = offset + 1;
		                        len = displayIEs[offset];
		                        offset = offset + 1;
		                        len = displayIEs[offset] | (len << 8);
		                        offset = offset + 1;
					}
				}
			}
		}

    		// Device Info
    		public DCWFDDeviceInfo DCWFDDeviceInfoSub { get { return (DCWFDDeviceInfo)_subElems[(Byte)DCWFDSubElementID.DCWFDDeviceInfo]; } }
    
   		// associated BSSID     
    		public DCWFDAssociatedBSSID DCWFDAssociatedBSSIDSub { get { return (DCWFDAssociatedBSSID)_subElems[(Byte)DCWFDSubElementID.DCWFDAssociatedBSSID]; } }
    
    		// Audio formats
    		public DCWFDAudioFormats DCWFDAudioFormatsSub { get { return (DCWFDAudioFormats)_subElems[(Byte)DCWFDSubElementID.DCWFDAudioFormats]; } }
    
    		// Video formats
    		public DCWFDVideoFormats DCWFDVideoFormatsSub { get { return (DCWFDVideoFormats)_subElems[(Byte)DCWFDSubElementID.DCWFDVideoFormats]; } }
    
    		// 3D Video formats
    		public DCWFD3DVideoFormats DCWFD3DVideoFormatsSub { get { return (DCWFD3DVideoFormats)_subElems[(Byte)DCWFDSubElementID.DCWFD3DVideoFormats]; } }
    
    		// content protection
    		public DCWFDContentProtection DCWFDContentProtectionSub { get { return (DCWFDContentProtection)_subElems[(Byte)DCWFDSubElementID.DCWFDContentProtection]; } }
    
    		// coupled sink
    		public DCWFDCoupledSinkInfo DCWFDCoupledSinkInfoSub { get { return (DCWFDCoupledSinkInfo)_subElems[(Byte)DCWFDSubElementID.DCWFDCoupledSinkInfo]; } }
    
    		// extended capabilities
    		public DCWFDExtendedCapability DCWFDExtendedCapabilitySub { get { return (DCWFDExtendedCapability)_subElems[(Byte)DCWFDSubElementID.DCWFDExtendedCapability]; } }
    
    		// local IP address
    		public DCWFDLocalIPAddress DCWFDLocalIPAddressSub { get { return (DCWFDLocalIPAddress)_subElems[(Byte)DCWFDSubElementID.DCWFDLocalIPAddress]; } }

    		// Session Info
    		public DCWFDSessionInfo DCWFDSessionInfoSub { get { return (DCWFDSessionInfo)_subElems[(Byte)DCWFDSubElementID.DCWFDSessionInfo]; } }
	}
}
