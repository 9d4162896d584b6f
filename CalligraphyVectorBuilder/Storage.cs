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
/// <summary>在工作线程中扫描图片目录（含各层子目录，扩展名与测试贝兹相同），按路径排序后解析为源图片信息，供窗口等待扫描时保持响应。</summary>
internal sealed class AsyncSourceImageScanner
{
	private static readonly string[] ImageExtensions = { ".gif", ".png", ".bmp", ".jpg", ".jpeg", ".tif", ".tiff" };
	private readonly string _rootDirectory;
	private readonly bool _includeRootFiles;
	/// <param name="rootDirectory">扫描的目录。</param>
	/// <param name="includeRootFiles">是否包含直接位于该目录下的图片（此时该目录本身当作“字”目录解析）；源目录只收“字/文件”两层以下的图片。</param>
	public AsyncSourceImageScanner(string rootDirectory, bool includeRootFiles)
	{
		string fullPath = Path.GetFullPath(rootDirectory);
		string trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		// Trailing separators are trimmed so the directory comparison in Scan matches. A drive
		// root such as "C:\" would become "C:", which means the current directory on that drive,
		// so the untrimmed full path is kept. A path that trims to nothing is kept untrimmed too.
		_rootDirectory = trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal) ? fullPath : trimmed;
		_includeRootFiles = includeRootFiles;
	}
	public Task<List<SourceImageInfo>> StartScan()
	{
		// Runs Scan on the thread pool. A missing directory surfaces as DirectoryNotFoundException
		// when the task is awaited, not here.
		return Task.Run(Scan);
	}
	public List<SourceImageInfo> Scan()
	{
		if (!Directory.Exists(_rootDirectory))
		{
			throw new DirectoryNotFoundException("图片目录不存在：" + _rootDirectory);
		}
		List<string> files = Directory.EnumerateFiles(_rootDirectory, "*", SearchOption.AllDirectories)
			.Where(IsImageFile)
			.ToList();
		// 断点续传按序号记录进度，顺序必须稳定。
		files.Sort(StringComparer.OrdinalIgnoreCase);
		// Root-level files are parsed against this parent so the root itself acts as the character
		// directory. It is null for a drive root, and then root-level files are dropped.
		string? parentDirectory = Path.GetDirectoryName(_rootDirectory);
		var sources = new List<SourceImageInfo>(files.Count);
		foreach (string file in files)
		{
			// Relies on _rootDirectory having no trailing separator, because GetDirectoryName
			// never returns one for a file inside a subfolder.
			bool inRoot = string.Equals(Path.GetDirectoryName(file), _rootDirectory, StringComparison.OrdinalIgnoreCase);
			if (!inRoot)
			{
				// Files in subdirectories are always parsed relative to the root, whatever
				// includeRootFiles says.
				sources.Add(SourceImageInfo.Parse(_rootDirectory, file));
			}
			else if (_includeRootFiles && !string.IsNullOrEmpty(parentDirectory))
			{
				sources.Add(SourceImageInfo.Parse(parentDirectory, file));
			}
		}
		return sources;
	}
	public static bool IsImageFile(string path)
	{
		// Case-insensitive, so ".PNG" matches. Files without an extension never match.
		return ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
	}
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
