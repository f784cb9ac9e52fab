using System.Buffers.Binary;
using System.Text;
using VelteRio.Disk;

namespace VelteRio.FileSystems;

/// <summary>A discovered partition. Offsets are in bytes, absolute on the source.</summary>
public sealed record PartitionEntry(
    int Index,
    TableKind Table,
    long StartOffset,
    long Length,
    string TypeCode,
    string TypeName,
    string? Name,
    VolumeInfo Volume,
    bool FoundByScan = false)
{
    public long EndOffset => StartOffset + Length;
}

/// <summary>The result of partition-table analysis.</summary>
public sealed record DiskLayout(
    TableKind Table,
    IReadOnlyList<PartitionEntry> Partitions,
    IReadOnlyList<string> Findings,
    int SectorSize);

/// <summary>
/// Reads MBR and GPT tables. Validation is defensive: a GPT header is only accepted
/// after its signature and CRC check out, and inconsistencies such as a bad
/// entry-array CRC or a broken chain are recorded as findings.
/// </summary>
public static class PartitionReader
{
    /// <summary>Analyzes the source, returning whatever partition structure is present.</summary>
    public static DiskLayout Read(IReadOnlySource src)
    {
        var findings = new List<string>();
        int ss = src.SectorSize;

        byte[]? sector0 = ReadBytes(src, 0, ss);
        if (sector0 is null)
        {
            return new DiskLayout(TableKind.None, Array.Empty<PartitionEntry>(), new[] { "source too small" }, ss);
        }

        bool hasBootSig = sector0[510] == 0x55 && sector0[511] == 0xAA;
        var mbrEntries = hasBootSig ? ParseMbrEntries(sector0) : new List<(byte type, long lba, long sectors)>();
        bool hasProtective = mbrEntries.Any(e => e.type == 0xEE);

        // A protective MBR means a real GPT. Without a boot signature or any
        // MBR entries, a GPT is still tried.
        if (hasProtective || !hasBootSig || mbrEntries.Count == 0)
        {
            // The GPT is tried before any MBR entries are used, so a hybrid MBR never overrides a
            // valid GPT.
            var gpt = TryParseGpt(src, findings);
            if (gpt is not null)
            {
                return new DiskLayout(TableKind.Gpt, gpt, findings, ss);
            }
            if (hasProtective)
            {
                findings.Add("protective MBR but no readable GPT");
            }
        }

        // A sector 0 that holds both the boot signature and plausible entries may still be a
        // superfloppy boot sector, whose code bytes happen to parse as entries.
        if (hasBootSig && mbrEntries.Count > 0 && !LooksLikeSuperfloppy(sector0))
        {
            var list = new List<PartitionEntry>();
            int index = 1;
            foreach (var e in mbrEntries)
            {
                bool extended = e.type is 0x05 or 0x0F or 0x85;
                if (extended)
                {
                    WalkExtended(src, e.lba, list, ref index, findings);
                }
                else
                {
                    list.Add(BuildEntry(src, index++, TableKind.Mbr,
                        e.lba * ss, e.sectors * ss, $"0x{e.type:X2}", MbrTypeName(e.type), null, findings));
                }
            }
            return new DiskLayout(TableKind.Mbr, list, findings, ss);
        }

        // No table: a filesystem may start at sector 0 bare, or the sector-0
        // signature could be the partition's own boot sector.
        var root = VolumeDetector.Detect(src, 0);
        if (root.Kind != VolumeKind.Unknown)
        {
            findings.Add("no partition table: filesystem begins at sector 0");
            // The single entry spans the entire source from offset 0.
            var single = new PartitionEntry(1, TableKind.None, 0, src.Length,
                "bare", "no table", null, root, false);
            return new DiskLayout(TableKind.None, new[] { single }, findings, ss);
        }

        findings.Add(hasBootSig ? "boot signature present but no readable table" : "no recognized partition table");
        return new DiskLayout(TableKind.None, Array.Empty<PartitionEntry>(), findings, ss);
    }

    /// <summary>MBR entries as (typeId, relativeLbaStart, sectorCount), skipping empties.</summary>
    private static List<(byte type, long lba, long sectors)> ParseMbrEntries(byte[] sector)
    {
        var list = new List<(byte, long, long)>();
        for (int i = 0; i < 4; i++)
        {
            int off = 446 + i * 16;
            byte boot = sector[off];
            byte type = sector[off + 4];
            long lba = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(off + 8));
            long len = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(off + 12));
            if (type == 0 || len == 0)
            {
                continue;
            }
            // Real MBRs use only 0x00 or 0x80 for the boot flag. Any other value usually means
            // boot code or BPB bytes lying where a table would be.
            if (boot != 0 && boot != 0x80)
            {
                continue; // not a plausible entry; treat as empty
            }
            list.Add((type, lba, len));
        }
        return list;
    }

    /// <summary>
    /// A superfloppy carries a filesystem boot sector in sector 0 instead of an
    /// MBR; its OEM identification or filesystem-type field gives it away.
    /// </summary>
    private static bool LooksLikeSuperfloppy(byte[] sector0)
    {
        string oem83 = Encoding.ASCII.GetString(sector0, 3, 8); // FAT and generic NTFS/exFAT
        bool genericOem = oem83 == "NTFS    " || oem83 == "EXFAT   ";
        return genericOem
            || Encoding.ASCII.GetString(sector0, 82, 5) == "FAT32" // FAT32 spells the type here
            || Encoding.ASCII.GetString(sector0, 54, 4) == "FAT1"; // FAT12/FAT16
    }

    /// <summary>
    /// Walks an extended-partition chain. The chain is untrusted input: cycles
    /// are broken by the visited-LBA set, and an absurd depth is a safety cap.
    /// </summary>
    private static void WalkExtended(IReadOnlySource src, long extStartLba, List<PartitionEntry> list,
        ref int index, List<string> findings)
    {
        int ss = src.SectorSize;
        long ebr = extStartLba;
        var seen = new HashSet<long>();
        // The walk stops on a repeated EBR address or after 255 links, whichever comes first.
        while (seen.Add(ebr) && seen.Count < 256)
        {
            byte[]? data = ReadBytes(src, ebr * ss, ss);
            if (data is null || data[510] != 0x55 || data[511] != 0xAA)
            {
                findings.Add($"broken EBR chain at sector {ebr}");
                return;
            }
            var parsed = ParseMbrEntries(data);
            // An EBR with no entries ends the chain quietly rather than raising a finding.
            if (parsed.Count == 0)
            {
                return;
            }
            var (t, rel, len) = parsed[0];
            // With the first slot empty, as after its logical partition is deleted, the link comes
            // first: it is followed, not listed.
            if (t is 0x05 or 0x0F or 0x85)
            {
                ebr = extStartLba + rel;
                continue;
            }
            // Worked example: an EBR at LBA 2048 with a relative start of 63 and 512-byte sectors
            // gives byte offset (2048 + 63) * 512 = 1,080,832.
            long startBytes = (ebr + rel) * ss;
            long lenBytes = len * ss;
            list.Add(BuildEntry(src, index++, TableKind.Mbr, startBytes, lenBytes,
                $"0x{t:X2}", MbrTypeName(t) + " (logical)", null, findings));
            if (parsed.Count < 2)
            {
                return;
            }
            // The next-EBR link is relative to the start of the outer extended partition, whereas
            // the logical partition's start is relative to the current EBR.
            ebr = extStartLba + parsed[1].lba;
        }
    }

    /// <summary>Primary GPT at LBA 1, with a backup header at the end as fallback.</summary>
    private static List<PartitionEntry>? TryParseGpt(IReadOnlySource src, List<string> findings)
    {
        int ss = src.SectorSize;
        var hdr = ReadGptHeader(src, ss, ss);
        if (hdr is null)
        {
            // The backup header sits in the last sector. For a source shorter than one sector,
            // lastLba is -1, and ReadBytes rejects the negative offset.
            long lastLba = src.Length / ss - 1;
            hdr = ReadGptHeader(src, ss, lastLba * ss);
            if (hdr is not null)
            {
                findings.Add("primary GPT unreadable; using backup header");
            }
        }
        if (hdr is null)
        {
            return null;
        }

        var (entriesLba, entryCount, entrySize, tableCrc) = hdr.Value;
        // Caps keep a hostile header from requesting a huge read; at most 1024 entries of 4096
        // bytes is 4 MiB. Entries shorter than 128 bytes would break the name slice below.
        if (entryCount < 0 || entryCount > 1024 || entrySize < 128 || entrySize > 4096)
        {
            return null;
        }
        byte[]? table = ReadBytes(src, entriesLba * ss, entryCount * entrySize);
        if (table is null)
        {
            return null;
        }
        // A bad array CRC is only reported, and parsing goes on with the entries as read.
        if (Crc32.Compute(table) != tableCrc)
        {
            findings.Add("GPT partition-entry array CRC mismatch");
        }

        var list = new List<PartitionEntry>();
        for (int i = 0; i < entryCount; i++)
        {
            var e = table.AsSpan(i * entrySize, entrySize);
            var typeGuid = new Guid(e[..16]);
            if (typeGuid == Guid.Empty)
            {
                continue;
            }
            long first = BinaryPrimitives.ReadInt64LittleEndian(e[32..40]);
            long last = BinaryPrimitives.ReadInt64LittleEndian(e[40..48]);
            // Name bytes 56..128 hold 36 UTF-16LE code units, padded with NULs.
            string name = Encoding.Unicode.GetString(e[56..128]).TrimEnd('\0');
            // A first LBA of 0 would overlap the protective MBR, and last < first would give a
            // negative length, so such entries are dropped.
            if (first <= 0 || last < first)
            {
                continue;
            }
            // The index counts only accepted entries, so skipped slots leave no gaps in the
            // numbering.
            list.Add(BuildEntry(src, list.Count + 1, TableKind.Gpt, first * ss, (last - first + 1) * ss,
                typeGuid.ToString(), GptTypeName(typeGuid), name, findings));
        }
        return list;
    }

    /// <summary>Reads a GPT header at the given byte offset and validates it.</summary>
    private static (long entriesLba, int count, int size, uint arrayCrc)? ReadGptHeader(
        IReadOnlySource src, int ss, long offset)
    {
        byte[]? header = ReadBytes(src, offset, ss);
        if (header is null || Encoding.ASCII.GetString(header, 0, 8) != "EFI PART")
        {
            return null;
        }
        int headerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        // Below 92 bytes the fields read below would fall outside the header, and above one sector
        // the CRC would cover bytes never read.
        if (headerSize < 92 || headerSize > ss)
        {
            return null;
        }
        uint storedCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));

        var copy = header.AsSpan(0, headerSize).ToArray();
        // The CRC field is zeroed in a copy before hashing, because the storedCrc checksum was
        // computed with that field set to zero.
        copy[16] = copy[17] = copy[18] = copy[19] = 0;
        if (Crc32.Compute(copy) != storedCrc)
        {
            return null;
        }
        return (
            BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72)),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80)),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84)),
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88))
        );
    }

    /// <summary>Builds a partition entry, running volume detection inside its window.</summary>
    private static PartitionEntry BuildEntry(IReadOnlySource src, int index, TableKind table,
        long start, long length, string typeCode, string typeName, string? name, List<string> findings)
    {
        if (start >= src.Length)
        {
            findings.Add($"partition {index} starts beyond end of source");
            // Detection is skipped here because there is no data at that offset.
            return new PartitionEntry(index, table, start, length, typeCode, typeName, name, VolumeInfo.None);
        }
        // The length is clamped to what the source holds, so EndOffset never passes src.Length.
        // The start is left as is.
        if (start + length > src.Length)
        {
            findings.Add($"partition {index} extends beyond end of source; clamped");
            length = src.Length - start;
        }
        var vol = VolumeDetector.Detect(src, start);
        return new PartitionEntry(index, table, start, length, typeCode, typeName, name, vol);
    }

        internal static byte[]? ReadBytes(IReadOnlySource src, long offset, int count)
    {
        // The offset is compared against Length - count, not offset + count, so that a huge offset
        // cannot overflow past the bound.
        if (offset < 0 || count < 0 || offset > src.Length - count)
        {
            return null;
        }
        var buf = new byte[count];
        try
        {
            // A short read counts as a failure, so callers never parse a partly filled buffer.
            return src.Read(offset, buf) == count ? buf : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static string MbrTypeName(byte t) => t switch
    {
        0x01 => "FAT12",
        0x04 or 0x06 or 0x0E => "FAT16",
        0x07 => "NTFS/exFAT",
        0x0B or 0x0C => "FAT32",
        0x05 or 0x0F => "extended",
        0x82 => "Linux swap",
        0x83 => "Linux",
        0x8E => "Linux LVM",
        0xFD => "Linux RAID",
        0xEE => "GPT protective",
        0xEF => "EFI system",
        _ => $"type 0x{t:X2}",
    };

    public static string GptTypeName(Guid g) => g.ToString().ToUpperInvariant() switch
    {
        "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "EFI system",
        "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux filesystem",
        "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "Microsoft basic data",
        "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "Microsoft reserved",
        "A19D880F-05FC-4D3B-A006-743F0F84911E" => "Linux RAID",
        _ => "GPT partition",
    };
}
