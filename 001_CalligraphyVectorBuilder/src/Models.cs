using System.Collections.Generic;
using System.Drawing;
namespace CalligraphyVectorBuilder
{
internal sealed class SourceImageInfo
{
	public string FileName { get; }
	public string FullPath { get; }
	public string RelativePath { get; }
	public string Character { get; }
	public string Font { get; }
	public string Artist { get; }
	public bool HasValidMetadata { get; }
	public string MetadataPromptReason { get; }
}
internal sealed class RectangleU16
{
	public int Left { get; }
	public int Top { get; }
	public int Right { get; }
	public int Bottom { get; }
}
internal sealed class BitmapMask
{
	public int Width { get; }
	public int Height { get; }
	public int BlackPixelCount { get; }
	public RectangleU16 BoundingBox { get; }
}
internal sealed class ContourSegment
{
	public Direction Direction { get; }
	public int RunLength { get; }
}
internal sealed class ContourRing
{
	public int StartX { get; }
	public int StartY { get; }
	public List<ContourSegment> Segments { get; }
}
internal readonly struct BezierPoint
{
	public double X { get; }
	public double Y { get; }
}
internal sealed class BezierSegment
{
	public BezierPoint Control1 { get; }
	public BezierPoint Control2 { get; }
	public BezierPoint EndPoint { get; }
}
internal sealed class BezierRing
{
	public BezierPoint StartPoint { get; }
	public List<BezierSegment> Segments { get; }
}
internal sealed class VectorizedSample
{
	public int Width { get; }
	public int Height { get; }
	public RectangleU16 BoundingBox { get; }
	public int BlackPixelCount { get; }
	public List<ContourRing> Rings { get; }
	public List<BezierRing> BezierRings { get; }
}
}
