using System;
using System.Drawing;
using System.IO;

namespace CalligraphyVectorBuilder;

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

    public static string ArtistOrderPath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "artist_priority.txt");

    public static string GlyphColorPath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "glyph_colors.txt");

    public static string TypographyCachePath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "typography_cache.txt");
}
