/*
 * Holds one vectorization's size, bounding box, black-pixel count, traced contour rings and fitted
 * Bézier rings.
 */
using System.Collections.Generic;

namespace CalligraphyVectorBuilder;

/// <summary>一次矢量化的完整结果：原始轮廓和最终 Bézier 路径都只作为数据保存。</summary>
internal sealed class VectorizedSample
{
    public VectorizedSample(
        int width,
        int height,
        RectangleU16 boundingBox,
        int blackPixelCount,
        List<ContourRing> rings,
        List<BezierRing>? bezierRings = null)
    {
        Width = width;
        Height = height;
        BoundingBox = boundingBox;
        BlackPixelCount = blackPixelCount;
        Rings = rings;
        // When no Bézier list is given, an empty one is stored, so readers never see null.
        BezierRings = bezierRings ?? new List<BezierRing>();
    }

    public int Width { get; }

    public int Height { get; }

    public RectangleU16 BoundingBox { get; }

    public int BlackPixelCount { get; }

    public List<ContourRing> Rings { get; }

    public List<BezierRing> BezierRings { get; }
}
