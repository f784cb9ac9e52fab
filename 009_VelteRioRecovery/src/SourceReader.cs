/*
 * Serves byte reads from fixed 4 MiB blocks held in a small most-recently-used cache over a
 * SafeReader, so overlapping reads touch the device once per cached block. One lock guards the
 * cache and the physical byte counter, so concurrent calls run one at a time.
 */
namespace VelteRio.Recovery;

using System.Collections.Concurrent;
using VelteRio.Core;
using VelteRio.Disk;
using VelteRio.Video;

/// <summary>
/// <see cref="SafeReader"/> üzerinde LRU önbellekli bloklarla okuma sunar.
/// </summary>
public sealed class SourceReader : IByteReader
{
    /// <summary>Bir LRU parçasının baytı.</summary>
    public const int BlockBytes = 4 << 20;

    /// <summary>Altta yatan güvenli okuyucu.</summary>
    public SafeReader Safe { get; }

    /// <summary>
    /// Cache capacity in blocks, never below 2.
    /// </summary>
    private readonly int cacheBlocks;
    /// <summary>
    /// The front holds the most recently used block; Length is how many bytes the physical read
    /// filled, which can be under BlockBytes.
    /// </summary>
    private readonly LinkedList<(long Index, byte[] Data, int Length)> lru = new();
    private readonly Dictionary<long, LinkedListNode<(long Index, byte[] Data, int Length)>> map = new();
    private readonly object gate = new();

    /// <summary>Kaynak bayt sayısı.</summary>
    public long Length => Safe.Length;

    /// <summary>Şimdiye dek fiziksel okunan bayt.</summary>
    public long BytesReadFromSource { get; private set; }

    /// <summary>Bir oluşturucu.</summary>
    public SourceReader(SafeReader safe, int cacheBlocks = 24)
    {
        Safe = safe;
        this.cacheBlocks = Math.Max(2, cacheBlocks);
    }

    /// <inheritdoc />
    public int Read(long offset, Span<byte> buffer)
    {
        lock (gate)
        {
            var total = 0;
            while (buffer.Length > 0 && offset < Length)
            {
                // Example: offset 5 MiB lies in block 1 at 1 MiB within; a 4 MiB read takes 3 MiB
                // there and continues in block 2.
                var (data, len) = BlockAt(offset / BlockBytes);
                var within = (int)(offset % BlockBytes);
                // A block shorter than the position inside it ends the read early, so the caller
                // gets a partial count.
                if (within >= len) break;
                var take = Math.Min(buffer.Length, len - within);
                data.AsSpan(within, take).CopyTo(buffer);
                total += take; offset += take; buffer = buffer[take..];
            }
            return total;
        }
    }

    /// <inheritdoc />
    public long UnreadableIn(long offset, long length) => Safe.BadSectors.BadBytesIn(offset, length);

    private (byte[] Data, int Length) BlockAt(long idx)
    {
        if (map.TryGetValue(idx, out var node))
        {
            lru.Remove(node); lru.AddFirst(node);
            return (node.Value.Data, node.Value.Length);
        }
        byte[] data;
        if (lru.Count >= cacheBlocks)
        {
            // With a full cache the least recent block is evicted and its buffer reused; stale
            // bytes past the new length are never copied out.
            var last = lru.Last!; lru.RemoveLast(); map.Remove(last.Value.Index);
            data = last.Value.Data;
        }
        else data = new byte[BlockBytes];

        var got = Safe.Read(idx * BlockBytes, data).Live;
        BytesReadFromSource += got;
        map[idx] = lru.AddFirst((idx, data, got));
        return (data, got);
    }
}
