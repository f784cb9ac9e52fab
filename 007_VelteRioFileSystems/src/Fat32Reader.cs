/*
 * Lists the files of a FAT32 volume, live and deleted, as absolute byte extents in the source,
 * rebuilding long file names. TryOpen checks the boot sector and the constructor derives the FAT
 * and data-area offsets from it. ListFiles walks directories breadth-first from the root cluster,
 * reading cached FAT sectors through ReadFat. A live file follows its FAT chain via ChainWalk. A
 * deleted file, or one under a deleted directory, is taken as contiguous clusters from its first
 * cluster. ToExtents merges adjacent clusters into extents, and DosTime decodes the timestamps, a
 * decoder ExFatReader also calls.
 */
using System.Buffers.Binary;
using System.Text;

namespace VelteRio.FileSystems;

/// <summary>
/// FAT32 with LFN reconstruction. Deleted entries (0xE5) keep their first-cluster
/// and size in the directory record, so recovery assumes contiguous clusters
/// from the first one. Cluster reuse after deletion is accounted for.
/// </summary>
public sealed class Fat32Reader : IFileSystemReader
{
				private readonly Disk.IReadOnlySource _src;
				private readonly long _vol;
				private readonly int _bps;
				private readonly int _spc;
				private readonly long _fatOffset;
				private readonly long _dataOffset;
				private readonly uint _rootCluster;
				private readonly uint _maxCluster;
				private readonly Dictionary<long, byte[]> _fatSec = new();

				private Fat32Reader(Disk.IReadOnlySource src, long vol, byte[] bs)
				{
								_src = src; _vol = vol;
								_bps = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(11));
								_spc = bs[13];
								int reserved = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(14));
								int nFats = bs[16];
								uint fatSz = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(36));
								uint totSec = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(32));
								_rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(44));
								_fatOffset = vol + reserved * (long)_bps;
								_dataOffset = _fatOffset + nFats * (long)fatSz * _bps;
								// Counts the data clusters: 1,000,000 sectors minus 32 reserved
								// minus 2 FATs of 7800 leaves 984,368, and over 8 sectors per
								// cluster that gives 123,046.
								_maxCluster = (uint)(((long)totSec - reserved - nFats * (long)fatSz) / _spc);
				}

				public string Name => "FAT32";
				public int ClusterBytes => _bps * _spc;

				public static Fat32Reader? TryOpen(Disk.IReadOnlySource src, long vol)
				{
								var bs = PartitionReader.ReadBytes(src, vol, 512); if (bs is null) return null;
								if (Encoding.ASCII.GetString(bs, 82, 5) != "FAT32") return null;
								int bps = BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(11));
								// A zero sectors-per-cluster value would divide by zero in the
								// constructor; a zero FAT count is rejected here as well.
								if (bps is not (512 or 1024 or 2048 or 4096) || bs[13] == 0 || bs[16] == 0) return null;
								return new Fat32Reader(src, vol, bs);
				}

				private long ClusterOffset(uint c) => _dataOffset + (c - 2) * ClusterBytes;

				private uint ReadFat(uint c)
				{
								long abs = _fatOffset + c * 4L;
								long sec = abs / _bps * _bps;
								if (!_fatSec.TryGetValue(sec, out var b))
								{
												b = PartitionReader.ReadBytes(_src, sec, _bps) ?? new byte[_bps];
												if (_fatSec.Count > 4096) _fatSec.Clear();
												_fatSec[sec] = b;
								}
								// Only the low 28 bits of a FAT32 entry are a cluster number, so
								// the top 4 are masked off.
								return BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)(abs - sec))) & 0x0FFFFFFF;
				}

				private bool InRange(uint c) => c >= 2 && c < _maxCluster + 2;

				private List<uint> ChainWalk(uint start, long maxClusters)
				{
								var list = new List<uint>();
								var seen = new HashSet<uint>();
								uint c = start;
								// Stops at end-of-chain or free values (outside the range), at
								// maxClusters, or on a cluster already seen.
								while (InRange(c) && list.Count < maxClusters && seen.Add(c))
								{
												list.Add(c);
												c = ReadFat(c);
								}
								return list;
				}

				private List<Core.Extent> ToExtents(IEnumerable<uint> clusters, long size)
				{
								var ext = new List<Core.Extent>();
								long left = size;
								foreach (var c in clusters)
								{
												if (left <= 0) break;
												long take = Math.Min(ClusterBytes, left);
												long off = ClusterOffset(c);
												if (ext.Count > 0 && ext[^1].End == off)
																ext[^1] = new Core.Extent(ext[^1].Offset, ext[^1].Length + take);
												else
																ext.Add(new Core.Extent(off, take));
												left -= take;
								}
								return ext;
				}

				public IReadOnlyList<FsFile> ListFiles(int maxFiles, CancellationToken ct)
				{
								var files = new List<FsFile>();
								var visited = new HashSet<uint>();
								var queue = new Queue<(uint cluster, string path, bool parentDeleted)>();
								queue.Enqueue((_rootCluster, "", false));

								while (queue.Count > 0 && files.Count < maxFiles)
								{
												ct.ThrowIfCancellationRequested();
												var (dir, prefix, parentDel) = queue.Dequeue();
												if (!visited.Add(dir)) continue;

												// A deleted directory's chain is no longer
												// trustworthy, so only its first cluster is read.
												var dirClusters = parentDel ? new List<uint> { dir } : ChainWalk(dir, 65536);
												var lfn = new SortedDictionary<int, string>();

												foreach (var dc in dirClusters)
												{
																if (files.Count >= maxFiles) break;
																var data = PartitionReader.ReadBytes(_src, ClusterOffset(dc), ClusterBytes); if (data is null) continue;
																for (int off = 0; off + 32 <= data.Length; off += 32)
																{
																				var e = data.AsSpan(off, 32);
																				if (e[0] == 0x00) break;
																				bool del = e[0] == 0xE5;
																				byte attr = e[11];

																				if (attr == 0x0F)
																				{
																								// Long-name entries store their order in the low 5
																								// bits; the sorted dictionary puts the fragments
																								// back in name order. Deletion overwrites that byte,
																								// so deleted fragments are keyed by their order on
																								// disk, the last fragment first.
																								int seq = del ? -lfn.Count : e[0] & 0x1F;
																								var part = new StringBuilder();
																								// A long-name entry holds 13 UTF-16 units at three
																								// offsets: 5 at byte 1, 6 at 14 and 2 at 28. A
																								// 0x0000 or 0xFFFF unit ends the name.
																								var groups = new[] { (1, 5), (14, 6), (28, 2) };
																								bool ended = false;
																								foreach (var (start, n) in groups)
																								{
																												for (int i = 0; i < n; i++)
																												{
																																char ch = (char)BinaryPrimitives.ReadUInt16LittleEndian(e[(start + i * 2)..]);
																																if (ch == 0 || ch == 0xFFFF) { ended = true; break; }
																																part.Append(ch);
																												}
																												if (ended) break;
																								}
																								// The entry flagged 0x40 begins a new long name on
																								// disk, so fragments left from an earlier name are
																								// dropped.
																								if (!del && (e[0] & 0x40) != 0) lfn.Clear();
																								lfn[seq] = part.ToString();
																								continue;
																				}
																				if ((attr & 0x08) != 0) { lfn.Clear(); continue; } // volume label

																				string shortName = ShortName(e, del);
																				// The collected fragments apply only to the short
																				// entry that follows them, then they are cleared.
																				string name = lfn.Count > 0 ? string.Concat(lfn.Values) : shortName;
																				lfn.Clear();
																				// Skipping these keeps a directory from queuing
																				// itself or its parent.
																				if (name is "." or "..") continue;

																				uint hi = BinaryPrimitives.ReadUInt16LittleEndian(e[20..]);
																				uint lo = BinaryPrimitives.ReadUInt16LittleEndian(e[26..]);
																				// The first cluster is split between a high word at
																				// byte 20 and a low word at byte 26.
																				uint first = (hi << 16) | lo;
																				uint size = BinaryPrimitives.ReadUInt32LittleEndian(e[28..]);
																				string path = prefix + "/" + name;
																				bool isDir = (attr & 0x10) != 0;
																				bool chainDel = del || parentDel;

																				if (isDir)
																				{
																								if (InRange(first)) queue.Enqueue((first, path, chainDel));
																								continue;
																				}
																				if (size == 0 || !InRange(first)) continue;

																				var created = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(e[16..]), BinaryPrimitives.ReadUInt16LittleEndian(e[14..]));
																				var modified = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(e[24..]), BinaryPrimitives.ReadUInt16LittleEndian(e[22..]));
																				// Rounds up: 10000 bytes in 4096-byte clusters needs
																				// 3 clusters.
																				long nClusters = (size + ClusterBytes - 1) / ClusterBytes;

																				if (!chainDel)
																				{
																								var clusters = ChainWalk(first, nClusters);
																								files.Add(new FsFile
																								{
																												Path = path,
																												Size = size,
																												Extents = ToExtents(clusters, size),
																												Created = created,
																												Modified = modified,
																												Method = clusters.Count >= nClusters ? "chain" : "partial"
																								});
																				}
																				else
																				{
																								// Assume contiguous clusters for the declared length; count those allocated again.
																								var declared = Enumerable.Range(0, (int)Math.Min(nClusters, _maxCluster + 2L - first))
																												.Select(i => (uint)(first + i)).Where(InRange).ToList();
																								// FAT32 has no bitmap, so a nonzero FAT entry marks
																								// a cluster allocated again.
																								long reused = declared.LongCount(c => ReadFat(c) != 0) * ClusterBytes;
																								files.Add(new FsFile
																								{
																												Path = path,
																												Size = size,
																												Extents = ToExtents(declared, size),
																												Deleted = true,
																												Created = created,
																												Modified = modified,
																												Method = "cluster-chain",
																												ReusedBytes = reused
																								});
																				}
																				if (files.Count >= maxFiles) break;
																}
												}
								}
								return files;
				}

				private static string ShortName(ReadOnlySpan<byte> e, bool del)
				{
								string b = Encoding.ASCII.GetString(e[..8]).TrimEnd();
								string ext = Encoding.ASCII.GetString(e[8..11]).TrimEnd();
								// Flag byte 12 asks for a lower-case base (0x08) or extension
								// (0x10).
								if ((e[12] & 0x08) != 0) b = b.ToLowerInvariant();
								if ((e[12] & 0x10) != 0) ext = ext.ToLowerInvariant();
								// Deletion overwrites the first name byte, so it is shown as "_":
								// REPORT.TXT becomes _EPORT.TXT.
								if (del && b.Length > 0) b = "_" + b[1..];
								return ext.Length > 0 ? b + "." + ext : b;
				}

				public static DateTime? DosTime(ushort date, ushort time)
				{
								int year = 1980 + (date >> 9), month = (date >> 5) & 0xF, day = date & 0x1F;
								int h = time >> 11, mi = (time >> 5) & 0x3F, s = (time & 0x1F) * 2;
								// Field layout is year-from-1980 in 7 bits, month in 4 and day in
								// 5; hour in 5, minute in 6 and seconds/2 in 5. Time 0x7BCF gives
								// 15:30:30. Any out-of-range field, such as month 0, yields null.
								if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || h > 23 || mi > 59 || s > 59)
												return null;
								return new DateTime(year, month, day, h, mi, s, DateTimeKind.Unspecified);
				}
}
