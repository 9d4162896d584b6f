/*
 * Internal static class holding one static, read-only character array, LineSeparators.
 */
namespace CalligraphyVectorBuilder
{
internal static class AppConfigLoader
{
	private static readonly char[] LineSeparators;
}
}
