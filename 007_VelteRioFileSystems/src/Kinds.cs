/*
 * Enumerates partition table kinds and volume formats; each enum's default value is None or
 * Unknown.
 */
using VelteRio.Disk;
namespace VelteRio.FileSystems;
public enum TableKind
{
    None,
    Mbr,
    Gpt
}
public enum VolumeKind
{
    Unknown,
    Fat12,
    Fat16,
    Fat32,
    ExFat,
    Ntfs,
    Ext2,
    Ext3,
    Ext4,
    Xfs,
    Btrfs
}
