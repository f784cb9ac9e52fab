/*
 * Lists the files of an exFAT volume, live and deleted, as absolute byte extents in the source.
 * TryOpen checks the boot sector and the constructor derives the layout from it. ListFiles then
 * walks directories breadth-first from the root cluster and parses each file entry set. It turns
 * clusters into extents through ChainWalk, ContiguousRun and ToExtents. The allocation bitmap is
 * loaded from the root directory during that walk, and InUse reads it to count the reused bytes of
 * deleted files.
 */
using System.Buffers.Binary;
using System.Text;

namespace VelteRio.FileSystems;

/// <summary>
/// exFAT: directory sets (0x85/0xC0/0xC1). InUse bit cleared = deleted; the
/// stream-extension entry retains size/first-cluster/NoFatChain, so recovery
/// follows the contiguous run from the first cluster. Allocation bitmap tells
/// us what's been reused.
/// </summary>
public sealed class ExFatReader : IFileSystemReader
{
				private readonly Disk.IReadOnlySource _src;
				private readonly long _vol;
				private readonly int _bytesPerSector;
				private readonly long _fatOffset;
				private readonly long _dataOffset;
				private readonly uint _rootCluster;
				private readonly uint _maxCluster;
				private readonly int _clusterBytes;
				/// <summary>
				/// FAT sectors already read, keyed by absolute sector offset; the whole cache is
				/// dropped once it holds more than 4096 sectors.
				/// </summary>
				private readonly Dictionary<long, byte[]> _fat = new();
				private byte[]? _bitmap;

				private ExFatReader(Disk.IReadOnlySource src, long vol, byte[] bs)
				{
								_src = src; _vol = vol;
								// Boot-sector shift fields: with shifts 9 and 3, a sector is 1 <<
								// 9 = 512 bytes and a cluster is 1 << 12 = 4096 bytes.
								int bpsShift = bs[108];
								int spcShift = bs[109];
								_bytesPerSector = 1 << bpsShift;
								_clusterBytes = 1 << (bpsShift + spcShift);
								_fatOffset = vol + BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(80)) * (long)_bytesPerSector;
								_dataOffset = vol + BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(88)) * (long)_bytesPerSector;
								_maxCluster = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(92));
								_rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(96));
				}

				public string Name => "exFAT";

				public static ExFatReader? TryOpen(Disk.IReadOnlySource src, long vol)
				{
								var bs = PartitionReader.ReadBytes(src, vol, 512); if (bs is null) return null;
								if (Encoding.ASCII.GetString(bs, 3, 8) != "EXFAT   ") return null;
								byte shift = bs[108];
								// Sector shifts 9–12 allow 512 to 4096 byte sectors, and a
								// combined shift of at most 25 caps clusters at 32 MiB, so the
								// shifts in the constructor cannot overflow.
								if (shift < 9 || shift > 12 || bs[108] + bs[109] > 25) return null;
								return new ExFatReader(src, vol, bs);
				}

				/// <summary>
				/// Data clusters are numbered from 2, so cluster 2 sits at _dataOffset and cluster
				/// 5 three clusters later.
				/// </summary>
				private long ClusterOffset(uint c) => _dataOffset + (c - 2) * (long)_clusterBytes;

				private bool InRange(uint c) => c >= 2 && c < _maxCluster + 2;

				private uint ReadFat(uint c)
				{
								// Each FAT entry is 4 bytes; with a 512-byte sector, an entry at
								// absolute byte 1049376 lies in sector 1049088 at index 288.
								long abs = _fatOffset + c * 4L;
								long sec = abs / _bytesPerSector * _bytesPerSector;
								if (!_fat.TryGetValue(sec, out var b))
								{
												b = PartitionReader.ReadBytes(_src, sec, _bytesPerSector) ?? new byte[_bytesPerSector];
												if (_fat.Count > 4096) _fat.Clear();
												_fat[sec] = b;
								}
								return BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)(abs - sec)));
				}

				private List<uint> ChainWalk(uint start, long maxClusters)
				{
								var list = new List<uint>(); var seen = new HashSet<uint>();
								uint c = start;
								// Stops at any value outside the data area (end-of-chain markers,
								// or 0 from an unreadable sector), at maxClusters, or on a
								// repeated cluster, so a looping chain ends.
								while (InRange(c) && list.Count < maxClusters && seen.Add(c))
								{
												list.Add(c);
												c = ReadFat(c);
								}
								return list;
				}

				private bool InUse(uint c)
				{
								// Until the bitmap has been read, every cluster counts as free and
								// no bytes are reported as reused.
								if (_bitmap is null) return false;
								long bit = c - 2L;
								// Bit (c − 2) in least-significant-bit-first order: cluster 13 is
								// bit 11, so byte 1 with mask 0x08.
								return bit >= 0 && bit / 8 < _bitmap.Length && (_bitmap[bit / 8] & (1 << (int)(bit % 8))) != 0;
				}

				private List<Core.Extent> ToExtents(IEnumerable<uint> clusters, long size)
				{
								var ext = new List<Core.Extent>();
								long left = size;
								foreach (var c in clusters)
								{
												if (left <= 0) break;
												long take = Math.Min(_clusterBytes, left);
												long off = ClusterOffset(c);
												// Adjacent clusters merge into one extent and the
												// last cluster takes only the remaining bytes. For
												// example, size 10000 over clusters 7, 8, 20 with
												// 4096-byte clusters gives extents of 8192 and 1808
												// bytes.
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
								// (firstCluster, dataLength or -1=unknown, noFatChain, path, parentDeleted)
								var queue = new Queue<(uint cluster, long len, bool noFat, string path, bool parentDel)>();
								queue.Enqueue((_rootCluster, -1, false, "", false));

								while (queue.Count > 0 && files.Count < maxFiles)
								{
												ct.ThrowIfCancellationRequested();
												var (dir, dirLen, dirNoFat, prefix, parentDel) = queue.Dequeue();
												if (!visited.Add(dir)) continue;

												// An unknown length (the root) caps the walk at
												// 65536 clusters; a length of 10000 with 4096-byte
												// clusters gives ceil = 3.
												long dirSpan = dirLen < 0 ? 65536 : Math.Max(1, (dirLen + _clusterBytes - 1) / _clusterBytes);
												// A directory without a FAT chain, or inside a
												// deleted parent, is read as consecutive clusters,
												// with at most 4096 of them.
												var dirClusters = dirNoFat || parentDel
																? Enumerable.Range(0, (int)Math.Min(dirSpan, 4096)).Select(i => (uint)(dir + i)).ToList()
																: ChainWalk(dir, dirSpan);

												// The clusters are joined into one buffer so that an
												// entry set crossing a cluster boundary parses as
												// one.
												var buf = new MemoryStream();
												foreach (var c in dirClusters)
												{
																var d = PartitionReader.ReadBytes(_src, ClusterOffset(c), _clusterBytes);
																if (d is not null) buf.Write(d);
												}
												var data = buf.ToArray();

												for (int i = 0; i + 32 <= data.Length; i += 32)
												{
																byte t = data[i];
																if (t == 0x00) break;

																// Allocation-bitmap entry, taken only from the root
																// and only once. Its first cluster is at offset 20
																// and its length at 24, and the bitmap is read whole
																// when under 512 MiB.
																if (t == 0x81 && prefix.Length == 0 && _bitmap is null)
																{
																				uint f = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i + 20));
																				long len = (long)BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(i + 24));
																				if (InRange(f) && len > 0 && len < (512L << 20))
																								_bitmap = PartitionReader.ReadBytes(_src, ClusterOffset(f), (int)len);
																				continue;
																}
																// Matches file entries whether the in-use bit (0x80)
																// is set or cleared.
																if ((t & 0x7F) != 0x05) continue;

																bool del = (t & 0x80) == 0 || parentDel;
																int secondaryCount = data[i + 1];
																// A set needs a stream entry plus at least one name
																// entry and must fit entirely in the buffer.
																if (secondaryCount < 2 || i + 32 * (secondaryCount + 1) > data.Length) continue;
																ushort attr = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 4));
																DateTime? created = FromStamp(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i + 8)));
																DateTime? modified = FromStamp(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i + 12)));

																var stream = data.AsSpan(i + 32, 32);
																// The first secondary entry must be a stream
																// extension; its flag bit 0x02 marks a file stored
																// without a FAT chain.
																if ((stream[0] & 0x7F) != 0x40) continue;
																bool noFat = (stream[1] & 0x02) != 0;
																int nameLen = stream[3];
																uint first = BinaryPrimitives.ReadUInt32LittleEndian(stream[20..]);
																long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(stream[24..]);

																var nb = new StringBuilder();
																// Name entries carry 15 UTF-16 units each from byte
																// 2, and reading stops once the stream's name length
																// is reached.
																for (int k = 2; k <= secondaryCount && nb.Length < nameLen; k++)
																{
																				var nameEntry = data.AsSpan(i + 32 * k, 32);
																				if ((nameEntry[0] & 0x7F) != 0x41) break;
																				for (int j = 0; j < 15 && nb.Length < nameLen; j++)
																								nb.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(nameEntry[(2 + j * 2)..]));
																}
																// Together with the loop's own step of 32, this
																// skips the whole set.
																i += 32 * secondaryCount;
																string name = prefix + "/" + nb;

																if ((attr & 0x10) != 0)
																{
																				if (InRange(first)) queue.Enqueue((first, size, noFat, name, del));
																				continue;
																}
																if (size <= 0 || !InRange(first)) continue;

																long count = (size + _clusterBytes - 1) / _clusterBytes;
																// Keeps a contiguous run from going past the last
																// cluster of the volume.
																long runLimit = Math.Min(count, _maxCluster + 2L - first);
																IEnumerable<uint> clusters;
																string method;
																if (noFat)
																{
																				clusters = ContiguousRun(first, runLimit);
																				method = del ? "no-fat-chain" : "contiguous";
																}
																else if (!del)
																{
																				clusters = ChainWalk(first, count);
																				method = "chain";
																}
																else
																{
																				clusters = ContiguousRun(first, runLimit);
																				method = "cluster-chain";
																}
																// For deleted files, every run cluster marked in the
																// bitmap counts a full cluster of reused bytes.
																long reused = del ? clusters.LongCount(InUse) * _clusterBytes : 0;
																files.Add(new FsFile
																{
																				Path = name,
																				Size = size,
																				Extents = ToExtents(clusters.Where(InRange), size),
																				Deleted = del,
																				Created = created,
																				Modified = modified,
																				Method = method,
																				ReusedBytes = reused
																});
																if (files.Count >= maxFiles) break;
												}
								}
								return files;
				}

				private static IEnumerable<uint> ContiguousRun(uint first, long count)
				{
								for (long j = 0; j < count; j++)
												yield return (uint)(first + j);
				}

				private static DateTime? FromStamp(uint t)
				{
								// The high 16 bits hold the DOS date and the low 16 the time, with
								// two-second resolution.
								return Fat32Reader.DosTime((ushort)(t >> 16), (ushort)(t & 0xFFFF));
				}
}
