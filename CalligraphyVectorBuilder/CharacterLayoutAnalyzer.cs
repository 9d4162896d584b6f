/*
 * Static analyzer holding three read-only arrays: threshold ratios, integer open-gap thresholds
 * and minimum run-size ratios.
 */
namespace CalligraphyVectorBuilder
{
internal static class CharacterLayoutAnalyzer
{
	private static readonly float[] ThresholdRatios;
	private static readonly int[] OpenGapThresholds;
	private static readonly float[] MinimumRunSizeRatios;
}
}
