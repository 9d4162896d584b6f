/*
 * Rectangle with 16-bit unsigned edges, plus a union that skips empty inputs.
 */
namespace CalligraphyVectorBuilder;

internal readonly record struct RectangleU16(ushort Left, ushort Top, ushort Right, ushort Bottom)
{
    public static RectangleU16 Empty => new(0, 0, 0, 0);

    public static RectangleU16 Union(RectangleU16 a, RectangleU16 b)
    {
        // Any rectangle whose Right and Bottom are both zero counts as empty, whatever its Left
        // and Top, so Union(Empty, (2,3,5,6)) returns (2,3,5,6) unchanged.
        if (a.Right == 0 && a.Bottom == 0)
        {
            return b;
        }

        if (b.Right == 0 && b.Bottom == 0)
        {
            return a;
        }

        return new RectangleU16(
            Math.Min(a.Left, b.Left),
            Math.Min(a.Top, b.Top),
            Math.Max(a.Right, b.Right),
            Math.Max(a.Bottom, b.Bottom));
    }
}
