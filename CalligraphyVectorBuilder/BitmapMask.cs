/*
 * Turns a GDI+ bitmap into a row-major black/white mask by thresholding each pixel's luminance. It
 * also records the number of black pixels, their bounding box and a CRC-32 of the bit-packed mask.
 * FromBitmap locks the bitmap, copies the raw rows, and decodes each pixel either through the
 * palette (1, 4 or 8 bits per index) or as B, G, R and optional A bytes. It then classifies each
 * pixel with the private IsBlack overload. The public IsBlack lets callers probe any coordinate
 * and treats everything outside the image as white.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CalligraphyVectorBuilder;

internal sealed class BitmapMask
{
    public BitmapMask(int width, int height, bool[] pixels, RectangleU16 boundingBox, int blackPixelCount, uint pixelChecksum)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
        BoundingBox = boundingBox;
        BlackPixelCount = blackPixelCount;
        PixelChecksum = pixelChecksum;
    }

    public int Width { get; }

    public int Height { get; }

    public bool[] Pixels { get; }

    public RectangleU16 BoundingBox { get; }

    public int BlackPixelCount { get; }

    public uint PixelChecksum { get; }

    /// <summary>
    /// Out-of-range coordinates read as white, so neighbour checks at the image border need no
    /// special casing; in-range pixels are at index y * Width + x.
    /// </summary>
    public bool IsBlack(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height)
        {
            return false;
        }

        return Pixels[y * Width + x];
    }

    /// <summary>
    /// A larger threshold marks more pixels black, since it is an upper bound on luminance. The
    /// bitmap stays locked until the finally block, also when an unsupported format throws.
    /// </summary>
    public static BitmapMask FromBitmap(Bitmap bitmap, byte threshold)
    {
        Rectangle rectangle = new(0, 0, bitmap.Width, bitmap.Height);
        BitmapData data = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            // Rows are addressed by stride rather than width because each row may carry padding
            // bytes after its last pixel.
            int stride = Math.Abs(data.Stride);
            int rawLength = stride * bitmap.Height;
            byte[] raw = new byte[rawLength];
            Marshal.Copy(data.Scan0, raw, 0, rawLength);

            bool[] pixels = new bool[bitmap.Width * bitmap.Height];
            int blackPixels = 0;
            // The bounds start inverted, with the minimum at the image size and the maximum at -1,
            // so the first black pixel sets all four.
            int minX = bitmap.Width;
            int minY = bitmap.Height;
            int maxX = -1;
            int maxY = -1;

            if ((bitmap.PixelFormat & PixelFormat.Indexed) == PixelFormat.Indexed)
            {
                Color[] palette = bitmap.Palette.Entries;
                int bitsPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat);
                for (int row = 0; row < bitmap.Height; row++)
                {
                    int rowStart = row * stride;
                    for (int column = 0; column < bitmap.Width; column++)
                    {
                        int index = ReadIndexedPixel(raw, rowStart, column, bitsPerPixel);
                        Color color = palette[index];
                        if (IsBlack(color.A, color.R, color.G, color.B, threshold))
                        {
                            pixels[row * bitmap.Width + column] = true;
                            blackPixels++;
                            UpdateBounds(column, row, ref minX, ref minY, ref maxX, ref maxY);
                        }
                    }
                }
            }
            else
            {
                // Direct formats of 16 bits or fewer give fewer than 3 bytes per pixel and are
                // rejected. With 3 bytes the order is B, G, R and alpha counts as 255; a fourth
                // byte is read as alpha.
                int bytesPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
                if (bytesPerPixel < 3)
                {
                    throw new NotSupportedException($"暂不支持像素格式：{bitmap.PixelFormat}");
                }

                for (int row = 0; row < bitmap.Height; row++)
                {
                    int rowStart = row * stride;
                    for (int column = 0; column < bitmap.Width; column++)
                    {
                        int offset = rowStart + column * bytesPerPixel;
                        byte blue = raw[offset];
                        byte green = raw[offset + 1];
                        byte red = raw[offset + 2];
                        byte alpha = bytesPerPixel >= 4 ? raw[offset + 3] : (byte)255;
                        if (IsBlack(alpha, red, green, blue, threshold))
                        {
                            pixels[row * bitmap.Width + column] = true;
                            blackPixels++;
                            UpdateBounds(column, row, ref minX, ref minY, ref maxX, ref maxY);
                        }
                    }
                }
            }

            // An all-white image yields an empty box, a zero count and checksum 0 rather than the
            // CRC of the packed bits.
            if (blackPixels == 0)
            {
                return new BitmapMask(bitmap.Width, bitmap.Height, pixels, RectangleU16.Empty, 0, 0);
            }

            // Right and bottom are exclusive: a single black pixel at (3, 5) gives the box (3, 5,
            // 4, 6).
            RectangleU16 boundingBox = new(
                (ushort)minX,
                (ushort)minY,
                (ushort)(maxX + 1),
                (ushort)(maxY + 1));

            // The checksum depends only on the pixel array, not on the source pixel format or
            // palette.
            uint checksum = Crc32.Compute(PackMaskBits(pixels));

            return new BitmapMask(bitmap.Width, bitmap.Height, pixels, boundingBox, blackPixels, checksum);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// At 1 and 4 bits per pixel several indices share one byte; any depth other than 1, 4 or 8
    /// throws.
    /// </summary>
    private static int ReadIndexedPixel(byte[] raw, int rowStart, int x, int bitsPerPixel)
    {
        return bitsPerPixel switch
        {
            1 => ReadBit(raw[rowStart + (x >> 3)], x),
            4 => ReadNibble(raw[rowStart + (x >> 1)], x),
            8 => raw[rowStart + x],
            _ => throw new NotSupportedException($"暂不支持索引位深：{bitsPerPixel}")
        };
    }

    /// <summary>
    /// Even columns take the high nibble and odd columns the low one: column 5 reads bits 0-3 of
    /// byte 2 in the row.
    /// </summary>
    private static int ReadNibble(byte value, int x)
    {
        return (x & 1) == 0 ? (value >> 4) & 0x0F : value & 0x0F;
    }

    /// <summary>
    /// Bits are read most significant first: column 10 reads byte 1 with shift 7 - 2 = 5.
    /// </summary>
    private static int ReadBit(byte value, int x)
    {
        int shift = 7 - (x & 7);
        return (value >> shift) & 0x01;
    }

    private static void UpdateBounds(int x, int y, ref int minX, ref int minY, ref int maxX, ref int maxY)
    {
        if (x < minX)
        {
            minX = x;
        }

        if (y < minY)
        {
            minY = y;
        }

        if (x > maxX)
        {
            maxX = x;
        }

        if (y > maxY)
        {
            maxY = y;
        }
    }

    /// <summary>
    /// Fully transparent pixels are never black. Luminance uses the 0.299/0.587/0.114 weights in
    /// integer per-mille and is truncated: pure red gives 255 * 299 / 1000 = 76, so it counts as
    /// black at threshold 128.
    /// </summary>
    private static bool IsBlack(byte alpha, byte red, byte green, byte blue, byte threshold)
    {
        if (alpha == 0)
        {
            return false;
        }

        int luminance = (red * 299 + green * 587 + blue * 114) / 1000;
        return luminance <= threshold;
    }

    /// <summary>
    /// Packs eight pixels per byte, least significant bit first: pixel 9 sets bit 1 of byte 1.
    /// Unused bits in a trailing partial byte stay zero.
    /// </summary>
    private static byte[] PackMaskBits(bool[] pixels)
    {
        byte[] packed = new byte[(pixels.Length + 7) / 8];
        for (int index = 0; index < pixels.Length; index++)
        {
            if (pixels[index])
            {
                packed[index >> 3] |= (byte)(1 << (index & 7));
            }
        }

        return packed;
    }
}
