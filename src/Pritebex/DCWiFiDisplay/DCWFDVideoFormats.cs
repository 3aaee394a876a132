/*
 * Converts between a 21-byte video-format capability block and a flat set of public fields: CEA,
 * VESA and handheld resolution/refresh-rate flags, a native-format table selector, profile and
 * level flags, latency, slice-size and slice-encoding values, and frame-rate-control bits.
 * InitObjectFromByteArray reads the block at a caller-given offset and overwrites every field,
 * while ToByteArray packs the same fields into a new array in the same byte order and bit
 * positions. The layout is offsets 0-3 CEA, 4-7 VESA, 8-11 handheld, 12 native selector, 13
 * profile, 14 level, 15 latency, 16-17 minimum slice size, 18-19 slice encoding and 20 frame-rate
 * control. Reset returns all fields to their defaults; it runs in the parameterless constructor
 * and whenever parsing rejects its input. Multi-byte values are read with the first byte as the
 * most significant.
 */
using System;
using System.Linq;

namespace Pritebex.DCWiFiDisplay
{
    /// <summary>
    /// All state is in public fields with no setters, so a caller can change any field directly and
    /// the change appears in the next ToByteArray call.
    /// </summary>
    public class DCWFDVideoFormats : DCWFDInfoSubElement
    {
        /// <summary>
        /// The 21 passed to the base matches the bytes ToByteArray fills, offsets 0 through 20.
        /// Reset also sets nativeResolutionRefreshRateIndex to IndexToCEA explicitly, which its
        /// declaration does not do.
        /// </summary>
        internal DCWFDVideoFormats()
            : base(21)
        {
            Reset();
        }

        /// <summary>
        /// The result of InitObjectFromByteArray is discarded, so when the input is rejected the
        /// new object just holds the Reset defaults.
        /// </summary>
        internal DCWFDVideoFormats(byte[] source, int start, int len)
            : base(21)
        {
            InitObjectFromByteArray(source, start, len);
        }

        #region CEA Supported Resolutions and Refresh Rates
        /// <summary>
        /// Each CEA flag is one bit of the 32-bit word at offsets 0-3, in declaration order:
        /// 640x480P60 is bit 0 and 1920x1080P24 is bit 16. Bits 17-31 are dropped on parse and
        /// written as zero.
        /// </summary>
        public bool CEAResolutionRefreshRate640x480P60 = false;
        public bool CEAResolutionRefreshRate720x480P60 = false;
        public bool CEAResolutionRefreshRate720x480I60 = false;
        public bool CEAResolutionRefreshRate720x576P50 = false;
        public bool CEAResolutionRefreshRate720x576I50 = false;
        public bool CEAResolutionRefreshRate1280x720P30 = false;
        public bool CEAResolutionRefreshRate1280x720P60 = false;
        public bool CEAResolutionRefreshRate1920x1080P30 = false;
        public bool CEAResolutionRefreshRate1920x1080P60 = false;
        public bool CEAResolutionRefreshRate1920x1080I60 = false;
        public bool CEAResolutionRefreshRate1280x720P25 = false;
        public bool CEAResolutionRefreshRate1280x720P50 = false;
        public bool CEAResolutionRefreshRate1920x1080P25 = false;
        public bool CEAResolutionRefreshRate1920x1080P50 = false;
        public bool CEAResolutionRefreshRate1920x1080I50 = false;
        public bool CEAResolutionRefreshRate1280x720P24 = false;
        public bool CEAResolutionRefreshRate1920x1080P24 = false;
        #endregion

        #region VESA Supported Resolutions and Refresh Rates

        /// <summary>
        /// VESA flags occupy bits 0-29 of the word at offsets 4-7 in declaration order, from
        /// 800x600P30 at bit 0 to 1920x1200P60 at bit 29; bits 30 and 31 are dropped on parse and
        /// written as zero.
        /// </summary>
        public bool VESAResolutionRefreshRate800x600P30 = false;
        public bool VESAResolutionRefreshRate800x600P60 = false;
        public bool VESAResolutionRefreshRate1024x768P30 = false;
        public bool VESAResolutionRefreshRate1024x768P60 = false;
        public bool VESAResolutionRefreshRate1152x864P30 = false;
        public bool VESAResolutionRefreshRate1152x864P60 = false;
        public bool VESAResolutionRefreshRate1280x768P30 = false;
        public bool VESAResolutionRefreshRate1280x768P60 = false;
        public bool VESAResolutionRefreshRate1280x800P30 = false;
        public bool VESAResolutionRefreshRate1280x800P60 = false;
        public bool VESAResolutionRefreshRate1360x768P30 = false;
        public bool VESAResolutionRefreshRate1360x768P60 = false;
        public bool VESAResolutionRefreshRate1366x768P30 = false;
        public bool VESAResolutionRefreshRate1366x768P60 = false;
        public bool VESAResolutionRefreshRate1280x1024P30 = false;
        public bool VESAResolutionRefreshRate1280x1024P60 = false;
        public bool VESAResolutionRefreshRate1400x1050P30 = false;
        public bool VESAResolutionRefreshRate1400x1050P60 = false;
        public bool VESAResolutionRefreshRate1440x900P30 = false;
        public bool VESAResolutionRefreshRate1440x900P60 = false;
        public bool VESAResolutionRefreshRate1600x900P30 = false;
        public bool VESAResolutionRefreshRate1600x900P60 = false;
        public bool VESAResolutionRefreshRate1600x1200P30 = false;
        public bool VESAResolutionRefreshRate1600x1200P60 = false;
        public bool VESAResolutionRefreshRate1680x1024P30 = false;
        public bool VESAResolutionRefreshRate1680x1024P60 = false;
        public bool VESAResolutionRefreshRate1680x1050P30 = false;
        public bool VESAResolutionRefreshRate1680x1050P60 = false;
        public bool VESAResolutionRefreshRate1920x1200P30 = false;
        public bool VESAResolutionRefreshRate1920x1200P60 = false;

        #endregion

        #region Handheld Supported Resolutions and Refresh Rates
        /// <summary>
        /// Handheld flags occupy bits 0-11 of the word at offsets 8-11 in declaration order; bits
        /// 12-31 are dropped on parse and written as zero.
        /// </summary>
        public bool HHResolutionRefreshRate800x480P30 = false;
        public bool HHResolutionRefreshRate800x480P60 = false;
        public bool HHResolutionRefreshRate854x480P30 = false;
        public bool HHResolutionRefreshRate854x480P60 = false;
        public bool HHResolutionRefreshRate864x480P30 = false;
        public bool HHResolutionRefreshRate864x480P60 = false;
        public bool HHResolutionRefreshRate640x360P30 = false;
        public bool HHResolutionRefreshRate640x360P60 = false;
        public bool HHResolutionRefreshRate960x540P30 = false;
        public bool HHResolutionRefreshRate960x540P60 = false;
        public bool HHResolutionRefreshRate848x480P30 = false;
        public bool HHResolutionRefreshRate848x480P60 = false;
        #endregion

        /// <summary>
        /// Records only which table family the native format belongs to, taken from the low two
        /// bits of offset 12; the remaining bits of that byte are neither stored nor written back.
        /// </summary>
        public NativeResolutionRefreshRateIndexes nativeResolutionRefreshRateIndex;

        #region native resolution refresh rate use
        //Profile use bitmap
        private enum ProfileBitMaps
        {
            /// <summary>
            /// These masks equal the bits that the parser and serializer use for profileCBP and
            /// profileCHP at offset 13.
            /// </summary>
            ProfileCBP = 0x01,
            ProfileCHP = 0x02,
        }
        /// <summary>
        /// Bits 0 and 1 of offset 13; bits 2-7 of that byte are dropped on parse and written as
        /// zero.
        /// </summary>
        public bool profileCBP = false;
        public bool profileCHP = false;
        
        //Level use bitmap
        private enum LevelBitMaps
        {
            /// <summary>
            /// Masks for bits 0-4 of offset 14, matching the shifts applied to the LevelsH264 flags
            /// below.
            /// </summary>
            Level3_1 = 0x01,
            level3_2 = 0x02,
            Level4 = 0x04,
            Level4_1 = 0x08,
            Level4_2 = 0x10,
        }

        /// <summary>
        /// Bits 0-4 of offset 14 in declaration order; bits 5-7 are dropped on parse and written as
        /// zero.
        /// </summary>
        public bool LevelsH264L3_1 = false;
        public bool LevelsH264L3_2 = false;
        public bool LevelsH264L4 = false;
        public bool LevelsH264L4_1 = false;
        public bool LevelsH264L4_2 = false;

        /// <summary>
        /// One whole byte at offset 15, so parsing yields 0-255; larger values lose their upper
        /// bits when serialized.
        /// </summary>
        public int latencyField = 0;
        /// <summary>
        /// Two bytes at offsets 16-17, first byte high, so parsing yields 0-65535.
        /// </summary>
        public int minSliceSizeField = 0;
        //SliceEncodingParameters bit map
        private enum SliceEncodingBitMaps
        {
            /// <summary>
            /// 1023 is 0x3FF, the ten low bits 0-9 that hold the slice count minus one.
            /// </summary>
            MaxSlicesPerPicture = 1023,
            /// <summary>
            /// 1024*7 is 0x1C00, bits 10-12, which hold the max/min slice-size ratio.
            /// </summary>
            RatioMaxMin = 1024*7,
        }
        /// <summary>
        /// Ten-bit value, 0-1023 after parsing; the serializer masks larger values with 0x3FF.
        /// </summary>
        public int sliceEncodingParAllowedNumberSlicesPerPictureMinus1 = 0;
        /// <summary>
        /// Three-bit value, 0-7 after parsing; the serializer keeps only the low three bits after
        /// shifting.
        /// </summary>
        public int sliceEncodingParRatioOfMaxMinSliceSize = 0;

        
        /// <summary>
        /// Masks for offset 20: bit 0, bits 1-3 and bit 4, the same positions the parser reads and
        /// the serializer writes.
        /// </summary>
        private enum VideoFrameControlBitMaps
        {
            VideoFrameSupporte = 0x01,
            AllowedTimeInterval = 0x0E,
            SupportFrameRateChange = 0x10,
        }
        public bool videoFrameRateControlSupported = false;
        /// <summary>
        /// Three-bit value from bits 1-3 of offset 20, so 0-7 after parsing.
        /// </summary>
        public int videoFrameRateControlAllowedTimeInterval = 0;
        public bool videoFrameRateControlChangeSupported = false;
        #endregion

        /// <summary>
        /// Validates the array and offset, then reads 21 consecutive bytes, start through start +
        /// 20, overwriting every field; on rejection it calls Reset and returns false, so no field
        /// keeps a value from an earlier parse.
        /// </summary>
        protected override bool InitObjectFromByteArray(byte[] displayIEs, int start, int len)
        {
            uint ceaTemp;
            uint vesaTemp;
            uint HHTemp;

            byte baseAttribute;
            byte videoFormatMap,level;
            UInt16 sliceEncoding;
            UInt16 minSliceSize;
            byte frameRateControl;
            int i;
            int arrayLength;
            // A null array is rejected after resetting all fields.
            if (displayIEs == null)
            {
                this.Reset();
                return false;
            }
            arrayLength = displayIEs.Length;
            // An offset at or past the end is rejected; for example a 10-byte array with start 10.
            if (arrayLength <= start)
            {
                this.Reset();
                return false;
            }
            // The declared span must fit; for example length 30, start 5 and len 26 gives 31,
            // which is rejected.
            if (arrayLength < start + len)
            {
                this.Reset();
                return false;
            }
            // The cursor i runs through the whole parse, each group starting where the previous
            // one stopped, so the order of the groups below must follow the byte layout.
            i = start;
            // Each new byte is appended below the previous ones, so the first byte is the most
            // significant: bytes 00 00 01 02 give 0x00000102, which sets bits 1 and 8, so
            // 720x480P60 and 1920x1080P60 become true.
            ceaTemp = (uint)displayIEs[i++];
            ceaTemp = (uint)displayIEs[i++] | (ceaTemp << 8);
            ceaTemp = (uint)displayIEs[i++] | (ceaTemp << 8);
            ceaTemp = (uint)displayIEs[i++] | (ceaTemp << 8);
            // Bit n of the word maps to the nth CEA field; bits 17-31 have no field and are
            // dropped.
            this.CEAResolutionRefreshRate640x480P60 = (ceaTemp & 1) != 0;
            this.CEAResolutionRefreshRate720x480P60 = ((ceaTemp >> 1) & 1) != 0;
            this.CEAResolutionRefreshRate720x480I60 = ((ceaTemp >> 2) & 1) != 0;
            this.CEAResolutionRefreshRate720x576P50 = ((ceaTemp >> 3) & 1) != 0;
            this.CEAResolutionRefreshRate720x576I50 = ((ceaTemp >> 4) & 1) != 0;
            this.CEAResolutionRefreshRate1280x720P30 = ((ceaTemp >> 5) & 1) != 0;
            this.CEAResolutionRefreshRate1280x720P60 = ((ceaTemp >> 6) & 1) != 0;
            this.CEAResolutionRefreshRate1920x1080P30 = ((ceaTemp >> 7) & 1) != 0;
            this.CEAResolutionRefreshRate1920x1080P60 = ((ceaTemp >> 8) & 1) != 0;
            this.CEAResolutionRefreshRate1920x1080I60 = ((ceaTemp >> 9) & 1) != 0;
            this.CEAResolutionRefreshRate1280x720P25 = ((ceaTemp >> 10) & 1) != 0;
            this.CEAResolutionRefreshRate1280x720P50 = ((ceaTemp >> 11) & 1) != 0;
            this.CEAResolutionRefreshRate1920x1080P25 = ((ceaTemp >> 12) & 1) != 0;
            this.CEAResolutionRefreshRate1920x1080P50 = ((ceaTemp >> 13) & 1) != 0;
            this.CEAResolutionRefreshRate1920x1080I50 = ((ceaTemp >> 14) & 1) != 0;
            this.CEAResolutionRefreshRate1280x720P24 = ((ceaTemp >> 15) & 1) != 0;
            this.CEAResolutionRefreshRate1920x1080P24 = ((ceaTemp >> 16) & 1) != 0;

            // Same big-endian assembly for offsets start+4 to start+7.
            vesaTemp = (uint)displayIEs[i++];
            vesaTemp = (uint)displayIEs[i++] | (vesaTemp << 8);
            vesaTemp = (uint)displayIEs[i++] | (vesaTemp << 8);
            vesaTemp = (uint)displayIEs[i++] | (vesaTemp << 8);
            this.VESAResolutionRefreshRate800x600P30 = (vesaTemp & 1) != 0;
            this.VESAResolutionRefreshRate800x600P60 = ((vesaTemp >> 1) & 1) != 0;
            this.VESAResolutionRefreshRate1024x768P30 = ((vesaTemp >> 2) & 1) != 0;
            this.VESAResolutionRefreshRate1024x768P60 = ((vesaTemp >> 3) & 1) != 0;
            this.VESAResolutionRefreshRate1152x864P30 = ((vesaTemp >> 4) & 1) != 0;
            this.VESAResolutionRefreshRate1152x864P60 = ((vesaTemp >> 5) & 1) != 0;
            this.VESAResolutionRefreshRate1280x768P30 = ((vesaTemp >> 6) & 1) != 0;
            this.VESAResolutionRefreshRate1280x768P60 = ((vesaTemp >> 7) & 1) != 0;
            this.VESAResolutionRefreshRate1280x800P30 = ((vesaTemp >> 8) & 1) != 0;
            this.VESAResolutionRefreshRate1280x800P60 = ((vesaTemp >> 9) & 1) != 0;
            this.VESAResolutionRefreshRate1360x768P30 = ((vesaTemp >> 10) & 1) != 0;
            this.VESAResolutionRefreshRate1360x768P60 = ((vesaTemp >> 11) & 1) != 0;
            this.VESAResolutionRefreshRate1366x768P30 = ((vesaTemp >> 12) & 1) != 0;
            this.VESAResolutionRefreshRate1366x768P60 = ((vesaTemp >> 13) & 1) != 0;
            this.VESAResolutionRefreshRate1280x1024P30 = ((vesaTemp >> 14) & 1) != 0;
            this.VESAResolutionRefreshRate1280x1024P60 = ((vesaTemp >> 15) & 1) != 0;
            this.VESAResolutionRefreshRate1400x1050P30 = ((vesaTemp >> 16) & 1) != 0;
            this.VESAResolutionRefreshRate1400x1050P60 = ((vesaTemp >> 17) & 1) != 0;
            this.VESAResolutionRefreshRate1440x900P30 = ((vesaTemp >> 18) & 1) != 0;
            this.VESAResolutionRefreshRate1440x900P60 = ((vesaTemp >> 19) & 1) != 0;
            this.VESAResolutionRefreshRate1600x900P30 = ((vesaTemp >> 20) & 1) != 0;
            this.VESAResolutionRefreshRate1600x900P60 = ((vesaTemp >> 21) & 1) != 0;
            this.VESAResolutionRefreshRate1600x1200P30 = ((vesaTemp >> 22) & 1) != 0;
            this.VESAResolutionRefreshRate1600x1200P60 = ((vesaTemp >> 23) & 1) != 0;
            this.VESAResolutionRefreshRate1680x1024P30 = ((vesaTemp >> 24) & 1) != 0;
            this.VESAResolutionRefreshRate1680x1024P60 = ((vesaTemp >> 25) & 1) != 0;
            this.VESAResolutionRefreshRate1680x1050P30 = ((vesaTemp >> 26) & 1) != 0;
            this.VESAResolutionRefreshRate1680x1050P60 = ((vesaTemp >> 27) & 1) != 0;
            this.VESAResolutionRefreshRate1920x1200P30 = ((vesaTemp >> 28) & 1) != 0;
            this.VESAResolutionRefreshRate1920x1200P60 = ((vesaTemp >> 29) & 1) != 0;

            // Same big-endian assembly for offsets start+8 to start+11.
            HHTemp = (uint)displayIEs[i++];
            HHTemp = (uint)displayIEs[i++] | (HHTemp << 8);
            HHTemp = (uint)displayIEs[i++] | (HHTemp << 8);
            HHTemp = (uint)displayIEs[i++] | (HHTemp << 8);
            this.HHResolutionRefreshRate800x480P30 = (HHTemp & 1) != 0;
            this.HHResolutionRefreshRate800x480P60 = ((HHTemp >> 1) & 1) != 0;
            this.HHResolutionRefreshRate854x480P30 = ((HHTemp >> 2) & 1) != 0;
            this.HHResolutionRefreshRate854x480P60 = ((HHTemp >> 3) & 1) != 0;
            this.HHResolutionRefreshRate864x480P30 = ((HHTemp >> 4) & 1) != 0;
            this.HHResolutionRefreshRate864x480P60 = ((HHTemp >> 5) & 1) != 0;
            this.HHResolutionRefreshRate640x360P30 = ((HHTemp >> 6) & 1) != 0;
            this.HHResolutionRefreshRate640x360P60 = ((HHTemp >> 7) & 1) != 0;
            this.HHResolutionRefreshRate960x540P30 = ((HHTemp >> 8) & 1) != 0;
            this.HHResolutionRefreshRate960x540P60 = ((HHTemp >> 9) & 1) != 0;
            this.HHResolutionRefreshRate848x480P30 = ((HHTemp >> 10) & 1) != 0;
            this.HHResolutionRefreshRate848x480P60 = ((HHTemp >> 11) & 1) != 0;

            //Start native resoluton and refresh rate use IE
            baseAttribute = displayIEs[i++];
            // Bit 0 is tested first, so 0x03 selects IndexToVESA; any value with both low bits
            // clear selects IndexToCEA, and bits 2-7 are ignored.
            if ((baseAttribute & (1 << 0)) != 0)
            {
                this.nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToVESA;
            }
            else if ((baseAttribute & (1 << 1)) != 0)
            {
                this.nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToHH;
            }
            else
            {
                this.nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToCEA;
            }
            // Offset 13: only bits 0 and 1 are kept.
            videoFormatMap = displayIEs[i++];
            this.profileCBP = (videoFormatMap & 0x01) != 0;
            this.profileCHP = ((videoFormatMap >> 1) & 0x01) != 0;

            // Offset 14: only bits 0-4 are kept.
            level = displayIEs[i++];
            this.LevelsH264L3_1 = (level & 0x01) != 0;
            this.LevelsH264L3_2 = ((level >> 1) & 0x01) != 0;
            this.LevelsH264L4 = ((level >> 2) & 0x01) != 0;
            this.LevelsH264L4_1 = ((level >> 3) & 0x01) != 0;
            this.LevelsH264L4_2 = ((level >> 4) & 0x01) != 0;
            // Offset 15 is stored whole as 0-255.
            this.latencyField = displayIEs[i++];

            // Offsets 16-17, first byte high: 0x01 0x2C gives 0x012C, which is 300.
            minSliceSize = displayIEs[i++];
            minSliceSize = (UInt16)(displayIEs[i++] | minSliceSize << 8);
            this.minSliceSizeField = minSliceSize;

            // For example, 0x0C05 gives a ratio of (0x0C05 >> 10) & 7 = 3 and a slice count minus
            // one of 0x0C05 & 0x3FF = 5.
            sliceEncoding = displayIEs[i++];
            sliceEncoding = (UInt16)(displayIEs[i++] | sliceEncoding << 8);
            // Bits 13-15 of the word have no field and are dropped.
            this.sliceEncodingParAllowedNumberSlicesPerPictureMinus1 = sliceEncoding & (0x3ff);
            this.sliceEncodingParRatioOfMaxMinSliceSize = (sliceEncoding >> 10) & (0x7);

            // The last byte, start+20, is read without advancing i because nothing follows it.
            frameRateControl = displayIEs[i];
            this.videoFrameRateControlSupported = (frameRateControl & 0x01) != 0;
            // For 0x0B, bit 0 is set so control is supported, bits 1-3 give (0x0B >> 1) & 7 = 5,
            // and bit 4 is clear so change is not supported.
            this.videoFrameRateControlAllowedTimeInterval = (frameRateControl >> 1) & (0x7);
            this.videoFrameRateControlChangeSupported = ((frameRateControl >> 4) & 0x01) != 0;
            return true;
        }

        /// <summary>
        /// Puts every field back to its declared default and the native selector to IndexToCEA; the
        /// parser's success path sets all of these same fields, so only the failure paths and the
        /// constructor need this.
        /// </summary>
        protected override void Reset()
        {
            this.CEAResolutionRefreshRate640x480P60 = false;
            this.CEAResolutionRefreshRate720x480P60 = false;
            this.CEAResolutionRefreshRate720x480I60 = false;
            this.CEAResolutionRefreshRate720x576P50 = false;
            this.CEAResolutionRefreshRate720x576I50 = false;
            this.CEAResolutionRefreshRate1280x720P30 = false;
            this.CEAResolutionRefreshRate1280x720P60 = false;
            this.CEAResolutionRefreshRate1920x1080P30 = false;
            this.CEAResolutionRefreshRate1920x1080P60 = false;
            this.CEAResolutionRefreshRate1920x1080I60 = false;
            this.CEAResolutionRefreshRate1280x720P25 = false;
            this.CEAResolutionRefreshRate1280x720P50 = false;
            this.CEAResolutionRefreshRate1920x1080P25 = false;
            this.CEAResolutionRefreshRate1920x1080P50 = false;
            this.CEAResolutionRefreshRate1920x1080I50 = false;
            this.CEAResolutionRefreshRate1280x720P24 = false;
            this.CEAResolutionRefreshRate1920x1080P24 = false;
            this.VESAResolutionRefreshRate800x600P30 = false;
            this.VESAResolutionRefreshRate800x600P60 = false;
            this.VESAResolutionRefreshRate1024x768P30 = false;
            this.VESAResolutionRefreshRate1024x768P60 = false;
            this.VESAResolutionRefreshRate1152x864P30 = false;
            this.VESAResolutionRefreshRate1152x864P60 = false;
            this.VESAResolutionRefreshRate1280x768P30 = false;
            this.VESAResolutionRefreshRate1280x768P60 = false;
            this.VESAResolutionRefreshRate1280x800P30 = false;
            this.VESAResolutionRefreshRate1280x800P60 = false;
            this.VESAResolutionRefreshRate1360x768P30 = false;
            this.VESAResolutionRefreshRate1360x768P60 = false;
            this.VESAResolutionRefreshRate1366x768P30 = false;
            this.VESAResolutionRefreshRate1366x768P60 = false;
            this.VESAResolutionRefreshRate1280x1024P30 = false;
            this.VESAResolutionRefreshRate1280x1024P60 = false;
            this.VESAResolutionRefreshRate1400x1050P30 = false;
            this.VESAResolutionRefreshRate1400x1050P60 = false;
            this.VESAResolutionRefreshRate1440x900P30 = false;
            this.VESAResolutionRefreshRate1440x900P60 = false;
            this.VESAResolutionRefreshRate1600x900P30 = false;
            this.VESAResolutionRefreshRate1600x900P60 = false;
            this.VESAResolutionRefreshRate1600x1200P30 = false;
            this.VESAResolutionRefreshRate1600x1200P60 = false;
            this.VESAResolutionRefreshRate1680x1024P30 = false;
            this.VESAResolutionRefreshRate1680x1024P60 = false;
            this.VESAResolutionRefreshRate1680x1050P30 = false;
            this.VESAResolutionRefreshRate1680x1050P60 = false;
            this.VESAResolutionRefreshRate1920x1200P30 = false;
            this.VESAResolutionRefreshRate1920x1200P60 = false;
            this.HHResolutionRefreshRate800x480P30 = false;
            this.HHResolutionRefreshRate800x480P60 = false;
            this.HHResolutionRefreshRate854x480P30 = false;
            this.HHResolutionRefreshRate854x480P60 = false;
            this.HHResolutionRefreshRate864x480P30 = false;
            this.HHResolutionRefreshRate864x480P60 = false;
            this.HHResolutionRefreshRate640x360P30 = false;
            this.HHResolutionRefreshRate640x360P60 = false;
            this.HHResolutionRefreshRate960x540P30 = false;
            this.HHResolutionRefreshRate960x540P60 = false;
            this.HHResolutionRefreshRate848x480P30 = false;
            this.HHResolutionRefreshRate848x480P60 = false;
            // IndexToCEA matches both the parser's fallback when neither low bit is set and the
            // zero byte the serializer writes for it.
            this.nativeResolutionRefreshRateIndex = NativeResolutionRefreshRateIndexes.IndexToCEA;
            this.profileCBP = false;
            this.profileCHP = false;
            this.LevelsH264L3_1 = false;
            this.LevelsH264L3_2 = false;
            this.LevelsH264L4 = false;
            this.LevelsH264L4_1 = false;
            this.LevelsH264L4_2 = false;
            this.latencyField = 0;
            this.minSliceSizeField = 0;
            this.sliceEncodingParAllowedNumberSlicesPerPictureMinus1 = 0;
            this.sliceEncodingParRatioOfMaxMinSliceSize = 0;
            this.videoFrameRateControlSupported = false;
            this.videoFrameRateControlAllowedTimeInterval = 0;
            this.videoFrameRateControlChangeSupported = false;
        }

        /// <summary>
        /// Returns a constant that does not depend on any field.
        /// </summary>
        internal override byte SubElementId()
        {
            return 3;
        }

        /// <summary>
        /// Packs the fields into a fresh array in the same order and bit positions the parser
        /// reads, so parsing the result gives back the same field values within each field's range.
        /// </summary>
        internal override byte[] ToByteArray()
        {
            uint temp;    
            byte baseAttribute;
            byte videoCapabilityInfo;
            byte level;
            UInt16 sliceEncodingParameters;
            byte videoFrameRateControl;
   
            // Offsets 0 through 20 are written below, so FieldSize must return at least 21.
            byte[] subElementByteArray = new byte[this.FieldSize()];
            temp = 0;
            // The ushort masks for bits 0-15 are widened to uint when ORed into temp.
            temp |= (CEAResolutionRefreshRate640x480P60 == true ? (ushort)(1 << 0) : (ushort)0);
            temp |= (CEAResolutionRefreshRate720x480P60 == true ? (ushort)(1 << 1) : (ushort)0);
            temp |= (CEAResolutionRefreshRate720x480I60 == true ? (ushort)(1 << 2) : (ushort)0);
            temp |= (CEAResolutionRefreshRate720x576P50 == true ? (ushort)(1 << 3) : (ushort)0);
            temp |= (CEAResolutionRefreshRate720x576I50 == true ? (ushort)(1 << 4) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1280x720P30 == true ? (ushort)(1 << 5) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1280x720P60 == true ? (ushort)(1 << 6) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1920x1080P30 == true ? (ushort)(1 << 7) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1920x1080P60 == true ? (ushort)(1 << 8) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1920x1080I60 == true ? (ushort)(1 << 9) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1280x720P25 == true ? (ushort)(1 << 10) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1280x720P50 == true ? (ushort)(1 << 11) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1920x1080P25 == true ? (ushort)(1 << 12) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1920x1080P50 == true ? (ushort)(1 << 13) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1920x1080I50 == true ? (ushort)(1 << 14) : (ushort)0);
            temp |= (CEAResolutionRefreshRate1280x720P24 == true ? (ushort)(1 << 15) : (ushort)0);
            // Bit 16 needs a uint mask because 1 << 16 does not fit in a ushort.
            temp |= (CEAResolutionRefreshRate1920x1080P24 == true ? (uint)(1 << 16) : (uint)0);
            // take byte[0] from temp
            // and write byte[0] to destination array
            subElementByteArray[0] = GetByteOf(temp, 0);
            // take byte[1] from temp and write it to destination array
            subElementByteArray[1] = GetByteOf(temp, 1);
            // For the parser to read these back, GetByteOf(temp, 0) must yield the most
            // significant byte, because InitObjectFromByteArray treats the first byte as the top
            // one.
            subElementByteArray[2] = GetByteOf(temp, 2);
            subElementByteArray[3] = GetByteOf(temp, 3);

            // temp must be cleared here, or the CEA bits would be ORed into the VESA word.
            temp = 0;
            temp |= (VESAResolutionRefreshRate800x600P30 == true ? (ushort)(1 << 0) : (ushort)0);
            temp |= (VESAResolutionRefreshRate800x600P60 == true ? (ushort)(1 << 1) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1024x768P30 == true ? (ushort)(1 << 2) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1024x768P60 == true ? (ushort)(1 << 3) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1152x864P30 == true ? (ushort)(1 << 4) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1152x864P60 == true ? (ushort)(1 << 5) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1280x768P30 == true ? (ushort)(1 << 6) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1280x768P60 == true ? (ushort)(1 << 7) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1280x800P30 == true ? (ushort)(1 << 8) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1280x800P60 == true ? (ushort)(1 << 9) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1360x768P30 == true ? (ushort)(1 << 10) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1360x768P60 == true ? (ushort)(1 << 11) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1366x768P30 == true ? (ushort)(1 << 12) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1366x768P60 == true ? (ushort)(1 << 13) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1280x1024P30 == true ? (ushort)(1 << 14) : (ushort)0);
            temp |= (VESAResolutionRefreshRate1280x1024P60 == true ? (ushort)(1 << 15) : (ushort)0);
            // Bits 16-29 use uint masks because they do not fit in a ushort.
            temp |= (VESAResolutionRefreshRate1400x1050P30 == true ? (uint)(1 << 16) : (uint)0);
            temp |= (VESAResolutionRefreshRate1400x1050P60 == true ? (uint)(1 << 17) : (uint)0);
            temp |= (VESAResolutionRefreshRate1440x900P30 == true ? (uint)(1 << 18) : (uint)0);
            temp |= (VESAResolutionRefreshRate1440x900P60 == true ? (uint)(1 << 19) : (uint)0);
            temp |= (VESAResolutionRefreshRate1600x900P30 == true ? (uint)(1 << 20) : (uint)0);
            temp |= (VESAResolutionRefreshRate1600x900P60 == true ? (uint)(1 << 21) : (uint)0);
            temp |= (VESAResolutionRefreshRate1600x1200P30 == true ? (uint)(1 << 22) : (uint)0);
            temp |= (VESAResolutionRefreshRate1600x1200P60 == true ? (uint)(1 << 23) : (uint)0);
            temp |= (VESAResolutionRefreshRate1680x1024P30 == true ? (uint)(1 << 24) : (uint)0);
            temp |= (VESAResolutionRefreshRate1680x1024P60 == true ? (uint)(1 << 25) : (uint)0);
            temp |= (VESAResolutionRefreshRate1680x1050P30 == true ? (uint)(1 << 26) : (uint)0);
            temp |= (VESAResolutionRefreshRate1680x1050P60 == true ? (uint)(1 << 27) : (uint)0);
            temp |= (VESAResolutionRefreshRate1920x1200P30 == true ? (uint)(1 << 28) : (uint)0);
            temp |= (VESAResolutionRefreshRate1920x1200P60 == true ? (uint)(1 << 29) : (uint)0);

            // take byte[0] from temp
            // and write byte[0] to destination array
            subElementByteArray[4] = GetByteOf(temp, 0);
            // take byte[1] from temp and write it to destination array
            subElementByteArray[5] = GetByteOf(temp, 1);
            subElementByteArray[6] = GetByteOf(temp, 2);
            subElementByteArray[7] = GetByteOf(temp, 3);

            // Cleared again so VESA bits do not leak into the handheld word.
            temp = 0;
            temp |= (HHResolutionRefreshRate800x480P30 == true ? (ushort)(1 << 0) : (ushort)0);
            temp |= (HHResolutionRefreshRate800x480P60 == true ? (ushort)(1 << 1) : (ushort)0);
            temp |= (HHResolutionRefreshRate854x480P30 == true ? (ushort)(1 << 2) : (ushort)0);
            temp |= (HHResolutionRefreshRate854x480P60 == true ? (ushort)(1 << 3) : (ushort)0);
            temp |= (HHResolutionRefreshRate864x480P30 == true ? (ushort)(1 << 4) : (ushort)0);
            temp |= (HHResolutionRefreshRate864x480P60 == true ? (ushort)(1 << 5) : (ushort)0);
            temp |= (HHResolutionRefreshRate640x360P30 == true ? (ushort)(1 << 6) : (ushort)0);
            temp |= (HHResolutionRefreshRate640x360P60 == true ? (ushort)(1 << 7) : (ushort)0);
            temp |= (HHResolutionRefreshRate960x540P30 == true ? (ushort)(1 << 8) : (ushort)0);
            temp |= (HHResolutionRefreshRate960x540P60 == true ? (ushort)(1 << 9) : (ushort)0);
            temp |= (HHResolutionRefreshRate848x480P30 == true ? (ushort)(1 << 10) : (ushort)0);
            temp |= (HHResolutionRefreshRate848x480P60 == true ? (ushort)(1 << 11) : (ushort)0);

            // take byte[0] from temp
            // and write byte[0] to destination array
            subElementByteArray[8] = GetByteOf(temp, 0);
            // take byte[1] from temp and write it to destination array
            subElementByteArray[9] = GetByteOf(temp, 1);
            // Only bits 0-11 are ever set, so the bytes carrying bits 16-31 are always zero.
            subElementByteArray[10] = GetByteOf(temp, 2);
            subElementByteArray[11] = GetByteOf(temp, 3);

            //Start native resoluton and refresh rate use IE
            switch (nativeResolutionRefreshRateIndex)
            {
                // Each selector writes one bit, so a parsed 0x03 comes back as 0x01.
                case NativeResolutionRefreshRateIndexes.IndexToCEA:
                    baseAttribute = 0;
                    break;
                case NativeResolutionRefreshRateIndexes.IndexToVESA:
                    baseAttribute = (byte)(1 << 0);
                    break;
                case NativeResolutionRefreshRateIndexes.IndexToHH:
                    baseAttribute = (byte)(1 << 1);
                    break;
                // A value outside the three named members writes 0, which parses back as
                // IndexToCEA.
                default:
                    baseAttribute = 0;
                    break;
            }
            subElementByteArray[12] = baseAttribute;
            videoCapabilityInfo = 0;
            // Bits 0 and 1 of offset 13; the other six bits stay zero.
            videoCapabilityInfo |= (profileCBP == true)? (byte)(1 << 0) : (byte)0;
            videoCapabilityInfo |= (profileCHP == true)? (byte)(1 << 1) : (byte)0;
            subElementByteArray[13] = videoCapabilityInfo;

            level = 0;
            // Bits 0-4 of offset 14, in the same order the parser reads them.
            level |= (LevelsH264L3_1 == true) ? (byte)(1 << 0) : (byte)0;
            level |= (LevelsH264L3_2 == true) ? (byte)(1 << 1) : (byte)0;
            level |= (LevelsH264L4 == true) ? (byte)(1 << 2) : (byte)0;
            level |= (LevelsH264L4_1 == true) ? (byte)(1 << 3) : (byte)0;
            level |= (LevelsH264L4_2 == true) ? (byte)(1 << 4) : (byte)0;

            subElementByteArray[14] = level;
            // The cast keeps only the low eight bits in the default unchecked context: 300 is
            // written as 0x2C.
            subElementByteArray[15] = (byte)latencyField;
           
            // High byte first, matching the parser: 0x012C gives 0x01 then 0x2C; the ushort cast
            // keeps only the low 16 bits, so -1 becomes 0xFF 0xFF.
            subElementByteArray[16] = (byte)((ushort)minSliceSizeField >> 8 );
            subElementByteArray[17] = (byte)((ushort)minSliceSizeField % 256 );

            sliceEncodingParameters = 0;
            // Each part is masked to its own bits: ratio 3 and count 5 give 0x0C05, while ratio 9
            // gives 0x2400 & 0x1C00 = 0x0400, which reads back as 1, and a count of 1024 reads
            // back as 0.
            sliceEncodingParameters |= (ushort)((((ushort)sliceEncodingParRatioOfMaxMinSliceSize << 10) & (ushort)(SliceEncodingBitMaps.RatioMaxMin)) | ((ushort)sliceEncodingParAllowedNumberSlicesPerPictureMinus1 & (ushort)SliceEncodingBitMaps.MaxSlicesPerPicture));
            // High byte first, as the parser assembles it.
            subElementByteArray[18] = (byte)(sliceEncodingParameters >> 8 );
            subElementByteArray[19] = (byte)(sliceEncodingParameters % 256 );

            videoFrameRateControl = 0;
            videoFrameRateControl |= (videoFrameRateControlSupported == true)? (byte)(1 << 0) : (byte)0;
            // The interval is shifted into bits 1-3 and masked with 0x0E: 5 gives 0x0A, while 9
            // gives 0x12 & 0x0E = 0x02, which reads back as 1.
            videoFrameRateControl |= (byte)((videoFrameRateControlAllowedTimeInterval << 1) & ((1 << 1) | (1 << 2) | (1 << 3)));
            videoFrameRateControl |= (videoFrameRateControlChangeSupported == true)? (byte)(1 << 4) : (byte)0;
            // Offset 20 is the last byte, so the array is complete after this write.
            subElementByteArray[20] = videoFrameRateControl;

            return subElementByteArray;
        }

        /// <summary>
        /// Each value equals 1 &lt;&lt; n for the bit position n that the parser and serializer use
        /// for the field of the same name, 0 through 16.
        /// </summary>
        private enum CEABitMaps
        {
            CEAResolutionRefreshRate640x480P60   = 0x0001,
            CEAResolutionRefreshRate720x480P60   = 0x0002,
            CEAResolutionRefreshRate720x480I60   = 0x0004,
            CEAResolutionRefreshRate720x576P50   = 0x0008,
            CEAResolutionRefreshRate720x576I50   = 0x0010,
            CEAResolutionRefreshRate1280x720P30  = 0x0020,
            CEAResolutionRefreshRate1280x720P60  = 0x0040,
            CEAResolutionRefreshRate1920x1080P30 = 0x0080,
            CEAResolutionRefreshRate1920x1080P60 = 0x0100,
            CEAResolutionRefreshRate1920x1080I60 = 0x0200,
            CEAResolutionRefreshRate1280x720P25  = 0x0400,
            CEAResolutionRefreshRate1280x720P50  = 0x0800,
            CEAResolutionRefreshRate1920x1080P25 = 0x1000,
            CEAResolutionRefreshRate1920x1080P50 = 0x2000,
            CEAResolutionRefreshRate1920x1080I50 = 0x4000,
            CEAResolutionRefreshRate1280x720P24  = 0x8000,
            CEAResolutionRefreshRate1920x1080P24 = 0x10000,
        }

        /// <summary>
        /// Values run from 1 &lt;&lt; 0 to 1 &lt;&lt; 29, matching the bit positions used for the
        /// VESA fields of the same name.
        /// </summary>
        private enum VESABitMaps
        {
            VESAResolutionRefreshRate800x600P30 = 0x0001,
            VESAResolutionRefreshRate800x600P60 = 0x0002,
            VESAResolutionRefreshRate1024x768P30 = 0x0004,
            VESAResolutionRefreshRate1024x768P60 = 0x0008,
            VESAResolutionRefreshRate1152x864P30 = 0x0010,
            VESAResolutionRefreshRate1152x864P60 = 0x0020,
            VESAResolutionRefreshRate1280x768P30 = 0x0040,
            VESAResolutionRefreshRate1280x768P60 = 0x0080,
            VESAResolutionRefreshRate1280x800P30 = 0x0100,
            VESAResolutionRefreshRate1280x800P60 = 0x0200,
            VESAResolutionRefreshRate1360x768P30 = 0x0400,
            VESAResolutionRefreshRate1360x768P60 = 0x0800,
            VESAResolutionRefreshRate1366x768P30 = 0x1000,
            VESAResolutionRefreshRate1366x768P60 = 0x2000,
            VESAResolutionRefreshRate1280x1024P30 = 0x4000,
            VESAResolutionRefreshRate1280x1024P60 = 0x8000,
            VESAResolutionRefreshRate1400x1050P30 = 0x10000,
            VESAResolutionRefreshRate1400x1050P60 = 0x20000,
            VESAResolutionRefreshRate1440x900P30 = 0x40000,
            VESAResolutionRefreshRate1440x900P60 = 0x80000,
            VESAResolutionRefreshRate1600x900P30 = 0x100000,
            VESAResolutionRefreshRate1600x900P60 = 0x200000,
            VESAResolutionRefreshRate1600x1200P30 = 0x400000,
            VESAResolutionRefreshRate1600x1200P60 = 0x800000,
            VESAResolutionRefreshRate1680x1024P30 = 0x1000000,
            VESAResolutionRefreshRate1680x1024P60 = 0x2000000,
            VESAResolutionRefreshRate1680x1050P30 = 0x4000000,
            VESAResolutionRefreshRate1680x1050P60 = 0x8000000,
            VESAResolutionRefreshRate1920x1200P30 = 0x10000000,
            VESAResolutionRefreshRate1920x1200P60 = 0x20000000,
        }

        /// <summary>
        /// Values run from 1 &lt;&lt; 0 to 1 &lt;&lt; 11, matching the bit positions used for the
        /// handheld fields of the same name.
        /// </summary>
        private enum HHBitMaps
        {
            HHResolutionRefreshRate800x480P30 = 0x0001,
            HHResolutionRefreshRate800x480P60 = 0x0002,
            HHResolutionRefreshRate854x480P30 = 0x0004,
            HHResolutionRefreshRate854x480P60 = 0x0008,
            HHResolutionRefreshRate864x480P30 = 0x0010,
            HHResolutionRefreshRate864x480P60 = 0x0020,
            HHResolutionRefreshRate640x360P30 = 0x0040,
            HHResolutionRefreshRate640x360P60 = 0x0080,
            HHResolutionRefreshRate960x540P30 = 0x0100,
            HHResolutionRefreshRate960x540P60 = 0x0200,
            HHResolutionRefreshRate848x480P30 = 0x0400,
            HHResolutionRefreshRate848x480P60 = 0x0800,
        }
    
    }
}
