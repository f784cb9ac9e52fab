/*
 * Identifies the file system at a byte offset of a source by reading up to 4096 bytes there and
 * testing boot-sector and superblock signatures in a fixed order: NTFS, exFAT, FAT12/16/32, XFS,
 * ext2/3/4, then Btrfs through a separate 8-byte read. The first match wins and yields a
 * VolumeInfo with the kind, a label where the format has one, the cluster or block size and the
 * total size in bytes. When nothing matches, the result is VolumeInfo.None.
 */
using System.Buffers.Binary;
using System.Text;
using VelteRio.Disk;

namespace VelteRio.FileSystems;

public static class VolumeDetector
{
    public static VolumeInfo Detect(IReadOnlySource src, long offset)
    {
        // Reads the smaller of 4096 bytes and what remains past offset, or zero bytes past the
        // end; 1000 remaining bytes pass the 512-byte check but fail the XFS and ext length tests.
        byte[]? boot = PartitionReader.ReadBytes(src, offset, (int)Math.Min(4096L, Math.Max(0L, src.Length - offset)));
        if (boot == null || boot.Length < 512) return VolumeInfo.None;

        string oem = Encoding.ASCII.GetString(boot, 3, 8);
        if (oem == "NTFS    ")
        {
            int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
            int sectorsPerCluster = boot[13];
            long totalSectors = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(0x28));
            // Cluster size is bytes per sector times sectors per cluster, e.g. 512 × 8 = 4096;
            // total size is sector count times bytes per sector.
            return new VolumeInfo(VolumeKind.Ntfs, null, bytesPerSector * sectorsPerCluster, totalSectors * bytesPerSector, $"NTFS, {bytesPerSector * sectorsPerCluster} B/cluster");
        }
        if (oem == "EXFAT   ")
        {
            int bytesPerSectorShift = boot[108];
            int sectorsPerClusterShift = boot[109];
            long volumeSectors = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(72));
            // exFAT stores both sizes as powers of two, so shifts of 9 and 3 give 1 << 12 =
            // 4096-byte clusters and sector count << 9 bytes.
            return new VolumeInfo(VolumeKind.ExFat, null, 1 << (bytesPerSectorShift + sectorsPerClusterShift), volumeSectors << bytesPerSectorShift, $"exFAT, {1 << (bytesPerSectorShift + sectorsPerClusterShift)} B/cluster");
        }
        if (boot[510] == 0x55 && boot[511] == 0xAA)
        {
            // FAT12/16/32 BPB.
            int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
            int sectorsPerCluster = boot[13];
            // Power-of-two test: 8 & 7 is 0 and passes, 6 & 5 is 4 and fails.
            bool validBpb = bytesPerSector is 512 or 1024 or 2048 or 4096 && sectorsPerCluster > 0 && (sectorsPerCluster & (sectorsPerCluster - 1)) == 0;
            if (validBpb && Encoding.ASCII.GetString(boot, 82, 5) == "FAT32")
            {
                long totalSectors = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32));
                string? label = ReadLabel(boot, 71);
                return new VolumeInfo(VolumeKind.Fat32, label, bytesPerSector * sectorsPerCluster, totalSectors * bytesPerSector, $"FAT32, {bytesPerSector * sectorsPerCluster} B/cluster");
            }
            if (validBpb && Encoding.ASCII.GetString(boot, 54, 4) == "FAT1")
            {
                long totalSectors = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(19));
                // A zero 16-bit count means the total is held in the 32-bit field at offset 32
                // instead.
                if (totalSectors == 0) totalSectors = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32));
                // Any type text other than FAT16 is classed as FAT12.
                var kind = Encoding.ASCII.GetString(boot, 54, 5) == "FAT16" ? VolumeKind.Fat16 : VolumeKind.Fat12;
                string? label = ReadLabel(boot, 43);
                return new VolumeInfo(kind, label, bytesPerSector * sectorsPerCluster, totalSectors * bytesPerSector, $"{kind.ToString().ToUpperInvariant()}, {bytesPerSector * sectorsPerCluster} B/cluster");
            }
        }
        if (boot.Length >= 4096 && Encoding.ASCII.GetString(boot, 0, 4) == "XFSB")
        {
            int blockSize = (int)BinaryPrimitives.ReadUInt32BigEndian(boot.AsSpan(4));
            long blocks = BinaryPrimitives.ReadInt64BigEndian(boot.AsSpan(8));
            return new VolumeInfo(VolumeKind.Xfs, Encoding.ASCII.GetString(boot, 108, 12).TrimEnd('\0'), blockSize, blocks * blockSize, "XFS");
        }
        // Checks the magic at offset 56 within a superblock that starts at byte 1024.
        if (boot.Length >= 2048 && BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(1080)) is 0xEF53) // Linux-style fields
        {
            var superblock = boot.AsSpan(1024);
            long totalBlocks = BinaryPrimitives.ReadUInt32LittleEndian(superblock[4..]);
            int blockShift = (int)BinaryPrimitives.ReadUInt32LittleEndian(superblock[24..]);
            // Caps blocks at 1024 << 6 = 65536 bytes; larger shifts fall through to the Btrfs
            // test.
            if (blockShift <= 6)
            {
                int blockSize = 1024 << blockShift;
                uint compat = BinaryPrimitives.ReadUInt32LittleEndian(superblock[92..]);
                uint incompat = BinaryPrimitives.ReadUInt32LittleEndian(superblock[96..]);
                // Flag 0x80 adds the high 32 bits of the block count from offset 336.
                if ((incompat & 0x80) != 0) totalBlocks |= (long)BinaryPrimitives.ReadUInt32LittleEndian(superblock[336..]) << 32;
                VolumeKind kind = (incompat & 0x40) != 0 || (incompat & 0x80) != 0 ? VolumeKind.Ext4 : (compat & 4) != 0 ? VolumeKind.Ext3 : VolumeKind.Ext2;
                string label = Encoding.UTF8.GetString(superblock.Slice(120, 16)).TrimEnd('\0');
                return new VolumeInfo(kind, label.Length > 0 ? label : null, blockSize, totalBlocks * blockSize, $"{kind.ToString().ToUpperInvariant()}, {blockSize} B/block");
            }
        }
        // Btrfs superblock at 64 KiB.
        {
            // 65600 is 64 KiB plus 64, beyond the first buffer, so it needs its own read; sizes
            // are reported as 0.
            byte[]? magic = PartitionReader.ReadBytes(src, offset + 65600L, 8);
            if (magic != null && Encoding.ASCII.GetString(magic) == "_BHRfS_M") return new VolumeInfo(VolumeKind.Btrfs, null, 0, 0, "Btrfs");
        }
        return VolumeInfo.None;
    }

    private static string? ReadLabel(byte[] boot, int offset)
    {
        // Eleven space-padded bytes; a blank label or "NO NAME" gives null.
        string label = Encoding.ASCII.GetString(boot, offset, 11).Trim();
        if (label.Length != 0 && label != "NO NAME") return label;
        return null;
    }
}
