/*
 * Immutable result of processing one source image, written and read by ShardStore. It holds the
 * image size, a bounding box, a black pixel count, two checksums, a ring count and an opaque
 * sample byte payload.
 */
namespace CalligraphyVectorBuilder;

internal sealed class ProcessedShardData
{
    public ProcessedShardData(
        SourceImageInfo source,
        int width,
        int height,
        RectangleU16 boundingBox,
        int blackPixelCount,
        uint pixelChecksum,
        uint contourChecksum,
        int ringCount,
        byte[] sampleData)
    {
        Source = source;
        Width = width;
        Height = height;
        BoundingBox = boundingBox;
        BlackPixelCount = blackPixelCount;
        PixelChecksum = pixelChecksum;
        ContourChecksum = contourChecksum;
        RingCount = ringCount;
        SampleData = sampleData;
    }

    public SourceImageInfo Source { get; }

    public int Width { get; }

    public int Height { get; }

    public RectangleU16 BoundingBox { get; }

    public int BlackPixelCount { get; }

    public uint PixelChecksum { get; }

    public uint ContourChecksum { get; }

    public int RingCount { get; }

    /// <summary>
    /// The constructor keeps the caller's array without copying it.
    /// </summary>
    public byte[] SampleData { get; }
}
