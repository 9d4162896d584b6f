namespace CalligraphyVectorBuilder;

enum PreprocessMode
{
    TransparentBackground,
    LightGrayPixels
}

enum TypographyPreviewItemKind
{
    Glyph,
    Blank,
    NewLine
}
