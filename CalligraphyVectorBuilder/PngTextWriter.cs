/*
 * Saves an image as PNG with a text description embedded as an uncompressed iTXt chunk under the
 * keyword "Description". SaveWithDescription encodes the image to memory, then InsertTextChunk
 * walks the chunk lengths to find IEND and splices the new chunk in front of it before the bytes
 * are written. If the encoded data lacks the PNG signature or IEND cannot be found, the file is
 * written unchanged, without the chunk.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace CalligraphyVectorBuilder;

/// <summary>
/// 把单字说明文本写进 PNG 的 iTXt 文本块（keyword = Description）。
/// 手工把 iTXt 块插到 IEND 之前。
/// </summary>
internal static class PngTextWriter
{
    private const string Keyword = "Description";

    public static void SaveWithDescription(Image image, string path, string description)
    {
        using var ms = new MemoryStream();
        image.Save(ms, ImageFormat.Png);
        File.WriteAllBytes(path, InsertTextChunk(ms.ToArray(), Keyword, description));
    }

    private static byte[] InsertTextChunk(byte[] png, string keyword, string description)
    {
        // Checks only the first four signature bytes (0x89 followed by "PNG").
        if (png.Length < 8 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
        {
            return png;
        }

        var iendOffset = FindIendOffset(png);
        if (iendOffset < 0)
        {
            return png;
        }

        var chunk = BuildTextChunk(keyword, description);
        var result = new byte[png.Length + chunk.Length];
        // Three copies build the result: bytes before IEND, the new chunk, then IEND through the
        // end.
        Array.Copy(png, 0, result, 0, iendOffset);
        Array.Copy(chunk, 0, result, iendOffset, chunk.Length);
        Array.Copy(png, iendOffset, result, iendOffset + chunk.Length, png.Length - iendOffset);
        return result;
    }

    /// <summary>
    /// Starts after the 8-byte signature. Each chunk is a 4-byte length, 4-byte type, its data and
    /// a 4-byte CRC, so the next chunk begins 12 + length bytes later. Returns -1 on a length that
    /// runs past the buffer.
    /// </summary>
    private static int FindIendOffset(byte[] png)
    {
        var position = 8;
        while (position + 12 <= png.Length)
        {
            var length = ReadBigEndian(png, position);
            if (length < 0 || position + 12 + length > png.Length)
            {
                return -1;
            }

            // These four bytes spell the chunk type "IEND".
            if (png[position + 4] == 0x49 && png[position + 5] == 0x45 && png[position + 6] == 0x4E && png[position + 7] == 0x44)
            {
                return position;
            }

            position += 12 + length;
        }

        return -1;
    }

    private static byte[] BuildTextChunk(string keyword, string description)
    {
        var keywordBytes = Encoding.ASCII.GetBytes(keyword);
        var bodyBytes = Encoding.UTF8.GetBytes(description);

        // iTXt 数据：keyword \0 压缩标志 压缩方法 语言标签 \0 译文关键字 \0 文本
        var data = new byte[keywordBytes.Length + 1 + 2 + 1 + 1 + bodyBytes.Length];
        var position = 0;
        Array.Copy(keywordBytes, 0, data, position, keywordBytes.Length);
        position += keywordBytes.Length;
        data[position++] = 0; // 关键字结束
        data[position++] = 0; // 未压缩
        data[position++] = 0; // 压缩方法
        data[position++] = 0; // 语言标签（空）
        data[position++] = 0; // 译文关键字（空）
        Array.Copy(bodyBytes, 0, data, position, bodyBytes.Length);

        var type = Encoding.ASCII.GetBytes("iTXt");
        // The CRC covers the type and data but not the length field, as the PNG format requires.
        var crcInput = new byte[4 + data.Length];
        Array.Copy(type, 0, crcInput, 0, 4);
        Array.Copy(data, 0, crcInput, 4, data.Length);

        var chunk = new byte[8 + data.Length + 4];
        WriteBigEndian(chunk, 0, data.Length);
        Array.Copy(type, 0, chunk, 4, 4);
        Array.Copy(data, 0, chunk, 8, data.Length);
        WriteBigEndian(chunk, 8 + data.Length, (int)Crc32.Compute(crcInput));
        return chunk;
    }

    /// <summary>
    /// Reads a 32-bit big-endian value; values of 2^31 or more come out negative, which
    /// FindIendOffset treats as malformed.
    /// </summary>
    private static int ReadBigEndian(byte[] data, int offset)
    {
        return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    private static void WriteBigEndian(byte[] data, int offset, int value)
    {
        data[offset] = (byte)(value >> 24);
        data[offset + 1] = (byte)(value >> 16);
        data[offset + 2] = (byte)(value >> 8);
        data[offset + 3] = (byte)value;
    }
}
