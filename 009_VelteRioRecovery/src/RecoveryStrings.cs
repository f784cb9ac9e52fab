namespace VelteRio.Recovery;

/// <summary>Texts the fragment reconstructor writes to the evidence log and into recording notes.</summary>
public static class RecoveryStrings
{
    /// <summary>
    /// The texts below are composite format strings, so the number and order of the {n} slots must
    /// match the arguments the callers pass.
    /// </summary>
    public const string Verb = "reconstruct";
    public const string ReconstructedSummary = "{0} recordings reconstructed from {1} fragments";
    public const string AmbiguousSuccessors = "{0} fragments had more than one possible successor and were left unjoined";
    /// <summary>
    /// Four slots. {2} reads naturally with JoinedBySequence or JoinedByTimestamp.
    /// </summary>
    public const string ReconstructedNote = "Reconstructed from {0} fragments at {1}, joined by {2} ({3} joins)";
    public const string JoinedBySequence = "sequence number";
    public const string JoinedByTimestamp = "stream timestamp";
    public const string GapNote = "About {0} frames are missing between the fragments";
    public const string NoSyncNote = "The first fragment has no keyframe; playback starts at the first keyframe of a later part";
    /// <summary>
    /// Two digits per byte, so a pattern with an odd number of digits is rejected with this text.
    /// </summary>
    public const string NotHex = "A signature pattern is hex digits, two per byte.";
}

/// <summary>Texts the video scanner writes to the evidence log, its progress and its findings.</summary>
public static class ScannerStrings
{
    public const string ScannerInfo = "scanner";
    public const string ScannerOff = "off";
    public const string ScannerStageCarving = "carving";
    public const string ScannerStageReconstructing = "reconstructing";
    public const string ScannerDvrInfo = "dvr";
    /// <summary>
    /// {0} and {1} are filled by the caller; the carved bytes were matched only by the signature.
    /// </summary>
    public const string ScannerCustomCarveNoteTemplate = "Carved by the custom signature {0} ({1}); its format was not checked";
    /// <summary>
    /// Short labels for the file system a found boot sector belongs to.
    /// </summary>
    public const string BootScanNtfs = "NTFS";
    public const string BootScanFat = "FAT";
    public const string BootScanExt = "ext2/3/4";
    /// <summary>
    /// Hints say where a boot scan result came from; they are shown beside the labels above.
    /// </summary>
    public const string BootScanExtHint = "ext superblock";
    public const string BootScanCarvedHint = "boot sector found while carving";
}
