/*
 * Holds the data types and small helpers around the glyph sample library. These cover per-sample
 * metadata with the location of its encoded bytes, the raw index records read from a .bin file,
 * and the file locations of the library and work files. They also map UI font choices to library
 * queries and decide how artist names are shown. FontOptionAliases forwards to
 * IGlyphLibrary.Query, expanding one option into one or more font names.
 */
using System;
using System.Drawing;
using System.IO;

namespace CalligraphyVectorBuilder;

/// <summary>
/// A descriptor of one stored sample. DataOffset and DataLength are internal, so only code in this
/// assembly can locate the sample's encoded bytes.
/// </summary>
internal sealed class LibrarySample
{
    public LibrarySample(int id, string character, string font, string artist, ushort sequence, int width, int height, long dataOffset, int dataLength)
    {
        Id = id;
        Character = character;
        Font = font;
        Artist = artist;
        Sequence = sequence;
        Width = width;
        Height = height;
        DataOffset = dataOffset;
        DataLength = dataLength;
    }

    public int Id { get; }

    public string Character { get; }

    public string Font { get; }

    public string Artist { get; }

    public ushort Sequence { get; }

    public int Width { get; }

    public int Height { get; }

    internal long DataOffset { get; }

    internal int DataLength { get; }
}

internal static class LibraryLocations
{
    /// <summary>
    /// Prefers an existing file in the default output directory, then one beside the application.
    /// When neither exists it still returns the output-directory path, so callers must handle a
    /// missing file.
    /// </summary>
    public static string BezierDatabasePath
    {
        get
        {
            string outputPath = Path.Combine(BuilderOptions.DefaultOutputDirectory, "calligraphy_beziers.bin");
            if (File.Exists(outputPath))
            {
                return outputPath;
            }

            string basePath = Path.Combine(AppContext.BaseDirectory, "calligraphy_beziers.bin");
            return File.Exists(basePath) ? basePath : outputPath;
        }
    }

    /// <summary>
    /// These work-file paths are only combined, never checked for existence.
    /// </summary>
    public static string ArtistOrderPath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "artist_priority.txt");

    public static string GlyphColorPath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "glyph_colors.txt");

    public static string TypographyCachePath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "typography_cache.txt");
}

/// <summary>完整读入的 .bin：库类型、整份字节、样本数据段起点与样本索引。</summary>
internal sealed class LibraryBinContent
{
    public LibraryBinContent(VectorLibraryKind kind, byte[] data, long sampleDataSectionOffset, List<RawLibrarySample> samples)
    {
        Kind = kind;
        Data = data;
        SampleDataSectionOffset = sampleDataSectionOffset;
        // The list passed in is stored as is and exposed only through a read-only view.
        Samples = samples;
    }

    public VectorLibraryKind Kind { get; }

    public byte[] Data { get; }

    /// <summary>样本数据段在 <see cref="Data"/> 中的起点；样本的 DataOffset 相对于它。</summary>
    public long SampleDataSectionOffset { get; }

    public IReadOnlyList<RawLibrarySample> Samples { get; }
}

/// <summary>样本索引中的一条原始记录。</summary>
internal sealed class RawLibrarySample
{
    public RawLibrarySample(string character, string font, string artist, ushort sequence, ushort width, ushort height,
        ushort bboxLeft, ushort bboxTop, ushort bboxRight, ushort bboxBottom, ushort ringCount, ushort flags,
        uint contourChecksum, long dataOffset, int dataLength)
    {
        Character = character;
        Font = font;
        Artist = artist;
        Sequence = sequence;
        Width = width;
        Height = height;
        BboxLeft = bboxLeft;
        BboxTop = bboxTop;
        BboxRight = bboxRight;
        BboxBottom = bboxBottom;
        RingCount = ringCount;
        Flags = flags;
        ContourChecksum = contourChecksum;
        DataOffset = dataOffset;
        DataLength = dataLength;
    }

    public string Character { get; }

    public string Font { get; }

    public string Artist { get; }

    public ushort Sequence { get; }

    public ushort Width { get; }

    public ushort Height { get; }

    public ushort BboxLeft { get; }

    public ushort BboxTop { get; }

    public ushort BboxRight { get; }

    public ushort BboxBottom { get; }

    public ushort RingCount { get; }

    public ushort Flags { get; }

    public uint ContourChecksum { get; }

    public long DataOffset { get; }

    public int DataLength { get; }
}

/// <summary>矢量库类型的中文名称。</summary>
internal static class VectorLibraryKindText
{
    /// <summary>
    /// Any kind other than Bezier is described as the raw contour library.
    /// </summary>
    public static string Describe(VectorLibraryKind kind) => kind == VectorLibraryKind.Bezier ? "贝兹控制点库" : "原始轮廓库";
}

/// <summary>界面上的字体选项到库查询的对应：篆体兼查旧名「篆书」，「全部」查所有字体，其余按原名查。</summary>
internal static class FontOptionAliases
{
    public const string AllFontsOption = "全部";

    /// <summary>
    /// Keys compare ordinally, so only the exact option string matches an alias.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.Ordinal)
    {
        ["篆体"] = ["篆体", "篆书"],
    };

    /// <summary>
    /// An option without an alias is passed through unchanged. For an aliased option the results
    /// for each name are concatenated in alias order without removing duplicates. For example, two
    /// samples under the first name and one under the second give three entries, with the first
    /// name's samples first.
    /// </summary>
    public static IReadOnlyList<LibrarySample> Query(IGlyphLibrary library, string character, string option)
    {
        if (string.Equals(option, AllFontsOption, StringComparison.Ordinal))
        {
            return library.Query(character, string.Empty);
        }

        if (!Aliases.TryGetValue(option, out string[]? fonts))
        {
            return library.Query(character, option);
        }

        var result = new List<LibrarySample>();
        foreach (string font in fonts)
        {
            result.AddRange(library.Query(character, font));
        }

        return result;
    }
}

/// <summary>书法家名称的显示：空名与「未知」显示为「佚名」，且不进入优先书法家列表。</summary>
internal static class ArtistDisplayMap
{
    private const string AnonymousName = "佚名";

    public static string ToDisplay(string artist) => IsKnown(artist) ? artist : AnonymousName;

    /// <summary>
    /// Whitespace-only names count as unknown. The unknown marker is matched after trimming, but
    /// ToDisplay returns known names untrimmed.
    /// </summary>
    public static bool IsKnown(string artist) =>
        !string.IsNullOrWhiteSpace(artist) && !string.Equals(artist.Trim(), "未知", StringComparison.Ordinal);
}
