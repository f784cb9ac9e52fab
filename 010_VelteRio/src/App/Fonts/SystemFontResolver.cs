using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharpCore.Fonts;
using Strings;
namespace App.Fonts;
/// <summary>
/// Font resolver for report rendering. A face is served from a font embedded
/// in this assembly when one is present; otherwise it is read from the
/// operating system's fonts folder, trying the files for the requested style
/// first and the regular style's files after them.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly string s_fontsDirectory =
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    private static readonly Dictionary<string, string[]> s_candidateFiles = new()
    {
        [StringTable.GetString237()] = new[] { StringTable.GetString241(), StringTable.GetString242() },
        [StringTable.GetString235()] = new[] { StringTable.GetString243(), StringTable.GetString244() },
        [StringTable.GetString236()] = new[] { StringTable.GetString245(), StringTable.GetString246() },
        [StringTable.GetString234()] = new[] { StringTable.GetString247(), StringTable.GetString248() },
    };

    private static bool s_installed;
    private static readonly object s_gate = new();

    /// <summary>
    /// Registers this resolver exactly once per process (if nothing else has
    /// already claimed <see cref="GlobalFontSettings.FontResolver"/>).
    /// </summary>
    public static void EnsureFontResolver()
    {
        lock (s_gate)
        {
            // Once set, later calls return at once, even if another resolver was installed first
            // and this one never was.
            if (s_installed) return;
            if (GlobalFontSettings.FontResolver is null or PdfSharpCore.Utils.FontResolver)
                GlobalFontSettings.FontResolver = new SystemFontResolver();
            s_installed = true;
        }
    }

    public string DefaultFontName => StringTable.GetString226();

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var style = (bold, italic) switch
        {
            (true, true) => StringTable.GetString234(),
            (true, false) => StringTable.GetString235(),
            (false, true) => StringTable.GetString236(),
            _ => StringTable.GetString237(),
        };

        // The face name encodes only the style, so the requested family name never affects which
        // font is served.
        return new FontResolverInfo(StringTable.GetString238() + style);
    }

    public byte[]? GetFont(string faceName)
    {
        // faceName[7..] assumes the prefix from ResolveTypeface is exactly seven characters; any
        // name not carrying that prefix is treated as regular.
        var style = faceName.StartsWith(StringTable.GetString238(), StringComparison.Ordinal)
            ? faceName[7..]
            : StringTable.GetString237();

        // Bold and bold-italic share one embedded font and every other style shares the other, so
        // italic faces from the embedded source are not distinct.
        var embeddedResource = style == StringTable.GetString235() || style == StringTable.GetString234()
            ? StringTable.GetString240()
            : StringTable.GetString239();

        using (var resourceStream = typeof(SystemFontResolver).Assembly
                   .GetManifestResourceStream(embeddedResource))
        {
            if (resourceStream is not null)
            {
                var bytes = new MemoryStream();
                resourceStream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        // The requested style's files come first, then the regular style's files, so a missing
        // bold or italic file degrades to regular rather than failing; regular itself is listed
        // twice, which only repeats the existence checks.
        var candidates = s_candidateFiles.GetValueOrDefault(style, s_candidateFiles[StringTable.GetString237()])
            .Concat(s_candidateFiles[StringTable.GetString237()]).ToArray();

        foreach (var candidate in candidates)
        {
            var path = Path.Combine(s_fontsDirectory, candidate);
            if (File.Exists(path)) return File.ReadAllBytes(path);
        }

        // Null is returned when no embedded resource and no candidate file exists.
        return null;
    }
}
