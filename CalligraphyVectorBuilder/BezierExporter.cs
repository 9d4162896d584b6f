/*
 * Static exporter with a private immutable point struct that carries double X and Y values.
 */
using System.Drawing.Drawing2D;
namespace CalligraphyVectorBuilder
{
internal static class BezierExporter
{
	private readonly struct Point2D
	{
		public double X { get; }
		public double Y { get; }
	}
}
}
