namespace CalligraphyVectorBuilder;

/// <summary>
/// Byte-backed; members run clockwise from Right, valued 0 to 3.
/// </summary>
enum Direction : byte
{
    Right,
    Down,
    Left,
    Up
}
