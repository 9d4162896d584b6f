/*
 * A contour segment pairs a direction with a run length.
 */
namespace CalligraphyVectorBuilder;

internal readonly record struct ContourSegment(Direction Direction, int RunLength);
