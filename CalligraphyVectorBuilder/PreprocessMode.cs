namespace CalligraphyVectorBuilder;

/// <summary>
/// Selects between the two preprocessing passes.
/// </summary>
enum PreprocessMode
{
    TransparentBackground,
    LightGrayPixels
}
