/*
 * Settable DTOs for preload entries, image uploads and metadata files; under System.Text.Json
 * defaults their lower-case property names match JSON keys exactly. The file also holds a
 * read-only upload configuration and a presentation result record.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
namespace CalligraphyVectorBuilder
{
internal enum SigosImagePresentationMode
{
}
internal sealed class AssetPreloadEntry
{
	public int imageNumber { get; set; }
	public string? imagePath { get; set; }
	public string? metadataPath { get; set; }
}
/// <summary>
/// Sends the image as Base64 text in imageBase64 alongside character, font and artist.
/// </summary>
internal sealed class UploadImageRequest
{
	public string? character { get; set; }
	public string? font { get; set; }
	public string? artist { get; set; }
	public string? imageBase64 { get; set; }
}
/// <summary>
/// Reports success, whether the image already existed, a log id, the remote image path and a
/// message.
/// </summary>
internal sealed class UploadImageResponse
{
	public bool success { get; set; }
	public bool existed { get; set; }
	public int logId { get; set; }
	public string? remoteImagePath { get; set; }
	public string? message { get; set; }
}
/// <summary>
/// Enabled flag, endpoint and bearer token are read-only once constructed.
/// </summary>
internal sealed class VectorUploadConfig
{
	public bool Enabled { get; }
	public string? ApiUrl { get; }
	public string? BearerToken { get; }
}
internal sealed class MetadataFile
{
	public string? character { get; set; }
	public string? dynasty { get; set; }
	public string? title { get; set; }
	public string? author { get; set; }
	public string? font { get; set; }
	public string? artist { get; set; }
	public string? exportBase { get; set; }
}
internal static class FontTransparencyWorkflow
{
	/// <summary>
	/// Records the chosen mode, a log message and whether a fallback was used.
	/// </summary>
	public sealed class SigosImagePresentationResult
	{
		public SigosImagePresentationMode Mode { get; }
		public string LogMessage { get; }
		public bool UsedFallback { get; }
	}
}
internal static class VectorLibraryQueryRunner
{
}
}
