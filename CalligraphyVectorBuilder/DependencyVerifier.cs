/*
 * Exposes a static connect timeout and, in a separate exporter class, remembers the path of the
 * last report written.
 */
using System;
using System.Net.Http;
namespace CalligraphyVectorBuilder
{
internal static class DependencyVerifier
{
	public static TimeSpan ConnectTimeout { get; }
}
internal static class DependencyReportExporter
{
	private static string? _lastWrittenPath;
}
}
