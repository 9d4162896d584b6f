/*
 * Turns traced pixel outlines, stored as runs of right, down, left and up steps, into closed cubic
 * Bézier rings. Build walks each ring's runs into corner points, thins them by resampling, softens
 * them with one to three neighbour-averaging passes, and then derives control points from the
 * neighbouring anchors. The smoothing amount controls both the thinning and the control-point
 * factor. Rings that end up with fewer than three anchors are dropped. CreateRingFromAnchors is
 * public so a ring can be refitted after its anchors are edited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CalligraphyVectorBuilder;

/// <summary>Bézier 路径上的一个点。</summary>
internal readonly record struct BezierPoint(float X, float Y)
{
    public PointF ToPointF(float scale, float offsetX, float offsetY)
    {
        return new PointF(offsetX + X * scale, offsetY + Y * scale);
    }
}

/// <summary>一个三次 Bézier 曲线段，由两个控制点和终点组成。</summary>
internal readonly record struct BezierSegment(BezierPoint Control1, BezierPoint Control2, BezierPoint EndPoint);

/// <summary>一个闭合的 Bézier 路径。</summary>
internal sealed class BezierRing
{
    public BezierRing(BezierPoint startPoint, List<BezierSegment> segments, bool isOuter, float factor)
    {
        StartPoint = startPoint;
        Segments = segments;
        IsOuter = isOuter;
        Factor = factor;
    }

    public BezierPoint StartPoint { get; }

    public List<BezierSegment> Segments { get; }

    public bool IsOuter { get; }

    public float Factor { get; }
}

/// <summary>把闭合轮廓拟合为近似贴合像素边缘的 Bézier 曲线。</summary>
internal static class BezierContourBuilder
{
    public static List<BezierRing> Build(List<ContourRing> rings, float smoothFactor)
    {
        var result = new List<BezierRing>(rings.Count);
        foreach (ContourRing ring in rings)
        {
            var points = PrepareBezierPoints(BuildRingPoints(ring), smoothFactor);
            if (points.Count >= 3)
            {
                // The same smoothFactor that thinned the points also sets the curve factor,
                // through ComputeFactor.
                result.Add(CreateBezierRing(points, ring.IsOuter, smoothFactor));
            }
        }

        return result;
    }

    /// <summary>把平滑度映射为 Bézier 因子。</summary>
    public static float ComputeFactor(float smoothFactor)
    {
        // Maps 0..1 linearly onto 0.25..2.0, with out-of-range input clamped first. For example,
        // 0.1 gives 0.25 + 0.1 × 1.75 = 0.425.
        return 0.25f + Math.Clamp(smoothFactor, 0f, 1f) * 1.75f;
    }

    /// <summary>根据给定锚点序列重新计算 Bézier 控制点，供插入或移动节点后重新拟合使用。</summary>
    public static BezierRing CreateRingFromAnchors(IReadOnlyList<PointF> points, float factor, bool isOuter)
    {
        // Segment i runs from anchor i to anchor i+1, wrapping around, so n anchors give n
        // segments and the last one closes back on points[0]. Tangents come from the neighbours on
        // either side, as in Catmull-Rom; a factor of 1 gives the standard Catmull-Rom-to-Bézier
        // conversion.
        int count = points.Count;
        if (count == 0)
        {
            // With no anchors, the ring starts at the origin and has no segments.
            return new BezierRing(new BezierPoint(0f, 0f), new List<BezierSegment>(), isOuter, factor);
        }

        var segments = new List<BezierSegment>(count);
        for (int index = 0; index < count; index++)
        {
            PointF p0 = points[(index - 1 + count) % count];
            PointF p1 = points[index];
            PointF p2 = points[(index + 1) % count];
            PointF p3 = points[(index + 2) % count];

            // Worked example: with p0 = (0,0), p2 = (12,0) and factor 2, control1 lies 12 × 2 / 6
            // = 4 units to the right of p1.
            var control1 = new BezierPoint(p1.X + (p2.X - p0.X) * factor / 6f, p1.Y + (p2.Y - p0.Y) * factor / 6f);
            var control2 = new BezierPoint(p2.X - (p3.X - p1.X) * factor / 6f, p2.Y - (p3.Y - p1.Y) * factor / 6f);
            segments.Add(new BezierSegment(control1, control2, new BezierPoint(p2.X, p2.Y)));
        }

        PointF first = points[0];
        return new BezierRing(new BezierPoint(first.X, first.Y), segments, isOuter, factor);
    }

    private static BezierRing CreateBezierRing(List<PointF> points, bool isOuter, float smoothFactor)
    {
        return CreateRingFromAnchors(points, ComputeFactor(smoothFactor), isOuter);
    }

    private static List<PointF> BuildRingPoints(ContourRing ring)
    {
        var points = new List<PointF>();
        // Each run moves the cursor by RunLength from the previous corner, so the list holds one
        // point per run plus the start point.
        int x = ring.StartX;
        int y = ring.StartY;
        points.Add(new PointF(x, y));

        foreach (ContourSegment segment in ring.Segments)
        {
            switch (segment.Direction)
            {
                case Direction.Right:
                    x += segment.RunLength;
                    break;
                case Direction.Down:
                    y += segment.RunLength;
                    break;
                case Direction.Left:
                    x -= segment.RunLength;
                    break;
                case Direction.Up:
                    y -= segment.RunLength;
                    break;
            }

            points.Add(new PointF(x, y));
        }

        // A closed trace ends where it began. The duplicate end point is removed because the
        // wrap-around indexing used later would otherwise produce a zero-length segment. For
        // example, Right 2, Down 1, Left 2, Up 1 gives four points instead of five.
        if (points.Count > 1 && points[^1] == points[0])
        {
            points.RemoveAt(points.Count - 1);
        }

        return points;
    }

    private static List<PointF> PrepareBezierPoints(List<PointF> rawPoints, float smoothFactor)
    {
        // Rings with four or fewer points skip both resampling and smoothing.
        if (rawPoints.Count <= 4)
        {
            return rawPoints;
        }

        float smooth = Math.Clamp(smoothFactor, 0f, 1f);
        int minimumPoints = Math.Min(12, rawPoints.Count);
        // Example with 100 points and smoothing 0.1: round(100 × 0.918) = 92. The floor of 12 (or
        // the point count, if that is smaller) does not apply here, so 92 points are kept.
        int targetPoints = Math.Max(4, (int)Math.Round(rawPoints.Count * (1f - smooth * 0.82f)));
        targetPoints = Math.Min(rawPoints.Count, Math.Max(minimumPoints, targetPoints));

        // This override bypasses the floor of 12. For example, 100 points become 14, and 20 points
        // become max(4, 3) = 4.
        if (smooth >= 0.75f)
        {
            // 高平滑度下让每一段曲线尽量覆盖长直边，避免阶梯状轮廓留下过多直线转折。
            targetPoints = Math.Max(4, (int)Math.Round(rawPoints.Count * 0.14f));
        }

        List<PointF> smoothed = ResampleClosedRing(rawPoints, targetPoints);

        // Math.Round rounds to even, so smoothing 0.25 gives 1 pass, 0.75 gives 3 passes and 1.0
        // gives 3 passes.
        int passes = 1 + (int)Math.Round(smooth * 2f);
        for (int pass = 0; pass < passes; pass++)
        {
            smoothed = SmoothClosedRing(smoothed);
        }

        return smoothed;
    }

    private static List<PointF> ResampleClosedRing(List<PointF> points, int targetCount)
    {
        int count = points.Count;
        // No reduction is needed, or the target is too small to form a ring, so a copy is returned
        // unchanged.
        if (count <= targetCount || targetCount < 3)
        {
            return new List<PointF>(points);
        }

        var sampled = new List<PointF>(targetCount);
        var used = new HashSet<int>();
        for (int index = 0; index < targetCount; index++)
        {
            // Indices are evenly spaced. For example, 10 points with a target of 4 give indices 0,
            // 3 (from 2.5), 5 and 8 (from 7.5). If an index was already taken, it moves forward to
            // the next unused one, so no source point is picked twice.
            int sourceIndex = (int)Math.Round(index * count / (double)targetCount, MidpointRounding.AwayFromZero) % count;
            while (!used.Add(sourceIndex))
            {
                sourceIndex = (sourceIndex + 1) % count;
            }

            sampled.Add(points[sourceIndex]);
        }

        return sampled;
    }

    private static List<PointF> SmoothClosedRing(List<PointF> points)
    {
        int count = points.Count;
        if (count < 3)
        {
            return new List<PointF>(points);
        }

        var result = new List<PointF>(count);
        for (int index = 0; index < count; index++)
        {
            PointF before = points[(index - 1 + count) % count];
            PointF current = points[index];
            PointF after = points[(index + 1) % count];
            // Applies a 1-2-1 weighting with wrap-around while keeping the point count. For
            // example, the neighbours (0,0) and (4,4) around (4,0) move that point to (3,1).
            result.Add(new PointF((before.X + current.X * 2f + after.X) / 4f,
                                  (before.Y + current.Y * 2f + after.Y) / 4f));
        }

        return result;
    }
}
