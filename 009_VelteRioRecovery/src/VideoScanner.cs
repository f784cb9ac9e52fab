/*
 * Carves video recordings out of a raw source by reading it in large overlapping windows and
 * testing each window for container headers, user-defined signatures, file-system boot sectors and
 * DVR marker strings. Run drives the loop: FindMatches returns offset-sorted candidates, TryProbe
 * or TryCustom turns each into a Recording, and the cursor then jumps past any recording that
 * reaches beyond the window. The probe list, the shared SourceReader and the id counter are set up
 * once in the constructor and reused by every call. After the loop, found pieces may be merged by
 * FragmentReconstructor, and marker hits are turned into recorder detections.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Dvr;
using VelteRio.Video;
using VelteRio.Video.Containers;

namespace VelteRio.Recovery;

/// <summary>
/// VIDEO KURTARMA MOTORU.
///
/// Kaynak bloklar halinde okunur; her blokta bilinen konteyner başlangıçları ve
/// kullanıcı tanımlı imzalar aranır. Bulunan başlangıçlar ilgili ayrıştırıcıyla
/// çözülür, istenirse sonunda parçalar yeniden birleştirilir.
/// </summary>
public sealed class VideoScanner
{
    private readonly IReadOnlySource _source;
    private readonly ScanOptions _options;
    private readonly EvidenceLog? _log;
    private readonly SourceReader _reader;
    /// <summary>
    /// Direct probes are tested only at step-aligned positions inside FindMatches; non-direct
    /// probes (DHAV, MPEG-PS) are found by searching for a fixed prefix at every byte. List order
    /// matters, because the first direct probe that accepts a position wins.
    /// </summary>
    private readonly List<(IContainerProbe Probe, bool Direct)> _probes = new();
    /// <summary>
    /// Shared by TryProbe and TryCustom, so ids follow discovery order across both kinds, e.g.
    /// REC0001, REC0002.
    /// </summary>
    private int _nextId = 1;

    public VideoScanner(IReadOnlySource source, ScanOptions options, EvidenceLog? log = null, BadSectorMap? badSectors = null)
    {
        _source = source;
        _options = options;
        _log = log;
        _reader = new SourceReader(new SafeReader(source, options.Read, badSectors), 24);

        var formats = options.EffectiveFormats;
        if (formats.Contains(ContainerKind.Mp4) || formats.Contains(ContainerKind.Mov))
            _probes.Add((new Mp4Probe(), true));
        if (formats.Contains(ContainerKind.Avi)) _probes.Add((new AviProbe(), true));
        if (formats.Contains(ContainerKind.ImkhPs)) _probes.Add((new ImkhProbe(), true));
        if (formats.Contains(ContainerKind.MpegTs)) _probes.Add((new TsProbe(), true));
        if (formats.Contains(ContainerKind.RawH265)) _probes.Add((new RawEsProbe(VideoCodec.H265), true));
        if (formats.Contains(ContainerKind.RawH264)) _probes.Add((new RawEsProbe(VideoCodec.H264), true));
        if (formats.Contains(ContainerKind.Dhav)) _probes.Add((new DhavProbe(), false));
        if (formats.Contains(ContainerKind.MpegPs)) _probes.Add((new PsProbe(), false));
    }

    public SourceReader Reader => _reader;
    public BadSectorMap BadSectors => _reader.Safe.BadSectors;
    /// <summary>
    /// Raised on the scanning thread once per accepted piece, before reconstruction, so merged
    /// recordings are never reported through it.
    /// </summary>
    public event Action<Recording>? RecordingFound;

    /// <summary>
    /// Tek geçişte blokları sırayla tarar. <paramref name="progress"/> en çok
    /// 250 ms'de bir raporlanır. İptal desteklenir: iptal edilince o ana kadar bulunan
    /// kayıtlar yine <see cref="ScanResult"/> içinde döner.
    /// </summary>
    public ScanResult Run(IProgress<ScanProgress>? progress = null, CancellationToken ct = default,
        ManualResetEventSlim? pause = null)
    {
        // Rounds the start down to a sector boundary: StartOffset 1000 with 512-byte sectors gives
        // 512.
        long start = _options.StartOffset / _source.SectorSize * _source.SectorSize;
        long end = Math.Min(_source.Length, _options.EndOffset ?? _source.Length);
        // Alignment is rounded down to whole sectors but is never less than one sector: Alignment
        // 4096 gives 4096, Alignment 100 gives 0 and therefore 512.
        int step = Math.Max(_source.SectorSize, _options.Alignment / _source.SectorSize * _source.SectorSize);
        // Block size is cut to a multiple of the step, with a floor of 1 MiB: 3 MiB + 100 with
        // step 4096 gives 3 MiB.
        int blockBytes = Math.Max(1 << 20, _options.BlockBytes / step * step);

        var result = new ScanResult
        {
            SourceName = _source.DisplayName, Mode = _options.Mode, ScannedFrom = start, ScannedTo = start
        };
        var sw = Stopwatch.StartNew();
        _log?.Info(ScannerStrings.ScannerInfo,
            $"Mode={_options.Mode}, Source={_source.DisplayName}, Range={start:X}-{end:X}, Block={blockBytes >> 20}MiB, " +
            $"Containers={string.Join(",", _options.EffectiveFormats.OrderBy(c => c))}, " +
            $"Custom={(_options.CustomSignatures.Count > 0 ? $"{_options.CustomSignatures.Count} off" : ScannerStrings.ScannerOff)}");

        // Only markers of at least 7 characters are searched, as ASCII bytes; with FindMarkers off
        // the empty list skips the marker step entirely.
        var markers = _options.FindMarkers ? DvrRegistry.AllMarkers.Where(m => m.Length >= 7).Select(m => (m, Encoding.ASCII.GetBytes(m))).ToList() : new();
        var markerHits = new Dictionary<string, List<DvrEvidence>>();

        var recordings = new List<Recording>();
        // The extra 4096 bytes past the block form a tail, so headers that start near the block's
        // end can still be read whole (up to 1024 bytes for direct probes, 1152 for boot sectors).
        var window = new byte[blockBytes + 4096];
        long cursor = start;
        long coveredUntil = start;
        var lastProgress = DateTime.MinValue;

        try
        {
            while (cursor < end)
            {
                ct.ThrowIfCancellationRequested();
                pause?.Wait(ct);

                // The read is clamped to the source length, not to end, so the tail may hold bytes
                // beyond the scan range; only starts below end count.
                int want = (int)Math.Min(window.Length, _source.Length - cursor);
                int got = _reader.Read(cursor, window.AsSpan(0, want));
                // A read that returns nothing ends the loop as though the range were finished.
                if (got <= 0) break;

                // Candidate starts are taken only from the first blockBytes bytes that were read
                // and that lie before end; the rest of the window serves as tail.
                int headerReadable = (int)Math.Min(Math.Min(blockBytes, got), end - cursor);
                var slice = window.AsSpan(0, got);

                var matches = FindMatches(window, got, headerReadable, cursor, step);

                if (_options.FindBootSectors)
                    FindBootSectors(slice, headerReadable, cursor, step, result);

                // DVR işaretçi taraması
                if (markers.Count > 0)
                {
                    // Markers are searched only in the header region, so a marker that crosses two
                    // blocks is not found.
                    foreach (var d in DvrDetector.Find(slice[..headerReadable], cursor, markers))
                        DvrDetector.Add(markerHits, d.label, d.offset);
                }

                foreach (var m in matches)
                {
                    // Skips candidates inside the first extent of a recording already accepted;
                    // this relies on matches being sorted by offset.
                    if (m.Offset < coveredUntil) continue;
                    ct.ThrowIfCancellationRequested();
                    Recording? rec = m.Probe is not null
                        ? TryProbe(m.Probe, m.Offset, end)
                        : TryCustom(m.Custom!, m.Offset, end, matches);
                    if (rec is null) continue;

                    recordings.Add(rec);
                    coveredUntil = rec.Extents[0].End;
                    RecordingFound?.Invoke(rec);
                    // Logs the first 20 recordings and then every 500th one, to keep the log short
                    // on large sources.
                    if (recordings.Count <= 20 || recordings.Count % 500 == 0)
                        _log?.Info(ScannerStrings.ScannerInfo,
                            $"{rec.Container} {rec.Codec} {rec.Resolution} {Units.Bytes(rec.TotalBytes)} @{rec.SourceOffset:X}" +
                            (rec.Channel.HasValue ? $" CH:{rec.ChannelLabel}" : string.Empty) +
                            (rec.Start is { } ts ? $" Time={ts:yyyy-MM-dd HH:mm:ss}" : string.Empty) +
                            $" Total={recordings.Count}");
                }

                // Normally advances by one block. If a recording ran past it, the cursor jumps to
                // its end rounded down to the step, e.g. coveredUntil 40 MiB + 100 with step 4096
                // gives 40 MiB. The step floor guarantees progress.
                long nextCursor = cursor + headerReadable;
                if (coveredUntil > nextCursor)
                    nextCursor = coveredUntil / step * step;
                cursor = Math.Max(nextCursor, cursor + step);
                result.ScannedTo = Math.Min(cursor, end);

                // lastProgress starts at MinValue, so the first pass always reports; after that,
                // reports come at most every 250 ms.
                if (progress is not null && (DateTime.UtcNow - lastProgress).TotalMilliseconds > 250)
                {
                    lastProgress = DateTime.UtcNow;
                    // The 0.001 s floor keeps the rate finite just after start.
                    double bps = (result.ScannedTo - start) / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                    TimeSpan? eta = bps > 0 ? TimeSpan.FromSeconds((end - result.ScannedTo) / bps) : null;
                    progress.Report(new ScanProgress(result.ScannedTo - start, end - start, recordings.Count, bps, eta,
                        ScannerStrings.ScannerStageCarving, BadSectors.TotalBytes));
                }
            }

            // Set only when the loop exits without cancellation.
            result.Completed = true;
        }
        catch (OperationCanceledException)
        {
            // Reached through ThrowIfCancellationRequested or pause.Wait(ct); the recordings found
            // so far stay in the list and flow into the result below.
            result.Cancelled = true;
            _log?.Warn(ScannerStrings.ScannerInfo, $"Offset={result.ScannedTo:X}, Progress={100.0 * (result.ScannedTo - start) / Math.Max(1, end - start):F1}%");
        }

        result.FragmentsFound = recordings.Count;

        // Parçaları birleştir
        if (_options.ReconstructFragments && recordings.Count > 1)
        {
            progress?.Report(new ScanProgress(end - start, end - start, recordings.Count, 0, TimeSpan.Zero,
                ScannerStrings.ScannerStageReconstructing, BadSectors.TotalBytes));
            var merged = FragmentReconstructor.Reconstruct(recordings, _reader, _log);
            result.RecordingsReconstructed = merged.Count(r => r.Reconstructed);
            recordings = merged;
        }

        foreach (var rec in recordings)
            result.Recordings.Add(rec);
        // Turns the marker hits gathered across all blocks into recorder detections.
        result.Recorders.AddRange(DvrDetector.Conclude(markerHits));

        result.UnreadableBytes = BadSectors.TotalBytes;
        result.BadRanges = BadSectors.Count;
        result.Elapsed = sw.Elapsed;
        _log?.Info(ScannerStrings.ScannerInfo, $"Completed={result.Completed}, Elapsed={sw.Elapsed:c}, Fragments={result.FragmentsFound}, Recordings={result.Recordings.Count}, Reconstructed={result.RecordingsReconstructed}, Unreadable={Units.Bytes(result.UnreadableBytes)}, BadRanges={result.BadRanges}");
        foreach (var det in result.Recorders)
            _log?.Info(ScannerStrings.ScannerDvrInfo, det.Summary);

        return result;
    }

    /// <summary>
    /// Blok içinde konteyner başlangıçlarını arar. Doğrudan ayrıştırıcılar ve özel
    /// imzalar arama adımı hizasında, 1 MB'lık dilimler halinde paralel denenir;
    /// DHAV ve MPEG-PS ayrıştırıcıları için sabit önek her bayt konumunda aranır.
    /// Sonuç konuma göre sıralı döner.
    /// </summary>
    private List<SignatureMatch> FindMatches(
        byte[] block, int total, int headerReadable, long baseOffset, int searchStep)
    {
        var found = new List<SignatureMatch>();
        // Each 1 MiB shard writes only its own slot in shardHits, so no locking is needed, and
        // concatenating the slots in shard order keeps positions ascending before the final sort.
        var probes = _probes.Where(x => x.Direct).Select(x => x.Probe).ToArray();
        if (probes.Length > 0 || _options.CustomSignatures.Count > 0)
        {
            // Ceiling division: a header region of 2.5 MiB gives 3 shards.
            int shards = (headerReadable + (1 << 20) - 1) >> 20;
            var shardHits = new List<SignatureMatch>[shards];
            Parallel.For(0, shards, shard =>
            {
                var local = new List<SignatureMatch>();
                int start = shard << 20;
                int end = Math.Min(headerReadable, start + (1 << 20));
                // The first position is the shard's first one on the step, which need not divide 1 MiB.
                for (int rel = (start + searchStep - 1) / searchStep * searchStep; rel < end; rel += searchStep)
                {
                    // The header may run past headerReadable into the tail, up to total bytes.
                    var header = block.AsSpan(rel, Math.Min(1024, total - rel));
                    // Positions whose first 16 bytes are all one value, such as zero fill, are
                    // skipped without testing any probe.
                    if (IsBlank(header.Slice(0, Math.Min(16, header.Length)))) continue;
                    // Only the first probe that accepts a position is recorded; custom signatures
                    // are all checked, so one position can yield several matches.
                    foreach (var p in probes)
                        if (p.LooksLikeStart(header)) { local.Add(new SignatureMatch(baseOffset + rel, p, null)); break; }
                    // A signature is tested only if its offset plus its length fit inside the
                    // header.
                    foreach (var sig in _options.CustomSignatures)
                        if (sig.OffsetInSector + sig.Pattern.Length <= header.Length &&
                            header.Slice(sig.OffsetInSector, sig.Pattern.Length).SequenceEqual(sig.Pattern))
                            local.Add(new SignatureMatch(baseOffset + rel, null, sig));
                }

                shardHits[shard] = local;
            });
            foreach (var local in shardHits) found.AddRange(local);
        }

        // Hizaya bağlı olmayan ayrıştırıcılar: sabit öneki her konumda ara
        foreach (var (probe, direct) in _probes)
        {
            if (direct) continue;
            // DHAV uses its ASCII tag; MPEG-PS uses the pack start code 00 00 01 BA. Each hit is
            // then checked by the probe with up to 64 bytes.
            ReadOnlySpan<byte> pattern = probe.Kind == ContainerKind.Dhav ? "DHAV"u8 : new byte[] { 0, 0, 1, 0xBA };
            var span = block.AsSpan(0, headerReadable);
            int pos = 0;
            while (pos < span.Length)
            {
                int idx = span[pos..].IndexOf(pattern);
                if (idx < 0) break;
                int hit = pos + idx;
                if (probe.LooksLikeStart(block.AsSpan(hit, Math.Min(64, total - hit))))
                    found.Add(new SignatureMatch(baseOffset + hit, probe, null));
                // Moving one byte past the hit lets overlapping prefixes be found too.
                pos = hit + 1;
            }
        }

        // Run's skipping and TryCustom's search for the next match both depend on this ascending
        // order.
        found.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return found;
    }

    /// <summary>
    /// An empty span counts as blank. Otherwise the span is blank when every byte equals the first
    /// one, whatever that value is.
    /// </summary>
    private static bool IsBlank(ReadOnlySpan<byte> s)
    {
        if (s.Length == 0) return true;
        byte first = s[0];
        foreach (byte b in s) if (b != first) return false;
        return true;
    }

    private Recording? TryProbe(IContainerProbe probe, long offset, long end)
    {
        ProbeResult? r;
        try
        {
            // The probe may read no further than the scan end and MaxRecordingBytes allow.
            r = probe.Probe(_reader, offset, Math.Min(_options.MaxRecordingBytes, end - offset));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException or ArgumentException or InvalidDataException)
        {
            // Only these parse-related exceptions count as "not a recording"; any other exception
            // propagates out of Run.
            return null; // olağan kesme
        }

        // A length outside the Min/Max range rejects the candidate, and no id is used for it.
        if (r is null || r.Length < _options.MinRecordingBytes || r.Length > _options.MaxRecordingBytes) return null;
        if (!HasMinimumProbeEvidence(r)) return null;

        return RecordingFactory.Create($"REC{_nextId++:D4}", r, offset, _reader);
    }

    /// <summary>
    /// Each container needs different proof. MP4/MOV pass with a known codec or more than 64 KiB,
    /// AVI with a codec or frames, DHAV with frames, and every other kind needs both frames and a
    /// known codec.
    /// </summary>
    private static bool HasMinimumProbeEvidence(ProbeResult result) => result.Kind switch
    {
        ContainerKind.Mp4 or ContainerKind.Mov =>
            result.Codec != VideoCodec.Unknown || result.Length > 65536,
        ContainerKind.Avi => result.Codec != VideoCodec.Unknown || result.FrameCount > 0,
        ContainerKind.Dhav => result.FrameCount > 0,
        _ => result.FrameCount > 0 && result.Codec != VideoCodec.Unknown,
    };

    /// <summary>
    /// The carved length runs from the match to the first of three points: the scan end, MaxBytes
    /// past the match, or the next match of any kind. For a match at 0x1000 with MaxBytes 1 MiB and
    /// the next match at 0x9000, that gives 0x8000 bytes.
    /// </summary>
    private Recording? TryCustom(CustomSignature sig, long offset, long end, List<SignatureMatch> all)
    {
        long maximum = Math.Min(end, offset + sig.MaxBytes);
        // sonraki eşleşmeye kadar
        foreach (var other in all)
            if (other.Offset > offset) { maximum = Math.Min(maximum, other.Offset); break; }
        long bytes = maximum - offset;
        if (bytes < _options.MinRecordingBytes) return null;

        var rec = new Recording
        {
            Id = $"REC{_nextId++:D4}",
            Container = ContainerKind.Unknown,
            Extents = new[] { new Extent(offset, bytes) },
            Notes = { string.Format(ScannerStrings.ScannerCustomCarveNoteTemplate, sig.Name, sig.Extension) },
            UnreadableBytes = _reader.UnreadableIn(offset, bytes),
            FileName = sig.Name + sig.Extension,
        };
        // With no container parsed, the best confidence is Fragmented; any unreadable byte in the
        // range lowers it to Corrupted.
        rec.Confidence = rec.UnreadableBytes > 0 ? Confidence.Corrupted : Confidence.Fragmented;
        return rec;
    }

    /// <summary>
    /// Blok içinde dosya sistemi önyükleme sektörlerini (NTFS, FAT, ext süper bloğu)
    /// arar ve bulunan bölümleri sonuca ekler.
    /// </summary>
    private static void FindBootSectors(ReadOnlySpan<byte> block, int total, long baseOffset, int step, ScanResult result)
    {
        // The cap is checked only on entry, so a single block can still push the count past 1000.
        if (result.Volumes.Count >= 1000) return; // aşırı sayıda eşleşmeye karşı üst sınır
        // Each candidate needs 1152 bytes (the superblock lies at +1024 and is 128 long), so
        // positions near the end of the slice depend on the tail bytes.
        for (int rel = 0; rel + 1024 + 128 <= block.Length && rel < total; rel += step)
        {
            var sec = block.Slice(rel, 512);
            string? fileSystem = null;
            string? hint = null;

            // The 0x55AA signature at bytes 510–511 marks a boot sector. Its 8-byte OEM id at
            // offset 3 identifies NTFS or FAT.
            if (sec[510] == 0x55 && sec[511] == 0xAA)
            {
                string oem = Encoding.ASCII.GetString(sec.Slice(3, 8));
                if (oem == "NTFS    ")
                    fileSystem = ScannerStrings.BootScanNtfs;
                else if (oem == "MSDOS5.0")
                    fileSystem = ScannerStrings.BootScanFat;
                else
                {
                    // For FAT32 the type string at offset 82 is required, along with a
                    // bytes-per-sector value of 512 or 4096 read at offset 11.
                    bool fat32 = Encoding.ASCII.GetString(sec.Slice(82, 5)) == "FAT32";
                    if (fat32)
                    {
                        ushort bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sec[11..]);
                        fat32 = bytesPerSector == 512 || bytesPerSector == 4096;
                    }
                    if (fat32)
                        fileSystem = "FAT32";
                }

                if (fileSystem is not null)
                    hint = ScannerStrings.BootScanCarvedHint;
            }
            else
            {
                // ext2/3/4 süper bloğu bölüm başından 1024 bayt sonra yer alır
                var superBlock = block.Slice(rel + 1024, 128);
                // The ext magic 0xEF53 at 56 and a log block size of at most 6 at 24 are required.
                // State 1–3 at 58, revision level at most 1 at 76, and non-zero block and inode
                // counts at 4 and 0 must also hold.
                if (BinaryPrimitives.ReadUInt16LittleEndian(superBlock[56..]) == 0xEF53 &&
                    BinaryPrimitives.ReadUInt32LittleEndian(superBlock[24..]) <= 6)
                {
                    ushort state = BinaryPrimitives.ReadUInt16LittleEndian(superBlock[58..]);
                    if (state >= 1 && state <= 3 &&
                        BinaryPrimitives.ReadUInt32LittleEndian(superBlock[76..]) <= 1 &&
                        BinaryPrimitives.ReadUInt32LittleEndian(superBlock[4..]) > 0 &&
                        BinaryPrimitives.ReadUInt32LittleEndian(superBlock) > 0)
                    {
                        fileSystem = ScannerStrings.BootScanExt;
                        hint = ScannerStrings.BootScanExtHint;
                    }
                }
            }

            // The volume is reported at the candidate position, which is the partition start even
            // when the evidence was the superblock 1024 bytes later.
            if (fileSystem is not null)
                result.Volumes.Add(new FoundVolume(baseOffset + rel, fileSystem, hint));
        }
    }

    /// <summary>
    /// In every match created here exactly one of Probe or Custom is set, and Run picks TryProbe or
    /// TryCustom by checking Probe.
    /// </summary>
    private readonly record struct SignatureMatch(long Offset, IContainerProbe? Probe, CustomSignature? Custom);
}
