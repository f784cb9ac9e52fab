namespace VelteRio.Disk;

/// <summary>Result of an imaging run.</summary>
public sealed record ImagingResult(
    IReadOnlyList<string> ImageFiles,
    long BytesImaged,
    long UnreadableBytes,
    int BadRanges,
    ImageHashes AcquisitionHashes,
    ImageHashes? VerifiedImageHashes,
    bool Resumed,
    bool Completed,
    string BadSectorMapPath)
{
    /// <summary>Whether the image (if verified) matches the acquired bytes.</summary>
    public bool Verified => VerifiedImageHashes is not null && VerifiedImageHashes == AcquisitionHashes;
}
