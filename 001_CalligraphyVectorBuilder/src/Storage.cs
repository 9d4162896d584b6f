using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
namespace CalligraphyVectorBuilder
{
internal enum VectorEventMode
{
}
internal sealed class AsyncSourceImageScanner
{
}
internal sealed class AttachModePlan
{
	public VectorEventMode Mode { get; }
	public string ModeName { get; }
	public int Width { get; }
	public int Height { get; }
	public int BlackPixels { get; }
	public int BoundingRight { get; }
	public string JsonVectorPath { get; }
	public string? ImagePath { get; }
}
internal sealed class ContourRingDto
{
	public int startX { get; set; }
	public int startY { get; set; }
	public List<ContourSegmentDto> segments { get; set; }
}
internal sealed class ContourSegmentDto
{
	public string direction { get; set; }
	public int runLength { get; set; }
}
internal sealed class BezierJsonDto
{
	public string format { get; set; }
	public int version { get; set; }
	public string unit { get; set; }
	public List<BezierExportSampleDto> samples { get; set; }
}
internal sealed class BezierExportSampleDto
{
	public int width { get; set; }
	public int height { get; set; }
	public int blackPixelCount { get; set; }
	public RectangleDto boundingBox { get; set; }
	public List<BezierRingDto> rings { get; set; }
}
internal sealed class BezierRingDto
{
	public BezierPointDto startPoint { get; set; }
	public List<BezierSegmentDto> segments { get; set; }
}
internal sealed class BezierPointDto
{
	public double x { get; set; }
	public double y { get; set; }
}
internal sealed class BezierSegmentDto
{
	public BezierPointDto control1 { get; set; }
	public BezierPointDto control2 { get; set; }
	public BezierPointDto endPoint { get; set; }
}
internal sealed class RectangleDto
{
	public int left { get; set; }
	public int top { get; set; }
	public int right { get; set; }
	public int bottom { get; set; }
}
internal sealed class SettlementDto
{
	public int width { get; set; }
	public int height { get; set; }
	public int blackPixelCount { get; set; }
	public List<SettlementBitsetEntryDto> bitsets { get; set; }
}
internal sealed class SettlementBitsetEntryDto
{
	public string mode { get; set; }
	public string data { get; set; }
}
internal sealed class BitmapDto
{
	public int width { get; set; }
	public int height { get; set; }
	public List<string> rows { get; set; }
}
internal static class AttachDecisionRules
{
}
internal static class GlyphImageNormalizer
{
}
internal interface IVectorFileWriter
{
	string FormatName { get; }
	string FileExtension { get; }
	string OutputParentDirectoryName { get; }
	void Write(AttachModePlan plan, string titleImagePath, string compositeImagePath);
}
}
