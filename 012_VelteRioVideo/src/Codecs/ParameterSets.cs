/*
 * Reads the width, height, profile and level of an H.264 or H.265 video stream from a single
 * sequence parameter set NAL unit. Each parser checks the NAL header type, hands the payload after
 * the header to a BitReader and walks the syntax elements in stream order, skipping the ones it
 * does not need so that later fields line up. Any early rejection, out-of-range value or
 * FormatException yields null rather than a partial SequenceInfo. Only the H.264 path reads VUI
 * timing to estimate a frame rate, and both paths map the profile number to a display string.
 */
namespace VelteRio.Video.Codecs
{
    using System;
    using VelteRio.Core;

    public static class ParameterSets
    {
        public static SequenceInfo ParseH264Sps(ReadOnlySpan<byte> nal)
        {
            SequenceInfo sequenceInfo;
            // The low five bits of the first byte are the NAL unit type, and 7 marks an SPS; more
            // than three bytes guarantees the header plus the profile, constraint and level bytes.
            if (nal.Length > 3 && (nal[0] & 0x1F) == 7)
            {
                try
                {
                    BitReader bitReader = new BitReader(BitReader.ToRbsp(nal.Slice(1, nal.Length - 1)));
                    int profile = (int) bitReader.U(8);
                    // Skips the eight constraint-flag and reserved bits between profile_idc and
                    // level_idc.
                    bitReader.Skip(8);
                    int level = (int) bitReader.U(8);
                    // This ue value is seq_parameter_set_id, whose legal range is 0 to 31, so a
                    // larger value means the data is not a usable SPS.
                    if (bitReader.Ue() > 31)
                    {
                        sequenceInfo = null;
                    }
                    else
                    {
                        uint chromaFormatIdc = 1;
                        bool separateColourPlaneFlag = false;
                        bool matched;
                        switch (profile)
                        {
                            // Only these profile numbers carry the chroma format, bit depth and
                            // scaling matrix fields; every other profile leaves chromaFormatIdc at
                            // its 4:2:0 default of 1.
                            case 44:
                            case 83:
                            case 86:
                            case 100:
                            case 110:
                            case 118:
                            case 122:
                            case 128:
                            case 134:
                            case 135:
                            case 138:
                            case 139:
                            case 244:
                                matched = true;
                                break;

                            default:
                                matched = false;
                                break;
                        }
                        if (matched)
                        {
                            chromaFormatIdc = bitReader.Ue();
                            if (chromaFormatIdc > 3)
                            {
                                return null;
                            }
                            if (chromaFormatIdc == 3)
                            {
                                separateColourPlaneFlag = bitReader.Flag();
                            }
                            // Bit depths for luma and chroma, then the transform-bypass flag, are
                            // read only to advance the reader.
                            bitReader.Ue();
                            bitReader.Ue();
                            bitReader.Skip(1);
                            if (bitReader.Flag())
                            {
                                int listIndex = 0;
                                // 4:4:4 streams signal twelve scaling lists, the others eight; the
                                // first six are 4x4 lists of 16 coefficients and the rest 8x8
                                // lists of 64.
                                while (listIndex < ((chromaFormatIdc != 3) ? 8 : 12))
                                {
                                    if (bitReader.Flag())
                                    {
                                        SkipScalingList(ref bitReader, (listIndex < 6) ? 16 : 64);
                                    }
                                    listIndex++;
                                }
                            }
                        }
                        // log2_max_frame_num_minus4 is discarded, then picture order count type
                        // decides which fields follow; types other than 0, 1 and 2 reject the SPS.
                        bitReader.Ue();
                        uint picOrderCntType = bitReader.Ue();
                        if (picOrderCntType != 0)
                        {
                            if (picOrderCntType == 1)
                            {
                                bitReader.Skip(1);
                                bitReader.Se();
                                bitReader.Se();
                                // Each cycle entry is one signed ue value, so capping the count at
                                // 255 bounds the loop before it reads anything.
                                uint cycleLength = bitReader.Ue();
                                if (cycleLength > 255)
                                {
                                    return null;
                                }
                                for (int cycle = 0; cycle < cycleLength; cycle++)
                                {
                                    bitReader.Se();
                                }
                            }
                            else if (picOrderCntType != 2)
                            {
                                return null;
                            }
                        }
                        else
                        {
                            bitReader.Ue();
                        }
                        // Max reference frames and the frame-num gaps flag are skipped to reach
                        // the picture size.
                        bitReader.Ue();
                        bitReader.Skip(1);
                        // Width is coded in 16-pixel macroblocks and height in map units, each
                        // stored minus one.
                        uint widthInMbs = bitReader.Ue() + 1;
                        uint heightInMapUnits = bitReader.Ue() + 1;
                        bool frameMbsOnlyFlag = bitReader.Flag();
                        if (!frameMbsOnlyFlag)
                        {
                            // The adaptive frame/field flag is present only when field coding is
                            // allowed; the bit at 115 is direct_8x8_inference.
                            bitReader.Skip(1);
                        }
                        bitReader.Skip(1);
                        uint cropLeft = 0;
                        uint cropRight = 0;
                        uint cropTop = 0;
                        uint cropBottom = 0;
                        if (bitReader.Flag())
                        {
                            cropLeft = bitReader.Ue();
                            cropRight = bitReader.Ue();
                            cropTop = bitReader.Ue();
                            cropBottom = bitReader.Ue();
                        }
                        // A separate colour plane makes the chroma array type 0, so cropping then
                        // counts in single luma samples.
                        uint chromaArrayType = chromaFormatIdc;
                        if (separateColourPlaneFlag)
                        {
                            chromaArrayType = 0;
                        }
                        matched = (chromaArrayType == 1) || (chromaArrayType == 2);
                        int subWidthC = matched ? 2 : 1;
                        int subHeightC = (chromaArrayType == 1) ? 2 : 1;
                        int cropUnitX = (chromaArrayType == 0) ? 1 : subWidthC;
                        // For 4:2:0 frame-only streams the vertical crop unit is 2; e.g. 1920x1080
                        // is coded as 120x68 macroblocks (1920x1088) with cropBottom 4, giving
                        // 1088 - 2*4 = 1080.
                        int cropUnitY = ((chromaArrayType == 0) ? 1 : subHeightC) * (frameMbsOnlyFlag ? 1 : 2);
                        // Computed in long so crops larger than the coded size give a negative
                        // result that the range check rejects instead of wrapping.
                        long width = (widthInMbs * 16L) - (cropUnitX * (cropLeft + cropRight));
                        long height = (((frameMbsOnlyFlag ? 1 : 2) * heightInMapUnits) * 16L) - (cropUnitY * (cropTop + cropBottom));
                        if (((width <= 0) || (height <= 0)) || ((width > 16384) || (height > 16384)))
                        {
                            sequenceInfo = null;
                        }
                        else
                        {
                            double? estimatedFrameRate = null;
                            // The VUI is parsed only when its presence flag is set; otherwise the
                            // frame rate stays null.
                            if (bitReader.Flag())
                            {
                                estimatedFrameRate = H264Vui(ref bitReader);
                            }
                            sequenceInfo = new SequenceInfo(VideoCodec.H264, (int) width, (int) height, estimatedFrameRate, profile, level, H264ProfileName(profile));
                        }
                    }
                }
                catch (FormatException)
                {
                    sequenceInfo = null;
                }
            }
            else
            {
                sequenceInfo = null;
            }
            return sequenceInfo;
        }

        /// <summary>
        /// Consumes one scaling list without storing it; once nextScale becomes 0 the remaining
        /// entries repeat the last value and read no bits.
        /// </summary>
        private static void SkipScalingList(ref BitReader r, int size)
        {
            int lastScale = 8;
            int nextScale = 8;
            for (int i = 0; i < size; i++)
            {
                if (nextScale != 0)
                {
                    // Adding 256 keeps the modulus non-negative for negative deltas, e.g.
                    // lastScale 8 with delta -10 gives 254.
                    nextScale = (lastScale + r.Se() + 256) % 256;
                }
                lastScale = (nextScale == 0) ? lastScale : nextScale;
            }
        }

        /// <summary>
        /// Walks the VUI fields that precede timing_info and returns a frame rate only when timing
        /// is present and plausible.
        /// </summary>
        private static double? H264Vui(ref BitReader r)
        {
            // Aspect ratio index 255 means an explicit 16-bit width and height follow; the &&
            // stops the index byte being read when the presence flag is clear.
            if (r.Flag() && (r.U(8) == 255))
            {
                r.Skip(32);
            }
            if (r.Flag())
            {
                r.Skip(1);
            }
            if (r.Flag())
            {
                // Video format and full-range flag take four bits, and the optional colour
                // description takes 24 more.
                r.Skip(4);
                if (r.Flag())
                {
                    r.Skip(24);
                }
            }
            if (r.Flag())
            {
                // Chroma sample locations for the top and bottom fields, both ue values.
                r.Ue();
                r.Ue();
            }
            if (!r.Flag())
            {
                return null;
            }
            uint numUnitsInTick = r.U(32);
            uint timeScale = r.U(32);
            if ((numUnitsInTick == 0) || (timeScale == 0))
            {
                return null;
            }
            // The tick counts fields, so the frame rate is half of timeScale/numUnitsInTick; e.g.
            // 60000 / (2 * 1001) gives 29.97 after rounding to three decimals, and results outside
            // (0.5, 240] become null.
            double estimatedFrameRate = timeScale / (2.0 * numUnitsInTick);
            return (((estimatedFrameRate > 0.5) && (estimatedFrameRate <= 240.0)) ? Math.Round(estimatedFrameRate, 3) : null);
        }

        public static SequenceInfo ParseH265Sps(ReadOnlySpan<byte> nal)
        {
            SequenceInfo sequenceInfo;
            // H.265 keeps the NAL type in bits 1 to 6 of the first byte and uses a two-byte
            // header, so 33 marks an SPS and more than five bytes are required.
            if (nal.Length > 5 && ((nal[0] >> 1) & 0x3F) == 33)
            {
                try
                {
                    BitReader bitReader = new BitReader(BitReader.ToRbsp(nal.Slice(2, nal.Length - 2)));
                    // Skips the video parameter set id; after the sub-layer count, the
                    // temporal-id-nesting bit and the profile space and tier bits are skipped.
                    bitReader.Skip(4);
                    int maxSubLayersMinus1 = (int) bitReader.U(3);
                    bitReader.Skip(1);
                    bitReader.Skip(3);
                    int profile = (int) bitReader.U(5);
                    // The 32 profile compatibility flags and 48 constraint bits are skipped to
                    // reach general_level_idc.
                    bitReader.Skip(80);
                    int level = (int) bitReader.U(8);
                    bool[] subLayerProfilePresent = new bool[maxSubLayersMinus1];
                    bool[] subLayerLevelPresent = new bool[maxSubLayersMinus1];
                    for (int i = 0; i < maxSubLayersMinus1; i++)
                    {
                        subLayerProfilePresent[i] = bitReader.Flag();
                        subLayerLevelPresent[i] = bitReader.Flag();
                    }
                    // When sub-layers exist, each index from maxSubLayersMinus1 up to 7 has two
                    // reserved alignment bits, e.g. 2 sub-layers beyond the first means six pairs.
                    if (maxSubLayersMinus1 > 0)
                    {
                        int index = maxSubLayersMinus1;
                        while (index < 8)
                        {
                            bitReader.Skip(2);
                            index++;
                        }
                    }
                    for (int j = 0; j < maxSubLayersMinus1; j++)
                    {
                        if (subLayerProfilePresent[j])
                        {
                            // A present sub-layer profile occupies 88 bits and a sub-layer level 8
                            // bits, read in the same order as the flags above.
                            bitReader.Skip(88);
                        }
                        if (subLayerLevelPresent[j])
                        {
                            bitReader.Skip(8);
                        }
                    }
                    // seq_parameter_set_id must be at most 15 in H.265.
                    if (bitReader.Ue() > 15)
                    {
                        return null;
                    }
                    uint chromaFormatIdc = bitReader.Ue();
                    if (chromaFormatIdc > 3)
                    {
                        return null;
                    }
                    if (chromaFormatIdc == 3)
                    {
                        bitReader.Skip(1);
                    }
                    uint width = bitReader.Ue();
                    uint height = bitReader.Ue();
                    if (bitReader.Flag())
                    {
                        // Because chromaFormatIdc is unsigned, format 0 wraps to a huge value and
                        // gets 1, formats 1 and 2 get 2, and format 3 gets 1.
                        int subWidthC = ((chromaFormatIdc - 1) <= 1) ? 2 : 1;
                        int subHeightC = (chromaFormatIdc == 1) ? 2 : 1;
                        uint confWinLeft = bitReader.Ue();
                        uint confWinRight = bitReader.Ue();
                        uint confWinTop = bitReader.Ue();
                        uint confWinBottom = bitReader.Ue();
                        // A window larger than the picture wraps the unsigned width or height to a
                        // huge value, which the check below rejects as over 16384.
                        width -= (uint) (subWidthC * (long) (confWinLeft + confWinRight));
                        height -= (uint) (subHeightC * (long) (confWinTop + confWinBottom));
                    }
                    if (((width == 0) || (height == 0)) || ((width > 16384) || (height > 16384)))
                    {
                        sequenceInfo = null;
                    }
                    else
                    {
                        string profileName;
                        // Profile numbers 1 to 3 have fixed names; any other number uses the
                        // shared prefix string followed by the number.
                        switch (profile)
                        {
                            case 1:
                                profileName = ba.bg.aR();
                                break;

                            case 2:
                                profileName = ba.bg.ar();
                                break;

                            case 3:
                                profileName = ba.bg.aS();
                                break;

                            default:
                                profileName = $"{ba.bg.@as()}{profile}";
                                break;
                        }
                        // The H.265 path does not parse VUI, so the frame rate is always null.
                        sequenceInfo = new SequenceInfo(VideoCodec.H265, (int) width, (int) height, null, profile, level, profileName);
                    }
                }
                catch (FormatException)
                {
                    sequenceInfo = null;
                }
            }
            else
            {
                sequenceInfo = null;
            }
            return sequenceInfo;
        }

        /// <summary>
        /// Maps H.264 profile_idc values to display strings; unlisted values, such as 83, fall back
        /// to the prefix string followed by the number.
        /// </summary>
        public static string H264ProfileName(int profile)
        {
            switch (profile)
            {
                case 66:
                    return ba.bg.aT();

                case 77:
                    return ba.bg.aR();

                case 88:
                    return ba.bg.at();

                case 100:
                    return ba.bg.aU();

                case 110:
                    return ba.bg.au();

                case 122:
                    return ba.bg.aV();

                case 244:
                    return ba.bg.av();
            }
            return $"{ba.bg.@as()}{profile}";
        }

    }
}
