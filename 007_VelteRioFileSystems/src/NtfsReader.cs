/*
 * Finds deleted and live files on an NTFS volume by reading the Master File Table (MFT) directly
 * from disk and turning each record into a path plus the disk byte ranges that hold its data.
 * TryOpen checks the boot sector, works out the cluster and record sizes, and takes the run list
 * of record 0's unnamed $DATA as the map from MFT byte positions to disk clusters. ListFiles makes
 * two passes: first it parses every readable base record into a FileRec keyed by record number,
 * then it loads the $Bitmap contents into the bitmap field. Finally it rebuilds paths and extents,
 * counting clusters of deleted files that the bitmap now marks as allocated. ReadRecord and
 * ResidentExtents both rely on MftOffset for that translation.
 */
using System.Buffers.Binary;
using System.Text;
using VelteRio.Core;
using VelteRio.Disk;

namespace VelteRio.FileSystems;

/// <summary>
/// NTFS MFT reading for deleted files.
/// <para><b>전제</b>: 디스크가 클린 언마운트된 Windows 볼륨이라고 가정한다(일반적인 데이터
/// 볼륨). $LogFile 리플레이가 없으므로 더티 볼륨에서는 MFT 레코드가 과거 상태일 수 있다.</para>
/// </summary>
public sealed class NtfsReader : IFileSystemReader
{
    private readonly IReadOnlySource disk;
    /// <summary>
    /// Byte offset of the volume's first sector on the source; every disk address computed here
    /// adds it.
    /// </summary>
    private readonly long volOffset;
    private readonly int bytesPerCluster;
    private readonly int recordSize;
    private readonly int sectorSize;
    private readonly List<(long vcn, long lcn, long count)> mftRuns;
    /// <summary>
    /// Size of the $MFT data in bytes; ReadRecord refuses records that would end past it, which
    /// bounds the record count in ListFiles.
    /// </summary>
    private readonly long mftSize;
    /// <summary>
    /// Stays null until ListFiles reads $Bitmap, so IsAllocated reports every cluster as free
    /// before then.
    /// </summary>
    private byte[]? bitmap;

    private NtfsReader(IReadOnlySource d, long o, int bpc, int rs, int bps,
                       List<(long, long, long)> r, long ms)
    { disk = d; volOffset = o; bytesPerCluster = bpc; recordSize = rs; sectorSize = bps; mftRuns = r; mftSize = ms; }

    public string Name => "NTFS";

    public static NtfsReader? TryOpen(IReadOnlySource src, long vol)
    {
        var boot = PartitionReader.ReadBytes(src, vol, 512);
        if (boot is null || Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") return null;

        int bps = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        int spc = boot[13];
        if (bps is not (512 or 1024 or 2048 or 4096) || spc == 0) return null;
        // Values above 128 encode a power of two, e.g. spc 0xF4 (244) gives 1 << 12 = 4096 bytes.
        int bpc = spc <= 128 ? bps * spc : 1 << (256 - spc);

        long mftLcn = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(48));
        sbyte rv = (sbyte)boot[64];
        // Positive values count clusters; negative ones are a power of two, e.g. rv 2 with
        // 4096-byte clusters gives 8192, rv -10 gives 1 << 10 = 1024.
        int rs = rv > 0 ? rv * bpc : 1 << -rv;
        if (rs is < 512 or > 65536) return null;

        // Record 0 describes the $MFT itself, so its run list is the only way to reach records
        // stored in later fragments.
        var rec0 = PartitionReader.ReadBytes(src, vol + mftLcn * bpc, rs);
        if (rec0 is null || !ApplyFixup(rec0, bps)) return null;
        var mftData = FindAttribute(rec0, 0x80, onlyUnnamed: true);
        if (mftData is null || mftData.Value.Resident) return null;

        return new NtfsReader(src, vol, bpc, rs, bps, mftData.Value.Runs!, mftData.Value.Size);
    }

    /// <summary>NTFS fixup 적용. 다중 섹터 레코드(rs &gt; 한 섹터)도 처리한다.</summary>
    internal static bool ApplyFixup(byte[] rec, int sectorSize)
    {
        if (rec.Length < 48 || rec[0] != (byte)'F' || rec[1] != (byte)'I' || rec[2] != (byte)'L' || rec[3] != (byte)'E')
            return false;
        // usOff locates the update sequence array: first the signature word, then one saved word
        // for each sector.
        int usOff = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(4));
        int usCount = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(6));
        if (usOff + usCount * 2 > rec.Length || usCount < 2) return false;
        ushort sig = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(usOff));

        for (int i = 1; i < usCount; i++)
        {
            // Each sector ends in the signature word. With 512-byte sectors and usCount 3 the
            // checks fall at 510 and 1022, and those bytes are restored from usOff+2 and usOff+4.
            // A mismatch indicates a torn write, and the record is rejected.
            int off = i * sectorSize - 2;
            // Stops once the array would reach past a shorter buffer instead of failing.
            if (off + 2 > rec.Length) break;
            if (BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off)) != sig) return false;
            rec[off] = rec[usOff + i * 2];
            rec[off + 1] = rec[usOff + i * 2 + 1];
        }
        return true;
    }

    private static IEnumerable<(int type, int offset, int len)> EnumAttributes(byte[] rec)
    {
        // The word at offset 20 is the offset of the first attribute. Each attribute's header
        // gives its length, so the walk hops from one header to the next.
        int p = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(20));
        while (p + 16 <= rec.Length)
        {
            int type = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(p));
            if (type == -1 || type == 0) yield break;                  // 0xFFFFFFFF / 0 = 종료 마커
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(p + 4));
            // A length below 16 or one running past the record ends the walk, which also prevents
            // an endless loop on a zero length.
            if (len < 16 || p + len > rec.Length) yield break;
            yield return (type, p, len);
            p += len;
        }
    }

    private static AttrInfo? FindAttribute(byte[] rec, int wantType, bool onlyUnnamed)
    {
        foreach (var (type, off, len) in EnumAttributes(rec))
        {
            if (type != wantType) continue;
            // Byte 9 is the attribute name length; zero means the unnamed (default) stream.
            if (onlyUnnamed && rec[off + 9] != 0) continue;
            return ParseAttribute(rec, off, len);
        }
        return null;
    }

    private static AttrInfo ParseAttribute(byte[] rec, int off, int len)
    {
        int type = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(off));
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 12));
        // Byte 8 is the non-resident flag. Resident values sit inside the record at the offset
        // stored at +20, with their length at +16.
        if (rec[off + 8] == 0)
        {
            if (len < 24) return new AttrInfo(type, true, [], null, 0, flags, 0);
            long vlen = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(off + 16));
            int voff = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 20));
            // A value that claims to extend past the attribute yields an empty array instead of a
            // partial one.
            var v = voff + vlen <= len ? rec.AsSpan(off + voff, (int)vlen).ToArray() : [];
            return new AttrInfo(type, true, v, null, v.Length, flags, 0);
        }
        // Non-resident headers are at least 64 bytes; a shorter one yields an empty run list.
        if (len < 64) return new AttrInfo(type, false, null, new List<(long, long, long)>(), 0, flags, 0);
        // Starting VCN (+16), run list offset (+32) and real data size (+48) come from the
        // non-resident header.
        long start = BinaryPrimitives.ReadInt64LittleEndian(rec.AsSpan(off + 16));
        int runOff = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 32));
        long dataSize = BinaryPrimitives.ReadInt64LittleEndian(rec.AsSpan(off + 48));
        var runBytes = runOff <= len ? rec.AsSpan(off + runOff, len - runOff) : ReadOnlySpan<byte>.Empty;
        return new AttrInfo(type, false, null, ParseDataRuns(runBytes, start), dataSize, flags, start);
    }

    /// <summary>
    /// 데이터 런 디코딩. (vcn, lcn, clusterCount) 목록.
    /// 희소 런(lcn = -1)은 VCN 위치만 채우고 LCN은 건너뛴다.
    /// </summary>
    internal static List<(long vcn, long lcn, long count)> ParseDataRuns(ReadOnlySpan<byte> runs, long startVcn)
    {
        var result = new List<(long, long, long)>();
        long vcn = startVcn, lcn = 0;
        int i = 0;
        while (i < runs.Length && runs[i] is not 0x00)
        {
            // The low nibble gives the byte count of the length field and the high nibble that of
            // the offset field. For example, header 0x21 means 1 length byte followed by 2 offset
            // bytes.
            int lenSize = runs[i] & 0x0F, offSize = runs[i] >> 4;
            if (lenSize == 0 || lenSize > 8 || offSize > 8 || i + 1 + lenSize + offSize > runs.Length) break;
            long count = 0;
            for (int b = 0; b < lenSize; b++) count |= (long)runs[i + 1 + b] << (8 * b);

            // Sparse runs still advance vcn so later runs keep their correct file positions.
            if (offSize == 0) { result.Add((vcn, -1, count)); }      // sparse
            else
            {
                long off = 0;
                for (int b = 0; b < offSize; b++) off |= (long)runs[i + 1 + lenSize + b] << (8 * b);
                // Offsets are signed and relative to the previous run's LCN. For example, a single
                // byte 0xF0 is 240 - 256 = -16 clusters.
                if ((runs[i + 1 + lenSize + offSize - 1] & 0x80) != 0) off -= 1L << (8 * offSize);
                lcn += off;
                result.Add((vcn, lcn, count));
            }
            vcn += count;
            i += 1 + lenSize + offSize;
        }
        return result;
    }

    private byte[]? ReadRecord(long index)
    {
        // The MFT can be fragmented and clusters can be smaller than a record, so the record is
        // assembled one cluster-sized piece at a time.
        long off = index * recordSize;
        if (off + recordSize > mftSize) return null;
        var buf = new byte[recordSize];
        for (int done = 0; done < recordSize;)
        {
            long at = MftOffset(off + done);
            if (at < 0) return null;          // MFT 런은 희소일 수 없다
            long within = (off + done) % bytesPerCluster;
            // Limits each read to the end of the current cluster, since the next cluster may lie
            // elsewhere on disk.
            int n = (int)Math.Min(recordSize - done, bytesPerCluster - within);
            var part = PartitionReader.ReadBytes(disk, at, n);
            if (part == null) return null;
            part.CopyTo(buf, done);
            done += n;
        }
        // Fixup runs on the assembled buffer because the sector tails span all the pieces.
        if (!ApplyFixup(buf, sectorSize)) return null;
        return buf;
    }

    /// <summary>Disk offset of byte <paramref name="pos"/> of the $MFT; -1 where no run maps it.</summary>
    private long MftOffset(long pos)
    {
        long vcn = pos / bytesPerCluster;
        // With 4096-byte clusters, pos 10000 is VCN 2. Run (vcn 0, lcn 100, count 8) maps it to
        // volOffset + 100*4096 + 10000. A default tuple (count 0) signals that no run covers the
        // VCN.
        var run = mftRuns.FirstOrDefault(r => vcn >= r.vcn && vcn < r.vcn + r.count);
        return run.count == 0 || run.lcn < 0 ? -1 : volOffset + (run.lcn - run.vcn) * bytesPerCluster + pos;
    }

    private bool IsAllocated(long lcn)
    {
        // Bits run from least significant first: LCN 10 is bit 2 of byte 1. LCNs beyond the bitmap
        // count as free.
        return bitmap != null && lcn / 8 < bitmap.Length && (bitmap[lcn / 8] & (1 << (int)(lcn % 8))) != 0;
    }

    public IReadOnlyList<FsFile> ListFiles(int maxFiles, CancellationToken ct)
    {
        long totalRecords = mftSize / recordSize;
        var meta = new Dictionary<long, FileRec>();

        // 1차: 모든 레코드 해석(사용 중·삭제 모두)
        for (long i = 0; i < totalRecords; i++)
        {
            // Checks cancellation once every 1024 records.
            if ((i & 0x3FF) == 0) ct.ThrowIfCancellationRequested();
            var rec = ReadRecord(i);
            if (rec is null) continue;

            // Flag bit 1 means in use, bit 2 means directory; deleted records are kept, not
            // skipped.
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(22));
            // base record가 아닌 것(base≠0)은 제외.
            if ((BinaryPrimitives.ReadInt64LittleEndian(rec.AsSpan(32)) & 0xFFFFFFFFFFFFL) != 0) continue;

            var fr = new FileRec { inUse = (flags & 1) != 0, isDir = (flags & 2) != 0 };
            int nameRank = -1;
            AttrInfo? data = null;
            bool hasAttrList = false;

            foreach (var (type, off, len) in EnumAttributes(rec))
            {
                switch (type)
                {
                    case 0x10:  // $STANDARD_INFORMATION
                        var sa = ParseAttribute(rec, off, len).Bytes;
                        if (sa != null && sa.Length >= 16)
                        {
                            fr.created = Filetime(sa, 0);
                            fr.modified = Filetime(sa, 8);
                        }
                        break;

                    case 0x30:  // $FILE_NAME
                        var b = ParseAttribute(rec, off, len).Bytes;
                        // 여러 $FILE_NAME 중 DOS 아님(≠2)을 우선한다.
                        if (b != null && b.Length >= 66)
                        {
                            // Byte 65 is the name namespace. Only a strictly better rank replaces
                            // the current name, so the first non-DOS name wins and a DOS name is
                            // used only when it is the sole one.
                            int rank = b[65] != 2 ? 1 : 0;
                            if (rank > nameRank)
                            {
                                nameRank = rank;
                                // The low 48 bits of the parent reference hold its record number.
                                fr.parent = BinaryPrimitives.ReadInt64LittleEndian(b) & 0xFFFFFFFFFFFFL;
                                // Byte 64 is the name length in UTF-16 characters, clipped to the
                                // bytes actually present.
                                fr.name = Encoding.Unicode.GetString(b, 66, Math.Min(b[64] * 2, b.Length - 66));
                            }
                        }
                        break;

                    case 0x20:  // $ATTRIBUTE_LIST
                        hasAttrList = true;
                        break;

                    case 0x80:  // $DATA
                        // Only the first unnamed $DATA is kept. Named streams are ignored.
                        if (rec[off + 9] == 0 && !data.HasValue)
                        {
                            data = ParseAttribute(rec, off, len);
                            if (data.Value.Resident) fr.residentExtents = ResidentExtents(i, rec, off + BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 20)), data.Value.Size);
                        }
                        break;
                }
            }

            // Records without a $FILE_NAME never enter meta, so BuildPath cannot walk through
            // them.
            if (fr.name.Length == 0) continue;

            // With an $ATTRIBUTE_LIST the $DATA segments are gathered from every record it names.
            if (hasAttrList && !fr.isDir) data = ResolveAttrList(rec) ?? data;
            if (data is { } d)
            {
                fr.resident = d.Resident; fr.size = d.Size; fr.compressed = (d.Flags & 0x1) != 0; fr.encrypted = (d.Flags & 0x4000) != 0; fr.sparse = (d.Flags & 0x8000) != 0;
                if (d.Runs != null) fr.runs = d.Runs;
            }

            meta[i] = fr;
        }

        // $Bitmap(6번 레코드): 클러스터 재사용 판정에 쓴다.
        if (meta.TryGetValue(6, out var bm) && bm.runs.Count > 0 && bm.size < 512 * 1024 * 1024)
            bitmap = ReadRuns(bm.runs, bm.size);

        // 2차: 경로 복원 + 일반 파일 수집
        var files = new List<FsFile>();
        foreach (var (id, fr) in meta)
        {
            if (files.Count >= maxFiles) break;
            // Records below 16 and names starting with '$' are NTFS system files. Directories and
            // empty files have nothing to recover.
            if (fr.isDir || id < 16 || fr.size <= 0 || fr.name.StartsWith('$')) continue;

            string path = BuildPath(meta, id);
            string method = fr.inUse ? "MFT exhaustive scan (live overwrite detection)" : "MFT 레코드 역추적 + 클러스터 재사용 분석";
            if (fr.resident) method = "MFT 레코드 내 상주 데이터 복원 (파일 이름이 다른 슬롯에 더 남아 있음)";
            if (fr.compressed) method += "; 압축됨 — 일부 손상";
            if (fr.encrypted) method += "; 암호화됨(EFS) — 프로그램의 키 없이는 복호화 불가";
            var extents = new List<Extent>();
            long remain = fr.size, reused = 0;
            foreach (var (vcn, lcn, count) in fr.runs.OrderBy(r => r.vcn))
            {
                if (remain <= 0) break;
                // Caps each run at what is left of the file size, so the last extent stops at the
                // real end rather than the cluster end.
                long want = Math.Min(remain, count * bytesPerCluster);
                // Sparse runs still use up remain but add no extent.
                if (lcn >= 0)
                {
                    long at = volOffset + lcn * bytesPerCluster;
                    if (extents.Count > 0 && extents[^1].End == at)
                        extents[^1] = new Extent(extents[^1].Offset, extents[^1].Length + want);  // 인접 런 병합
                    else
                        extents.Add(new Extent(at, want));
                    if (!fr.inUse) // 삭제된 파일만 비트맵 비교
                        for (long k = 0; k < (want + bytesPerCluster - 1) / bytesPerCluster; k++)
                            if (IsAllocated(lcn + k))
                                reused += bytesPerCluster;            // 원본 클러스터가 다시 쓰임
                }
                remain -= want;
            }
            if (fr.resident) extents.AddRange(fr.residentExtents);
            // Files with no locatable bytes are left out of the result.
            if (extents.Count == 0) continue;

            files.Add(new FsFile
            {
                Path = path, Size = fr.size, Extents = extents,
                Deleted = !fr.inUse, Created = fr.created, Modified = fr.modified,
                Method = method, ReusedBytes = reused
            });
        }
        return files;
    }

    /// <summary>$ATTRIBUTE_LIST가 가리키는 하위 레코드들에서 이름 없는 비상주 $DATA 런을 모은다.</summary>
    private AttrInfo? ResolveAttrList(byte[] rec)
    {
        var hit = FindAttribute(rec, 0x20, onlyUnnamed: false);
        if (hit is null) return null;
        // The list itself may be non-resident, in which case it is read from its runs; an
        // unreadable list gives an empty array.
        byte[] list = !hit.Value.Resident ? ReadRuns(hit.Value.Runs!, hit.Value.Size) ?? [] : hit.Value.Bytes!;

        var collected = new List<(long vcn, long lcn, long count)>();
        long totalSize = -1;
        ushort flags = 0;
        var seen = new HashSet<long>();
        // Each entry holds the type (+0), the entry length (+4), the name length (+6) and a record
        // reference (+16); entries shorter than 26 bytes end the scan.
        for (int q = 0; q + 26 <= list.Length;)
        {
            int type = (int)BinaryPrimitives.ReadUInt32LittleEndian(list.AsSpan(q));
            int entryLength = BinaryPrimitives.ReadUInt16LittleEndian(list.AsSpan(q + 4));
            if (entryLength < 26) break;
            if (type == 0x80 && list[q + 6] == 0)                       // unnamed $DATA
            {
                long recordNumber = BinaryPrimitives.ReadInt64LittleEndian(list.AsSpan(q + 16)) & 0xFFFFFFFFFFFFL;
                // A record listed more than once is read only once.
                if (seen.Add(recordNumber))
                {
                    var child = ReadRecord(recordNumber);
                    if (child != null)
                    {
                        var r = FindAttribute(child, 0x80, onlyUnnamed: true);
                        if (r is { Resident: false } x)
                        {
                            collected.AddRange(x.Runs!);
                            // Only the segment starting at VCN 0 carries the real size and flags.
                            // If none is found the size stays -1, and ListFiles later drops the
                            // file for having no positive size.
                            if (x.StartVcn == 0) { totalSize = x.Size; flags = x.Flags; }
                        }
                    }
                }
            }
            q += entryLength;
        }
        if (collected.Count != 0) return new AttrInfo(0x80, false, null, collected, totalSize, flags, 0);
        return null;
    }

    /// <summary>
    /// Where the resident value at <paramref name="at"/> in record <paramref name="index"/> lies on the
    /// disk. There each sector's last two bytes hold the update sequence number; the bytes they stand
    /// for are taken from the update sequence array, as the fixup does.
    /// </summary>
    private List<Extent> ResidentExtents(long index, byte[] rec, int at, long length)
    {
        int usArray = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(4));
        var extents = new List<Extent>();
        for (long end = at + length, pos = at; pos < end;)
        {
            // On disk, each sector's last two bytes hold the signature, not the data. With
            // 512-byte sectors, at 500 and length 20, the pieces are: bytes 500–509 in place, 2
            // bytes from the array entry for sector 0, then 512–519 in place.
            long sector = pos / sectorSize, tail = (sector + 1) * sectorSize - 2;
            long from = pos < tail ? pos : usArray + (sector + 1) * 2 + pos - tail;
            long n = Math.Min(end, pos < tail ? tail : tail + 2) - pos;
            long onDisk = MftOffset(index * recordSize + from);
            // If any piece lies outside the mapped MFT, no extents are returned at all.
            if (onDisk < 0) return [];
            extents.Add(new Extent(onDisk, n));
            pos += n;
        }
        return extents;
    }

    private byte[]? ReadRuns(List<(long vcn, long lcn, long count)> runs, long size)
    {
        if (size <= 0 || size > int.MaxValue) return null;  // 안전 상한(이런 크기는 재건 대상이 아니다)
        var buf = new byte[size];
        foreach (var (vcn, lcn, count) in runs)
        {
            // Runs are placed by VCN, so a list in any order fills the right positions. Runs
            // starting past size or sparse runs are skipped and leave zeros.
            long at = vcn * bytesPerCluster;
            if (at >= size || lcn < 0) continue;
            int n = (int)Math.Min(size - at, count * bytesPerCluster);
            var part = PartitionReader.ReadBytes(disk, volOffset + lcn * bytesPerCluster, n);
            // A failed read leaves that range zero-filled instead of failing the whole read.
            part?.CopyTo(buf, at);
        }
        return buf;
    }

    private static string BuildPath(Dictionary<long, FileRec> meta, long id)
    {
        var parts = new List<string>();
        var seen = new HashSet<long>();
        long cur = id;
        // Climbs parent links until it reaches record 5 (the root directory), a missing record, a
        // cycle, or 64 levels. For example, file 100 → 40 → 5 gives "\dir\file".
        while (meta.TryGetValue(cur, out var r) && cur != 5 && seen.Add(cur) && parts.Count < 64)
        {
            parts.Add(r.name);
            cur = r.parent;
        }
        // A chain that ends short of the root is placed under "<lost files>".
        if (cur != 5 && parts.Count > 0) parts.Add("<lost files>");
        parts.Reverse();
        return "\\" + string.Join("\\", parts);
    }

    private static DateTime? Filetime(byte[] b, int offset)
    {
        // The value is a FILETIME in 100-nanosecond ticks since 1601 UTC. Zero or negative means
        // unset.
        long ft = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(offset));
        if (ft <= 0) return null;
        try
        {
            var d = DateTime.FromFileTimeUtc(ft).ToLocalTime();
            // Dates outside 1990–2100 are treated as garbage, not real timestamps.
            return d.Year is < 1990 or > 2100 ? null : d;
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Bytes is set only for resident values and Runs only for non-resident ones. Size is the value
    /// length or the data size respectively.
    /// </summary>
    private readonly record struct AttrInfo(
        int Type, bool Resident, byte[]? Bytes, List<(long vcn, long lcn, long count)>? Runs,
        long Size, ushort Flags, long StartVcn);

    /// <summary>
    /// Mutable per-record facts gathered in the first pass of ListFiles; parent and name come from
    /// the best-ranked $FILE_NAME.
    /// </summary>
    private sealed class FileRec
    {
        public long parent;
        public bool isDir;
        public bool inUse;
        public DateTime? created;
        public DateTime? modified;
        public long size;
        public bool resident;
        public List<Extent> residentExtents = new();
        public bool compressed;
        public bool encrypted;
        public bool sparse;
        public string name = "";
        public List<(long vcn, long lcn, long count)> runs = new();
    }
}
