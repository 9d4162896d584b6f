/*
 * Immutable bitmap described by width, height, stride and a raw Bits byte array.
 */
namespace CalligraphyVectorBuilder
{
internal sealed class PackedBitmap
{
	public int Width { get; }
	public int Height { get; }
	public int Stride { get; }
	public byte[] Bits { get; }
}
}
