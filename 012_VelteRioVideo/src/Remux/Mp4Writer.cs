using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using VelteRio.Core;
using VelteRio.Video.Codecs;

namespace VelteRio.Video.Remux;

/// <summary>
///     Remuxes an H.264/H.265 access-unit stream into a plain (non-fragmented) MP4: the samples go into a single
///     mdat and a moov describes them.
/// </summary>
public static class Mp4Writer
{
    private const uint TimescaleHz = 90_000; // 90kHz matches the RTP timestamp clock for both H.264 and H.265.

    /// <summary>
    ///     Writes <paramref name="stream"/> to a new MP4 at <paramref name="path"/>, the way AviWriter.Write writes an
    ///     AVI: the camera's own bits, access units before the first keyframe dropped. Throws NotSupportedException for
    ///     codecs other than H.264/H.265 and InvalidDataException when no keyframe or no parameter sets arrive (the
    ///     file is created only after that check, so none is left behind).
    /// </summary>
    public static RemuxResult Write(string path, VideoCodec codec, IEnumerable<EsChunk> stream, double? fps,
        CancellationToken ct = default)
    {
        if (codec is not (VideoCodec.H264 or VideoCodec.H265))
            throw new NotSupportedException($"MP4 re-muxing handles H.264 and H.265, not {codec}.");

        // The samples go to a scratch mdat first; their sizes and the moov are known only at the end.
        var scratch = path + ".mdat.tmp";
        var build = new BuildState
        {
            AccessUnits = new AccessUnitBuilder(codec),
            Codec = codec,
            ParamSets = new Dictionary<int, byte[]>(),
            Mdat = new FileStream(scratch, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20,
                FileOptions.DeleteOnClose),
            LengthPrefix = new byte[4],
            SampleOffsets = new List<long>(),
            SampleSizes = new List<int>(),
            SampleIsKey = new List<bool>(),
            Pts = new List<long?>(),
        };
        using var mdat = build.Mdat;
        foreach (var chunk in stream)
        {
            ct.ThrowIfCancellationRequested();
            build.AccessUnits.Push(chunk.Data, chunk.Pts);
            DrainChannel(ref build);
        }
        build.AccessUnits.Finish();
        DrainChannel(ref build);

        var (spsType, ppsType) = codec == VideoCodec.H264 ? (7, 8) : (33, 34);
        if (build.SampleSizes.Count == 0 || !build.ParamSets.TryGetValue(spsType, out var sps)
            || !build.ParamSets.TryGetValue(ppsType, out var pps)
            || (codec == VideoCodec.H265 && !build.ParamSets.ContainsKey(32)))
            throw new InvalidDataException("the recording contained no complete video frame to re-mux");
        var vps = codec == VideoCodec.H265 ? build.ParamSets[32] : Array.Empty<byte>();
        var sequence = codec == VideoCodec.H264 ? ParameterSets.ParseH264Sps(sps) : ParameterSets.ParseH265Sps(sps);

        var (durations, ctts) = ComputeTimings(build.Pts, fps ?? sequence.Fps);
        var durationTicks = durations.Sum(d => (long) d);

        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
        AppendFtyp(output, codec);
        // A 64-bit largesize header is used only when the mdat does not fit a 32-bit box size.
        var large = mdat.Length + 8 > uint.MaxValue;
        var header = new byte[large ? 16 : 8];
        BinaryPrimitives.WriteUInt32BigEndian(header, large ? 1u : (uint) (mdat.Length + 8));
        Encoding.ASCII.GetBytes("mdat", header.AsSpan(4));
        if (large)
            BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), (ulong) (mdat.Length + 16));
        output.Write(header);
        var dataStart = output.Position;
        mdat.Position = 0;
        mdat.CopyTo(output);
        output.Write(BuildMoov(codec, sps, pps, vps, build.ParamSetsChanged, sequence.Width, sequence.Height,
            build.SampleSizes, build.SampleIsKey, build.SampleOffsets.Select(o => o + dataStart).ToList(), durations,
            ctts, durationTicks));

        return new RemuxResult(path, build.SampleSizes.Count, build.SampleIsKey.Count(k => k),
            TimeSpan.FromSeconds(durationTicks / (double) TimescaleHz), sequence.Width, sequence.Height,
            build.SkippedLeadingFrames, build.AccessUnits.InvalidNals);
    }

    // Derive per-sample durations from the presentation timestamps. With too few timestamps every sample gets the
    // nominal frame duration. Otherwise missing values are filled from the smallest observed step; monotonic
    // timestamps give per-step durations, while reordered ones get a uniform (median) duration plus composition
    // offsets when every sample carried a timestamp.
    private static (uint[] Durations, int[]? Ctts) ComputeTimings(List<long?> ptsList, double? frameRate)
    {
        var count = ptsList.Count;
        // A frame rate of 0.5 or below, or none, is treated as unknown and replaced by 25.
        var nominal = frameRate is > 0.5 ? frameRate.Value : 25.0;
        var nominalTicks = (uint) Math.Round(TimescaleHz / nominal);
        var durations = new uint[count];
        var validCount = ptsList.Count(v => v.HasValue);
        // Fewer than two timestamps, or fewer than half the samples carrying one, falls back to
        // the nominal rate: at 25 fps that is 90000 / 25 = 3600 ticks per sample.
        if (validCount < 2 || validCount < count / 2)
        {
            Array.Fill(durations, nominalTicks);
            return (durations, null);
        }

        // Unwrap 33-bit timestamps: a wrap has occurred if the next pts is more than half the 33-bit span
        // earlier than the previous one.
        var ptsAbs = new long[count];
        // long.MinValue marks a missing timestamp so later passes can tell gaps from real values.
        for (var i = 0; i < count; i++)
            ptsAbs[i] = ptsList[i] ?? long.MinValue;

        const long half33 = 0x2_0000_0000L / 2;
        for (var i = 1; i < count; i++)
        {
            if (ptsAbs[i] == long.MinValue || ptsAbs[i - 1] == long.MinValue)
                continue;

            // Example: previous 8589934000, next 500; the drop exceeds half of 2^33, so the next
            // becomes 500 + 8589934592. Pairs next to a gap are not unwrapped.
            if (ptsAbs[i] < ptsAbs[i - 1] - half33)
                ptsAbs[i] += 0x2_0000_0000L;
        }

        var known = ptsAbs.Where(v => v != long.MinValue).OrderBy(v => v).ToArray();
        var observedDeltas = new List<long>();
        for (var i = 1; i < known.Length; i++)
        {
            var delta = known[i] - known[i - 1];
            // Only steps under 2 s (180000 ticks) count, so long pauses and duplicates do not set
            // the reference step.
            if (delta is > 0 and < 180_000) // < 2s
                observedDeltas.Add(delta);
        }

        observedDeltas.Sort();
        // The smallest plausible step is used for filling, so filled timestamps never spread
        // further apart than the densest observed spacing.
        var referenceDelta = observedDeltas.Count > 0 ? observedDeltas[0] : nominalTicks;

        // Fill the prefix by subtracting the reference delta from the first known neighbour.
        var firstKnownIndex = Array.FindIndex(ptsAbs, v => v != long.MinValue);
        // firstKnownIndex is at least 0 here because validCount is at least 2.
        for (var i = firstKnownIndex - 1; i >= 0; i--)
            ptsAbs[i] = ptsAbs[i + 1] - referenceDelta;

        // Fill internal gaps by extending the previous value by the reference delta.
        for (var i = firstKnownIndex + 1; i < count; i++)
        {
            if (ptsAbs[i] == long.MinValue)
                ptsAbs[i] = ptsAbs[i - 1] + referenceDelta;
        }

        var monotonic = true;
        for (var i = 1; i < count && monotonic; i++)
            monotonic = ptsAbs[i] > ptsAbs[i - 1];

        // Summarise the resulting deltas captured either directly or via fills: keep the median plausible step
        // as our uniform duration so bursty cameras render at their nominal rate.
        var nonZero = ptsAbs.OrderBy(v => v).ToArray();
        var sampleDelta = new List<long>();
        for (var i = 1; i < nonZero.Length; i++)
        {
            var delta = nonZero[i] - nonZero[i - 1];
            if (delta is > 0 and < 180_000)
                sampleDelta.Add(delta);
        }

        sampleDelta.Sort();
        // Upper median: with steps 3000, 3600, 3600, 4000 the index is 2 and the uniform duration
        // is 3600.
        var uniform = sampleDelta.Count > 0 ? (uint) sampleDelta[sampleDelta.Count / 2] : nominalTicks;
        if (monotonic)
        {
            for (var i = 0; i < count - 1; i++)
            {
                var step = ptsAbs[i + 1] - ptsAbs[i];
                // A single step of 10 s (900000 ticks) or more is replaced by the uniform
                // duration, so one long gap does not stretch one frame across the pause.
                durations[i] = step > 0 && step < 900_000 ? (uint) step : uniform;
            }

            // The last sample has no successor, so it takes the uniform duration.
            durations[count - 1] = uniform;
            return (durations, null);
        }

        Array.Fill(durations, uniform);
        // Composition offsets are only written when every sample had its own timestamp; filled
        // values are guesses and would misorder frames.
        if (validCount < count)
            return (durations, null);

        // Reordering: composition offset = pts - decode time, shifted so the smallest offset is zero.
        var ctts = new int[count];
        var minPts = ptsAbs.Min();
        var minOffset = 0;
        for (var i = 0; i < count; i++)
        {
            // Decode time of sample i is i * uniform measured from the earliest pts. Example:
            // uniform 3600, pts order 0, 7200, 3600 gives offsets 0, 3600, -3600.
            ctts[i] = (int) (ptsAbs[i] - minPts - (long) i * uniform);
            minOffset = Math.Min(minOffset, ctts[i]);
        }

        // Offsets are shifted up so none is negative, which version 0 ctts stores as unsigned. The
        // example above becomes 3600, 7200, 0.
        for (var i = 0; i < count; i++)
            ctts[i] -= minOffset;

        return (durations, ctts);
    }

    private static void AppendFtyp(Stream output, VideoCodec codec)
    {
        var writer = new BoxWriter("ftyp");
        writer.Append("isom");
        // minor_version.
        writer.Append(0x200u);
        writer.Append("isom");
        writer.Append("iso6");
        // The compatible brand follows the codec so the file advertises the sample entry type.
        writer.Append(codec == VideoCodec.H264 ? "avc1" : "hvc1");
        writer.Append("mp41");
        output.Write(writer.Build());
    }

    private static byte[] BuildMoov(VideoCodec codec, byte[] sps, byte[] pps, byte[] vps, bool paramSetsChanged, int width,
        int height, List<int> sampleSizes, List<bool> sampleIsKey, List<long> chunkOffsets, uint[] durations, int[]? compositionOffsets,
        long durationTicks)
    {
        var moov = new BoxWriter("moov");

        var mvhd = new BoxWriter("mvhd");
        mvhd.Append(0u); // version + flags
        mvhd.Append(0u); // creation_time
        mvhd.Append(0u); // modification_time
        mvhd.Append(TimescaleHz);
        // Durations beyond 32 bits are clamped because version 0 headers store 32-bit fields.
        mvhd.Append((uint) Math.Min(uint.MaxValue, durationTicks));
        mvhd.Append(0x10000u); // rate 1.0
        mvhd.Append((ushort) 0x100); // volume 1.0
        mvhd.Append(10); // reserved
        AppendUnityMatrix(mvhd);
        mvhd.Append(24); // pre_defined
        mvhd.Append(2u); // next_track_ID
        moov.Append(mvhd);

        var trak = new BoxWriter("trak");
        var tkhd = new BoxWriter("tkhd");
        tkhd.Append(3u); // version 0, flags: enabled | in movie
        tkhd.Append(0u); // creation_time
        tkhd.Append(0u); // modification_time
        tkhd.Append(1u); // track_ID
        tkhd.Append(0u); // reserved
        tkhd.Append((uint) Math.Min(uint.MaxValue, durationTicks));
        tkhd.Append(8); // reserved
        tkhd.Append((ushort) 0); // layer
        tkhd.Append((ushort) 0); // alternate_group
        tkhd.Append((ushort) 0); // volume
        tkhd.Append((ushort) 0); // reserved
        AppendUnityMatrix(tkhd);
        // Width and height are 16.16 fixed point.
        tkhd.Append((uint) (width << 16));
        tkhd.Append((uint) (height << 16));
        trak.Append(tkhd);

        var mdia = new BoxWriter("mdia");
        var mdhd = new BoxWriter("mdhd");
        mdhd.Append(0u); // version + flags
        mdhd.Append(0u); // creation_time
        mdhd.Append(0u); // modification_time
        mdhd.Append(TimescaleHz);
        mdhd.Append((uint) Math.Min(uint.MaxValue, durationTicks));
        // Packed ISO-639 code for "und".
        mdhd.Append((ushort) 0x55C4); // language "und"
        mdhd.Append((ushort) 0); // pre_defined
        mdia.Append(mdhd);

        var hdlr = new BoxWriter("hdlr");
        hdlr.Append(0u); // version + flags
        hdlr.Append(0u); // pre_defined
        hdlr.Append("vide");
        hdlr.Append(12); // reserved
        hdlr.Append(Encoding.ASCII.GetBytes("VideoHandler\0"));
        mdia.Append(hdlr);

        var minf = new BoxWriter("minf");
        var vmhd = new BoxWriter("vmhd");
        vmhd.Append(1u); // version 0, flags 1
        vmhd.Append(8); // graphicsmode + opcolor
        minf.Append(vmhd);

        var dinf = new BoxWriter("dinf");
        var dref = new BoxWriter("dref");
        dref.Append(0u);
        dref.Append(1u); // entry_count
        var url = new BoxWriter("url ");
        url.Append(1u); // self-contained
        dref.Append(url);
        dinf.Append(dref);
        minf.Append(dinf);

        var stbl = new BoxWriter("stbl");
        var stsd = new BoxWriter("stsd");
        stsd.Append(0u);
        stsd.Append(1u); // entry_count
        // avc3/hev1 allow parameter sets inside samples; they are chosen when a stream changed its
        // parameter sets, because those were left in-band.
        var sampleEntry = new BoxWriter(codec == VideoCodec.H264
            ? paramSetsChanged ? "avc3" : "avc1"
            : paramSetsChanged ? "hev1" : "hvc1");
        sampleEntry.Append(6); // reserved
        sampleEntry.Append((ushort) 1); // data_reference_index
        sampleEntry.Append(16); // pre_defined + reserved
        sampleEntry.Append((ushort) width);
        sampleEntry.Append((ushort) height);
        sampleEntry.Append(0x480000u); // horizresolution 72 dpi
        sampleEntry.Append(0x480000u); // vertresolution 72 dpi
        sampleEntry.Append(0u); // reserved
        sampleEntry.Append((ushort) 1); // frame_count
        sampleEntry.Append(32); // compressorname
        sampleEntry.Append((ushort) 24); // depth
        sampleEntry.Append((ushort) 0xFFFF); // pre_defined
        // The parameter sets captured at this point are the only ones in the sample description.
        sampleEntry.Append(codec == VideoCodec.H264 ? BuildAvcC(sps, pps) : BuildHvcC(vps, sps, pps, !paramSetsChanged));
        stsd.Append(sampleEntry);
        stbl.Append(stsd);

        // Run-length encode the durations.
        var stts = new BoxWriter("stts");
        var runs = new List<(uint Count, uint Delta)>();
        foreach (var duration in durations)
        {
            // Consecutive equal durations collapse into one entry, so a constant-rate stream needs
            // a single stts entry.
            if (runs.Count > 0 && runs[^1].Delta == duration)
                runs[^1] = (runs[^1].Count + 1, duration);
            else
                runs.Add((1, duration));
        }

        stts.Append(0u);
        stts.Append((uint) runs.Count);
        foreach (var (count, delta) in runs)
        {
            stts.Append(count);
            stts.Append(delta);
        }

        stbl.Append(stts);

        if (compositionOffsets != null)
        {
            var ctts = new BoxWriter("ctts");
            ctts.Append(0u);
            ctts.Append((uint) compositionOffsets.Length);
            foreach (var offset in compositionOffsets)
            {
                ctts.Append(1u);
                // Negative offsets never reach here because they were shifted up to zero or more.
                ctts.Append((uint) offset);
            }

            stbl.Append(ctts);
        }

        var stss = new BoxWriter("stss");
        var syncSamples = sampleIsKey
            .Select((key, index) => (key, index))
            .Where(x => x.key)
            .Select(x => (uint) (x.index + 1))
            .ToList();
        stss.Append(0u);
        stss.Append((uint) syncSamples.Count);
        foreach (var sample in syncSamples)
            stss.Append(sample);
        stbl.Append(stss);

        // One sample per chunk.
        var stsc = new BoxWriter("stsc");
        stsc.Append(0u);
        stsc.Append(1u); // entry_count
        stsc.Append(1u); // first_chunk
        stsc.Append(1u); // samples_per_chunk
        stsc.Append(1u); // sample_description_index
        stbl.Append(stsc);

        var stsz = new BoxWriter("stsz");
        stsz.Append(0u);
        stsz.Append(0u); // sample_size: sizes follow
        stsz.Append((uint) sampleSizes.Count);
        foreach (var size in sampleSizes)
            stsz.Append((uint) size);
        stbl.Append(stsz);

        // Offsets grow with the mdat, so checking only the last one decides whether any needs 64
        // bits.
        var useCo64 = chunkOffsets.Count > 0 && chunkOffsets[^1] > uint.MaxValue;
        var stco = new BoxWriter(useCo64 ? "co64" : "stco");
        stco.Append(0u);
        stco.Append((uint) chunkOffsets.Count);
        foreach (var offset in chunkOffsets)
        {
            if (useCo64)
                stco.Append((ulong) offset);
            else
                stco.Append((uint) offset);
        }

        stbl.Append(stco);
        minf.Append(stbl);
        mdia.Append(minf);
        trak.Append(mdia);
        moov.Append(trak);
        return moov.Build();
    }

    /// <summary>
    ///     Builds a minimal avcC box from an SPS+PPS pair.
    /// </summary>
    private static BoxWriter BuildAvcC(byte[] sps, byte[] pps)
    {
        var avcC = new BoxWriter("avcC");
        avcC.Append((byte) 1);
        // profile_idc, constraint flags and level_idc are copied from the SPS bytes after its
        // one-byte NAL header; an SPS shorter than four bytes throws.
        avcC.Append(sps[1]);
        avcC.Append(sps[2]);
        avcC.Append(sps[3]);
        // The 4-byte length size must match the 4-byte prefixes written before each NAL in the
        // mdat.
        avcC.Append((byte) 0xFF); // 6 reserved bits of 1, 2 bits NAL_UNIT_LENGTH_SIZE_MINUS_1 = 3 (4 bytes)
        avcC.Append((byte) 0xE1); // 3 reserved bits of 1, 5 bits numOfSequenceParameterSets = 1
        avcC.Append((ushort) sps.Length);
        avcC.Append(sps);
        avcC.Append((byte) 1); // 1 numOfPictureParameterSets
        avcC.Append((ushort) pps.Length);
        avcC.Append(pps);
        return avcC;
    }

    private static BoxWriter BuildHvcC(byte[] vps, byte[] sps, byte[] pps, bool complete)
    {
        const int HevcNalHeaderSize = 2;
        const int SpsConfigOffset = 1; // skip vps id / max sub-layers / temporal nesting byte
        const int ProfileTierLevelSize = 12; // general profile, tier, compatibility, constraint and level fields

        // Emulation prevention bytes are removed first, otherwise the fixed offsets into the
        // profile fields could land on an inserted 0x03.
        var profileConfig = BitReader.ToRbsp(sps.AsSpan(HevcNalHeaderSize)).AsSpan(SpsConfigOffset, ProfileTierLevelSize);
        var profileIdc = profileConfig[0] & 0x1F;

        var hvcC = new BoxWriter("hvcC");
        hvcC.Append((byte) 1); // configurationVersion
        hvcC.Append(profileConfig.Slice(0, 1).ToArray()); // profile_space / tier / profile_idc
        hvcC.Append(profileConfig.Slice(1, 4).ToArray()); // general_profile_compatibility_flags
        hvcC.Append(profileConfig.Slice(5, 6).ToArray()); // general_constraint_indicator_flags (48 bits)
        hvcC.Append(profileConfig[11]); // general_level_idc
        hvcC.Append((ushort) 0xF000); // reserved + min_spatial_segmentation_idc = 0
        hvcC.Append((byte) 0xFC); // reserved + parallelismType = 0
        hvcC.Append((byte) 0xFD); // reserved + chromaFormat = 1 (YUV420)
        // Only profile 2 gets a bit depth of 10; every other profile is declared 8-bit.
        hvcC.Append((byte) (0xF8 | (profileIdc == 2 ? 2 : 0))); // reserved + bitDepthLumaMinus8 (2 for Main 10)
        hvcC.Append((byte) (0xF8 | (profileIdc == 2 ? 2 : 0))); // reserved + bitDepthChromaMinus8 (2 for Main 10)
        hvcC.Append((ushort) 0); // avgFrameRate unknown
        // lengthSizeMinusOne = 3 must match the 4-byte prefixes in the mdat.
        hvcC.Append((byte) 0x0F); // constantFrameRate=0, numTemporalLayers=1, temporalIdNested=1, lengthSizeMinusOne=3
        hvcC.Append((byte) 0x03); // numOfArrays
        foreach (var (nalType, nal) in new[] { (32, vps), (33, sps), (34, pps) })
        {
            // The top bit is array_completeness: every parameter set of that type is in the
            // description, which is not so when the sets change inside the samples (hev1).
            hvcC.Append((byte) ((complete ? 0x80 : 0) | nalType));
            hvcC.Append((ushort) 1);
            hvcC.Append((ushort) nal.Length);
            hvcC.Append(nal);
        }

        return hvcC;
    }

    private static void AppendUnityMatrix(BoxWriter box)
    {
        // Identity transform: 16.16 values with the last entry in 2.30 format.
        foreach (var entry in (uint[]) [0x10000, 0, 0, 0, 0x10000, 0, 0, 0, 0x40000000])
            box.Append(entry);
    }

    private static void DrainChannel(ref BuildState build)
    {
        while (build.AccessUnits.TryTake(out var accessUnit))
        {
            // Only leading non-key units are skipped; once a keyframe has been written, HaveParams
            // stays true and every later unit is kept.
            if (!build.HaveParams && !accessUnit.Key)
            {
                // Capture parameter sets from the leading AUs before the first keyframe so the sample description
                // has something to describe; the frames themselves are dropped.
                foreach (var nal in accessUnit.Nals)
                {
                    // H.264 stores the NAL type in the low 5 bits of the first byte; H.265 uses
                    // bits 1 to 6.
                    var type = build.Codec == VideoCodec.H264 ? nal[0] & 0x1F : (nal[0] >> 1) & 0x3F;
                    var isParam = build.Codec == VideoCodec.H264 ? type is 7 or 8 : type is 32 or 33 or 34;
                    if (isParam)
                        build.ParamSets.TryAdd(type, nal);
                }

                build.SkippedLeadingFrames++;
                continue;
            }

            // Offsets are positions in the mdat stream, so the caller must turn them into file
            // offsets before writing the chunk table.
            var offset = build.Mdat.Position;
            var length = 0;
            foreach (var nal in accessUnit.Nals)
            {
                // Parameter sets matching the stored ones are not written in-band — having both is legal but
                // noise. Newly seen ones go into the sample description; changed ones stay in-band.
                var type = build.Codec == VideoCodec.H264 ? nal[0] & 0x1F : (nal[0] >> 1) & 0x3F;
                var isParam = build.Codec == VideoCodec.H264
                    ? type is 7 or 8
                    : type is 32 or 33 or 34;
                if (isParam)
                {
                    // A type first seen after writing began is kept out of the sample and added to
                    // the description, which is only built at the end.
                    if (!build.ParamSets.TryGetValue(type, out var existing))
                    {
                        build.ParamSets[type] = nal; // late-learned parameter set goes into the sample description
                        continue;
                    }
                    else if (existing.AsSpan().SequenceEqual(nal))
                    {
                        continue;
                    }
                    else
                    {
                        // A differing set stays in the sample and is written in-band; the
                        // description keeps the first version.
                        build.ParamSetsChanged = true;
                    }
                }

                BinaryPrimitives.WriteInt32BigEndian(build.LengthPrefix, nal.Length);
                build.Mdat.Write(build.LengthPrefix);
                build.Mdat.Write(nal);
                // Each NAL costs 4 prefix bytes plus its length, which is the size recorded for
                // the sample.
                length += 4 + nal.Length;
            }

            build.SampleOffsets.Add(offset);
            build.SampleSizes.Add(length);
            build.SampleIsKey.Add(accessUnit.Key);
            build.Pts.Add(accessUnit.Pts);
            // Set after the first written unit, which is either a keyframe or any unit once
            // parameters were captured.
            build.HaveParams = true;
        }
    }

    private sealed class BoxWriter(string type)
    {
        private readonly MemoryStream _body = new();

        public void Append(byte value) =>
            _body.WriteByte(value);

        public void Append(ushort value)
        {
            Span<byte> buffer = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
            _body.Write(buffer);
        }

        public void Append(uint value)
        {
            Span<byte> buffer = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
            _body.Write(buffer);
        }

        public void Append(ulong value)
        {
            Span<byte> buffer = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(buffer, value);
            _body.Write(buffer);
        }

        /// <summary>
        /// Appends this many zero bytes; an int argument means padding, not a 32-bit value.
        /// </summary>
        public void Append(int count) =>
            _body.Write(new byte[count]);

        public void Append(string value) =>
            _body.Write(Encoding.ASCII.GetBytes(value));

        public void Append(byte[] bytes) =>
            _body.Write(bytes);

        public void Append(BoxWriter child) =>
            _body.Write(child.Build());

        public byte[] Build()
        {
            var output = new byte[8 + _body.Length];
            // The size covers the 8-byte header itself; boxes over 4 GiB are not supported by this
            // 32-bit size.
            BinaryPrimitives.WriteUInt32BigEndian(output, (uint) output.Length);
            Encoding.ASCII.GetBytes(type, output.AsSpan(4));
            _body.ToArray().CopyTo(output, 8);
            return output;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BuildState
    {
        public AccessUnitBuilder AccessUnits;
        public bool HaveParams;
        public VideoCodec Codec;
        public Dictionary<int, byte[]> ParamSets;
        public int SkippedLeadingFrames;
        public FileStream Mdat;
        public bool ParamSetsChanged;
        /// <summary>
        /// Reused 4-byte buffer for each NAL length prefix, so no allocation per NAL.
        /// </summary>
        public byte[] LengthPrefix;
        public List<long> SampleOffsets;
        public List<int> SampleSizes;
        public List<bool> SampleIsKey;
        public List<long?> Pts;
    }
}
