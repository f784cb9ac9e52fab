/*
 * Asks a Windows disk or volume handle for facts about the device through DeviceIoControl: total
 * length, logical and physical sector sizes, identifying strings, and the disk numbers behind a
 * volume. Each query allocates unmanaged buffers, issues one control code, reads the reply and
 * frees the buffers in a finally block, returning null when the call fails. The two
 * storage-property queries share QueryProperty, which copies the driver's reply into a managed
 * byte array that GetSectorSizes and GetDeviceDescriptor then reinterpret as fixed structs. The
 * handle stays owned by the caller and is never closed here.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VelteRio.Disk
{
    /// <summary>
    /// Low-level disk queries issued through DeviceIoControl:
    /// length, sector sizes, device identification and volume disk extents.
    /// </summary>
    internal static class DiskQuery
    {
        private const uint IOCTL_DISK_GET_LENGTH_INFO  = 0x0007405C;
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;

        private const int StorageDeviceProperty = 0;
        private const int StorageAccessAlignmentProperty = 6;

        /// <summary>
        /// Input for the property query; Marshal.SizeOf gives 12 bytes for this layout, since the
        /// trailing byte is padded to int alignment. QueryType stays 0, the standard query.
        /// </summary>
        private struct StorageQuery
        {
            public int PropertyId;
            public int QueryType;
            public byte AdditionalParameters;
        }

        /// <summary>
        /// Seven uints, 28 bytes, read straight from the reply bytes, so field order and types must
        /// match the native layout exactly.
        /// </summary>
        private struct AlignmentDescriptor
        {
            public uint Version;
            public uint Size;
            public uint BytesPerCacheLine;
            public uint BytesOffsetForCacheAlignment;
            public uint BytesPerLogicalSector;
            public uint BytesPerPhysicalSector;
            public uint BytesOffsetForSectorAlignment;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct QueryBuffer
        {
            public byte[] Data;
        }

        /// <summary>
        /// Fixed 36-byte header of the device reply; the four offsets point to NUL-terminated
        /// strings later in the same buffer, counted from its start.
        /// </summary>
        private struct RawDeviceDescriptor
        {
            public uint Version;
            public uint Size;
            public byte DeviceType;
            public byte DeviceTypeModifier;
            public byte RemovableMedia;
            public byte CommandQueueing;
            public uint VendorIdOffset;
            public uint ProductIdOffset;
            public uint ProductRevisionOffset;
            public uint SerialNumberOffset;
            public uint BusType;
            public uint RawPropertiesLength;
        }

        /// <summary>
        /// SetLastError lets the Win32 error be read after a false return; lpBytesReturned is a
        /// required out value even where callers discard it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice, 
            uint dwIoControlCode, 
            nint lpInBuffer, 
            uint nInBufferSize, 
            nint lpOutBuffer, 
            uint nOutBufferSize, 
            out uint lpBytesReturned, 
            nint lpOverlapped);

        /// <summary>
        /// Query standard disk length via Windows API.
        /// </summary>
        public static long? GetDiskLength(SafeFileHandle h)
        {
            // The length reply is a single 64-bit value, so 8 bytes is the whole output buffer.
            nint outBuf = Marshal.AllocHGlobal(8);
            try
            {
                if (!DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, 0, 0, outBuf, 8, out _, 0))
                    return null;
                return Marshal.ReadInt64(outBuf);
            }
            finally { Marshal.FreeHGlobal(outBuf); }
        }

        /// <summary>
        /// Query logical and physical bytes-per-sector via Windows API.
        /// </summary>
        public static (int Logical, int Physical)? GetSectorSizes(SafeFileHandle h)
        {
            byte[] reply = QueryProperty(h, 
                StorageAccessAlignmentProperty, 
                Marshal.SizeOf<AlignmentDescriptor>());
            if (reply == null) return null;
            AlignmentDescriptor alignment = MemoryMarshal.Read<AlignmentDescriptor>(reply);
            uint bps = alignment.BytesPerLogicalSector;
            // Logical sizes other than 512 or 4096 make the result null rather than a guess.
            if (bps != 512u && bps != 4096u) return null;
            // Physical is raised to at least the logical size, so logical 512 with physical 0
            // gives (512, 512), while 512 with 4096 gives (512, 4096).
            return ((int)alignment.BytesPerLogicalSector, (int)Math.Max(alignment.BytesPerPhysicalSector, alignment.BytesPerLogicalSector));
        }

        /// <summary>
        /// Query storage device data (vendor, product, revision, serial, bus type, removable).
        /// </summary>
        public static DeviceDescriptor GetDeviceDescriptor(SafeFileHandle h)
        {
            QueryBuffer reply;
            // 1024 bytes leaves room after the header for the vendor, product, revision and serial
            // strings.
            reply.Data = QueryProperty(h, StorageDeviceProperty, 1024);
            // A failed query or a reply shorter than the 36-byte header returns null before any
            // struct is read.
            if (reply.Data == null || reply.Data.Length < Marshal.SizeOf<RawDeviceDescriptor>())
                return null;

            RawDeviceDescriptor d = MemoryMarshal.Read<RawDeviceDescriptor>(reply.Data);
            return new DeviceDescriptor(
                ReadString(d.VendorIdOffset, ref reply),
                ReadString(d.ProductIdOffset, ref reply),
                ReadString(d.ProductRevisionOffset, ref reply),
                ReadString(d.SerialNumberOffset, ref reply),
                (int)d.BusType,
                d.RemovableMedia != 0);
        }

        /// <summary>
        /// Query the disk numbers backing a volume's extents.
        /// </summary>
        public static int[] GetVolumeDiskNumbers(SafeFileHandle h)
        {
            // 776 bytes is an 8-byte header plus 32 extents of 24 bytes each, matching the loop
            // bound and stride below.
            nint buf = Marshal.AllocHGlobal(776);
            try
            {
                if (!DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, 0, 0, buf, 776, out _, 0))
                    return null;
                
                // The first int of the reply is the extent count, which also sets the array
                // length.
                int n = Marshal.ReadInt32(buf);
                var result = new int[n];
                
                for (int i = 0; i < n && i < 32; i++)
                    result[i] = Marshal.ReadInt32(buf, 8 + i * 24);
                
                return result;
            }
            finally 
            { 
                Marshal.FreeHGlobal(buf); 
            }
        }

        /// <summary>
        /// Run a storage property query and return the bytes it wrote.
        /// </summary>
        private static byte[] QueryProperty(SafeFileHandle h, int propertyId, int buflen)
        {
            // Only PropertyId is set; the other fields keep their zero defaults.
            var query = new StorageQuery
            {
                PropertyId = propertyId
            };
            
            int structSize = Marshal.SizeOf<StorageQuery>();
            nint inBuf = Marshal.AllocHGlobal(structSize);
            nint outBuf = Marshal.AllocHGlobal(buflen);
            
            try
            {
                // The input memory is freshly allocated, so there is no old structure to delete.
                Marshal.StructureToPtr(query, inBuf, false);
                
                if (!DeviceIoControl(h, 
                    IOCTL_STORAGE_QUERY_PROPERTY,
                    inBuf, (uint)structSize, 
                    outBuf, (uint)buflen, 
                    out uint returned, 0))
                    return null;

                // The array is sized from the bytes the driver reported, capped at the buffer
                // length, so callers see only written bytes.
                byte[] result = new byte[
                    (int)Math.Min(returned, (uint)buflen)];
                
                Marshal.Copy(outBuf, result, 0, result.Length);
                return result;
            }
            finally 
            { 
                // Both buffers are released on every path, including the early null return.
                Marshal.FreeHGlobal(inBuf); 
                Marshal.FreeHGlobal(outBuf); 
            }
        }

        /// <summary>
        /// Resolve a display label for a numeric code.
        /// </summary>
        public static string BusTypeName(int id)
        {
            string r;
            // Codes 1 through 17 each have their own table entry; 0, negatives and anything above
            // 17 share the default entry.
            switch (id)
            {
                case 1: r = Strings.StringTable.GetString82(); break;
                case 2: r = Strings.StringTable.GetString83(); break;
                case 3: r = Strings.StringTable.GetString84(); break;
                case 4: r = Strings.StringTable.GetString85(); break;
                case 5: r = Strings.StringTable.GetString86(); break;
                case 6: r = Strings.StringTable.GetString87(); break;
                case 7: r = Strings.StringTable.GetString88(); break;
                case 8: r = Strings.StringTable.GetString89(); break;
                case 9: r = Strings.StringTable.GetString90(); break;
                case 10: r = Strings.StringTable.GetString91(); break;
                case 11: r = Strings.StringTable.GetString92(); break;
                case 12: r = Strings.StringTable.GetString93(); break;
                case 13: r = Strings.StringTable.GetString94(); break;
                case 14: r = Strings.StringTable.GetString95(); break;
                case 15: r = Strings.StringTable.GetString96(); break;
                case 16: r = Strings.StringTable.GetString97(); break;
                case 17: r = Strings.StringTable.GetString98(); break;
                default: r = Strings.StringTable.GetString27(); break;
            }
            return r;
        }

        /// <summary>
        /// Read ASCII string from buffer at offset with null-termination.
        /// </summary>
        private static string ReadString(uint off, 
            ref QueryBuffer reply)
        {
            // Offset 0 marks an absent string, and an offset at or past the copied bytes is
            // treated the same, so a truncated reply gives null fields.
            if (off == 0 || off >= reply.Data.Length) return null;
            int nul = Array.IndexOf(reply.Data, (byte)0, (int)off);
            // Without a terminator the string runs to the end of the buffer.
            if (nul < 0) nul = reply.Data.Length;
            // With off 40 and the NUL at 48, eight bytes are decoded; surrounding whitespace is
            // trimmed and an empty result becomes null.
            string s = System.Text.Encoding.ASCII.GetString(
                reply.Data, (int)off, nul - (int)off).Trim();
            return s.Length > 0 ? s : null;
        }

        /// <summary>
        /// Any of the four strings may be null when the reply lacks them; Removable is true for any
        /// nonzero RemovableMedia byte.
        /// </summary>
        public sealed record DeviceDescriptor(
            string Vendor,
            string Product,
            string Revision,
            string Serial,
            int BusType,
            bool Removable);
    }
}
