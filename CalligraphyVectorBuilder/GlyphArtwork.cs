/*
 * Turns glyph outlines into bitmaps or vector paths sized to a square cell. The outlines come
 * either from rings of cubic Bezier segments or from a font outline of a text string. Every render
 * entry point builds one GraphicsPath, then scales and centres it into a margin-inset target
 * rectangle through a shared fit calculation. Text that is made only of punctuation gets a special
 * target band or source box so small marks keep their place in the cell. Fonts are chosen by style
 * name from a lazily built set of installed font names, and colours start from stored values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalligraphyVectorBuilder;

internal static class GlyphArtwork
{
    public static readonly Color DefaultOutlineColor = Color.FromArgb(20, 52, 128);
    public static readonly Color DefaultFillColor = Color.FromArgb(173, 216, 255);

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above the two properties
    /// that read it; moved below them, they would read a default tuple.
    /// </summary>
    private static readonly (Color outline, Color fill) StoredColors = GlyphColorStore.Load();

    /// <summary>轮廓线色，初值取自已保存的颜色。</summary>
    public static Color OutlineColor { get; set; } = StoredColors.outline;

    /// <summary>内部填充色，初值取自已保存的颜色。</summary>
    public static Color FillColor { get; set; } = StoredColors.fill;

    /// <summary>
    /// Uses whatever the FillColor and OutlineColor properties hold at call time, over a white
    /// background.
    /// </summary>
    public static Bitmap RenderBezierRings(IReadOnlyList<BezierRing> rings, int cellSize)
    {
        return RenderBezierRings(rings, cellSize, FillColor, OutlineColor);
    }

    public static Bitmap RenderBezierRingsTransparent(IReadOnlyList<BezierRing> rings, int cellSize)
    {
        return RenderBezierRingsTransparent(rings, cellSize, FillColor, OutlineColor);
    }

    /// <summary>
    /// Each non-empty ring becomes one closed figure in a single path. The whole path is then
    /// fitted to the cell and rasterized. The caller owns and must dispose the returned bitmap.
    /// </summary>
    public static Bitmap RenderBezierRings(IReadOnlyList<BezierRing> rings, int cellSize, Color fillColor, Color outlineColor)
    {
        // Cells are never smaller than 16 px; for example, a cellSize of 10 renders a 16×16
        // bitmap.
        var size = Math.Max(16, cellSize);
        using var path = new GraphicsPath();
        var hasGeometry = false;

        foreach (var ring in rings)
        {
            if (ring.Segments.Count == 0)
            {
                continue;
            }

            // StartFigure and CloseFigure keep rings as separate subpaths. Closing joins the last
            // segment end back to StartPoint, so rings need not repeat their start point.
            path.StartFigure();
            var current = new PointF(ring.StartPoint.X, ring.StartPoint.Y);
            foreach (var segment in ring.Segments)
            {
                var control1 = new PointF(segment.Control1.X, segment.Control1.Y);
                var control2 = new PointF(segment.Control2.X, segment.Control2.Y);
                var end = new PointF(segment.EndPoint.X, segment.EndPoint.Y);
                // Each segment starts where the previous one ended, so a ring is a chain that
                // begins at StartPoint.
                path.AddBezier(current, control1, control2, end);
                current = end;
            }
            path.CloseFigure();
            hasGeometry = true;
        }

        // Rings whose segment lists are all empty (or an empty ring list) give a blank cell rather
        // than a fit on empty bounds.
        if (!hasGeometry || path.PointCount == 0)
        {
            return CreateBlankBitmap(size, Color.White);
        }

        return RenderPath(path, path.GetBounds(), size, fillColor, outlineColor, Color.White);
    }

    /// <summary>
    /// Same as the opaque variant but clears to transparent. A null outlineWidth lets
    /// RenderPathToRect derive the pen width from the cell size.
    /// </summary>
    public static Bitmap RenderBezierRingsTransparent(IReadOnlyList<BezierRing> rings, int cellSize, Color fillColor, Color outlineColor, float? outlineWidth = null)
    {
        var size = Math.Max(16, cellSize);
        using var path = new GraphicsPath();
        var hasGeometry = false;

        foreach (var ring in rings)
        {
            if (ring.Segments.Count == 0)
            {
                continue;
            }

            path.StartFigure();
            var current = new PointF(ring.StartPoint.X, ring.StartPoint.Y);
            foreach (var segment in ring.Segments)
            {
                var control1 = new PointF(segment.Control1.X, segment.Control1.Y);
                var control2 = new PointF(segment.Control2.X, segment.Control2.Y);
                var end = new PointF(segment.EndPoint.X, segment.EndPoint.Y);
                path.AddBezier(current, control1, control2, end);
                current = end;
            }
            path.CloseFigure();
            hasGeometry = true;
        }

        if (!hasGeometry || path.PointCount == 0)
        {
            return CreateBlankBitmap(size, Color.Transparent);
        }

        return RenderPath(path, path.GetBounds(), size, fillColor, outlineColor, Color.Transparent, outlineWidth);
    }

    /// <summary>
    /// Returns a new path already in cell pixel coordinates, or null when there is no geometry. The
    /// caller owns the result; the working path is disposed here after cloning.
    /// </summary>
    public static GraphicsPath? CreateBezierRingsPath(IReadOnlyList<BezierRing> rings, int cellSize)
    {
        var size = Math.Max(16, cellSize);
        var path = new GraphicsPath();
        var hasGeometry = false;

        foreach (var ring in rings)
        {
            if (ring.Segments.Count == 0)
            {
                continue;
            }

            path.StartFigure();
            var current = new PointF(ring.StartPoint.X, ring.StartPoint.Y);
            foreach (var segment in ring.Segments)
            {
                var control1 = new PointF(segment.Control1.X, segment.Control1.Y);
                var control2 = new PointF(segment.Control2.X, segment.Control2.Y);
                var end = new PointF(segment.EndPoint.X, segment.EndPoint.Y);
                path.AddBezier(current, control1, control2, end);
                current = end;
            }
            path.CloseFigure();
            hasGeometry = true;
        }

        if (!hasGeometry || path.PointCount == 0)
        {
            path.Dispose();
            return null;
        }

        var fitted = FitPathToCell(path, path.GetBounds(), size);
        path.Dispose();
        return fitted;
    }

    /// <summary>文本字形的路径，用字体轮廓而非 Bezier。</summary>
    public static GraphicsPath? CreateTextGlyphPath(string text, int cellSize, string? fontOption)
    {
        // Builds a fitted vector path for text in the chosen style, with the same punctuation
        // placement as RenderTextGlyph; returns null when the font yields no outline.
        var size = Math.Max(16, cellSize);
        // Winding fill keeps overlapping font contours solid instead of letting overlaps cancel as
        // the alternate rule would.
        var path = new GraphicsPath(FillMode.Winding);
        using var font = CreateFallbackFont(fontOption);
        // The text is laid out at the font's 200 px size from the origin. Typographic format adds
        // no extra padding, so the bounds hug the glyphs.
        path.AddString(text, font.FontFamily, (int)font.Style, font.Size, new PointF(0, 0), StringFormat.GenericTypographic);

        if (path.PointCount == 0)
        {
            path.Dispose();
            return null;
        }

        var sourceBounds = path.GetBounds();
        var margin = Math.Max(1f, size * 0.05f);
        var drawableSize = Math.Max(1f, size - margin * 2f);
        var targetRect = new RectangleF(margin, margin, drawableSize, drawableSize);

        // Text made only of punctuation is not stretched to fill the cell. Known marks go into a
        // fixed band, and unknown ones are measured against the full line box.
        if (IsPunctuation(text))
        {
            var zone = ClassifyPunctuation(text[0]);
            if (zone != PunctuationZone.None)
            {
                targetRect = BuildPunctuationBounds(zone, size);
            }
            else
            {
                // 未知标点：按字体 metrics 居中。
                var literal = MeasureLiteralBounds(font);
                // Metric bounds are used only when they are meaningful. An empty rectangle from
                // MeasureLiteralBounds keeps the tight outline bounds.
                if (literal.Width > 1f && literal.Height > 1f)
                {
                    sourceBounds = literal;
                }
            }
        }

        var fitted = FitPathToRect(path, sourceBounds, targetRect);
        path.Dispose();
        return fitted;
    }

    /// <summary>
    /// Target is the cell inset by 5% on each side, but at least 1 px; for size 100 that is (5, 5,
    /// 90, 90).
    /// </summary>
    private static GraphicsPath FitPathToCell(GraphicsPath path, RectangleF sourceBounds, int size)
    {
        const float marginRatio = 0.05f;
        var margin = Math.Max(1f, size * marginRatio);
        var drawableSize = Math.Max(1f, size - margin * 2f);
        return FitPathToRect(path, sourceBounds, new RectangleF(margin, margin, drawableSize, drawableSize));
    }

    /// <summary>
    /// Uniform scale-to-fit, then centring on both axes. Example: source (10, 20, 50, 100) into
    /// target (5, 5, 90, 90) gives scale min(1.8, 0.9) = 0.9 and a rendered size of 45×90. Then
    /// offsetX = 5 + 22.5 − 9 = 18.5 and offsetY = 5 + 0 − 18 = −13, so the source top-left lands
    /// at (27.5, 5).
    /// </summary>
    private static GraphicsPath FitPathToRect(GraphicsPath path, RectangleF sourceBounds, RectangleF targetRect)
    {
        // Sizes are clamped to at least 1 so that a degenerate source (a point or a flat line)
        // does not divide by zero.
        var sourceWidth = Math.Max(1f, sourceBounds.Width);
        var sourceHeight = Math.Max(1f, sourceBounds.Height);
        var targetWidth = Math.Max(1f, targetRect.Width);
        var targetHeight = Math.Max(1f, targetRect.Height);
        var scale = Math.Min(targetWidth / sourceWidth, targetHeight / sourceHeight);
        if (scale <= 0f)
        {
            scale = 1f;
        }

        var renderedWidth = sourceWidth * scale;
        var renderedHeight = sourceHeight * scale;
        // Subtracting the scaled source origin moves the path's own bounds to the origin before
        // the centring offset is added.
        var offsetX = targetRect.Left + (targetWidth - renderedWidth) * 0.5f - (sourceBounds.Left * scale);
        var offsetY = targetRect.Top + (targetHeight - renderedHeight) * 0.5f - (sourceBounds.Top * scale);

        using var matrix = new Matrix();
        // With Append, points are scaled first and then translated, which is the order the offsets
        // above assume.
        matrix.Scale(scale, scale, MatrixOrder.Append);
        matrix.Translate(offsetX, offsetY, MatrixOrder.Append);

        // The transform is applied to a clone, so the caller's path is left unchanged and can be
        // disposed independently.
        var cloned = (GraphicsPath)path.Clone();
        cloned.Transform(matrix);
        return cloned;
    }

    /// <summary>
    /// Rasterizes text with the current colour properties over white. The punctuation choice
    /// matches CreateTextGlyphPath: a known mark goes into its zone band, an unknown mark is fitted
    /// by line metrics, and anything else fills the cell.
    /// </summary>
    public static Bitmap RenderTextGlyph(string text, int cellSize, string? fontOption)
    {
        var size = Math.Max(16, cellSize);

        using var path = new GraphicsPath(FillMode.Winding);
        using var font = CreateFallbackFont(fontOption);
        path.AddString(text, font.FontFamily, (int)font.Style, font.Size, new PointF(0, 0), StringFormat.GenericTypographic);

        if (path.PointCount == 0)
        {
            return CreateBlankBitmap(size, Color.White);
        }

        if (IsPunctuation(text))
        {
            var zone = ClassifyPunctuation(text[0]);
            if (zone != PunctuationZone.None)
            {
                return RenderPathToRect(path, path.GetBounds(), BuildPunctuationBounds(zone, size), size, FillColor, OutlineColor, Color.White);
            }

            var literal = MeasureLiteralBounds(font);
            if (literal.Width > 1f && literal.Height > 1f)
            {
                return RenderPath(path, literal, size, FillColor, OutlineColor, Color.White);
            }
        }

        return RenderPath(path, path.GetBounds(), size, FillColor, OutlineColor, Color.White);
    }

    /// <summary>
    /// Transparent-background counterpart of RenderTextGlyph that also accepts an explicit outline
    /// pen width.
    /// </summary>
    public static Bitmap RenderTextGlyphTransparent(string text, int cellSize, string? fontOption, float? outlineWidth = null)
    {
        var size = Math.Max(16, cellSize);

        using var path = new GraphicsPath(FillMode.Winding);
        using var font = CreateFallbackFont(fontOption);
        path.AddString(text, font.FontFamily, (int)font.Style, font.Size, new PointF(0, 0), StringFormat.GenericTypographic);

        if (path.PointCount == 0)
        {
            return CreateBlankBitmap(size, Color.Transparent);
        }

        if (IsPunctuation(text))
        {
            var zone = ClassifyPunctuation(text[0]);
            if (zone != PunctuationZone.None)
            {
                return RenderPathToRect(path, path.GetBounds(), BuildPunctuationBounds(zone, size), size, FillColor, OutlineColor, Color.Transparent, outlineWidth);
            }

            var literal = MeasureLiteralBounds(font);
            if (literal.Width > 1f && literal.Height > 1f)
            {
                return RenderPath(path, literal, size, FillColor, OutlineColor, Color.Transparent, outlineWidth);
            }
        }

        return RenderPath(path, path.GetBounds(), size, FillColor, OutlineColor, Color.Transparent, outlineWidth);
    }

    private enum PunctuationZone
    {
        None,
        Bottom,
        Middle,
        Full,
        Top,
    }

    /// <summary>
    /// True only for non-empty text in which every character is punctuation, for example "，。" but
    /// not "a," or "".
    /// </summary>
    private static bool IsPunctuation(string text)
    {
        if (text.Length == 0)
        {
            return false;
        }

        foreach (var ch in text)
        {
            if (!char.IsPunctuation(ch))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only the first character is classified, so a run such as "。，" is placed by its leading mark.
    /// </summary>
    private static PunctuationZone ClassifyPunctuation(char character)
    {
        return character switch
        {
            ',' or '，' or '、' or '。' => PunctuationZone.Bottom,
            '!' or '！' or '.' or '?' or '？' or ':' or '：' or ';' or '；' or '（' or '）' or '《' or '》' or '…' => PunctuationZone.Middle,
            '/' => PunctuationZone.Full,
            '\'' or '"' or '‘' or '’' or '“' or '”' => PunctuationZone.Top,
            _ => PunctuationZone.None,
        };
    }

    /// <summary>
    /// Bands are thirds of the cell. For size 90 the margin is 4.5, the drawable size 81 and the
    /// band 30. Bottom gives (4.5, 60, 81, 25.5), Middle gives (4.5, 22.5, 81, 45) centred
    /// vertically, and Top gives (4.5, 4.5, 81, 25.5).
    /// </summary>
    private static RectangleF BuildPunctuationBounds(PunctuationZone zone, int size)
    {
        const float marginRatio = 0.05f;
        var margin = Math.Max(1f, size * marginRatio);
        var drawableSize = Math.Max(1f, size - margin * 2f);
        var band = size / 3f;
        return zone switch
        {
            PunctuationZone.Bottom => new RectangleF(margin, size - band, drawableSize, band - margin),
            PunctuationZone.Middle => new RectangleF(margin, (size - size / 2f) * 0.5f, drawableSize, size / 2f),
            PunctuationZone.Full => new RectangleF(margin, margin, drawableSize, drawableSize),
            PunctuationZone.Top => new RectangleF(margin, margin, drawableSize, band - margin),
            _ => new RectangleF(margin, margin, drawableSize, drawableSize),
        };
    }

    /// <summary>按字体 ascent/descent 返回相对行顶（AddString 原点 y=0）的统一 bounds，用于未归类的标点。</summary>
    private static RectangleF MeasureLiteralBounds(Font font)
    {
        try
        {
            var family = font.FontFamily;
            var emHeight = family.GetEmHeight(font.Style);
            if (emHeight <= 0)
            {
                return RectangleF.Empty;
            }
            // Design units are converted to pixels. For example, with emHeight 2048 and cell
            // ascent 1800 at size 200, the ascent is 200 × 1800 / 2048 ≈ 175.8.
            var ascent = font.Size * family.GetCellAscent(font.Style) / emHeight;
            var descent = font.Size * family.GetCellDescent(font.Style) / emHeight;
            // AddString 以行顶为原点：行顶=0，基线=ascent，底=ascent+descent。这里返回相对行顶的顶/高。
            var top = 0f;
            var height = ascent + descent;
            if (height <= 0f)
            {
                return RectangleF.Empty;
            }
            // Width is the em size, so a narrow mark is positioned relative to a full em box
            // rather than enlarged to fill the cell.
            return new RectangleF(0f, top, font.Size, height);
        }
        catch (ArgumentException)
        {
            return RectangleF.Empty;
        }
    }

    /// <summary>
    /// Fits the path to the standard 5%-margin square. Both text and Bezier rendering end up here
    /// unless a punctuation band is chosen.
    /// </summary>
    private static Bitmap RenderPath(GraphicsPath path, RectangleF sourceBounds, int size, Color fillColor, Color outlineColor, Color backgroundColor, float? outlineWidth = null)
    {
        var marginRatio = 0.05f;
        var margin = Math.Max(1f, size * marginRatio);
        var drawableSize = Math.Max(1f, size - margin * 2f);
        var targetRect = new RectangleF(margin, margin, drawableSize, drawableSize);
        return RenderPathToRect(path, sourceBounds, targetRect, size, fillColor, outlineColor, backgroundColor, outlineWidth);
    }

    /// <summary>
    /// Uses the same scale-and-centre arithmetic as FitPathToRect, but draws onto a new bitmap. The
    /// caller owns the returned bitmap.
    /// </summary>
    private static Bitmap RenderPathToRect(GraphicsPath path, RectangleF sourceBounds, RectangleF targetRect, int size, Color fillColor, Color outlineColor, Color backgroundColor, float? outlineWidth = null)
    {
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(backgroundColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = CompositingQuality.HighQuality;

        var sourceWidth = Math.Max(1f, sourceBounds.Width);
        var sourceHeight = Math.Max(1f, sourceBounds.Height);
        var targetWidth = Math.Max(1f, targetRect.Width);
        var targetHeight = Math.Max(1f, targetRect.Height);
        var scale = Math.Min(targetWidth / sourceWidth, targetHeight / sourceHeight);
        if (scale <= 0f)
        {
            scale = 1f;
        }

        var renderedWidth = sourceWidth * scale;
        var renderedHeight = sourceHeight * scale;
        var offsetX = targetRect.Left + (targetWidth - renderedWidth) * 0.5f - (sourceBounds.Left * scale);
        var offsetY = targetRect.Top + (targetHeight - renderedHeight) * 0.5f - (sourceBounds.Top * scale);

        using var matrix = new Matrix();
        matrix.Scale(scale, scale, MatrixOrder.Append);
        matrix.Translate(offsetX, offsetY, MatrixOrder.Append);
        using var transformedPath = (GraphicsPath)path.Clone();
        transformedPath.Transform(matrix);

        using var brush = new SolidBrush(fillColor);
        // The default pen is 1.2% of the cell, but at least 1 px; for example 2.4 px at 200, and 1
        // px at 64 where 0.768 would be thinner.
        using var pen = new Pen(outlineColor, outlineWidth ?? Math.Max(1f, size * 0.012f));
        // Filling before stroking keeps the whole outline visible on top of the fill.
        graphics.FillPath(brush, transformedPath);
        graphics.DrawPath(pen, transformedPath);
        return bitmap;
    }

    private static Bitmap CreateBlankBitmap(int size, Color backgroundColor)
    {
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(backgroundColor);
        return bitmap;
    }

    private const string DefaultFallbackFontName = "SimSun";

    // 书体 → 候选字体名（精确匹配）与关键字（模糊匹配）。
    private static readonly Dictionary<string, (string[] exact, string[] keyword)> FallbackFonts = new(StringComparer.Ordinal)
    {
        ["行书"] = (["方正行书", "方正行楷", "华文行楷", "行楷", "STXingkai"], ["行楷", "行书"]),
        ["楷书"] = (["方正楷书", "方正楷体", "楷体", "华文楷体", "KaiTi", "STKaiti"], ["楷"]),
        ["篆体"] = (["方正小篆", "方正篆书", "小篆", "篆体"], ["篆"]),
        ["隶书"] = (["方正隶书", "隶书", "LiSu", "STLiti", "SimLi"], ["隶"]),
        ["草书"] = (["方正草书", "草书"], ["草书", "草"]),
        ["其它"] = (["SimSun", "宋体"], ["宋"]),
    };

    /// <summary>
    /// Installed fonts are enumerated once, on first use, and then reused by every later font
    /// lookup.
    /// </summary>
    private static readonly Lazy<HashSet<string>> InstalledFontNames = new(CollectInstalledFontNames);

    /// <summary>按书体选已安装的字体，候选都未安装时回落到宋体或系统默认字体。</summary>
    private static Font CreateFallbackFont(string? fontOption)
    {
        // Always returns a 200 px regular font. If construction with the resolved name throws, the
        // system default family is used instead.
        var resolved = ResolveFallbackFontName(fontOption);
        try
        {
            return new Font(resolved, 200f, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        catch
        {
            return new Font(SystemFonts.DefaultFont.FontFamily, 200f, FontStyle.Regular, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Resolution order for a known style is: the first exact candidate found in the installed set
    /// (case-insensitive), then the first installed name containing a style keyword. Otherwise the
    /// default fallback font if it is installed, else the system default font name.
    /// </summary>
    private static string ResolveFallbackFontName(string? fontOption)
    {
        var installed = InstalledFontNames.Value;
        if (!string.IsNullOrEmpty(fontOption) && FallbackFonts.TryGetValue(fontOption, out var candidates))
        {
            foreach (var exact in candidates.exact)
            {
                if (installed.Contains(exact))
                {
                    return exact;
                }
            }
            foreach (var keyword in candidates.keyword)
            {
                // The installed set has no defined order, so when several fonts contain a keyword,
                // whichever the set yields first is chosen.
                foreach (var installedName in installed)
                {
                    if (installedName.Contains(keyword, StringComparison.Ordinal))
                    {
                        return installedName;
                    }
                }
            }
        }

        return installed.Contains(DefaultFallbackFontName) ? DefaultFallbackFontName : SystemFonts.DefaultFont.Name;
    }

    /// <summary>
    /// Collects each family's name plus the name GetName returns for id 0x0804, so exact candidates
    /// can match either form.
    /// </summary>
    private static HashSet<string> CollectInstalledFontNames()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in FontFamily.Families)
        {
            set.Add(family.Name);
            try
            {
                var chineseName = family.GetName(0x0804);
                if (!string.IsNullOrEmpty(chineseName))
                {
                    set.Add(chineseName);
                }
            }
            catch (ArgumentException)
            {
                // 无简体名的字体。
            }
        }
        return set;
    }
}
