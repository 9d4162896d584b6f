/*
 * Turns poem, calligrapher, font and glyph labels into hyphen-joined names that are legal
 * file-system names, and picks an output path that does not overwrite an existing file. Both name
 * builders pass through Sanitize, so their results can go straight into BuildUniquePath, which
 * appends the extension.
 */
using System;
using System.IO;

namespace CalligraphyVectorBuilder;

internal static class AiSplitWriter
{
    public static string BuildDirectoryName(string poemTitle, string calligrapher, string font)
    {
        return Sanitize($"{poemTitle}-{calligrapher}-{font}");
    }

    public static string BuildGlyphName(string glyph, string font, string calligrapher)
    {
        return Sanitize($"{glyph}-{font}-{calligrapher}");
    }

    public static string Sanitize(string name)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(name.Length);

        foreach (var ch in name)
        {
            // Each control character or character the platform forbids in file names becomes one
            // underscore, so the length is kept; where ':' is forbidden, as on Windows, "春:晓"
            // becomes "春_晓".
            builder.Append(char.IsControl(ch) || Array.IndexOf(invalidCharacters, ch) >= 0 ? '_' : ch);
        }

        // Spaces are trimmed and then trailing dots are removed; if nothing is left, a fixed
        // fallback name is returned, so the result is never empty.
        var sanitized = builder.ToString().Trim().TrimEnd('.');
        return sanitized.Length > 0 ? sanitized : "未命名";
    }

    public static string BuildUniquePath(string directory, string nameWithoutExtension, string extension)
    {
        var path = Path.Combine(directory, nameWithoutExtension + extension);
        if (!File.Exists(path))
        {
            return path;
        }

        // With "a" and ".svg", the tries are a.svg, then a(2).svg, a(3).svg and so on up to
        // a(9999).svg.
        for (var index = 2; index < 10000; index++)
        {
            path = Path.Combine(directory, $"{nameWithoutExtension}({index}){extension}");
            if (!File.Exists(path))
            {
                return path;
            }
        }

        // If all of those exist, a millisecond timestamp suffix is used instead, and this path is
        // not checked for existence.
        return Path.Combine(directory, $"{nameWithoutExtension}({DateTime.Now:yyyyMMddHHmmssfff}){extension}");
    }
}
