/*
 * Value record for one edge, from a start point to an end point, with its direction.
 */
namespace CalligraphyVectorBuilder;

internal readonly record struct DirectedEdge(int StartX, int StartY, int EndX, int EndY, Direction Direction);
