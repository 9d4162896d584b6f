namespace CalligraphyVectorBuilder
{
/// <summary>
/// Static class: it cannot be instantiated and keeps no per-instance state.
/// </summary>
internal static class ConfiguredRunner
{
}
}
