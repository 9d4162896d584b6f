/*
 * Sets the global simplified-mode flag from whether the source directory exists; the preview
 * window reads it when choosing its tabs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace CalligraphyVectorBuilder
{
internal static class StartupMode
{
	/// <summary>简化模式：源图片目录不存在（用户机器），只显示字典、书法集字与 AI 分割。启动时决定一次。</summary>
	public static bool IsSimplified { get; private set; }
	public static void Initialize(BuilderOptions options)
	{
		// Directory.Exists returns false for a null, empty or inaccessible path, so each of those
		// selects simplified mode.
		IsSimplified = !Directory.Exists(options.SourceDirectory);
	}
}
}
