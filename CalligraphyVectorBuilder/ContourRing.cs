/*
 * Immutable holder for one contour ring: its start coordinate, its direction-and-run segments, a
 * stored signed area value and whether it is outer.
 */
namespace CalligraphyVectorBuilder;

internal sealed class ContourRing
{
    public ContourRing(int startX, int startY, List<ContourSegment> segments, long signedArea2, bool isOuter)
    {
        StartX = startX;
        StartY = startY;
        Segments = segments;
        SignedArea2 = signedArea2;
        IsOuter = isOuter;
    }

    public int StartX { get; }

    public int StartY { get; }

    /// <summary>
    /// The list is kept by reference, so later changes to it show through this ring.
    /// </summary>
    public List<ContourSegment> Segments { get; }

    public long SignedArea2 { get; }

    public bool IsOuter { get; }
}
