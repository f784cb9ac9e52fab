using System;

namespace VelteRio.Disk
{
    /// <summary>
    /// This is a read-only view of a storage source addressed by byte offset. Implementations own
    /// the underlying handle and release it in Dispose.
    /// </summary>
    public interface IReadOnlySource : IDisposable
    {
        string Id { get; }
        string DisplayName { get; }
        /// <summary>
        /// This is the total size of the source in bytes, which bounds the offsets that Read can
        /// meaningfully serve.
        /// </summary>
        long Length { get; }
        /// <summary>
        /// This is the size in bytes of one sector of the source, for callers that align their
        /// reads.
        /// </summary>
        int SectorSize { get; }
        /// <summary>
        /// This reads bytes starting at offset into buffer and returns the count it produced. That
        /// count is what callers should rely on rather than buffer.Length, because a read near the
        /// end of the source can fill less than the whole buffer.
        /// </summary>
        int Read(long offset, Span<byte> buffer);
    }
}
