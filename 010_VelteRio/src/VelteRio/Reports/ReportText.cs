namespace VelteRio.Reports;

/// <summary>The texts of the reports and of the command-line program.</summary>
public static class ReportText
{
    /// <summary>
    /// The hash of the last entry goes between this text and ActivityLogNoteSuffix.
    /// </summary>
    public const string ActivityLogNote = "The evidence log is a hash chain: each entry is hashed with the one before it. Hash of the last entry: ";
    public const string ActivityLogNoteSuffix = ".";
    /// <summary>
    /// The 500 is fixed in the text, so it must change whenever the number of entries shown
    /// changes.
    /// </summary>
    public const string Activity_TruncatedPrefix = "First 500 of ";
    public const string Activity_TruncatedSuffix = " log entries shown; the full log is in the case folder.";
    public const string BadRangesSuffix = " ranges)";
    public const string CancelledPartial = "No, cancelled: the results cover the part scanned";
    /// <summary>
    /// Capacity is built from pieces: the byte count, this text, the sector size, then
    /// CapacitySuffix, e.g. "… bytes, 512-byte sectors)".
    /// </summary>
    public const string CapacitySectorPrefix = " bytes, ";
    public const string CapacitySuffix = "-byte sectors)";
    public const string Codec_Mpeg4 = "MPEG-4 Part 2";
    public const string Codec_Raw = "Raw I-frames";
    /// <summary>
    /// Custom .NET date format; these are the invariant tokens for year, month and day.
    /// </summary>
    public const string DateTimeFormat = "yyyy-MM-dd";
    /// <summary>
    /// TimeSpan custom format: the colons must be escaped, and "hh" is the Hours component, 0 to
    /// 23, so whole days are not shown.
    /// </summary>
    public const string ElapsedFormat = "hh\\:mm\\:ss";
    public const string ExportsOnlyOrderNote = "Only the recordings listed here were exported; each file is listed with its SHA-256.";
    public const string F_AcquisitionMd5 = "Acquisition MD5";
    public const string F_AcquisitionSha1 = "Acquisition SHA-1";
    public const string F_AcquisitionSha256 = "Acquisition SHA-256";
    public const string F_BytesCopied = "Bytes copied";
    public const string F_Capacity = "Capacity";
    public const string F_CaseNumber = "Case number";
    public const string F_Completed = "Completed";
    public const string F_Copied = "Copied";
    public const string F_Customer = "Customer";
    public const string F_DriveModel = "Drive model";
    public const string F_DriveSerial = "Drive serial";
    public const string F_Elapsed = "Duration";
    public const string F_Engineer = "Engineer";
    public const string F_Fragments = "Fragments";
    public const string F_HeadlineConclusion = "Device information";
    public const string F_ImageFiles = "Image files";
    public const string F_Manufacturer = "Recorder manufacturer";
    public const string F_Mode = "Mode";
    public const string F_Model = "Recorder model";
    public const string F_Notes = "Notes: ";
    public const string F_PartitionCount = "Partitions";
    public const string F_PartitionTable = "Partition table";
    public const string F_Program = "Program";
    public const string F_Range = "Range";
    public const string F_Reconstructed = "Reconstructed";
    public const string F_Recordings = "Recordings";
    public const string F_RecoveryDate = "Recovery date";
    public const string F_ReportGenerated = "Report generated";
    public const string F_Resumed = "Resumed";
    public const string F_Serial = "Recorder serial";
    public const string F_SourceImage = "Source";
    public const string F_SourceMd5 = "Source MD5";
    public const string F_SourceSha1 = "Source SHA-1";
    public const string F_SourceSha256 = "Source SHA-256";
    public const string F_Unreadable = "Unreadable bytes";
    public const string F_UnreadableRanges = "Unreadable";
    public const string F_Verified = "Verified";
    public const string F_WorkingCopyMd5 = "Working copy MD5";
    public const string F_WorkingCopySha1 = "Working copy SHA-1";
    public const string F_WorkingCopySha256 = "Working copy SHA-256";
    public const string F_WorkingCopyVerified = "Working copy verified";
    /// <summary>
    /// This text and the two after it join the program name, version and edition into one field,
    /// the edition in parentheses.
    /// </summary>
    public const string Field_ProgramEdition = " (";
    public const string Field_ProgramSuffix = ")";
    public const string Field_ProgramVersion = " ";
    public const string FilledSparse = " (filled with zeros, ";
    public const string FreshAcquisition = "No, one acquisition from start to end";
    /// <summary>
    /// The date and time appear in 24-hour form; "HH" is 0 to 23.
    /// </summary>
    public const string GeneratedFormat = "yyyy-MM-dd HH:mm:ss";
    public const string ListSeparator = ", ";
    public const string MismatchHalted = "MISMATCH: the written image does not match the acquired bytes";
    public const string None = "None";
    /// <summary>
    /// An em dash marks a field that has no value; None is the text for an empty list.
    /// </summary>
    public const string NotReported = "—";
    public const string NotVerifiedYet = "Not verified yet";
    /// <summary>
    /// Standard numeric format: group separators and no decimals, in the formatting culture.
    /// </summary>
    public const string NumberFormat = "N0";
    public const string PartialOrderNote = "Recordings are listed in the order they lie on the source.";
    public const string PartialScanNote = "Times come from the recordings themselves where they carry them, else from the file system.";
    public const string ProblemSeparator = ": ";
    /// <summary>
    /// A const may only be set from another constant, so ProductName must stay a const for this
    /// line to compile.
    /// </summary>
    public const string Program = VelteRio.Core.Branding.ProductName;
    public const string RangePrefix = "bytes ";
    public const string RangeSeparator = " to ";
    public const string Section_Acquisition = "Acquisition";
    public const string Section_Acquisition_ReadErrorsNote = "Unreadable sectors were written as zeros and are listed in the bad-sector map beside the image.";
    public const string Section_ActivityLog = "Activity log";
    public const string Section_Analysis = "Disk analysis";
    public const string Section_Case = "Case";
    public const string Section_Device = "Device";
    public const string Section_Device_HashCaveat = "Hashes of the source are those of the bytes as read; a failing disk may read differently another time.";
    public const string Section_Exports = "Exports";
    public const string Section_Recordings = "Recordings";
    public const string Section_Scan = "Scan";
    public const string Section_Support = "Recorder support";
    public const string Status_WrittenNotVerified = "Written, not verified";
    public const string StoppedByGuard = "No, stopped before the end";
    public const string Support_Decodable = "Decodable";
    public const string Support_Detected = "Detected and carved";
    public const string Support_None = "Needs samples";
    public const string T_Col_Bytes = "Bytes";
    public const string T_Col_Category = "Category";
    public const string T_Col_Channel = "Channel";
    public const string T_Col_Codec = "Codec";
    public const string T_Col_Confidence = "Confidence";
    public const string T_Col_Date = "Date";
    public const string T_Col_DecoderFamily = "Recorder family";
    public const string T_Col_End = "End";
    public const string T_Col_EvidenceFound = "Evidence found";
    public const string T_Col_File = "File";
    public const string T_Col_Format = "Format";
    public const string T_Col_Id = "Id";
    public const string T_Col_Kind = "File system";
    public const string T_Col_Label = "Label";
    public const string T_Col_Level = "Level";
    public const string T_Col_Message = "Message";
    public const string T_Col_Note = "Note";
    public const string T_Col_Number = "#";
    public const string T_Col_OffsetSector = "Sector";
    public const string T_Col_RecordingId = "Recording";
    public const string T_Col_Resolution = "Resolution";
    public const string T_Col_Sha256 = "SHA-256";
    public const string T_Col_Size = "Size";
    public const string T_Col_Start = "Start";
    public const string T_Col_StartSector = "Start sector";
    public const string T_Col_SupportNote = "Note";
    public const string T_Col_Time = "Time";
    public const string T_Col_Type = "Type";
    public const string T_Col_Vendor = "Vendor";
    public const string TableJoin = "; ";
    public const string TruncatedMiddle = " of ";
    public const string TruncatedPrefix = "First ";
    public const string TruncatedSuffix = " recordings shown.";
    public const string Verified = "Verified: the written image matches the acquired bytes";
    public const string Yes = "Yes";
    public const string YesTailRecopied = "Yes, the tail after the last checkpoint was copied again";

    /// <summary>
    /// The keys are looked up through Get. A misspelt key is not an error: Get returns the key
    /// itself, and the key is what appears on screen. In CliUsage the raw literal keeps backslashes
    /// as they are, while CliSourceArgRequired needs doubled ones to print the same
    /// \\.\PhysicalDriveN. Every line of a raw literal must be indented at least as far as its
    /// closing quotes, and that indentation is removed.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["CliEditionLine"] = "Edition: {0}   machine id: {1}   {2}",
        ["CliExportedResult"] = "Exported {0} of {1} recordings to {2}",
        ["CliInsufficientDestinationSpace"] = "The export needs about {0} and the destination has {1} free.",
        ["CliLicenseEmailedMessage"] = "Activated. ",
        ["CliNameRequired"] = "--name is required.",
        ["CliOutputRequired"] = "--output is required.",
        ["CliPhysicalDriveBootNote"] = "Reading a physical drive needs --i-understand-write-risk; make sure the output goes to another disk.",
        ["CliScanFoundPatterns"] = "Found {0} recordings; result written to {1}",
        ["CliScanResultRequired"] = "--scan-result is required.",
        ["CliServerSaysPrefix"] = "Licence server: ",
        ["CliSignaturePatternError"] = "--sig takes NAME:MAGICHEX:EXT:SIZE.",
        ["CliSourceArgRequired"] = "Give the source: an image file or \\\\.\\PhysicalDriveN.",
        ["CliTimeRangeLine"] = "Time range {0:yyyy-MM-dd HH:mm:ss} to {1:yyyy-MM-dd HH:mm:ss}: {2} recordings",
        ["CliUnknownCommand"] = "Unknown command: {0}. Run help for the list.",
        ["CliUsage"] = """
        Usage: velterio <command> ...
          disks                                   list the physical disks
          dvr-list                                list the recorder vendors this program knows
          dvr-detect <source>                     partition table, partitions, recorders and findings as JSON
          scan <source> --output DIR [--mode Quick|Deep|Signature|Dvr|Custom] [--start N] [--end N]
               [--block-mb N] [--min-bytes N] [--max-bytes N] [--sig NAME:MAGICHEX:EXT:SIZE] [--no-reconstruct] [--retries N]
          export <source> --scan-result FILE --output DIR [--ids A,B|*] [--from T] [--to T] [--format whole,mp4,avi]
          image <source> --output DIR --name NAME [--split-gib N] [--no-verify] [--retries N]
          hash <source>                           MD5, SHA-1 and SHA-256 of the source
          license [--activate KEY|CODE] [--deactivate] [--check]
          verify <folder>                         check the evidence log a scan, image or export wrote
        A source is an image file (split images: name.001) or \\.\PhysicalDriveN with --i-understand-write-risk.
        """,
        ["CliVerifyFolderRequired"] = "Give the folder that holds the evidence log.",
        ["CliVerifyIntact"] = "The evidence log is intact.",
        ["Dash"] = "-",
        ["DashTime"] = "--:--:--",
        ["DiskListColCapacity"] = "Capacity",
        ["DiskListColDrives"] = "Drives",
        ["DiskListColModel"] = "Model",
        ["DiskListColNumber"] = "Disk",
        ["DiskListColSerial"] = "Serial",
        ["DiskListColStatus"] = "Status",
        ["Ellipsis"] = "…",
        ["File.BadScanResult"] = "The scan result file is empty or not a scan result.",
        ["Label.Bad"] = "bad",
        ["LicenseDeactivateOfflineNote"] = "The licence server could not free this machine; the licence is removed here all the same.",
        ["MachineSlotFreedMessage"] = "The licence server freed this machine.",
        ["WindowsOnDiskMarker"] = " (Windows)",
    };

    /// <summary>The text of <paramref name="key"/>; an unknown key is returned as it is.</summary>
    public static string Get(string key) => Texts.GetValueOrDefault(key, key);
}

/// <summary>Quoting for CSV cells.</summary>
public static class CsvText
{
    /// <summary>A cell quoted when it holds a comma, a quote or a line break, its quotes doubled.</summary>
    public static string Cell(string? value)
    {
        // A null cell is written as an empty cell.
        value ??= "";
        // Only comma, double quote, CR and LF cause quoting. For example, a"b,c is written as
        // "a""b,c"; leading or trailing spaces are left unquoted.
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }
}
