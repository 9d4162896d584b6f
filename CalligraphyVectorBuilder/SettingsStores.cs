/*
 * Small text-file stores for UI preferences, preferred artist order, glyph colors and the
 * typography cache, all going through TextStoreFile. Reads never throw: a missing or unreadable
 * file yields an empty array, and callers fall back to defaults. Writes replace the whole file
 * through a temporary file, and each of the four stores swallows its own write failures.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace CalligraphyVectorBuilder;

/// <summary>界面设置：工作目录下 ui_settings.txt，每行「键=值」。读写失败时按未保存处理。</summary>
internal static class UiSettingsStore
{
    /// <summary>
    /// Serialises Get and Set within the process, so the read-modify-write in Set cannot interleave
    /// with another call.
    /// </summary>
    private static readonly object SyncRoot = new();

    private static string FilePath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "ui_settings.txt");

    public static string Get(string key, string defaultValue)
    {
        lock (SyncRoot)
        {
            // Each call rereads the whole file; nothing is cached between calls.
            return ReadAll().TryGetValue(key, out string? value) ? value : defaultValue;
        }
    }

    /// <summary>读取整数设置，结果限制在 [min, max]；没有或无法解析时取默认值（同样限制在范围内）。</summary>
    public static int GetInt(string key, int defaultValue, int min, int max)
    {
        string text = Get(key, string.Empty);
        // The default is clamped as well, so GetInt("k", 50, 0, 10) with no saved value returns
        // 10.
        int value = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : defaultValue;
        return Math.Clamp(value, min, max);
    }

    public static void Set(string key, string value)
    {
        lock (SyncRoot)
        {
            try
            {
                Dictionary<string, string> settings = ReadAll();
                settings[key] = value;
                // The whole file is rewritten from the dictionary, so every other key is kept.
                TextStoreFile.WriteLines(FilePath, settings.Select(pair => pair.Key + "=" + pair.Value));
            }
            catch
            {
                // 设置写不进去时，本次运行照常进行。
            }
        }
    }

    private static Dictionary<string, string> ReadAll()
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in TextStoreFile.ReadLines(FilePath))
        {
            int eq = line.IndexOf('=');
            if (eq > 0)
            {
                // Only the first '=' splits the line. Keys are not trimmed here, so " a" and "a"
                // are different keys.
                settings[line[..eq]] = line[(eq + 1)..];
            }
        }

        return settings;
    }
}

/// <summary>优先书法家顺序：每行一个书法家。</summary>
internal static class ArtistOrderStore
{
    public static List<string> Load()
    {
        var artists = new List<string>();
        foreach (string line in TextStoreFile.ReadLines(LibraryLocations.ArtistOrderPath))
        {
            string artist = line.Trim();
            // Lines are trimmed and blank ones dropped; duplicates are removed, the first
            // occurrence wins and the file order is kept.
            if (artist.Length > 0 && !artists.Contains(artist, StringComparer.Ordinal))
            {
                artists.Add(artist);
            }
        }

        return artists;
    }

    public static void Save(IEnumerable<string> artists)
    {
        try
        {
            TextStoreFile.WriteLines(LibraryLocations.ArtistOrderPath, artists);
        }
        catch
        {
            // 保存失败时沿用原有顺序。
        }
    }
}

/// <summary>字形颜色：第一行轮廓色、第二行填充色，格式 #RRGGBB。</summary>
internal static class GlyphColorStore
{
    public static (Color outline, Color fill) Load()
    {
        string[] lines = TextStoreFile.ReadLines(LibraryLocations.GlyphColorPath);
        // Each line falls back on its own, so a bad fill line still keeps a valid outline color.
        Color outline = lines.Length > 0 && TryParseColor(lines[0], out Color parsedOutline) ? parsedOutline : GlyphArtwork.DefaultOutlineColor;
        Color fill = lines.Length > 1 && TryParseColor(lines[1], out Color parsedFill) ? parsedFill : GlyphArtwork.DefaultFillColor;
        return (outline, fill);
    }

    public static void Save(Color outline, Color fill)
    {
        try
        {
            TextStoreFile.WriteLines(LibraryLocations.GlyphColorPath, [FormatColor(outline), FormatColor(fill)]);
        }
        catch
        {
            // 保存失败时下次启动回到原来的颜色。
        }
    }

    /// <summary>
    /// Alpha is not saved, and parsing always gives alpha 255.
    /// </summary>
    private static string FormatColor(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static bool TryParseColor(string text, out Color color)
    {
        // The leading '#' is optional and surrounding whitespace is ignored.
        string hex = text.Trim().TrimStart('#');
        if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
        {
            // "#1A2B3C" parses to 0x1A2B3C, and the shifts and masks give R 0x1A, G 0x2B, B 0x3C.
            color = Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            return true;
        }

        color = Color.Empty;
        return false;
    }
}

/// <summary>模拟排版的版面缓存：原样保存排版窗口给出的各行，由窗口自行校验。</summary>
internal static class TypographyCacheStore
{
    public static string[] Load() => TextStoreFile.ReadLines(LibraryLocations.TypographyCachePath);

    public static void Save(IEnumerable<string> lines)
    {
        try
        {
            TextStoreFile.WriteLines(LibraryLocations.TypographyCachePath, lines);
        }
        catch
        {
            // 缓存只为下次恢复版面，写不进去不影响本次排版。
        }
    }
}

/// <summary>以上各存储共用的 UTF-8 文本文件读写。</summary>
internal static class TextStoreFile
{
    /// <summary>读取全部行；文件不存在或读取失败时返回空数组。</summary>
    public static string[] ReadLines(string path)
    {
        try
        {
            // Any exception, not only a missing file, yields the same empty array as an empty
            // file.
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>先写临时文件再替换，避免写到一半留下残缺内容。</summary>
    public static void WriteLines(string path, IEnumerable<string> lines)
    {
        // The parent directory is created so that the first save into a fresh work directory
        // succeeds.
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The content goes to path.tmp first, and File.Move with overwrite then swaps it in, so a
        // write that fails midway leaves the previous file in place.
        string tempPath = path + ".tmp";
        File.WriteAllLines(tempPath, lines, new UTF8Encoding(false));
        File.Move(tempPath, path, true);
    }
}
