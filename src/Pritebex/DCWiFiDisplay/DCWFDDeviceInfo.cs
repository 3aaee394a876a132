using System.Runtime.InteropServices;

namespace Pritebex.DCWiFiDisplay
{
    public partial class DCWFDDeviceInfo : DCWFDInfoSubElement
    {
        /*
         * Source: Bit = 00b
         * Primary Sink: Bit = 01b
         * Secondary Sink: Bit = 10b
         * Source / Primary Sink: Bit = 11b
         */
        public DCDisplayType type;
        /// <summary>
        /// /// If the WFD Device can participate in a new WFD Session, including the case that the bit is 0 during an existing DWS session and the DWS session is able to accommodate multiple WFD Sessions,
        /// or 0b otherwise
        /// </summary>
        public bool sessionAvailable;
        /// <summary>
        /// 1b if the WFD Device supports WSD, or 0b otherwise
        /// </summary>
        public bool supportWSD;
        /// <summary>
        /// 1b if the WFD Device supports HDCP, or 0b otherwise
        /// </summary>
        public bool supportHDCP;
        /// <summary>
        /// 1b if the WFD Device supports Intended Sync for AVchannel, or 0b otherwise
        /// </summary>
        public bool supportSync;
        /// <summary>
        /// 1b if the WFD Device prefers to operate as a P2P Device and to leverage P2P messages over messages on the Infrastructure connection as permitted per bit 9 of the DeviceCapability Bitmap in the P2P IE, or 0b otherwise
        /// </summary>
        public bool preferP2P;
        /// <summary>
        /// WFD Device as the WFD Source. 1b if the WFD Device requires a WFD Primary Sink to also participate as a WFD Secondary Sink, or 0b otherwise
        /// </summary>
        public bool coupledSinkByWFDSource;
        /// <summary>
        /// WFD Device as the WFD Secondary Sink. 1b if the WFD Device requires a WFD Primary Sink to also participate as a WFD Secondary Sink, or 0b otherwise
        /// </summary>
        public bool coupledSinkByWFDSink;
        /// <summary>
        /// Indicates whether or not WFD Primary Sink supports playback audio if a WFD Secondary Sink is coupled.
        /// 1b if a WFD Primary Sink must operate with no support for audio playback when a WFD Secondary Sink is coupled, or 0b otherwise
        /// </summary>
        public bool primarySinkNoAudioSupport;
        /// <summary>
        /// Indicates whether or not WFD Source supports audio capture only and does not support A/V capture. This feature involves audio-only WFD Source.
        /// 1b if a WFD Source or WFD Secondary Source supports audio capture only and does not support A/V capture, or 0b otherwise
        /// </summary>
        public bool sourceAudioOnlySupport;
        /// <summary>
        /// Indicates whether or not the WFD source or TDLS device has an intention to maintain a TDLS persistent path in parallel with an active WFD session
        /// </summary>
        public bool TDLSPersistentGroupIntended;
        /// <summary>
        /// when bit is set to 0if the WFD device has a TDLS persistent path with the peer, then this bit is used to revoke the TDLS persistent group
        /// </summary>
        public bool TDLSPersistentGroupRevoke;
        /// <summary>
        /// It is written as an unsigned 16-bit value, so only the low 16 bits of the port are sent.
        /// </summary>
        public int tcpPortNumber;
        public int maxAverageThroughput;
        
        /// <summary>
        /// This is a mandatory subelement frame of each WFD IE which at least 6 bytes long, and it holds the following information.
        /// Bits 0 and 1: Device Type - Indicates what type of device the WFD device is. 
        /// Bit 2: Coupled Sink Operation Support at Source - This device can act as a WFD source and support coupled sink operation
        /// Bit 3: Coupled Sink Operation Support at Sink - This device can act as a WFD sink and support coupled sink operation
        /// Bit 4: Session Available - Indicates whether the device (either Source or PSink) can participate in a new WFD Session or not.
        /// Bit 5: Reserved  - set to 0.
        /// Bit 6: WSD - Indicates whether the device support any WFD services
        /// Bit 7: Prefer p2p/ non-p2p conn+TDLS - indicates whether device prefer to use P2P or non-P2P infrastructure connection
        /// Bit 8: Content Protection, support HDCP2.0 (or above?).Bit 9: Synchronization - Indicates whether the device supports Intended Sync service
        /// Bit 10: No PSink audio - Indicates whether a secondary sink can play back audio if is coupled with a primary sink
        /// Bit 11: source audio only - Indicates whether the source device support audio capture only (doesn't support VA capture)
        /// Bit 12: TDLS Persistent Group - Indicates whether the WFD source device has an intention to maintain a TDLS persistent path in parallel with an active WFD session
        /// Bit 13 - 15: reserved
        ///</summary>     
        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool InitObjectFromByteArray(byte[] displayIEs, int start, int len)
        {
            // These checks repeat the base class checks, because this override does not call base.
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
            
            // Reads six big-endian bytes from start whatever len is: two for the information
            // bitmap, two for the port and two for the throughput. All six must exist past start.
            ushort informationBytes = (ushort)displayIEs[start++];
            informationBytes = (ushort)((ushort)(informationBytes << 8) | displayIEs[start++]);
                       
            // For example, bytes 0x1F 0x90 give port 8080.
            tcpPortNumber = displayIEs[start++];
            tcpPortNumber = (tcpPortNumber << 0x08) | displayIEs [start++];

            maxAverageThroughput = displayIEs[start++] << 0x08;
            maxAverageThroughput = displayIEs[start++] | maxAverageThroughput;
            
            // Bits 0 and 1 map directly onto DCDisplayType.
            type = (DCDisplayType)(informationBytes & 0x03);

            coupledSinkByWFDSource = (informationBytes >> 0x02 & 0x1) != 0;
            coupledSinkByWFDSink = (informationBytes >> 0x03 & 0x1) != 0;
            sessionAvailable = (informationBytes >> 0x04 & 0x1) != 0;
            supportWSD = (informationBytes >> 0x06 &0x1) != 0;
            supportHDCP = (informationBytes >> 0x08 &0x1) != 0;
            supportSync = (informationBytes >> 0x09 & 0x1) != 0;
            // A set bit 7 means non-P2P is preferred, so preferP2P is the inverse of that bit.
            // GetWFDInformation applies the same inversion when writing.
            preferP2P = ((ushort)~informationBytes >> 0x07 & 0x1) != 0;
            primarySinkNoAudioSupport = (informationBytes >> 0x0A & 0x1) != 0;
            sourceAudioOnlySupport = (informationBytes >> 0x0B & 0x1) != 0;
            // Both TDLS flags are read from the same 4096 bit, so they always come out equal.
            ushort tdlsPersistentGroup = (ushort)(informationBytes & (ushort)WFDInfoBitMaps.TDLSPersistentGroupIntended);
            TDLSPersistentGroupIntended = tdlsPersistentGroup != 0;
            TDLSPersistentGroupRevoke = tdlsPersistentGroup != 0;

            return true;
        }

        protected override void Reset() 
        {    
            // These defaults apply after a failed parse: a source that is available, prefers P2P
            // and supports coupled sink at source, with port 49152 and throughput 450.
            type = DCDisplayType.Source;
            sessionAvailable = true;
            supportWSD = false;
            supportHDCP = false;
            supportSync = false;
            preferP2P = true;
            coupledSinkByWFDSource = true;
            coupledSinkByWFDSink = false;
            primarySinkNoAudioSupport = false;
            sourceAudioOnlySupport = false;
            TDLSPersistentGroupIntended = false;
            TDLSPersistentGroupRevoke = false;
            tcpPortNumber = 49152;//Tcp port number
            maxAverageThroughput = 450;
        }

        internal override byte SubElementId()
        {
            return (byte)WFDIPSubElementID.DeviceInformation;
        }

        /// <summary>
        /// subElementID 1 byte
        /// fieldSize 2 bytes
        /// payload [DeviceInformation] fieldSize bytes
        /// </summary>
        /// <returns></returns>
        internal override byte[] ToByteArray()
        {
            // Payload layout, big-endian: the information bitmap, then the port, then the
            // throughput. For example, port 7236 is written as 0x1C 0x44.
            byte[] returnValue = new byte[FieldSize()];

            ushort informationBytes = GetWFDInformation();
            returnValue[0] = (byte)(informationBytes >> 0x08);
            returnValue[1] = (byte)(informationBytes % 256);
            ushort port = (ushort)tcpPortNumber;
            returnValue[2] = (byte)(port >> 8);
            returnValue[3] = (byte)(port % 256);
            ushort throughput = (ushort)maxAverageThroughput;
            returnValue[4] = (byte)(throughput >> 8);
            returnValue[5] = (byte)(throughput % 256);

            return returnValue;
        }
        
        /// <summary>
        /// Bit 0: Device Type - Indicates what type of device the WFD device is.
        /// Bit 1: The same as above
        /// Bit 2: CoupledSinkSourceSupport - This device can act as a WFD source and can participate / support coupled sink operation
        /// Bit 3: CoupledSinkSinkSupport - This device can act as a WFD sink and can participate / support coupled sink operation
        /// Bit 4: SessionAvailabilty - Indicates whether the device which sent the IE supports any WFD services, if one device supports at least one serive, the bit is set to 1.
        /// Bit 5: Reserved
        /// Bit 6: WFDServiceDiscord - Indicates whether the device support any WFD services
        /// bit 7: PreferP2PConnection - indicates whether device prefer to use P2P or non-P2P infrastructure connection
        /// Bit 8: ContentProtestion - contains the capability of the device regarding it's support or not for content protection. 
        /// Bit 9: Synchronization - Indicates whether the device supports Intended Sync service
        /// Bit 10: PrimarySinkNoAudioSupport - Indicates whether a secondary sink can play back audio if is coupled with a primary sink
        /// Bit 11: SourceAudioOnlySupport - Indicates whether the source device support audio capture only (doesn't support VA capture)
        /// Bit 12: TDLS persistent group intended - Indicates whether the WFD source device has an intention to maintain a TDLS persistent path in parallel with an active WFD session
        /// Bit 13 - 15: Reserved 
        /// </summary>
        /// <returns></returns>
        internal ushort GetWFDInformation()
        {
            // The type fills bits 0 and 1. An enum value above 3 would spill into the flag bits.
            ushort infoField = (ushort)type;

            if (coupledSinkByWFDSource)
                infoField |= (ushort)WFDInfoBitMaps.CoupledSourceSupport;
            if (coupledSinkByWFDSink)
                infoField |= (ushort)WFDInfoBitMaps.CoupledSinkSupport;
            if (sessionAvailable)
                infoField |= (ushort)WFDInfoBitMaps.AvailableForWFDSession;
            if (supportWSD)
                infoField |= (ushort)WFDInfoBitMaps.WSDSupporte;
            // This is inverted: the bit is set only when preferP2P is false, which matches how the
            // parse reads it.
            if (preferP2P == false)
                infoField |= (ushort)WFDInfoBitMaps.PreferConnTDLS;
            if (supportHDCP)
                infoField |= (ushort)WFDInfoBitMaps.HDCPSupport;
            if (supportSync)
                infoField |= (ushort)WFDInfoBitMaps.SyncSupport;
            if (primarySinkNoAudioSupport)
                infoField |= (ushort)WFDInfoBitMaps.PrimarySinkNoAudioSupport;
            if (sourceAudioOnlySupport)
                infoField |= (ushort)WFDInfoBitMaps.SourceAudioOnlySupport;
            if (TDLSPersistentGroupIntended)
                infoField |= (ushort)WFDInfoBitMaps.TDLSPersistentGroupIntended;
            // The revoke flag sets the same 4096 bit as the intended flag.
            if (TDLSPersistentGroupRevoke)
                infoField |= (ushort)WFDInfoBitMaps.TDLSPersistentGroupIntended;
            return infoField;
        }

        internal ushort GetDeviceMaxThroughput()
        {
            return (ushort)maxAverageThroughput;
        }
        
        /// <summary>
        /// Each mask is 1 shifted left by its bit position, so 4 is bit 2 and 4096 is bit 12. Bit 5
        /// has no entry.
        /// </summary>
        enum WFDInfoBitMaps
        {
            CoupledSourceSupport = 4,
            CoupledSinkSupport = 8,
            AvailableForWFDSession = 16,
            WSDSupporte = 64,
            PreferConnTDLS = 128,
            HDCPSupport = 256,
            SyncSupport = 512,
            PrimarySinkNoAudioSupport = 1024,
            SourceAudioOnlySupport = 2048,
            TDLSPersistentGroupIntended = 4096,
            TDLSPersistentGroupRevoke = 8192,
        }
    }
}
