using VelteRio.Core;
using VelteRio.Disk;
using System.Text;

namespace VelteRio.Dvr {
    /// <summary>One piece of evidence: a signature hit at an absolute
    /// image offset.</summary>
    public sealed record DvrEvidence(long Offset, string What);

    /// <summary>What was concluded. An answer always carries its
    /// evidence.</summary>
    public sealed record DvrDetection(string Vendor, string Family,
        IReadOnlyList<DvrEvidence> Evidence, string Summary);

    /// <summary>A DVR vendor's identity knowledge: its family, support
    /// level, containers and marker strings.</summary>
    public sealed class DvrPlugin : IDvrPlugin {
        public required string Vendor { get; init; }
        public required string Family { get; init; }
        public required SupportLevel Level { get; init; }
        public required string SupportNote { get; init; }
        public IReadOnlyList<ContainerKind> Containers { get; init; } = Array.Empty<ContainerKind>();
        public IReadOnlyList<string> Markers { get; init; } = Array.Empty<string>();
    }

    /// <summary>The vendor registry: a vendor plugs in with Register().</summary>
    public static class DvrRegistry {
        private static readonly List<IDvrPlugin> _plugins = new();

        /// <summary>The program's own vendors, registered on first use of the registry, each at
        /// the level that its container's probe supports.</summary>
        static DvrRegistry() {
            Register(new DvrPlugin { Vendor = "Dahua", Family = "DH/09",
                Level = SupportLevel.NativeParserValidated,
                SupportNote = "DHAV frames parsed natively: channel, sequence number and time of each frame",
                Containers = [ContainerKind.Dhav], Markers = ["DHAV"] });
            Register(new DvrPlugin { Vendor = "Hikvision", Family = "IMKH",
                Level = SupportLevel.NativeParserValidated,
                SupportNote = "IMKH header parsed, with the MPEG program stream behind it",
                Containers = [ContainerKind.ImkhPs], Markers = ["IMKH"] });
            Register(new DvrPlugin { Vendor = "DVRIP", Family = "DVRIP",
                Level = SupportLevel.DetectionAndStreamCarving,
                SupportNote = "transport streams and H.264/H.265 elementary streams carved",
                Containers = [ContainerKind.MpegTs, ContainerKind.RawH264, ContainerKind.RawH265] });
        }
        public static IReadOnlyList<IDvrPlugin> Plugins => _plugins;
        public static void Register(IDvrPlugin plugin) => _plugins.Add(plugin);
        public static IEnumerable<string> AllMarkers => _plugins.SelectMany(p => p.Markers).Distinct();
    }

    /// <summary>Identification of a DVR image: a pass for vendor
    /// marker strings over the start of the image and the given
    /// regions. Finds nothing → returns no candidates.</summary>
    public static class DvrDetector {
        public static IReadOnlyList<DvrDetection> Detect(IReadOnlySource src,
            IEnumerable<long> regionStarts, int bytesPerRegion = 16 * 1024 * 1024) {
            var hits = new Dictionary<string, List<DvrEvidence>>();
            // Markers are matched as ASCII bytes, so any non-ASCII character in a marker is
            // encoded as '?'.
            var markers = DvrRegistry.AllMarkers
                .Select(m => (label: m, bytes: Encoding.ASCII.GetBytes(m))).ToList();
            var buf = new byte[bytesPerRegion];
            // Offset 0 is always read first, and a region given twice, or given as 0, is read only
            // once.
            foreach (var start in regionStarts.Prepend(0L).Distinct()) {
                if (start >= src.Length) continue;
                int n;
                // The read is clamped to the bytes left in the image, e.g. 10 MiB left at start
                // gives a 10 MiB read into the 16 MiB buffer. A region that fails to read is
                // skipped rather than ending detection.
                try { n = src.Read(start, buf.AsSpan(0, (int)Math.Min(buf.Length, src.Length - start))); }
                catch (IOException) { continue; }
                // Only the n bytes actually read are searched, so a short read never matches stale
                // bytes from an earlier region.
                foreach (var (label, offset) in Find(buf.AsSpan(0, n), start, markers))
                    Add(hits, label, offset);
            }
            return Conclude(hits);
        }

        /// <summary>Marker hits in one buffer. Pure over its input.</summary>
        public static IEnumerable<(string label, long offset)> Find(
            ReadOnlySpan<byte> data, long baseOffset,
            List<(string label, byte[] bytes)> markers) {
            var found = new List<(string, long)>();
            foreach (var (label, bytes) in markers) {
                int at = 0;
                while (at < data.Length) {
                    // The slice from at is searched, so hit is relative to at; the absolute offset
                    // adds both. Matches do not overlap: the next search starts past the whole
                    // marker.
                    int hit = data[at..].IndexOf(bytes);
                    if (hit < 0) break;
                    found.Add((label, baseOffset + at + hit));
                    at += hit + bytes.Length;
                    // The cap counts hits across all markers in this buffer, so a marker that
                    // floods the buffer can leave later markers in the list unsearched.
                    if (found.Count > 64) break;
                }
            }
            return found;
        }

        public static void Add(Dictionary<string, List<DvrEvidence>> hits,
            string marker, long offset) {
            if (!hits.TryGetValue(marker, out var list))
                hits[marker] = list = new();
            // The same offset is kept once even when regions overlap. At most 16 pieces of
            // evidence are kept per marker.
            if (list.Any(e => e.Offset == offset)) return;
            if (list.Count < 16) list.Add(new(offset, $"marker \"{marker}\" at 0x{offset:X}"));
        }

        /// <summary>Which plugin families' markers were actually hit,
        /// with the evidence for each.</summary>
        public static IReadOnlyList<DvrDetection> Conclude(
            Dictionary<string, List<DvrEvidence>> hits) {
            var detections = new List<DvrDetection>();
            foreach (var family in DvrRegistry.Plugins.GroupBy(p => p.Family)) {
                // A marker shared by vendors of one family counts once for that family. Families
                // with no hits yield no candidate.
                var evidence = family
                    .SelectMany(p => p.Markers).Distinct()
                    .Where(hits.ContainsKey)
                    .SelectMany(m => hits[m]).ToList();
                if (evidence.Count == 0) continue;
                string vendors = string.Join(" \u00b7 ",
                    family.Select(p => p.Vendor));
                detections.Add(new(vendors, family.Key, evidence,
                    $"{family.Key} candidate ({vendors}): {evidence.Count} marker hits"));
            }
            return detections;
        }
    }
}
