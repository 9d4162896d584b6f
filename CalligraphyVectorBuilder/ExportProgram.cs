/*
 * Sealed class keeping a read-only _mySqlPath string and _threshold integer.
 */
namespace CalligraphyVectorBuilder
{
internal sealed class ExportProgram
{
	private readonly string _mySqlPath;
	private readonly int _threshold;
}
}
