/*
 * Holds one entry of a typographic preview (a glyph drawn from Bézier rings or from text in a
 * font, a blank cell, or a line break) together with the user's edits and the rectangles the
 * canvas computes for it. The factory methods pick the kind. A glyph's bitmap is rendered on
 * demand by GetImage and cached until the requested size or outline width changes or ApplySample
 * swaps the rings. The item owns that bitmap and releases it in Dispose.
 */
namespace CalligraphyVectorBuilder;

enum TypographyPreviewItemKind
{
    Glyph,
    Blank,
    NewLine
}

internal sealed class TypographyPreviewItem : IDisposable
{
    private readonly string _text;
    private readonly string _fontOption;
    private IReadOnlyList<BezierRing>? _rings;
    private Bitmap? _cachedImage;
    /// <summary>
    /// -1 means nothing is cached yet, so the next GetImage renders.
    /// </summary>
    private int _cachedSize = -1;
    /// <summary>缓存生成时使用的轮廓线宽，用于判定图像是否需要重新烘焙。</summary>
    private float _cachedOutlineWidth = float.NaN;

    private TypographyPreviewItem(TypographyPreviewItemKind kind, char rawCharacter, string text, IReadOnlyList<BezierRing>? rings, string fontOption, int sourceIndex, LibrarySample? sample)
    {
        Kind = kind;
        RawCharacter = rawCharacter;
        _text = text;
        _rings = rings;
        _fontOption = fontOption;
        SourceIndex = sourceIndex;
        Sample = sample;
        // Scale 1 with zero offsets are the same values the canvas restores on reset.
        Scale = 1f;
    }

    public TypographyPreviewItemKind Kind { get; }
    public char RawCharacter { get; }
    public int SourceIndex { get; }
    public LibrarySample? Sample { get; private set; }
    public bool IsGlyph => Kind == TypographyPreviewItemKind.Glyph;
    public IReadOnlyList<BezierRing>? Rings => _rings;
    public string Text => _text;
    public string FontOption => _fontOption;
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float Scale { get; set; }
    /// <summary>跟随移动计算出的整槽数，使后续字符整体推后或拽前。</summary>
    public int TrailingSlotShift { get; set; }
    /// <summary>同行（竖排为同列）内对后续字符生效的累积偏移。</summary>
    public float TrailingOffset { get; set; }
    /// <summary>基础位置矩形；缩放与偏移只改变 DrawRect。</summary>
    public RectangleF BaseRect { get; set; }
    public RectangleF DrawRect { get; set; }

    public static TypographyPreviewItem CreateBezierGlyph(string text, IReadOnlyList<BezierRing> rings, string fontOption, int sourceIndex, LibrarySample sample)
    {
        // The raw character is the first char of text, so an empty text throws.
        return new TypographyPreviewItem(TypographyPreviewItemKind.Glyph, text[0], text, rings, fontOption, sourceIndex, sample);
    }

    public static TypographyPreviewItem CreateFallbackGlyph(string text, string fontOption, int sourceIndex)
    {
        // Without rings, GetImage renders the text in the given font option.
        return new TypographyPreviewItem(TypographyPreviewItemKind.Glyph, text[0], text, null, fontOption, sourceIndex, null);
    }

    public static TypographyPreviewItem CreateBlank(char rawCharacter, int sourceIndex)
    {
        return new TypographyPreviewItem(TypographyPreviewItemKind.Blank, rawCharacter, string.Empty, null, string.Empty, sourceIndex, null);
    }

    public static TypographyPreviewItem CreateNewLine()
    {
        // Source index -1, since a line break stands for no source character.
        return new TypographyPreviewItem(TypographyPreviewItemKind.NewLine, '\n', string.Empty, null, string.Empty, -1, null);
    }

    /// <summary>
    /// 使用最新的字库训练样本刷新预览记录。
    /// </summary>
    public void ApplySample(LibrarySample sample, IReadOnlyList<BezierRing> rings)
    {
        // 样本更新后要同步失效缓存图片，避免继续显示旧位图。
        Sample = sample;
        _rings = rings;
        _cachedImage?.Dispose();
        _cachedImage = null;
        // Size -1 never equals a requested size, forcing a render at the next GetImage.
        _cachedSize = -1;
    }

    public Bitmap GetImage(int pixelSize, float outlineWidth)
    {
        // 缓存键包含轮廓线宽；轮廓线宽变化时按新线宽重新烘焙。
        if (_cachedImage is not null && _cachedSize == pixelSize && _cachedOutlineWidth.Equals(outlineWidth))
        {
            return _cachedImage;
        }

        // The returned bitmap stays owned by the item and is disposed when replaced here or in
        // Dispose, so callers must neither keep nor dispose it.
        _cachedImage?.Dispose();
        _cachedImage = _rings is not null
            ? GlyphArtwork.RenderBezierRingsTransparent(_rings, pixelSize, GlyphArtwork.FillColor, GlyphArtwork.OutlineColor, outlineWidth)
            : GlyphArtwork.RenderTextGlyphTransparent(_text, pixelSize, _fontOption, outlineWidth);
        _cachedSize = pixelSize;
        _cachedOutlineWidth = outlineWidth;
        return _cachedImage;
    }

    public void Dispose()
    {
        _cachedImage?.Dispose();
        _cachedImage = null;
    }
}
