/*
 * Immutable records around image generation. GenerationRequest gathers image and vector JSON
 * paths, page and subject numbers, character and font names, presentation choices, cell size, ink
 * bounds and line centers. GenerationHashCacheEntry ties a source image and vector JSON path to a
 * hash, and RenderedVectorizedFile pairs a bitmap with a hex hash.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text.Json;
namespace CalligraphyVectorBuilder
{
internal enum TransparencyPresentation
{
}
internal enum PresentationMode
{
}
internal static class GenerationHashPolicy
{
}
internal sealed class GenerationRequest
{
	public string ImagePath { get; }
	public string VectorJsonPath { get; }
	public int PageNumber { get; }
	public int SubjectIndex { get; }
	public string SourceImagePath { get; }
	public string CharacterName { get; }
	public string FontName { get; }
	public TransparencyPresentation Presentation { get; }
	public PresentationMode PresentationMode { get; }
	public string PresentationModeForLog { get; }
	public Size CellSize { get; }
	public RectangleF InkBoundsF { get; }
	public RectangleU16 SourceInkBounds { get; }
	public bool UseTransparentBackground { get; }
	public IReadOnlyList<PointF> LineCenters { get; }
}
internal sealed class GenerationHashCacheEntry
{
	public string SourceImagePath { get; }
	public string VectorJsonPath { get; }
	public string Hash { get; }
}
internal static class ContourHashExporter
{
}
internal static class PresentationWriter
{
}
internal sealed class RenderedVectorizedFile
{
	public Bitmap Bitmap { get; }
	public string HashHex { get; }
}
/// <summary>
/// content is a settable integer whose lower-case name matches a JSON key under default
/// System.Text.Json naming.
/// </summary>
internal sealed class AccountDto
{
	public int content { get; set; }
}
}
