/*
 * Parses the binary vector library format in two ways: DetectKind reads only the header to learn
 * the library type, while Read loads the whole file into memory, checks the magic identifier and
 * type, reads section offsets from the header, decodes the string pool and the sample index, and
 * returns them with the raw byte array and the sample data section offset. ReadBytes does all file
 * access. Sample index entries refer to names by string pool index and to their payload by an
 * offset relative to the sample data section, which the uploader later slices out per sample.
 */
using System.IO;
using System.Text;

namespace CalligraphyVectorBuilder;

/// <summary>
/// 读取 Calligraphy.Vector 导出的矢量库文件。
/// </summary>
internal static class LibraryBinReader
{
    /// <summary>文件头大小。</summary>
    private const int HeaderSize = 148;

    /// <summary>节数量。</summary>
    private const int SectionCount = 7;

    /// <summary>
    /// The identifier that must match the first bytes of every file; both DetectKind and Read
    /// compare it byte by byte before looking at anything else.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SFDBV001");

    /// <summary>
    /// 读取 .bin 的文件头，判断是轮廓点库（Type=1）还是贝塞尔曲线库（Type=2）。
    /// 文件不存在、长度不足、标识不匹配或类型无法识别时抛出 <see cref="InvalidOperationException"/> / <see cref="FileNotFoundException"/>。
    /// </summary>
    public static VectorLibraryKind DetectKind(string path)
    {
        // Only the header is read, so type detection stays cheap even for large files; a shorter
        // file yields a shorter array instead of an error.
        byte[] head = ReadBytes(path, 0, HeaderSize);
        if (head.Length < 16)
        {
            throw new InvalidOperationException($"矢量库文件长度不足，可能已损坏：{path}");
        }
        for (int i = 0; i < Magic.Length; i++)
        {
            if (head[i] != Magic[i])
            {
                throw new InvalidOperationException($"矢量库文件标识不匹配：{path}");
            }
        }
        // The type is a little-endian 32-bit integer at byte 12, just after the identifier; 1 maps
        // to Contour and 2 to Bezier, and any other value is rejected.
        int type = BitConverter.ToInt32(head, 12);
        if (type != 1 && type != 2)
        {
            throw new InvalidOperationException($"无法识别的矢量库类型（类型={type}）：{path}");
        }
        return type == 2 ? VectorLibraryKind.Bezier : VectorLibraryKind.Contour;
    }

    /// <summary>
    /// 完整读取 .bin：校验文件标识、解析字符串池与样本索引，并把样本数据段单独保留下来供逐条上传时取用。
    /// 文件不存在、长度过小或标识不匹配时抛出 <see cref="InvalidOperationException"/> / <see cref="FileNotFoundException"/>。
    /// </summary>
    public static LibraryBinContent Read(string path)
    {
        // Passing int.MaxValue makes ReadBytes return the whole file, capped by its actual length.
        byte[] data = ReadBytes(path, 0, int.MaxValue);
        if (data.Length < HeaderSize)
        {
            throw new InvalidOperationException($"矢量库文件长度不足，可能已损坏：{path}");
        }
        for (int i = 0; i < Magic.Length; i++)
        {
            if (data[i] != Magic[i])
            {
                throw new InvalidOperationException($"矢量库文件标识不匹配：{path}");
            }
        }
        int type = BitConverter.ToInt32(data, 12);
        if (type != 1 && type != 2)
        {
            throw new InvalidOperationException($"无法识别的矢量库类型（类型={type}）：{path}");
        }

        // 文件头：每节 8 字节偏移 + 8 字节长度，共 7 节
        var sections = new SectionInfo[SectionCount];
        for (int i = 0; i < SectionCount; i++)
        {
            // The section table starts at byte 36, and each entry takes 16 bytes, with its offset
            // in the first 8; for the last section (i = 6) this gives 36 + 96 = 132, so the table
            // ends exactly at byte 148, the header size checked above.
            int pos = 4 + 8 + 8 + 4 * 4 + i * 16;
            long offset = (long)BitConverter.ToUInt64(data, pos);
            sections[i] = new SectionInfo(offset);
        }

        // By the way Read uses them, section 0 holds the string pool, section 5 the sample index
        // and section 6 the sample data that sample offsets are relative to.
        string[] strings = ReadStringPool(data, sections[0].Offset);
        List<RawLibrarySample> samples = ReadSampleIndex(data, sections[5].Offset, strings);
        return new LibraryBinContent(type == 2 ? VectorLibraryKind.Bezier : VectorLibraryKind.Contour,
            data, sections[6].Offset, samples);
    }

    /// <summary>读取资源文件任意区间的字节（区间按文件长度截断）。</summary>
    private static byte[] ReadBytes(string path, long start, int count)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"未找到矢量库文件：{path}", path);
        }
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (start > 0)
        {
            fs.Seek(start, SeekOrigin.Begin);
        }
        long remain = fs.Length - start;
        // The requested count is capped at the bytes left after start; if start is past the end,
        // remain is negative and the buffer is empty.
        int want = (int)Math.Min(count, Math.Max(remain, 0));
        var buffer = new byte[want];
        int total = 0;
        while (total < want)
        {
            int read = fs.Read(buffer, total, want - total);
            if (read <= 0)
            {
                break;
            }
            total += read;
        }
        // If the stream ends early, only the bytes actually read are returned, so callers must
        // check the length themselves.
        return total == want ? buffer : buffer.AsSpan(0, total).ToArray();
    }

    private static string[] ReadStringPool(byte[] data, long sectionOffset)
    {
        // The pool begins with a 32-bit count, followed by one 8-byte entry per string; each entry
        // is relative to the section start and points to a 32-bit byte length followed by that
        // many UTF-8 bytes.
        int strCount = BitConverter.ToInt32(data, (int)sectionOffset);
        var strings = new string[strCount];
        for (int i = 0; i < strCount; i++)
        {
            long idxPos = sectionOffset + 4 + (long)i * 8;
            long strPos = sectionOffset + (long)BitConverter.ToUInt64(data, (int)idxPos);
            int len = BitConverter.ToInt32(data, (int)strPos);
            strings[i] = Encoding.UTF8.GetString(data, (int)strPos + 4, len);
        }
        return strings;
    }

    private static List<RawLibrarySample> ReadSampleIndex(byte[] data, long sectionOffset, string[] strings)
    {
        int count = BitConverter.ToInt32(data, (int)sectionOffset);
        var samples = new List<RawLibrarySample>(count);
        // Each index record is 58 bytes: three 32-bit string ids, nine 16-bit fields, three
        // skipped 32-bit values, a 32-bit checksum, a 64-bit data offset and a 32-bit data length,
        // read in that order.
        long p = sectionOffset + 4;
        for (int i = 0; i < count; i++)
        {
            int charId = BitConverter.ToInt32(data, (int)p);
            p += 4;
            int fontId = BitConverter.ToInt32(data, (int)p);
            p += 4;
            int artistId = BitConverter.ToInt32(data, (int)p);
            p += 4;
            ushort seq = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort w = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort h = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort bl = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort bt = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort br = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort bb = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort ringCount = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            ushort flags = BitConverter.ToUInt16(data, (int)p);
            p += 2;
            p += 4; // 文件名与相对路径的字符串编号、像素校验和
            p += 4;
            p += 4;
            uint checksum = BitConverter.ToUInt32(data, (int)p);
            p += 4;
            long dataOffset = BitConverter.ToInt64(data, (int)p);
            p += 8;
            int dataLength = BitConverter.ToInt32(data, (int)p);
            p += 4;
            // Artist names are normalized here, so every sample returned by Read already has any
            // trailing numeric suffix removed.
            string artist = GetString(strings, artistId);
            artist = NormalizeArtistName(artist);
            samples.Add(new RawLibrarySample(GetString(strings, charId), GetString(strings, fontId), artist,
                seq, w, h, bl, bt, br, bb, ringCount, flags, checksum, dataOffset, dataLength));
        }
        return samples;
    }

    /// <summary>
    /// An out-of-range or negative id yields an empty string rather than an exception, so a bad id
    /// never stops the read.
    /// </summary>
    private static string GetString(string[] strings, int id) => id >= 0 && id < strings.Length ? strings[id] : string.Empty;

    /// <summary>
    /// 本地库中多个旧版本同名条目并存时，导出端会在艺术家名称后自动追加「(1)」「(2)」等序号。
    /// 上传前把末尾括号中的数字序号去掉，还原原本的艺术家名称。
    /// </summary>
    private static string NormalizeArtistName(string artist)
    {
        if (string.IsNullOrEmpty(artist))
        {
            return artist;
        }
        // Trailing whitespace is ignored when looking for the suffix, but the original string is
        // returned whenever no suffix is removed.
        string s = artist.TrimEnd();
        if (s.Length < 3)
        {
            return artist;
        }

        char lastChar = s[^1];
        if (lastChar != ')' && lastChar != '）')
        {
            return artist;
        }

        // Scans back over digits before the closing parenthesis; for "Name (2)", i starts at the
        // '2' (index 6) and stops at '(' (index 5).
        int i = s.Length - 2;
        while (i >= 0 && char.IsDigit(s[i]))
        {
            i--;
        }
        // i still at Length - 2 means there were no digits, as in "Name()", so the name is left
        // unchanged.
        if (i == s.Length - 2 || i < 0)
        {
            return artist;
        }

        char open = s[i];
        if (open != '(' && open != '（')
        {
            return artist;
        }

        // Both ASCII and full-width parentheses are accepted; "Name (2)" becomes "Name", while
        // "(3)" would trim to empty and so keeps its original value.
        string trimmed = s[..i].TrimEnd();
        return trimmed.Length == 0 ? artist : trimmed;
    }

    /// <summary>文件头中单节的位置信息。</summary>
    private readonly record struct SectionInfo(long Offset);
}
