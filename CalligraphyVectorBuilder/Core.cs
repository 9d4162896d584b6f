/*
 * Data types for the composition workflow: a per-font availability snapshot, failure records, a
 * performance summary, and planner, database, report, warning log, run lock and fill index
 * classes. CrashGuard pairs a mutable console-close flag with a read-only snapshot struct that
 * holds the same flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.Json;
namespace CalligraphyVectorBuilder
{
internal static class CompositionWorkflow
{
	/// <summary>
	/// For each of Basso, Canger and Sun, it records whether a font directory is configured,
	/// whether its glyph directory and index file exist, and whether font images are available. It
	/// also records which mode overrides each font allows and whether interactive selection is
	/// required.
	/// </summary>
	private readonly struct FontImageState
	{
		public bool BassoFontDirectoryConfigured { get; }
		public bool CangerFontDirectoryConfigured { get; }
		public bool SunFontDirectoryConfigured { get; }
		public bool BassoGlyphDirectoryExists { get; }
		public bool CangerGlyphDirectoryExists { get; }
		public bool SunGlyphDirectoryExists { get; }
		public bool BassoIndexFileExists { get; }
		public bool CangerIndexFileExists { get; }
		public bool SunIndexFileExists { get; }
		public bool BassoFontImageAvailable { get; }
		public bool CangerFontImageAvailable { get; }
		public bool SunFontImageAvailable { get; }
		public IReadOnlyList<string> BassoAllowedModeOverrides { get; }
		public IReadOnlyList<string> CangerAllowedModeOverrides { get; }
		public IReadOnlyList<string> SunAllowedModeOverrides { get; }
		public bool InteractiveFontImageSelectionRequired { get; }
	}
}
internal static class CrashGuard
{
	/// <summary>
	/// Mutable holder for the Ctrl+Shift+W flag; ConsoleCloseStateSnapshot below carries the same
	/// flag read-only.
	/// </summary>
	private sealed class ConsoleCloseState
	{
		public bool CtrlShiftWPressed { get; set; }
	}
	private readonly struct ConsoleCloseStateSnapshot
	{
		public bool CtrlShiftWPressed { get; }
	}
}
/// <summary>
/// Read-only failure record: character, source image path, message and number of retries.
/// </summary>
public sealed class CompositionBatchFailure
{
	public string Character { get; }
	public string SourceImagePath { get; }
	public string Message { get; }
	public int RetryCount { get; }
}
internal sealed class CompositionBatchPlanner
{
	private static readonly char[] Separators;
	private static readonly string[] FontNameOptions;
	private static readonly string[] RoleNameOptions;
	private static readonly string[] DirectionNameOptions;
}
internal sealed class CompositionDatabase
{
}
internal sealed class CompositionInputLayoutIndex
{
	public sealed class TemplateEntry
	{
		public int? Number { get; }
	}
}
/// <summary>
/// Total time per phase (scanning, glyph preparation, title generation, composition, database
/// writes), plus each completed job's milliseconds with their average and maximum.
/// </summary>
internal sealed class CompositionPerformanceSummary
{
	public TimeSpan ScanningDuration { get; }
	public TimeSpan GlyphPreparationDuration { get; }
	public TimeSpan TitleGenerationDuration { get; }
	public TimeSpan CompositionDuration { get; }
	public TimeSpan DatabaseWriteDuration { get; }
	public IReadOnlyList<long> CompletedJobMilliseconds { get; }
	public double AverageCompletedJobMilliseconds { get; }
	public long MaxCompletedJobMilliseconds { get; }
}
internal sealed class CompositionMarkdownReport
{
}
internal sealed class CompositionProcessingWarningLog
{
}
internal sealed class CompositionRunLock
{
}
internal sealed class FillListIndex
{
}
}
