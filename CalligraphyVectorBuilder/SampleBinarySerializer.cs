/*
 * Encodes a vectorized sample into a little-endian binary record and decodes it again. Serialize
 * writes the combined layout: a magic tag, image size, bounding box and black-pixel count, then
 * the contour rings as run-length varints, then the Bezier rings as a factor plus delta-coded
 * anchor points on a 1/16-pixel grid. The Extract methods split a combined record into a
 * contour-only or a Bezier-only record, each with its own tag. Deserialize reads either the
 * combined layout or the legacy layout, which has no tag. VarInt supplies the variable-length and
 * zigzag integers used throughout.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace CalligraphyVectorBuilder;

internal static class SampleBinarySerializer
{
    private const uint CombinedSampleMagic = 0x315A4254; // "TBZ1"
    private const uint ContourOnlySampleMagic = 0x31524353; // "SCR1"
    private const uint BezierOnlySampleMagic = 0x315A4250; // "PBZ1"
    /// <summary>
    /// Bezier coordinates are stored in sixteenths of a pixel.
    /// </summary>
    private const float BezierCoordinateScale = 16f;

    /// <summary>
    /// Rounds half away from zero: 2.53 becomes 40.48 and then 40, while -1.03125 becomes -16.5 and
    /// then -17. Dequantizing 40 gives back 2.5.
    /// </summary>
    internal static int QuantizeBezierCoordinate(float value)
    {
        return (int)Math.Round(value * BezierCoordinateScale, MidpointRounding.AwayFromZero);
    }

    internal static float DequantizeBezierCoordinate(int value)
    {
        return value / BezierCoordinateScale;
    }

    /// <summary>
    /// Sizes, start points and ring counts are narrowed to 16 bits and segment counts to 32 bits.
    /// The readers in this class must consume the fields in exactly this write order.
    /// </summary>
    public static byte[] Serialize(BitmapMask mask, List<ContourRing> rings, List<BezierRing> bezierRings)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);

        writer.Write(CombinedSampleMagic);
        writer.Write((ushort)mask.Width);
        writer.Write((ushort)mask.Height);

        writer.Write(mask.BoundingBox.Left);
        writer.Write(mask.BoundingBox.Top);
        writer.Write(mask.BoundingBox.Right);
        writer.Write(mask.BoundingBox.Bottom);
        writer.Write((uint)mask.BlackPixelCount);

        writer.Write((ushort)rings.Count);
        foreach (ContourRing ring in rings)
        {
            // Ring type 1 marks an outer ring and 2 a hole; the readers treat any value other than
            // 1 as a hole.
            writer.Write(ring.IsOuter ? (ushort)1 : (ushort)2);
            writer.Write(ring.SignedArea2);
            writer.Write((ushort)ring.StartX);
            writer.Write((ushort)ring.StartY);
            writer.Write((uint)ring.Segments.Count);

            foreach (ContourSegment segment in ring.Segments)
            {
                // The direction takes the low two bits and the run length the rest. A run of 5
                // packs to 20 plus the direction value, which fits in one varint byte.
                uint packed = (uint)((segment.RunLength << 2) | (byte)segment.Direction);
                VarInt.Write(writer, packed);
            }
        }

        writer.Write((ushort)bezierRings.Count);
        foreach (BezierRing ring in bezierRings)
        {
            writer.Write(ring.IsOuter ? (ushort)1 : (ushort)2);
            writer.Write(ring.Factor);
            // Only anchors are written; on reading, the ring is rebuilt from the anchors and this
            // factor.
            WriteBezierAnchors(writer, ring);
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Writes Segments.Count anchors: the start point, then the end point of every segment except
    /// the last. Each coordinate is a zigzag delta from the previous anchor, and the first is
    /// measured from (0, 0). Anchors (1, 2) and (1.5, 2) quantize to (16, 32) and (24, 32) and are
    /// written as the deltas 16, 32, 8, 0.
    /// </summary>
    private static void WriteBezierAnchors(BinaryWriter writer, BezierRing ring)
    {
        int anchorCount = ring.Segments.Count;
        VarInt.Write(writer, (uint)anchorCount);

        int previousX = 0;
        int previousY = 0;
        for (int index = 0; index < anchorCount; index++)
        {
            BezierPoint anchor = index == 0 ? ring.StartPoint : ring.Segments[index - 1].EndPoint;
            int quantizedX = QuantizeBezierCoordinate(anchor.X);
            int quantizedY = QuantizeBezierCoordinate(anchor.Y);

            VarInt.WriteSigned(writer, quantizedX - previousX);
            VarInt.WriteSigned(writer, quantizedY - previousY);

            previousX = quantizedX;
            previousY = quantizedY;
        }
    }

    private static List<PointF> ReadBezierAnchors(BinaryReader reader, int anchorCount)
    {
        List<PointF> anchors = new(anchorCount);
        int previousX = 0;
        int previousY = 0;

        for (int index = 0; index < anchorCount; index++)
        {
            // Running sums undo the delta coding, so anchors must be read in the order they were
            // written.
            previousX += VarInt.ReadSigned(reader);
            previousY += VarInt.ReadSigned(reader);
            anchors.Add(new PointF(
                DequantizeBezierCoordinate(previousX),
                DequantizeBezierCoordinate(previousY)));
        }

        return anchors;
    }

    /// <summary>
    /// Only the combined layout is recognised. Contour-only records, Bezier-only records and data
    /// shorter than four bytes all return false.
    /// </summary>
    public static bool HasBezierData(byte[] data)
    {
        return data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0, 4)) == CombinedSampleMagic;
    }

    /// <summary>
    /// Returns the same input array when it is not a combined record. Otherwise it copies the
    /// header and contour rings under the contour-only tag, re-encoding each segment varint, and
    /// drops the Bezier section that follows them.
    /// </summary>
    public static byte[] ExtractContourSampleData(byte[] data)
    {
        if (!HasBezierData(data))
        {
            return data;
        }

        using MemoryStream input = new(data, writable: false);
        using BinaryReader reader = new(input);
        using MemoryStream output = new();
        using BinaryWriter writer = new(output);

        reader.ReadUInt32();
        ushort width = reader.ReadUInt16();
        ushort height = reader.ReadUInt16();
        ushort bboxLeft = reader.ReadUInt16();
        ushort bboxTop = reader.ReadUInt16();
        ushort bboxRight = reader.ReadUInt16();
        ushort bboxBottom = reader.ReadUInt16();
        uint blackPixelCount = reader.ReadUInt32();
        ushort ringCount = reader.ReadUInt16();

        writer.Write(ContourOnlySampleMagic);
        writer.Write(width);
        writer.Write(height);
        writer.Write(bboxLeft);
        writer.Write(bboxTop);
        writer.Write(bboxRight);
        writer.Write(bboxBottom);
        writer.Write(blackPixelCount);
        writer.Write(ringCount);

        for (int ringIndex = 0; ringIndex < ringCount; ringIndex++)
        {
            ushort ringType = reader.ReadUInt16();
            long ringArea = reader.ReadInt64();
            ushort startX = reader.ReadUInt16();
            ushort startY = reader.ReadUInt16();
            uint segmentCount = reader.ReadUInt32();

            writer.Write(ringType);
            writer.Write(ringArea);
            writer.Write(startX);
            writer.Write(startY);
            writer.Write(segmentCount);

            for (int segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
            {
                uint packed = VarInt.Read(reader);
                VarInt.Write(writer, packed);
            }
        }

        writer.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// Throws unless the data is a combined record. Segments are skipped varint by varint because
    /// their byte length is not stored. The header is then rewritten under the Bezier-only tag,
    /// followed by the Bezier ring count.
    /// </summary>
    public static byte[] ExtractBezierSampleData(byte[] data)
    {
        if (!HasBezierData(data))
        {
            throw new InvalidOperationException("当前样本不包含贝兹控制点数据。");
        }

        using MemoryStream input = new(data, writable: false);
        using BinaryReader reader = new(input);
        using MemoryStream output = new();
        using BinaryWriter writer = new(output);

        reader.ReadUInt32();
        ushort width = reader.ReadUInt16();
        ushort height = reader.ReadUInt16();
        ushort bboxLeft = reader.ReadUInt16();
        ushort bboxTop = reader.ReadUInt16();
        ushort bboxRight = reader.ReadUInt16();
        ushort bboxBottom = reader.ReadUInt16();
        uint blackPixelCount = reader.ReadUInt32();

        ushort contourRingCount = reader.ReadUInt16();
        for (int ringIndex = 0; ringIndex < contourRingCount; ringIndex++)
        {
            ushort ringType = reader.ReadUInt16();
            long ringArea = reader.ReadInt64();
            ushort startX = reader.ReadUInt16();
            ushort startY = reader.ReadUInt16();
            uint segmentCount = reader.ReadUInt32();

            for (int segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
            {
                VarInt.Read(reader);
            }
        }

        ushort bezierRingCount = reader.ReadUInt16();

        writer.Write(BezierOnlySampleMagic);
        writer.Write(width);
        writer.Write(height);
        writer.Write(bboxLeft);
        writer.Write(bboxTop);
        writer.Write(bboxRight);
        writer.Write(bboxBottom);
        writer.Write(blackPixelCount);
        writer.Write(bezierRingCount);

        // Everything after the count is Bezier ring data, so it is copied without parsing.
        int remaining = (int)(input.Length - input.Position);
        writer.Write(reader.ReadBytes(remaining));
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// Dispatch checks only the combined tag. All other data is parsed as the legacy layout, which
    /// starts directly with the width.
    /// </summary>
    public static VectorizedSample Deserialize(byte[] data)
    {
        if (HasBezierData(data))
        {
            return DeserializeBezierSample(data);
        }

        return DeserializeLegacySample(data);
    }

    private static VectorizedSample DeserializeBezierSample(byte[] data)
    {
        using MemoryStream stream = new(data, writable: false);
        using BinaryReader reader = new(stream);

        // Skips the tag that HasBezierData has already matched.
        reader.ReadUInt32();
        int width = reader.ReadUInt16();
        int height = reader.ReadUInt16();
        RectangleU16 bbox = new(reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16());
        int blackPixelCount = (int)reader.ReadUInt32();

        int contourRingCount = reader.ReadUInt16();
        List<ContourRing> contourRings = new(contourRingCount);
        for (int ringIndex = 0; ringIndex < contourRingCount; ringIndex++)
        {
            ushort ringType = reader.ReadUInt16();
            long ringArea = reader.ReadInt64();
            int startX = reader.ReadUInt16();
            int startY = reader.ReadUInt16();
            int segmentCount = (int)reader.ReadUInt32();

            List<ContourSegment> segments = new(segmentCount);
            for (int segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
            {
                uint packed = VarInt.Read(reader);
                Direction direction = (Direction)(packed & 0x03);
                int runLength = (int)(packed >> 2);
                segments.Add(new ContourSegment(direction, runLength));
            }

            contourRings.Add(new ContourRing(startX, startY, segments, ringArea, ringType == 1));
        }

        List<BezierRing> bezierRings = ReadBezierRings(reader);
        return new VectorizedSample(width, height, bbox, blackPixelCount, contourRings, bezierRings);
    }

    /// <summary>读出贝兹环数与各环（环类型、系数、锚点），由锚点重建贝兹环。</summary>
    internal static List<BezierRing> ReadBezierRings(BinaryReader reader)
    {
        // The reader must be positioned exactly at the Bezier ring count, that is, after the whole
        // contour section.
        int bezierRingCount = reader.ReadUInt16();
        List<BezierRing> bezierRings = new(bezierRingCount);
        for (int ringIndex = 0; ringIndex < bezierRingCount; ringIndex++)
        {
            ushort ringType = reader.ReadUInt16();
            float factor = reader.ReadSingle();
            int anchorCount = (int)VarInt.Read(reader);
            List<PointF> anchors = ReadBezierAnchors(reader, anchorCount);
            // Ring type 1 gives an outer ring; every other value gives a hole.
            bezierRings.Add(BezierContourBuilder.CreateRingFromAnchors(anchors, factor, ringType == 1));
        }

        return bezierRings;
    }

    private static VectorizedSample DeserializeLegacySample(byte[] data)
    {
        using MemoryStream stream = new(data, writable: false);
        using BinaryReader reader = new(stream);

        int width = reader.ReadUInt16();
        int height = reader.ReadUInt16();
        RectangleU16 bbox = new(reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16());
        int blackPixelCount = (int)reader.ReadUInt32();

        int ringCount = reader.ReadUInt16();
        List<ContourRing> rings = new(ringCount);

        for (int ringIndex = 0; ringIndex < ringCount; ringIndex++)
        {
            ushort ringType = reader.ReadUInt16();
            long ringArea = reader.ReadInt64();
            int startX = reader.ReadUInt16();
            int startY = reader.ReadUInt16();
            int segmentCount = (int)reader.ReadUInt32();

            List<ContourSegment> segments = new(segmentCount);
            for (int segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
            {
                uint packed = VarInt.Read(reader);
                Direction direction = (Direction)(packed & 0x03);
                int runLength = (int)(packed >> 2);
                segments.Add(new ContourSegment(direction, runLength));
            }

            rings.Add(new ContourRing(startX, startY, segments, ringArea, ringType == 1));
        }

        // Legacy records carry no Bezier data, so that part of the sample is null.
        return new VectorizedSample(width, height, bbox, blackPixelCount, rings, null);
    }
}

internal static class VarInt
{
    /// <summary>
    /// Writes seven bits per byte, lowest group first, with the high bit set on every byte except
    /// the last: 300 is written as 0xAC 0x02.
    /// </summary>
    public static void Write(BinaryWriter writer, uint value)
    {
        while (value >= 0x80)
        {
            // The cast keeps the low seven bits together with the continuation flag.
            writer.Write((byte)(value | 0x80));
            value >>= 7;
        }

        writer.Write((byte)value);
    }

    public static uint Read(BinaryReader reader)
    {
        uint result = 0;
        int shift = 0;
        while (true)
        {
            byte b = reader.ReadByte();
            result |= (uint)((b & 0x7F) << shift);
            if ((b & 0x80) == 0)
            {
                break;
            }

            shift += 7;
            // Shift 28 belongs to the fifth byte, so a continuation flag on the fifth byte throws;
            // no value reads more than five bytes.
            if (shift > 28)
            {
                throw new InvalidOperationException("VarInt 数据无效。");
            }
        }

        return result;
    }

    public static void WriteSigned(BinaryWriter writer, int value)
    {
        // Zigzag maps 0, -1, 1, -2 to 0, 1, 2, 3 so that small negative deltas stay short; -3
        // becomes 5.
        uint zigZag = unchecked((uint)((value << 1) ^ (value >> 31)));
        Write(writer, zigZag);
    }

    public static int ReadSigned(BinaryReader reader)
    {
        uint zigZag = Read(reader);
        // Reverses the zigzag mapping: 5 gives 2 XOR -1 = -3.
        return (int)(zigZag >> 1) ^ -(int)(zigZag & 1);
    }
}
