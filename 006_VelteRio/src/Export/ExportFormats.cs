using System;

namespace VelteRio.Export
{
    /// <summary>
    /// Flags-набор форматов экспорта (Original / MP4 / AVI),
    /// они не взаимоисключающи.
    /// </summary>
    [Flags]
    public enum ExportFormats
    {
        /// <summary>
        /// Each value is its own bit, so Mp4 | Avi equals 6.
        /// </summary>
        None = 0,
        Original = 1,
        Mp4 = 2,
        Avi = 4
    }
}
