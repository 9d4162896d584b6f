/*
 * Declares AssetPreloadProgram as an internal, sealed class in this namespace.
 */
namespace CalligraphyVectorBuilder
{
internal sealed class AssetPreloadProgram
{
}
}
