using Microsoft.Win32.SafeHandles;
using System.Buffers;

namespace VelteRio.Disk;

/// <summary>
/// Reads a physical disk directly via \\.\PhysicalDriveN. Only open it for reading.
/// </summary>
public sealed class PhysicalDiskSource : IReadOnlySource
{
    private readonly SafeFileHandle _handle;

    public PhysicalDiskSource(int diskNumber)
    {
        DiskNumber = diskNumber;
        Id = $@"\\.\PhysicalDrive{diskNumber}";
        // Share read+write on purpose: we only ever read through this handle, so sharing access
        // to the same device with a tool that already holds it open is safe.
        _handle = File.OpenHandle(Id, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            // A missing capacity is a hard failure, since every read is bounded by Length.
            if (DiskQuery.GetDiskLength(_handle) is not long full)
                throw new IOException($"無法讀取 PhysicalDrive{diskNumber} 的容量（可能需要系統管理員權限，或此裝置不支援該查詢）。");
            Length = full;

            var sizes = DiskQuery.GetSectorSizes(_handle);
            // Falls back to 512-byte logical sectors when the size query gives nothing, and uses
            // the logical size as physical too.
            SectorSize = sizes?.Logical ?? 512;
            PhysicalSectorSize = sizes?.Physical ?? SectorSize;

            var device = DiskQuery.GetDeviceDescriptor(_handle);
            Model = string.Join(' ', new[] { device?.Vendor, device?.Product }.Where(s => !string.IsNullOrEmpty(s)));
            Serial = device?.Serial;
            Firmware = device?.Revision;
            Bus = device is null ? "Unknown" : DiskQuery.BusTypeName(device.BusType);
            Removable = device?.Removable ?? false;
        }
        catch { _handle.Dispose(); throw; }
        // The model follows in full-width parentheses; Model is empty when neither vendor nor
        // product is known.
        DisplayName = $"實體磁碟機 #{diskNumber}" + (Model.Length > 0 ? "（" + Model + "）" : "");
    }

    public int DiskNumber { get; }
    public string Id { get; }
    public string DisplayName { get; }
    public long Length { get; }
    public int SectorSize { get; }
    /// <summary>Physical sector size (e.g. 512 or 4096).</summary>
    public int PhysicalSectorSize { get; }
    public string Model { get; }
    public string? Serial { get; }
    public string? Firmware { get; }
    public string? Bus { get; }
    public bool Removable { get; }

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset >= Length || buffer.Length == 0) return 0;
        int want = (int)Math.Min(buffer.Length, Length - offset);
        // Device reads must start and end on sector boundaries; e.g. offset 700 and want 100 with
        // 512-byte sectors read 512..1024 and copy bytes 188..288.
        long aligned = offset / SectorSize * SectorSize;
        long end = (offset + want + SectorSize - 1) / SectorSize * SectorSize;
        // Already aligned requests read straight into the caller's buffer, avoiding the pooled
        // copy.
        if (aligned == offset && end == offset + want)
            return ReadExact(aligned, buffer[..want]);
        // The rented array may be longer than asked for, so only the first end-aligned bytes are
        // used.
        var big = ArrayPool<byte>.Shared.Rent((int)(end - aligned));
        try
        {
            ReadExact(aligned, big.AsSpan(0, (int)(end - aligned)));
            big.AsSpan((int)(offset - aligned), want).CopyTo(buffer);
            return want;
        }
        finally { ArrayPool<byte>.Shared.Return(big); }
    }

    private int ReadExact(long offset, Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            // Loops because one call may return fewer bytes than asked; zero or negative is
            // treated as failure rather than end of data.
            int n = RandomAccess.Read(_handle, buffer[done..], offset + done);
            if (n <= 0) throw new IOException($"讀取 {Id} 於位移 {offset + done} 失敗。");
            done += n;
        }
        return done;
    }

    public void Dispose() => _handle.Dispose();
}
