/*
 * Converts six fixed-size blocks of capability bytes into public fields and back: 3D video
 * formats, audio formats, content protection, extended capability, a local IP address and a
 * device-information descriptor. Every class has two constructors; the default one calls Reset to
 * set empty values, and the byte-array one calls InitObjectFromByteArray. That parser checks the
 * bounds of the array, then reads bytes in order from start, joining multi-byte values first byte
 * most significant and pulling flags out bit by bit. ToByteArray allocates FieldSize() bytes and
 * packs the fields back in the same order. DCWFDDeviceInfoDescriptor passes part of its block on
 * to DCWFDDeviceInfo and DCWFDCoupledSinkInfo.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Pritebex.DCWiFiDisplay
{
    //WFD 3D Video Formats attribute
    public class DCWFD3DVideoFormats : DCWFDInfoSubElement
    {
        /// <summary>
        /// Starts from Reset's empty state. The 13 passed to the base equals the number of bytes
        /// ToByteArray writes, indices 0 to 12.
        /// </summary>
        internal DCWFD3DVideoFormats()
            : base(13)
        {
            Reset();
        }

        /// <summary>
        /// Parses straight away. A successful parse assigns every field. A failed bounds check
        /// makes InitObjectFromByteArray call Reset, so the fields are never left unset.
        /// </summary>
        internal DCWFD3DVideoFormats(Byte[] source, int start, int len)
            : base(13)
        {
            InitObjectFromByteArray(source, start, len);
        }

        #region Variables
        // Byte 0~3
        public Boolean D3Cap1920x540p540p24TopBottom = false;
        public Boolean D3Cap1280x360p360p60TopBottom = false;
        public Boolean D3Cap1280x360p360p50TopBottom = false;
        public Boolean D3Cap1920x1080p24x2FrameSeq = false;
        public Boolean D3Cap1280x720p60x2FrameSeq = false;
        public Boolean D3Cap1280x720p30x2FrameSeq = false;
        public Boolean D3Cap1280x720p50x2FrameSeq = false;
        public Boolean D3Cap1280x720p25x2FrameSeq = false;

        /// <summary>
        /// These seven flags take bits 8 to 14 of the same 32-bit capability word. Bits 15 to 31
        /// have no field: the parse ignores them and ToByteArray writes them as zero.
        /// </summary>
        public Boolean D3Cap1920x1080p45p1080p24FrameParking = false;
        public Boolean D3Cap1280x720p30p720p60FrameParking = false;
        public Boolean D3Cap1280x720p30p720p30FrameParking = false;
        public Boolean D3Cap1280x720p30p720p50FrameParking = false;
        public Boolean D3Cap1280x720p30p720p25FrameParking = false;
        public Boolean D3Cap960p960x1080i60SideBySide = false;
        public Boolean D3Cap960p960x1080i50SideBySide = false;

        // Byte 4
        public NativeResolutionRefreshRateIndexes nativeResolutionRefreshRateIndex;

        // Byte 5 bit 0~1
        public Boolean profileCBP = false;
        public Boolean profileCHP = false;

        // Byte 6 bit 0~4
        public Boolean LevelsH264L3_1 = false;
        public Boolean LevelsH264L3_2 = false;
        public Boolean LevelsH264L4 = false;
        public Boolean LevelsH264L4_1 = false;
        public Boolean LevelsH264L4_2 = false;

        // Byte 7
        public int latencyField = 0;

        // Byte 8,9
        public int minSliceSizeField = 0;

        // Byte 10,11 bit 0~9
        public int sliceEncodingParAllowedNumberSlicesPerPictureMinus1 = 0;
        // Byte 10,11 bit 10~12
        public int sliceEncodingParRatioOfMaxMinSliceSize = 0;

        // Byte 12 bit 0
        public Boolean videoFrameRateControlSupported = false;
        // Byte 12 bit 1~3
        public int videoFrameRateControlAllowedTimeInterval = 0;
        // Byte 12 bit 4
        public Boolean videoFrameRateControlChangeSupported = false;

        #endregion

        #region Private Enum

        /// <summary>
        /// Single-bit masks for the 3D capability word. They sit at the same positions as the
        /// shifts in the parse and the literal masks in ToByteArray: bit 0 is 0x1 and bit 14 is
        /// 0x4000.
        /// </summary>
        private enum D3VideoCapabilityBitMaps
        {
            D3Cap1920x540p540p24TopBottom = 1 << 0,
            D3Cap1280x360p360p60TopBottom = 1 << 1,
            D3Cap1280x360p360p50TopBottom = 1 << 2,
            D3Cap1920x1080p24x2FrameSeq = 1 << 3,
            D3Cap1280x720p60x2FrameSeq = 1 << 4,
            D3Cap1280x720p30x2FrameSeq = 1 << 5,
            D3Cap1280x720p50x2FrameSeq = 1 << 6,
            D3Cap1280x720p25x2FrameSeq = 1 << 7,
            D3Cap1920x1080p45p1080p24FrameParking = 1 << 8,
            D3Cap1280x720p30p720p60FrameParking = 1 << 9,
            D3Cap1280x720p30p720p30FrameParking = 1 << 10,
            D3Cap1280x720p30p720p50FrameParking = 1 << 11,
            D3Cap1280x720p30p720p25FrameParking = 1 << 12,
            D3Cap960p960x1080i60SideBySide = 1 << 13,
            D3Cap960p960x1080i50SideBySide = 1 << 14,
        }

        /// <summary>
        /// Masks within byte 5. ToByteArray ORs these in, and the parse reads the same bits with
        /// shifts.
        /// </summary>
        private enum ProfileBitMaps
        {
            ProfileCBP = 1 << 0,
            ProfileCHP = 1 << 1,
        }

        /// <summary>
        /// Masks within byte 6, bits 0 to 4, one per H.264 level flag.
        /// </summary>
        private enum LevelBitMaps
        {
            Level3_1 = 1 << 0,
            level3_2 = 1 << 1,
            Level4 = 1 << 2,
            Level4_1 = 1 << 3,
            Level4_2 = 1 << 4,
        }

        private enum SliceEncodingBitMaps
        {
            /// <summary>
            /// 0x3ff keeps bits 0 to 9, so the slice-count field holds 0 to 1023.
            /// </summary>
            MaxSlicesPerPicture = 0x3ff << 0,
            /// <summary>
            /// 0x7 &lt;&lt; 10 is 0x1C00, which is bits 10 to 12, so the ratio field holds 0 to 7.
            /// </summary>
            RatioMaxMin = 0x7 << 10,
        }

        private enum VideoFrameControlBitMaps
        {
            VideoFrameSupporte = 0x1 << 0,
            /// <summary>
            /// 0x7 &lt;&lt; 1 is 0x0E, which is bits 1 to 3 of byte 12. Bit 0 (0x01) and bit 4
            /// (0x10) hold the two flags on either side.
            /// </summary>
            AllowedTimeInterval = 0x7 << 1,
            SupportFrameRateChange = 0x1 << 4,
        }
        #endregion

        #region Protected Method

        /// <summary>
        /// Marshals the Boolean return value as a single byte when it crosses into unmanaged code.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected override Boolean InitObjectFromByteArray(Byte[] displayIEs, int start, int len)
        {
            UInt32 uiD;
            Byte ucD;
            UInt16 ucSliceEncodingPar;
            Byte ucVideoFrameRateControl;

            // Rejects a null array, a start at or past the end of the array, and a range start+len
            // that runs past the end. After this check the method reads 13 consecutive bytes from
            // start.
            if (displayIEs == null || displayIEs.Length <= start || displayIEs.Length < (start + len))
            {
                Reset();
                return false;
            }

            // offset moves forward one byte per read, so the order of the statements below fixes
            // the byte order on the wire.
            int offset = start;

            // byte 0~3
            // 4 Bytes D3 Video Capability
            uiD = displayIEs[offset++];
            // Each step shifts the value so far left by 8 and ORs in the next byte, so the first
            // byte ends up most significant. For example, bytes 00 00 40 01 give 0x4001, which
            // sets bit 0 and bit 14.
            uiD = (UInt32)(displayIEs[offset++] | (uiD << 8));
            uiD = (UInt32)(displayIEs[offset++] | (uiD << 8));
            uiD = (UInt32)(displayIEs[offset++] | (uiD << 8));

            // Bits 0 to 14 map one to one onto the fifteen flags. Any higher bits that are set are
            // dropped.
            D3Cap1920x540p540p24TopBottom = (uiD >> 0 & 0x1) != 0;
            D3Cap1280x360p360p60TopBottom = (uiD >> 1 & 0x1) != 0;
            D3Cap1280x360p360p50TopBottom = (uiD >> 2 & 0x1) != 0;
            D3Cap1920x1080p24x2FrameSeq = (uiD >> 3 & 0x1) != 0;
            D3Cap1280x720p60x2FrameSeq = (uiD >> 4 & 0x1) != 0;
            D3Cap1280x720p30x2FrameSeq = (uiD >> 5 & 0x1) != 0;
            D3Cap1280x720p50x2FrameSeq = (uiD >> 6 & 0x1) != 0;
            D3Cap1280x720p25x2FrameSeq = (uiD >> 7 & 0x1) != 0;
            D3Cap1920x1080p45p1080p24FrameParking = (uiD >> 8 & 0x1) != 0;
            D3Cap1280x720p30p720p60FrameParking = (uiD >> 9 & 0x1) != 0;
            D3Cap1280x720p30p720p30FrameParking = (uiD >> 10 & 0x1) != 0;
            D3Cap1280x720p30p720p50FrameParking = (uiD >> 11 & 0x1) != 0;
            D3Cap1280x720p30p720p25FrameParking = (uiD >> 12 & 0x1) != 0;
            D3Cap960p960x1080i60SideBySide = (uiD >> 13 & 0x1) != 0;
            D3Cap960p960x1080i50SideBySide = (uiD >> 14 & 0x1) != 0;

            // 1 Byte Native Resolution with Native Refresh Rate and CEA/VESA/HH Mode

            ucD = displayIEs[offset++];
            // Only bits 0 and 1 are examined, and bit 0 is tested first, so a byte of 0x03 gives
            // VESA. With neither bit set the mode is CEA. The other six bits of this byte are not
            // kept.
            if ((ucD & 0x01) != 0)
            {
                // VESA Mode
                nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToVESA;
            }
            else if ((ucD & 0x02) != 0)
            {
                // HH Mode
                nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToHH;
            }
            else
            {
                // CEA Mode
                nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToCEA;
            }

            // Byte 5 gives the two profile flags from bits 0 and 1. Its upper bits are dropped.
            ucD = displayIEs[offset++];
            profileCBP = (ucD >> 0 & 0x1) != 0;
            profileCHP = (ucD >> 1 & 0x1) != 0;

            // Byte 6 gives the five level flags from bits 0 to 4.
            ucD = displayIEs[offset++];
            LevelsH264L3_1 = (ucD >> 0 & 0x1) != 0;
            LevelsH264L3_2 = (ucD >> 1 & 0x1) != 0;
            LevelsH264L4 = (ucD >> 2 & 0x1) != 0;
            LevelsH264L4_1 = (ucD >> 3 & 0x1) != 0;
            LevelsH264L4_2 = (ucD >> 4 & 0x1) != 0;

            // 1 Byte latency
            ucD = displayIEs[offset++];
            // The latency is stored as the raw byte, so it ranges from 0 to 255.
            latencyField = ucD;

            // 2 Byte min_slice_size
            ucSliceEncodingPar = displayIEs[offset++];
            // Same first-byte-high join as the capability word. Bytes 0x01 0x00 give a minimum
            // slice size of 256, and the range is 0 to 65535.
            ucSliceEncodingPar = (UInt16)(displayIEs[offset++] | (ucSliceEncodingPar << 8));
            minSliceSizeField = ucSliceEncodingPar;

            // 2Byte slice_enc_par
            ucSliceEncodingPar = displayIEs[offset++];
            ucSliceEncodingPar = (UInt16)(displayIEs[offset++] | (ucSliceEncodingPar << 8));
            // Splits one 16-bit word into two fields. Example: bytes 0x0C 0x05 make 0x0C05; the
            // low 10 bits give 5 slices-minus-one, and (0x0C05 >> 10) & 7 gives a ratio of 3. Bits
            // 13 to 15 are dropped.
            sliceEncodingParAllowedNumberSlicesPerPictureMinus1 = ucSliceEncodingPar >> 0 & 0x3ff;
            sliceEncodingParRatioOfMaxMinSliceSize = ucSliceEncodingPar >> 10 & 0x7;

            // 1 Byte Frame Rate Control Support
            ucVideoFrameRateControl = displayIEs[offset];
            // The byte just read is the last of the 13, so offset is not advanced. Example 0x1B:
            // bit 0 is 1 (supported), (0x1B >> 1) & 7 is 5 for the interval, and bit 4 is 1
            // (change supported).
            videoFrameRateControlSupported = (ucVideoFrameRateControl >> 0 & 0x1) != 0;
            videoFrameRateControlAllowedTimeInterval = ucVideoFrameRateControl >> 1 & 0x7;
            videoFrameRateControlChangeSupported = (ucVideoFrameRateControl >> 4 & 0x1) != 0;

            // True only means the bounds check passed. No field value is checked against a range.
            return true;
        }

        /// <summary>
        /// Returns the object to an empty capability set: every flag false, every number zero and
        /// the native mode CEA, which ToByteArray writes as 0 in byte 4. It is called by the
        /// default constructor and by a parse whose bounds check fails.
        /// </summary>
        protected override void Reset()
        {
            D3Cap1920x540p540p24TopBottom = false;
            D3Cap1280x360p360p60TopBottom = false;
            D3Cap1280x360p360p50TopBottom = false;
            D3Cap1920x1080p24x2FrameSeq = false;
            D3Cap1280x720p60x2FrameSeq = false;
            D3Cap1280x720p30x2FrameSeq = false;
            D3Cap1280x720p50x2FrameSeq = false;
            D3Cap1280x720p25x2FrameSeq = false;
            D3Cap1920x1080p45p1080p24FrameParking = false;
            D3Cap1280x720p30p720p60FrameParking = false;
            D3Cap1280x720p30p720p30FrameParking = false;
            D3Cap1280x720p30p720p50FrameParking = false;
            D3Cap1280x720p30p720p25FrameParking = false;
            D3Cap960p960x1080i60SideBySide = false;
            D3Cap960p960x1080i50SideBySide = false;

            nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToCEA;

            profileCBP = false;
            profileCHP = false;

            LevelsH264L3_1 = false;
            LevelsH264L3_2 = false;
            LevelsH264L4 = false;
            LevelsH264L4_1 = false;
            LevelsH264L4_2 = false;

            latencyField = 0;
            minSliceSizeField = 0;
            sliceEncodingParAllowedNumberSlicesPerPictureMinus1 = 0;
            sliceEncodingParRatioOfMaxMinSliceSize = 0;

            videoFrameRateControlSupported = false;
            videoFrameRateControlAllowedTimeInterval = 0;
            videoFrameRateControlChangeSupported = false;
        }
        #endregion

        #region Public Method

        /// <summary>
        /// A fixed identifier for this sub-element. It is a separate value from the 13-byte size
        /// given to the base constructor.
        /// </summary>
        internal override Byte SubElementId()
        {
            return 4;
        }

        // Fill the subunit to Byte Array per Byte of WFD defined, this will be used by Information Descripter Fill
        internal override Byte[] ToByteArray()
        {
            UInt32 uiD;
            Byte ucD;
            Byte[] D3videoFormatUnitField;

            // Indices 0 to 12 are written below, so FieldSize() has to be at least 13. A fresh
            // Byte array starts all zero, so any bit not ORed in stays clear.
            D3videoFormatUnitField = new Byte[FieldSize()];

            // WFD Defined Formats for 3D Support
            uiD = 0;
            // Each set flag ORs in its own bit, from 0x1 for the first through 0x4000 (bit 14) for
            // the last. These are the same positions the parse reads, and bits 15 to 31 stay zero.
            uiD = !D3Cap1920x540p540p24TopBottom ? uiD : (uiD | 0x1);
            uiD = !D3Cap1280x360p360p60TopBottom ? uiD : (uiD | 0x2);
            uiD = !D3Cap1280x360p360p50TopBottom ? uiD : (uiD | 0x4);
            uiD = !D3Cap1920x1080p24x2FrameSeq ? uiD : (uiD | 0x8);
            uiD = !D3Cap1280x720p60x2FrameSeq ? uiD : (uiD | 0x10);
            uiD = !D3Cap1280x720p30x2FrameSeq ? uiD : (uiD | 0x20);
            uiD = !D3Cap1280x720p50x2FrameSeq ? uiD : (uiD | 0x40);
            uiD = !D3Cap1280x720p25x2FrameSeq ? uiD : (uiD | 0x80);
            uiD = !D3Cap1920x1080p45p1080p24FrameParking ? uiD : (uiD | 0x100);
            uiD = !D3Cap1280x720p30p720p60FrameParking ? uiD : (uiD | 0x200);
            uiD = !D3Cap1280x720p30p720p30FrameParking ? uiD : (uiD | 0x400);
            uiD = !D3Cap1280x720p30p720p50FrameParking ? uiD : (uiD | 0x800);
            uiD = !D3Cap1280x720p30p720p25FrameParking ? uiD : (uiD | 0x1000);
            uiD = !D3Cap960p960x1080i60SideBySide ? uiD : (uiD | 0x2000);
            uiD = !D3Cap960p960x1080i50SideBySide ? uiD : (uiD | 0x4000);

            D3videoFormatUnitField[0] = GetByteOf(uiD, 0);
            D3videoFormatUnitField[1] = GetByteOf(uiD, 1);
            D3videoFormatUnitField[2] = GetByteOf(uiD, 2);
            D3videoFormatUnitField[3] = GetByteOf(uiD, 3);

            ucD = 0x0;
            // Writes 0x01 for VESA, 0x02 for HH, and 0x00 for CEA or any other value. Because ucD
            // starts at 0, the shifts leave it at 0 and only the OR decides the result.
            switch(nativeResolutionRefreshRateIndex)
            {
                case NativeResolutionRefreshRateIndexes.IndexToVESA:
                    ucD = (Byte)((ucD << 0) | 0x1);
                    break;
                case NativeResolutionRefreshRateIndexes.IndexToHH:
                    ucD = (Byte)((ucD << 1) | 0x2);
                    break;
                default:        // Normal CEA case
                    break;
                
            }
            D3videoFormatUnitField[4] = ucD;

            
            ucD = 0;
            // Sets bits 0 and 1 of byte 5 from the profile flags, so both flags set gives 0x03.
            ucD = !profileCBP ? ucD : (Byte)(ucD | (Byte)ProfileBitMaps.ProfileCBP);
            ucD = !profileCHP ? ucD : (Byte)(ucD | (Byte)ProfileBitMaps.ProfileCHP);
            D3videoFormatUnitField[5] = ucD;

            ucD = 0;
            // Sets bits 0 to 4 of byte 6 in level order. L3_1 and L4 set give 0x05.
            ucD = !LevelsH264L3_1 ? ucD : (Byte)(ucD | (Byte)LevelBitMaps.Level3_1);
            ucD = !LevelsH264L3_2 ? ucD : (Byte)(ucD | (Byte)LevelBitMaps.level3_2);
            ucD = !LevelsH264L4 ? ucD : (Byte)(ucD | (Byte)LevelBitMaps.Level4);
            ucD = !LevelsH264L4_1 ? ucD : (Byte)(ucD | (Byte)LevelBitMaps.Level4_1);
            ucD = !LevelsH264L4_2 ? ucD : (Byte)(ucD | (Byte)LevelBitMaps.Level4_2);
            D3videoFormatUnitField[6] = ucD;

            // The cast keeps only the low 8 bits of latencyField, so a value of 300 goes out as
            // 44.
            D3videoFormatUnitField[7] = (Byte)latencyField;
            // minSliceSizeField is cut to 16 bits and written high byte first, matching the parse.
            // A value of 300 (0x012C) becomes 0x01 then 0x2C.
            D3videoFormatUnitField[8] = (Byte)(((UInt16)minSliceSizeField >> 8) & 0xff);
            D3videoFormatUnitField[9] = (Byte)(((UInt16)minSliceSizeField >> 0) & 0xff);

            uiD = (UInt16)0;
            // The ratio is shifted to bits 10 to 12 and masked with 0x1C00. A ratio of 3 adds
            // 0x0C00, while a ratio of 9 keeps only its low three bits, which is 1. The zero test
            // only skips an OR that would change nothing.
            uiD = sliceEncodingParRatioOfMaxMinSliceSize == 0 ? uiD : (UInt16)((uiD | (sliceEncodingParRatioOfMaxMinSliceSize << 10)) & (UInt16)SliceEncodingBitMaps.RatioMaxMin);
            // The slice count is masked with 0x3ff, so 1030 (0x406) becomes 0x006. With ratio 3
            // and count 5 the word is 0x0C05, written as 0x0C and then 0x05, which reverses the
            // parse example.
            uiD = sliceEncodingParAllowedNumberSlicesPerPictureMinus1 == 0 ? uiD : (UInt16)(uiD | ((sliceEncodingParAllowedNumberSlicesPerPictureMinus1 << 0) & (int)SliceEncodingBitMaps.MaxSlicesPerPicture));
            D3videoFormatUnitField[10] = (Byte)((uiD >> 8) & 0xff);
            D3videoFormatUnitField[11] = (Byte)((uiD >> 0) & 0xff);

            ucD = 0;
            // Builds byte 12: bit 0 for support, (interval << 1) & 0x0E for the interval, and bit
            // 4 for rate change. Interval 5 with both flags set gives 0x1B, the same byte as in
            // the parse example.
            ucD = !videoFrameRateControlSupported ? ucD : (Byte)((ucD | (0x1 << 0)) & (Byte)VideoFrameControlBitMaps.VideoFrameSupporte);
            ucD = videoFrameRateControlAllowedTimeInterval == 0 ? ucD : (Byte)(ucD | ((videoFrameRateControlAllowedTimeInterval << 1) & (Byte)VideoFrameControlBitMaps.AllowedTimeInterval));
            ucD = !videoFrameRateControlChangeSupported ? ucD : (Byte)(ucD | ((1 << 4) & (Byte)VideoFrameControlBitMaps.SupportFrameRateChange));
            D3videoFormatUnitField[12] = ucD;
            
            return D3videoFormatUnitField;
        }

        #endregion
    }

    //WFD Audio Format attribute
    public class DCWFDAudioFormats : DCWFDInfoSubElement
    {
        /// <summary>
        /// Starts from Reset's empty state. The 15 passed to the base equals the bytes ToByteArray
        /// writes, indices 0 to 14.
        /// </summary>
        internal DCWFDAudioFormats()
            : base(15)
        {
            Reset();
        }

        /// <summary>
        /// Parses straight away. If the bounds check fails, the fields are reset rather than left
        /// unset.
        /// </summary>
        internal DCWFDAudioFormats(Byte[] source, int start, int len)
            : base(15)
        {
            InitObjectFromByteArray(source, start, len);
        }

        #region Variables
        // Byte 0~3
        public Boolean LPCMModesSupport2ChannelLPCMAudio = false;
        public Boolean LPCMModesSupportOtherAudioFormat = false;

        // Byte 4
        public int LPCMDecoderLatency = 0;

        // Byte 5~8
        public Boolean ACCModesSupport2Channel = false;
        public Boolean ACCModesSupport4Channel = false;
        public Boolean ACCModesSupport6Channel = false;
        public Boolean ACCModesSupport8Channel = false;
        // Byte 9
        public int ACCDecoderLatency = 0;

        // Byte 10~13
        public Boolean AC3ModesSupport2Channel = false;
        public Boolean AC3ModesSupport4Channel = false;
        public Boolean AC3ModesSupport6Channel = false;
        // Byte 14
        public int AC3DecoderLatency = 0;

        #endregion

        #region Private Enum
        /// <summary>
        /// Masks for the LPCM word. Unlike the other two audio words, these are used for reading as
        /// well as writing.
        /// </summary>
        private enum LPCMModesBitMaps
        {
            LPCMModesSupport2ChannelLPCMAudio = 0x1 << 0,
            LPCMModesSupportOtherAudioFormat = 0x1 << 1,
        }

        private enum ACCModesBitMaps
        {
            ACCModesSupport2Channel = 0x1 << 0,
            ACCModesSupport4Channel = 0x1 << 1,
            ACCModesSupport6Channel = 0x1 << 2,
            ACCModesSupport8Channel = 0x1 << 3,
        }

        private enum AC3ModesBitMaps
        {
            AC3ModesSupport2Channel = 0x1 << 0,
            AC3ModesSupport4Channel = 0x1 << 1,
            AC3ModesSupport6Channel = 0x1 << 2,
        }
        #endregion

        #region Protected Method

        [return: MarshalAs(UnmanagedType.U1)]
        protected override Boolean InitObjectFromByteArray(Byte[] displayIEs, int start, int len)
        {
            UInt32 uiD, uiA, uiAC3;

            // Same bounds check as the other sub-elements. After it, 15 bytes are read from start
            // in this order: LPCM word, LPCM latency, ACC word, ACC latency, AC3 word, AC3
            // latency.
            if (displayIEs == null || displayIEs.Length <= start || displayIEs.Length < (start + len))
            {
                Reset();
                return false;
            }

            int offset = start;

            // byte 0~3
            uiD = displayIEs[offset++];
            // Builds the word with the first byte most significant. Only bits 0 and 1 are kept,
            // tested through the enum masks.
            uiD = (UInt32)(displayIEs[offset++] | (uiD << 8));
            uiD = (UInt32)(displayIEs[offset++] | (uiD << 8));
            uiD = (UInt32)(displayIEs[offset++] | (uiD << 8));

            LPCMModesSupport2ChannelLPCMAudio = (uiD & (UInt32)LPCMModesBitMaps.LPCMModesSupport2ChannelLPCMAudio) != 0;
            LPCMModesSupportOtherAudioFormat = (uiD & (UInt32)LPCMModesBitMaps.LPCMModesSupportOtherAudioFormat) != 0;

            // Each decoder latency is a single raw byte, from 0 to 255.
            LPCMDecoderLatency = displayIEs[offset++];

            // byte 5~8
            uiA = displayIEs[offset++];
            // Same join for the ACC word, keeping bits 0 to 3. For example, bytes 00 00 00 05 set
            // the 2-channel and 6-channel flags.
            uiA = (UInt32)(displayIEs[offset++] | (uiA << 8));
            uiA = (UInt32)(displayIEs[offset++] | (uiA << 8));
            uiA = (UInt32)(displayIEs[offset++] | (uiA << 8));

            ACCModesSupport2Channel = (uiA >> 0 & 0x1) != 0;
            ACCModesSupport4Channel = (uiA >> 1 & 0x1) != 0;
            ACCModesSupport6Channel = (uiA >> 2 & 0x1) != 0;
            ACCModesSupport8Channel = (uiA >> 3 & 0x1) != 0;

            ACCDecoderLatency = displayIEs[offset++];

            // byte 10~13
            uiAC3 = displayIEs[offset++];
            // Same join for the AC3 word, keeping bits 0 to 2.
            uiAC3 = (UInt32)(displayIEs[offset++] | (uiAC3 << 8));
            uiAC3 = (UInt32)(displayIEs[offset++] | (uiAC3 << 8));
            uiAC3 = (UInt32)(displayIEs[offset++] | (uiAC3 << 8));

            AC3ModesSupport2Channel = (uiAC3 >> 0 & 0x1) != 0;
            AC3ModesSupport4Channel = (uiAC3 >> 1 & 0x1) != 0;
            AC3ModesSupport6Channel = (uiAC3 >> 2 & 0x1) != 0;

            AC3DecoderLatency = displayIEs[offset++];

            // Reached only after all 15 bytes have been read. No value is range-checked.
            return true;
        }

        /// <summary>
        /// Clears every mode flag and sets all three latencies to zero. The default constructor
        /// calls it, and so does a parse whose bounds check fails.
        /// </summary>
        protected override void Reset()
        {
            LPCMModesSupport2ChannelLPCMAudio = false;
            LPCMModesSupportOtherAudioFormat = false;

            LPCMDecoderLatency = 0;

            ACCModesSupport2Channel = false;
            ACCModesSupport4Channel = false;
            ACCModesSupport6Channel = false;
            ACCModesSupport8Channel = false;

            ACCDecoderLatency = 0;

            AC3ModesSupport2Channel = false;
            AC3ModesSupport4Channel = false;
            AC3ModesSupport6Channel = false;

            AC3DecoderLatency = 0;
        }
        #endregion

        #region Public Method

        /// <summary>
        /// A fixed identifier for this sub-element, separate from its 15-byte size.
        /// </summary>
        internal override Byte SubElementId()
        {
            return 2;
        }

        // Fill the subunit to Byte Array per Byte of WFD defined, this will be used by Information Descripter Fill
        internal override Byte[] ToByteArray()
        {
            Byte[] AudioFormatUnitField;
            UInt32 uiD, uiA, uiC;

            // Indices 0 to 14 are written below, so FieldSize() has to be at least 15. The three
            // latency ints are cast to Byte, so only their low 8 bits are written.
            AudioFormatUnitField = new Byte[FieldSize()];

            // Byte 0~3
            uiD = 0;
            // Only bits 0 and 1 can be set in the LPCM word, so its three upper bytes are always
            // zero.
            uiD = !LPCMModesSupport2ChannelLPCMAudio ? uiD : (uiD | ((UInt32)LPCMModesBitMaps.LPCMModesSupport2ChannelLPCMAudio));
            uiD = !LPCMModesSupportOtherAudioFormat ? uiD : (uiD | ((UInt32)LPCMModesBitMaps.LPCMModesSupportOtherAudioFormat));            
            // GetByteOf splits the word into bytes 0 to 3. All three audio words go through the
            // same helper, so they share one byte order.
            AudioFormatUnitField[0] = GetByteOf(uiD, 0);
            AudioFormatUnitField[1] = GetByteOf(uiD, 1);
            AudioFormatUnitField[2] = GetByteOf(uiD, 2);
            AudioFormatUnitField[3] = GetByteOf(uiD, 3);

            // Byte 4
            AudioFormatUnitField[4] = (Byte)(LPCMDecoderLatency);

            // Byte 5~8
            uiA = 0;
            // Sets bits 0 to 3 for 2, 4, 6 and 8 ACC channels. All four set gives 0x0F.
            uiA = !ACCModesSupport2Channel ? uiA : (uiA | (UInt32)ACCModesBitMaps.ACCModesSupport2Channel);
            uiA = !ACCModesSupport4Channel ? uiA : (uiA | (UInt32)ACCModesBitMaps.ACCModesSupport4Channel);
            uiA = !ACCModesSupport6Channel ? uiA : (uiA | (UInt32)ACCModesBitMaps.ACCModesSupport6Channel);
            uiA = !ACCModesSupport8Channel ? uiA : (uiA | (UInt32)ACCModesBitMaps.ACCModesSupport8Channel);            
            AudioFormatUnitField[5] = GetByteOf(uiA, 0);
            AudioFormatUnitField[6] = GetByteOf(uiA, 1);
            AudioFormatUnitField[7] = GetByteOf(uiA, 2);
            AudioFormatUnitField[8] = GetByteOf(uiA, 3);

            // Byte 9
            AudioFormatUnitField[9] = (Byte)(ACCDecoderLatency);
        
            // Byte 10~13
            uiC = 0;
            // Sets bits 0 to 2 for 2, 4 and 6 AC3 channels.
            uiC = !AC3ModesSupport2Channel ? uiC : (uiC | (UInt32)AC3ModesBitMaps.AC3ModesSupport2Channel);
            uiC = !AC3ModesSupport4Channel ? uiC : (uiC | (UInt32)AC3ModesBitMaps.AC3ModesSupport4Channel);
            uiC = !AC3ModesSupport6Channel ? uiC : (uiC | (UInt32)AC3ModesBitMaps.AC3ModesSupport6Channel);
            AudioFormatUnitField[10] = GetByteOf(uiC, 0);
            AudioFormatUnitField[11] = GetByteOf(uiC, 1);
            AudioFormatUnitField[12] = GetByteOf(uiC, 2);
            AudioFormatUnitField[13] = GetByteOf(uiC, 3);

            // Byte 14
            AudioFormatUnitField[14] = (Byte)(AC3DecoderLatency);

            return AudioFormatUnitField;
        }

        #endregion
    }

    //WFD Content Protection attribute
    public class DCWFDContentProtection : DCWFDInfoSubElement
    {
        /// <summary>
        /// Starts with both flags false. The 1 passed to the base matches the single byte
        /// ToByteArray writes.
        /// </summary>
        internal DCWFDContentProtection()
            : base(1)
        {
            Reset();
        }

        internal DCWFDContentProtection(Byte[] source, int start, int len)
            : base(1)
        {
            InitObjectFromByteArray(source, start, len);
        }

        #region Variables
        public Boolean contentProtectionHDCP20Supported = false;
        public Boolean contentProtectionHDCP21Supported = false;
        #endregion

        #region Private Enum
        /// <summary>
        /// Bits 0 and 1 of the one protection byte.
        /// </summary>
        private enum ContentProtectionBitMaps
        {
            ContentProtectionHDCP20Supported = 1 << 0,
            ContentProtectionHDCP21Supported = 1 << 1,
        }
        #endregion

        #region Protected Method
        [return: MarshalAs(UnmanagedType.U1)]
        protected override Boolean InitObjectFromByteArray(Byte[] displayIEs, int start, int len)
        {
            Byte ucProtection;

            // Same bounds check as the other sub-elements. Only the byte at start is read.
            if(displayIEs == null || displayIEs.Length <= start || displayIEs.Length < (start+len))
            {
                Reset();
                return false;
            }

            // Only bits 0 and 1 are kept: 0x03 sets both flags, and 0x04 sets neither.
            ucProtection = displayIEs[start];
            contentProtectionHDCP20Supported = (ucProtection >> 0 & 0x1) != 0;
            contentProtectionHDCP21Supported = (ucProtection >> 1 & 0x1) != 0;

            return true;
        }

        /// <summary>
        /// Clears both flags. The default constructor calls it, and so does a parse whose bounds
        /// check fails.
        /// </summary>
        protected override void Reset()
        {
            contentProtectionHDCP20Supported = false;
            contentProtectionHDCP21Supported = false;
        }
        #endregion

        #region Public Method

        /// <summary>
        /// A fixed identifier for this sub-element, separate from its 1-byte size.
        /// </summary>
        internal override Byte SubElementId()
        {
            return 5;
        }

        // Generate the WFD define Bytes array by the Class object value
        internal override Byte[] ToByteArray()
        {
            Byte ucC;
            Byte[] protectionField;

            protectionField = new Byte[FieldSize()];

            ucC = 0x0;
            // ORs in bit 0 and bit 1 from the flags, so both true gives 0x03. Index 0 is the only
            // byte written.
            ucC = contentProtectionHDCP20Supported ? (Byte)(ucC | (Byte)ContentProtectionBitMaps.ContentProtectionHDCP20Supported) : ucC;
            ucC = contentProtectionHDCP21Supported ? (Byte)(ucC | (Byte)ContentProtectionBitMaps.ContentProtectionHDCP21Supported) : ucC;
            protectionField[0] = ucC;

            return protectionField;
        }
        #endregion
    }

    public class DCWFDExtendedCapability : DCWFDInfoSubElement
    {
        /// <summary>
        /// Starts with all six flags false. The 2 passed to the base matches the two bytes
        /// ToByteArray writes.
        /// </summary>
        internal DCWFDExtendedCapability()
            : base(2)
        {
            Reset();
        }

        internal DCWFDExtendedCapability(Byte[] source, int start, int len)
            : base(2)
        {
            InitObjectFromByteArray(source, start, len);
        }

        #region Variables
        public Boolean extendedCapabilityUIBCSupported = false;
        public Boolean extendedCapabilityI2CReadWriteSupported = false;
        public Boolean extendedCapabilityPreferredDisplayModeSupported = false;
        public Boolean extendedCapabilityStandbyResumeControlSupported = false;
        public Boolean extendedCapabilityTDLSPersistentSupported = false;
        public Boolean extendedCapabilityTDLSPersistentBSSIDSupported = false;
        #endregion

        /// <summary>
        /// Bits 0 to 5 of the 16-bit capability field. The largest mask is 0x20.
        /// </summary>
        private enum ExtendedCapabilityBitMaps
        {
            ExtendedCapabilityUIBCSupported = 1 << 0,
            ExtendedCapabilityI2CReadWriteSupported = 1 << 1,
            ExtendedCapabilityPreferredDisplayModeSupported = 1 << 2,
            ExtendedCapabilityStandbyResumeControlSupported = 1 << 3,
            ExtendedCapabilityTDLSPersistentSupported = 1 << 4,
            ExtendedCapabilityTDLSPersistentBSSIDSupported = 1 << 5,
        }

        [return: MarshalAs(UnmanagedType.U1)]
        protected override Boolean InitObjectFromByteArray(Byte[] displayIEs, int start, int len)
        {
            UInt16 usExtendedCapability;

            // Same bounds check as the other sub-elements. Two bytes are read from start.
            if (displayIEs == null || displayIEs.Length <= start || displayIEs.Length < (start + len))
            {
                Reset();
                return false;
            }

            // The first byte is the high byte. Bytes 0x00 0x21 give 0x0021, which sets UIBC (bit
            // 0) and TDLS persistent BSSID (bit 5).
            usExtendedCapability = (UInt16)((displayIEs[start + 0] << 8) | displayIEs[start + 1]);

            // Bits 6 to 15 have no field and are dropped.
            extendedCapabilityUIBCSupported = (usExtendedCapability >> 0 & 0x1) != 0;
            extendedCapabilityI2CReadWriteSupported = (usExtendedCapability >> 1 & 0x1) != 0;
            extendedCapabilityPreferredDisplayModeSupported = (usExtendedCapability >> 2 & 0x1) != 0;
            extendedCapabilityStandbyResumeControlSupported = (usExtendedCapability >> 3 & 0x1) != 0;
            extendedCapabilityTDLSPersistentSupported = (usExtendedCapability >> 4 & 0x1) != 0;
            extendedCapabilityTDLSPersistentBSSIDSupported = (usExtendedCapability >> 5 & 0x1) != 0;

            return true;
        }

        /// <summary>
        /// Clears all six flags. The default constructor calls it, and so does a parse whose bounds
        /// check fails.
        /// </summary>
        protected override void Reset()
        {
            extendedCapabilityUIBCSupported = false;
            extendedCapabilityI2CReadWriteSupported = false;
            extendedCapabilityPreferredDisplayModeSupported = false;
            extendedCapabilityStandbyResumeControlSupported = false;
            extendedCapabilityTDLSPersistentSupported = false;
            extendedCapabilityTDLSPersistentBSSIDSupported = false;
        }

        /// <summary>
        /// A fixed identifier for this sub-element, separate from its 2-byte size.
        /// </summary>
        internal override Byte SubElementId()
        {
            return 7;
        }

        // Generate the WFD define Bytes array by the Class object value
        internal override Byte[] ToByteArray()
        {
            UInt16 usC;
            Byte[] extendedCapField;

            extendedCapField = new Byte[FieldSize()];

            usC = 0x0;
            // Every mask fits in one byte (0x01 to 0x20), so casting it to Byte changes nothing
            // and all six bits land in the low byte.
            usC = extendedCapabilityUIBCSupported ? (UInt16)(usC | (UInt16)ExtendedCapabilityBitMaps.ExtendedCapabilityUIBCSupported) : usC;
            usC = extendedCapabilityI2CReadWriteSupported ? (UInt16)(usC | (Byte)ExtendedCapabilityBitMaps.ExtendedCapabilityI2CReadWriteSupported) : usC;
            usC = extendedCapabilityPreferredDisplayModeSupported ? (UInt16)(usC | (Byte)ExtendedCapabilityBitMaps.ExtendedCapabilityPreferredDisplayModeSupported) : usC;
            usC = extendedCapabilityStandbyResumeControlSupported ? (UInt16)(usC | (Byte)ExtendedCapabilityBitMaps.ExtendedCapabilityStandbyResumeControlSupported) : usC;
            usC = extendedCapabilityTDLSPersistentSupported ? (UInt16)(usC | (Byte)ExtendedCapabilityBitMaps.ExtendedCapabilityTDLSPersistentSupported) : usC;
            usC = extendedCapabilityTDLSPersistentBSSIDSupported ? (UInt16)(usC | (Byte)ExtendedCapabilityBitMaps.ExtendedCapabilityTDLSPersistentBSSIDSupported) : usC;

            // The high byte goes first, matching the parse. No flag sits above bit 5, so byte 0
            // always comes out as 0.
            extendedCapField[0] = (Byte)((usC >> 8) & 0xff);
            extendedCapField[1] = (Byte)((usC >> 0) & 0xff);

            return extendedCapField;
        }
    }


    //WFD Local IP Address attribute
    public class DCWFDLocalIPAddress : DCWFDInfoSubElement
    {
        /// <summary>
        /// Starts from Reset's values. The 5 passed to the base matches one version byte plus four
        /// address bytes.
        /// </summary>
        internal DCWFDLocalIPAddress()
            : base(5)
        {
            Reset();
        }

        internal DCWFDLocalIPAddress(Byte[] source, int start, int len)
            : base(5)
        {
            InitObjectFromByteArray(source, start, len);
        }

        #region Variables
        /// <summary>
        /// Byte 0 of the field. Reset sets it to 1, and a parse copies whatever byte is there.
        /// </summary>
        public Int32 Version;
        /// <summary>
        /// Bytes 1 to 4 of the field. A parse produces an IPv4 address, and Reset sets
        /// IPAddress.None.
        /// </summary>
        public IPAddress ipAddress;
        #endregion

        #region Protected Method

        [return: MarshalAs(UnmanagedType.U1)]
        protected override Boolean InitObjectFromByteArray(Byte[] displayIEs, int start, int len)
        {
            Byte[] bIp = new byte[4];
            IPAddress ip;

            // Same bounds check as the other sub-elements. Five bytes are read from start.
            if (displayIEs == null || displayIEs.Length <= start || displayIEs.Length < (start + len))
            {
                Reset();
                return false;
            }

            // start is a by-value parameter, so advancing it here leaves the caller's index
            // unchanged.
            Version = displayIEs[start++];
            // the order of value is MSB first
            bIp[0] = displayIEs[start++];
            bIp[1] = displayIEs[start++];
            bIp[2] = displayIEs[start++];
            bIp[3] = displayIEs[start++];

            // A 4-byte array gives an IPv4 address with the octets in the order read, so bytes a,
            // b, c, d become a.b.c.d.
            try
            {
                ip = new IPAddress(bIp);
                ipAddress = ip;
            }
            catch (Exception e)
            {
                // A failure is only written to debug output. ipAddress keeps whatever it held
                // before, and the method still returns true.
                Debug.WriteLine("Error when parsing LocalIPAddress:" + e.Message);
            }

            return true;
        }

        protected override void Reset()
        {
            Version = 0x01;
            ipAddress = IPAddress.None;
        }
        #endregion

        #region Public Method

        /// <summary>
        /// A fixed identifier for this sub-element, separate from its 5-byte size.
        /// </summary>
        internal override Byte SubElementId()
        {
            return 8;
        }

        // Fill the subunit to Byte Array per Byte of WFD defined, this will be used by Information Descripter Fill
        internal override Byte[] ToByteArray()
        {
            Byte[] localIPAddr;
            Byte[] byteIP;

            // The five bytes are the version at index 0 and the address at indices 1 to 4. Version
            // is cast to Byte, so only its low 8 bits are kept.
            localIPAddr = new Byte[FieldSize()];
            localIPAddr[0] = (Byte)Version;
            // the order of value is MSB first
            byteIP = ipAddress.GetAddressBytes();

            // Only a 4-byte IPv4 address is copied. An IPv6 address has 16 bytes, falls to the
            // else branch and goes out as four zero bytes.
            if (byteIP.Length == 4)
            {
                localIPAddr[1] = byteIP[0];
                localIPAddr[2] = byteIP[1];
                localIPAddr[3] = byteIP[2];
                localIPAddr[4] = byteIP[3];
            }
            else
            {
                // set as invalid value
                localIPAddr[1] = (Byte)0x00;
                localIPAddr[2] = (Byte)0x00;
                localIPAddr[3] = (Byte)0x00;
                localIPAddr[4] = (Byte)0x00;
            }

            return localIPAddr;
        }

        #endregion
    }


    //WFD Device Information attribute
    public class DCWFDDeviceInfoDescriptor : DCWFDInfoSubElement
    {
        /// <summary>
        /// The 23-byte layout: 0 to 5 device address, 6 to 11 associated BSSID, 12 to 13 device
        /// information word, 14 to 15 throughput, 16 coupled sink status, 17 to 22 coupled sink
        /// address.
        /// </summary>
        internal DCWFDDeviceInfoDescriptor()
            : base(23)
        {
            Reset();
        }

        internal DCWFDDeviceInfoDescriptor(Byte[] source, int start, int len)
            : base(23)
        {
            InitObjectFromByteArray(source, start, len);
        }

        #region Variable
        /// <summary>
        /// After Reset, each PhysicalAddress field is PhysicalAddress.None, an empty address that
        /// ToByteArray writes as six zero bytes.
        /// </summary>
        public PhysicalAddress deviceAddress;
        public PhysicalAddress associatedBSSID;
        /// <summary>
        /// These two are null after Reset and are created only by a parse that passes its bounds
        /// check. ToByteArray writes zeros in their place while they are null.
        /// </summary>
        public DCWFDDeviceInfo deviceInfo = null;
        public DCWFDCoupledSinkInfo coupledSinkInfo = null;
        public PhysicalAddress coupledSinkAddress;
        #endregion

        #region Protected Method

        [return: MarshalAs(UnmanagedType.U1)]
        protected override Boolean InitObjectFromByteArray(Byte[] displayIEs, int start, int len)
        {
            Byte[] tmp;
            int i;

            // Same bounds check as the other sub-elements. Exactly 23 bytes are read from start.
            if (displayIEs == null || displayIEs.Length <= start || displayIEs.Length < (start + len))
            {
                Reset();
                return false;
            }

            // PhysicalAddress keeps the array it is given, so each address gets a 6-byte buffer of
            // its own; the sub-objects copy what they read.
            tmp = new Byte[6];
            for (i = 0; i < 6; i++) tmp[i] = displayIEs[start++];
            deviceAddress = new PhysicalAddress(tmp);
            tmp = new Byte[6];
            for (i = 0; i < 6; i++) tmp[i] = displayIEs[start++];
            associatedBSSID = new PhysicalAddress(tmp);
            tmp = new Byte[6];
            // Bytes 12 and 13 of the block go to positions 0 and 1 and bytes 14 and 15 to
            // positions 4 and 5, with positions 2 and 3 set to zero. DCWFDDeviceInfo is then given
            // all six.
            tmp[0] = displayIEs[start++];
            tmp[1] = displayIEs[start++];
            tmp[2] = 0x00;
            tmp[3] = 0x00;
            tmp[4] = displayIEs[start++];
            tmp[5] = displayIEs[start++];
            deviceInfo = new DCWFDDeviceInfo(tmp, 0x00, 0x06);

            // The same buffer is reused. Only position 0 is overwritten, with byte 16, and the
            // coupled-sink object is asked to read one byte at offset 0.
            tmp[0] = displayIEs[start++];
            coupledSinkInfo = new DCWFDCoupledSinkInfo(tmp, 0x00, 0x01);

            tmp = new Byte[6];
            for (i = 0; i < 6; i++) tmp[i] = displayIEs[start++];
            coupledSinkAddress = new PhysicalAddress(tmp);

            // Returns true once all 23 bytes have been consumed.
            return true;
        }

        /// <summary>
        /// Sets every address to PhysicalAddress.None and drops both sub-objects. The default
        /// constructor calls it, and so does a parse whose bounds check fails.
        /// </summary>
        protected override void Reset()
        {
            deviceAddress = PhysicalAddress.None;
            associatedBSSID = PhysicalAddress.None;
            deviceInfo = null;
            coupledSinkInfo = null;
            coupledSinkAddress = PhysicalAddress.None;
        }
        #endregion

        #region Public Method

        /// <summary>
        /// A fixed identifier for this sub-element, separate from its 23-byte size.
        /// </summary>
        internal override Byte SubElementId()
        {
            return 255;
        }

        // Fill the subunit to Byte Array per Byte of WFD defined, this will be used by Information Descripter Fill
        internal override Byte[] ToByteArray()
        {
            Byte[] data;
            Byte[] tmp;
            UInt16 usField;

            // Indices 0 to 22 are written below, so FieldSize() has to be at least 23.
            data = new Byte[FieldSize()];

            // The null-conditional call gives null for a null address, and PhysicalAddress.None
            // gives an empty array. Both fail the length test and write six zeros. For a longer
            // address only its first six bytes are copied.
            tmp = deviceAddress?.GetAddressBytes();
            if (tmp != null && tmp.Length >= 6)
            {
                data[0] = tmp[0];
                data[1] = tmp[1];
                data[2] = tmp[2];
                data[3] = tmp[3];
                data[4] = tmp[4];
                data[5] = tmp[5];
            }
            else
            {
                data[0] = 0x00;
                data[1] = 0x00;
                data[2] = 0x00;
                data[3] = 0x00;
                data[4] = 0x00;
                data[5] = 0x00;
            }

            tmp = associatedBSSID?.GetAddressBytes();
            if (tmp != null && tmp.Length >= 6)
            {
                data[6] = tmp[0];
                data[7] = tmp[1];
                data[8] = tmp[2];
                data[9] = tmp[3];
                data[10] = tmp[4];
                data[11] = tmp[5];
            }
            else
            {
                data[6] = 0x00;
                data[7] = 0x00;
                data[8] = 0x00;
                data[9] = 0x00;
                data[10] = 0x00;
                data[11] = 0x00;
            }

            if (deviceInfo != null)
            {
                // GetWFDInformation supplies the 16-bit information word, which is written high
                // byte first.
                usField = deviceInfo.GetWFDInformation();
                data[12] = (Byte)((usField >> 8) & 0xff);
                data[13] = (Byte)((usField >> 0) & 0xff);

                // The cast keeps only the low 16 bits of maxAverageThroughput.
                usField = (UInt16)deviceInfo.maxAverageThroughput;
                // the order of value of total_max_tp is MSB first
                data[14] = (Byte)((usField >> 8) & 0xff);
                data[15] = (Byte)((usField >> 0) & 0xff);
            }
            else
            {
                data[12] = 0;
                data[13] = 0;
                data[14] = 0;
                data[15] = 0;
            }

            if (coupledSinkInfo != null)
            {
                // One status byte comes from the coupled-sink object. If it is null, a zero is
                // written instead.
                data[16] = coupledSinkInfo.GetCoupledSinkStatus();
            }
            else
            {
                data[16] = 0;
            }

            // The coupled sink address follows the same null, empty and length rules as the two
            // addresses at the start of the block.
            tmp = coupledSinkAddress?.GetAddressBytes();
            if (tmp != null && tmp.Length >= 6)
            {
                data[17] = tmp[0];
                data[18] = tmp[1];
                data[19] = tmp[2];
                data[20] = tmp[3];
                data[21] = tmp[4];
                data[22] = tmp[5];
            }
            else
            {
                // Only bytes 17 to 20 are set here. Bytes 21 and 22 are already zero because a new
                // Byte array starts zeroed.
                data[17] = 0x00;
                data[18] = 0x00;
                data[19] = 0x00;
                data[20] = 0x00;
            }

            return data;
        }

        #endregion
    }
}
