/*
 * Lays out a shared list of preview items as a grid of glyph cells and paints each glyph's cached
 * bitmap into its rectangle. In vertical mode the cells run top to bottom in columns ordered right
 * to left; in horizontal mode they run left to right in rows. Every edit (drag, keyboard move,
 * scale, trailing spacing, reset) changes per-item values and then calls RefreshLayout, which
 * reruns UpdateLayoutCore to rebuild every BaseRect and DrawRect, the content size and the scroll
 * range. Rectangles are stored already multiplied by Zoom and in content coordinates, so hit
 * testing and painting both account for the scroll offset. ExportImage and PrepareExport run the
 * same layout without restoring scroll or repainting.
 */
using System.Drawing.Drawing2D;

namespace CalligraphyVectorBuilder;

internal sealed class TypographyPreviewCanvas : Panel
{
    /// <summary>
    /// Margin in unzoomed pixels kept on every side of the content; glyphs pushed past it are
    /// shifted back by UpdateLayoutCore.
    /// </summary>
    private const int LayoutPadding = 24;
    public const float MaxScale = 4f;
    public const float MinScale = 0.25f;

    /// <summary>
    /// Shared with the caller: the canvas writes layout results into these items and disposes all
    /// of them in Dispose.
    /// </summary>
    private readonly List<TypographyPreviewItem> _items;
    private int _lineSpacing;
    private bool _dragging;
    private PointF _dragStartPoint;
    /// <summary>
    /// Offsets of every item captured at mouse down, so each move applies the total drag distance
    /// to the starting offset instead of adding up per-move deltas.
    /// </summary>
    private float[]? _dragStartOffsetX;
    private float[]? _dragStartOffsetY;
    /// <summary>
    /// Content size in zoomed pixels as last computed by UpdateLayoutCore; it also becomes
    /// AutoScrollMinSize and the export bitmap size.
    /// </summary>
    private Size _contentSize = Size.Empty;
    private bool _verticalLayout = true;
    private int _glyphSize = 48;
    private int _columnSpacing = 18;
    private int _zoom = 1;
    /// <summary>
    /// Index into _items, or -1 for no selection; clicking can only select glyph items.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// 移动字体时，是否沿着方向移动后续字符。
    /// </summary>
    public bool FollowMove { get; set; } = true;

    public TypographyPreviewCanvas(List<TypographyPreviewItem> items)
    {
        _items = items;
        AutoScroll = true;
        BackColor = Color.White;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public event EventHandler? SelectedGlyphChanged;

    public event EventHandler? GlyphActivated;

    public bool VerticalLayout
    {
        get => _verticalLayout;
        set => _verticalLayout = value;
    }

    public int GlyphSize
    {
        get => _glyphSize;
        // Sizes below 36 are raised to 36; the value is also the clamp range for offsets and
        // trailing spacing.
        set => _glyphSize = Math.Max(36, value);
    }

    public int LineSpacing
    {
        get => _lineSpacing;
        set => _lineSpacing = Math.Max(0, value);
    }

    public int ColumnSpacing
    {
        get => _columnSpacing;
        set => _columnSpacing = Math.Max(0, value);
    }

    public int Zoom
    {
        get => _zoom;
        // Integer magnification from 1 to 10; it takes effect at the next layout, when rectangles
        // and content size are multiplied by it.
        set => _zoom = Math.Clamp(value, 1, 10);
    }
    public int SelectedIndex => _selectedIndex;
    public TypographyPreviewItem? SelectedItem => _selectedIndex < 0 || _selectedIndex >= _items.Count ? null : _items[_selectedIndex];

    /// <summary>
    /// Repaints with the existing layout; use RefreshLayout instead when sizes or offsets changed.
    /// </summary>
    public void InvalidateGlyphs()
    {
        Invalidate();
    }

    public int SelectedDisplayIndex
    {
        // 按显示顺序计算，只统计实际参与绘制的字符，换行不占正文时序。
        get
        {
            // Returns a 1-based position that counts only glyph items, so blanks are skipped as
            // well: for [glyph, blank, glyph] with index 2 selected the result is 2; -1 means no
            // selection.
            if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
            {
                return -1;
            }

            var count = 0;
            for (var index = 0; index <= _selectedIndex; index++)
            {
                if (_items[index].IsGlyph)
                {
                    count++;
                }
            }

            return count;
        }
    }

    public void RefreshLayout()
    {
        // 记录当前滚动位置，重算布局后恢复，避免选中字位时视图跳动（尤其是顶部最右列）。
        var previousScroll = AutoScrollPosition;
        UpdateLayoutCore();

        // AutoScrollPosition reads back negative coordinates but is set with positive ones, hence
        // the negation.
        AutoScrollPosition = new Point(-previousScroll.X, -previousScroll.Y);
        Invalidate();
    }

    // 选中单个字位后，按方向移动。
    public void MoveSelectedGlyph(float deltaX, float deltaY)
    {
        if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
        {
            return;
        }

        var item = _items[_selectedIndex];
        // Offsets are in unzoomed pixels and clamped to ±GlyphSize, so an offset alone moves a
        // glyph at most one full cell from its slot.
        item.OffsetX = ClampOffset(item.OffsetX + deltaX);
        item.OffsetY = ClampOffset(item.OffsetY + deltaY);
        // With FollowMove off, the previously computed slot shift is kept rather than cleared.
        if (FollowMove)
        {
            item.TrailingSlotShift = ComputeTrailingSlotShift(item);
        }
        RefreshLayout();
    }

    public void AdjustSelectedTrailingSpacing(float delta)
    {
        if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
        {
            return;
        }

        var item = _items[_selectedIndex];
        // Pixel offset applied to every later item in the same column (vertical) or row
        // (horizontal), clamped to ±GlyphSize; it stops at the next column or row.
        item.TrailingOffset = ClampTrailingOffset(item.TrailingOffset + delta);
        RefreshLayout();
    }

    /// <summary>
    /// 缩放当前选中的字位。
    /// </summary>
    public void ScaleSelectedGlyph(float deltaScale)
    {
        if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
        {
            return;
        }

        var item = _items[_selectedIndex];
        item.Scale = Math.Clamp(item.Scale + deltaScale, MinScale, MaxScale);
        // Scaling changes how far the glyph overflows its cell, so the slot shift is recomputed as
        // for a move.
        if (FollowMove)
        {
            item.TrailingSlotShift = ComputeTrailingSlotShift(item);
        }
        RefreshLayout();
    }

    /// <summary>
    /// 重置当前选中的字位。
    /// </summary>
    public void ResetSelectedGlyph()
    {
        if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
        {
            return;
        }

        var item = _items[_selectedIndex];
        // Restores the constructor defaults and clears both trailing adjustments, so the following
        // items return to their natural slots.
        item.OffsetX = 0f;
        item.OffsetY = 0f;
        item.Scale = 1f;
        item.TrailingSlotShift = 0;
        item.TrailingOffset = 0f;
        RefreshLayout();
    }

    /// <summary>
    /// 重置画板中的所有字位。
    /// </summary>
    public void ResetAllGlyphs()
    {
        foreach (var item in _items)
        {
            item.OffsetX = 0f;
            item.OffsetY = 0f;
            item.Scale = 1f;
            item.TrailingSlotShift = 0;
            item.TrailingOffset = 0f;
        }

        RefreshLayout();
    }
    /// <summary>
    /// 导出白色背景的版式预览图。
    /// </summary>
    public Bitmap ExportImage()
    {
        // Layout is recomputed first so the bitmap matches the current zoom; the bitmap belongs to
        // the caller and is at least 1×1 even if no layout has run.
        UpdateLayoutCore();

        var width = Math.Max(1, _contentSize.Width);
        var height = Math.Max(1, _contentSize.Height);
        var bitmap = new Bitmap(width, height);
        using var graphics = Graphics.FromImage(bitmap);
        // Drawn at the content origin, without scroll offset and without the selection glow.
        DrawContent(graphics, Point.Empty, false);
        return bitmap;
    }

    public IReadOnlyList<TypographyPreviewItem> Items => _items;

    /// <summary>
    /// 供外部（如截图导出）在保持当前缩放与滚动的情况下刷新布局，并返回内容的真实像素尺寸。
    /// </summary>
    public Size PrepareExport()
    {
        // Returns the zoomed pixel size; unlike RefreshLayout it neither restores scroll nor
        // repaints.
        UpdateLayoutCore();
        return _contentSize;
    }

    protected override void OnResize(EventArgs eventargs)
    {
        // 画布尺寸一旦更新，自动滚动范围和命中坐标都跟着变化。
        base.OnResize(eventargs);
        // A width change alters how many cells fit per row and a height change how many fit per
        // column, so the whole layout is rebuilt.
        RefreshLayout();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // 点击字位后开启拖拽，点击空白处则取消选中。
        base.OnMouseDown(e);
        Focus();

        // Converts client coordinates to content coordinates; AutoScrollPosition is negative when
        // scrolled, so subtracting adds the scrolled distance.
        var location = new PointF(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
        var hitIndex = -1;
        // Searched from the end because later items are painted over earlier ones, so the topmost
        // glyph wins where rectangles overlap.
        for (var index = _items.Count - 1; index >= 0; index--)
        {
            if (_items[index].IsGlyph && _items[index].DrawRect.Contains(location))
            {
                hitIndex = index;
                break;
            }
        }

        // Any button updates the selection, and a click on empty space sets -1 and raises the
        // event.
        if (_selectedIndex != hitIndex)
        {
            _selectedIndex = hitIndex;
            SelectedGlyphChanged?.Invoke(this, EventArgs.Empty);
        }

        // Only a left press on a glyph starts a drag.
        if (e.Button == MouseButtons.Left && _selectedIndex >= 0)
        {
            _dragging = true;
            _dragStartPoint = location;
            _dragStartOffsetX = new float[_items.Count];
            _dragStartOffsetY = new float[_items.Count];
            for (var index = 0; index < _items.Count; index++)
            {
                _dragStartOffsetX[index] = _items[index].OffsetX;
                _dragStartOffsetY[index] = _items[index].OffsetY;
            }
        }

        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Also ignores moves that were not preceded by a left press on a glyph.
        if (!_dragging || _selectedIndex < 0 || _dragStartOffsetX == null || _dragStartOffsetY == null)
        {
            return;
        }

        var location = new PointF(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
        // 偏移量按未缩放的单位保存，屏幕位移要先除以缩放倍率。
        float deltaX = (location.X - _dragStartPoint.X) / _zoom;
        float deltaY = (location.Y - _dragStartPoint.Y) / _zoom;
        var item = _items[_selectedIndex];
        // Start offset plus total displacement, clamped on every move, so dragging back from
        // beyond the limit responds at once.
        item.OffsetX = ClampOffset(_dragStartOffsetX[_selectedIndex] + deltaX);
        item.OffsetY = ClampOffset(_dragStartOffsetY[_selectedIndex] + deltaY);
        if (FollowMove)
        {
            item.TrailingSlotShift = ComputeTrailingSlotShift(item);
        }
        RefreshLayout();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        EndDrag();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // 鼠标一旦离开后，务必结束当前拖拽，避免后续移动误触发。
        base.OnMouseLeave(e);
        // While a button is still held, the drag continues, so the pointer may leave and come back
        // during it.
        if (MouseButtons == MouseButtons.None)
        {
            EndDrag();
        }
    }

    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        // The first press of a double click has already selected the glyph under the cursor, so
        // this reports that glyph.
        if (SelectedItem is not null && SelectedItem.IsGlyph)
        {
            GlyphActivated?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The scroll position translates the stored content coordinates into view.
        DrawContent(e.Graphics, AutoScrollPosition, true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These are the items from the constructor's list, so the caller cannot use them after
            // the canvas is disposed.
            foreach (var item in _items)
            {
                item.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    private void EndDrag()
    {
        // OnMouseMove ignores all moves while these snapshots are null.
        _dragging = false;
        _dragStartOffsetX = null;
        _dragStartOffsetY = null;
    }

    private float ClampOffset(float value)
    {
        // Range is ±GlyphSize in unzoomed pixels, for example ±48 at the default size.
        var glyphSize = (float)GlyphSize;
        return Math.Clamp(value, -glyphSize, glyphSize);
    }

    private float ClampTrailingOffset(float value)
    {
        return Math.Clamp(value, -GlyphSize, GlyphSize);
    }

    /// <summary>
    /// 按当前字宽与偏移推导出“跟随”槽位偏移。
    /// </summary>
    private int ComputeTrailingSlotShift(TypographyPreviewItem item)
    {
        // Overflow is how far the scaled glyph's trailing edge passes its own cell along the
        // layout direction; scaling grows the rectangle by half the extra size on each side.
        float glyphSize = GlyphSize;
        float scaledSize = glyphSize * item.Scale;
        // 移出方向的溢出量：横排看 OffsetX，竖排看 OffsetY。
        float overflow = VerticalLayout
            ? item.OffsetY + (scaledSize - glyphSize) * 0.5f
            : item.OffsetX + (scaledSize - glyphSize) * 0.5f;
        // Rounds toward zero: with GlyphSize 48 and scale 1, an offset of 50 gives 1.04 → 1 slot,
        // -30 gives -0.625 → 0 and -60 gives -1.25 → -1; scale 2 with no offset overflows by 24 →
        // 0.
        if (overflow >= 0f)
        {
            return (int)Math.Floor(overflow / glyphSize);
        }

        return (int)Math.Ceiling(overflow / glyphSize);
    }

    private void UpdateLayoutCore()
    {
        // An unsized or minimized control keeps the previous rectangles and content size.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        int glyphSize = GlyphSize;
        int lineSpacing = LineSpacing;
        int columnSpacing = ColumnSpacing;
        int layoutPadding = LayoutPadding;

        // Bounds start at the padding, so an empty list still yields a content size of twice the
        // padding, 48×48.
        var maxRight = (float)layoutPadding;
        var maxBottom = (float)layoutPadding;
        var minLeft = (float)layoutPadding;
        var minTop = (float)layoutPadding;
        var hasGlyph = false;

        if (VerticalLayout)
        {
            // 竖排：整段先从右排到左，再换行；每列从上到下排列。
            var rowStep = glyphSize + lineSpacing;
            var columnStep = glyphSize + columnSpacing;
            var usableHeight = Math.Max(glyphSize, ClientSize.Height - layoutPadding * 2);
            // Adding one spacing lets the last row go without trailing spacing: height 500,
            // GlyphSize 48 and spacing 10 give a usable 452 and (452+10)/58 = 7 rows, since 7 rows
            // need 396 and 8 need 454.
            var maxRows = Math.Max(1, (usableHeight + lineSpacing) / Math.Max(1, rowStep));
            // Logical columns used by completed lines; each new line starts at this column.
            var columns = 0;
            var currentRow = 0;
            // 同列内的累计位移（槽数+像素）：本字符落在哪一格由它之前的所有字符决定，
            // 因此空白字符必须计入，否则后面的字符会盖在移入目标上。
            var currentShift = 0;
            var currentOffset = 0f;
            var maxColumn = 0;
            // int.MinValue makes the first placed item start a new column.
            var currentColumn = int.MinValue;
            // 记录每个字符的（列, 行），供后续按最大列号从右向左排布。
            var cellCol = new int[_items.Count];
            var cellRow = new int[_items.Count];

            // 第一阶段：定位每个字符的逻辑列/行。
            for (var index = 0; index < _items.Count; index++)
            {
                cellCol[index] = -1;
                var item = _items[index];
                if (item.Kind == TypographyPreviewItemKind.NewLine)
                {
                    // A line takes ceil(slots/maxRows) columns and an empty line still takes one:
                    // 12 slots with maxRows 9 give 11/9+1 = 2.
                    var lineRows = currentRow + currentShift <= 0
                        ? 1
                        : Math.Max(0, currentRow + currentShift - 1) / maxRows + 1;
                    columns += lineRows;
                    currentRow = 0;
                    currentShift = 0;
                    currentOffset = 0f;
                    continue;
                }

                // Earlier slot shifts move this item along its line and negative totals stay at
                // the first row: after a glyph shifted by +1, the next item (currentRow 1) lands
                // at slot 2, leaving slot 1 empty.
                var pendingRow = Math.Max(0, currentRow + currentShift);
                var col = columns + pendingRow / maxRows;
                var row = pendingRow % maxRows;
                cellCol[index] = col;
                cellRow[index] = row;
                maxColumn = Math.Max(maxColumn, col);
                currentRow++;
                // An item's own shift affects only the items after it.
                currentShift += item.TrailingSlotShift;
            }

            // 第二阶段：按最大列号把各列从右向左排布，并计算每个字符的矩形。
            for (var index = 0; index < _items.Count; index++)
            {
                var item = _items[index];
                // Only NewLine items were left at -1 in the first pass; blank items have a cell.
                if (cellCol[index] < 0)
                {
                    if (item.Kind == TypographyPreviewItemKind.NewLine)
                    {
                        currentOffset = 0f;
                    }
                    item.BaseRect = RectangleF.Empty;
                    item.DrawRect = RectangleF.Empty;
                    continue;
                }

                // 换列时清零同列内累加的 TrailingOffset。
                int xColumn = maxColumn - cellCol[index];
                if (xColumn != currentColumn)
                {
                    currentOffset = 0f;
                    currentColumn = xColumn;
                }

                // TrailingOffset moves items only down the column; x comes from the column index
                // alone.
                var baseRect = new RectangleF(
                    layoutPadding + xColumn * columnStep,
                    layoutPadding + cellRow[index] * rowStep + currentOffset,
                    glyphSize,
                    glyphSize);
                item.BaseRect = baseRect;

                if (item.IsGlyph)
                {
                    item.DrawRect = CreateDrawRect(baseRect, item);

                    // Bounds include the glyph's scaled and offset rectangle, which can reach
                    // outside its cell.
                    minLeft = Math.Min(minLeft, item.DrawRect.Left);
                    minTop = Math.Min(minTop, item.DrawRect.Top);
                    maxRight = Math.Max(maxRight, item.DrawRect.Right);
                    maxBottom = Math.Max(maxBottom, item.DrawRect.Bottom);
                    hasGlyph = true;
                }
                else
                {
                    item.DrawRect = RectangleF.Empty;
                }

                // Cells count toward the size even for blanks and for glyphs scaled below their
                // cell.
                maxRight = Math.Max(maxRight, baseRect.Right);
                maxBottom = Math.Max(maxBottom, baseRect.Bottom);

                currentOffset += item.TrailingOffset;
            }

        }
        else
        {
            // 横排保持与竖排对称：整段从上排到下，再换行；每行从左到右排列。
            var columnStep = glyphSize + columnSpacing;
            var rowStep = glyphSize + lineSpacing;
            var usableWidth = Math.Max(glyphSize, ClientSize.Width - layoutPadding * 2);
            // Same rule as maxRows: width 500, GlyphSize 48 and spacing 18 give (452+18)/66 = 7
            // columns.
            var maxColumns = Math.Max(1, (usableWidth + columnSpacing) / Math.Max(1, columnStep));
            var rows = 0;
            var currentColumn = 0;
            var currentShift = 0;
            var currentOffset = 0f;
            var previousRow = int.MinValue;

            foreach (var item in _items)
            {
                if (item.Kind == TypographyPreviewItemKind.NewLine)
                {
                    // Same ceil rule as the vertical branch, with an empty line taking one row.
                    var lineColumns = currentColumn + currentShift <= 0
                        ? 1
                        : Math.Max(0, currentColumn + currentShift - 1) / maxColumns + 1;
                    rows += lineColumns;
                    currentColumn = 0;
                    currentShift = 0;
                    currentOffset = 0f;
                    item.BaseRect = RectangleF.Empty;
                    item.DrawRect = RectangleF.Empty;
                    continue;
                }

                var pendingColumn = Math.Max(0, currentColumn + currentShift);
                var row = rows + pendingColumn / maxColumns;
                var column = pendingColumn % maxColumns;
                // Rows also change when a long line wraps, not only after a NewLine, and each row
                // starts with no accumulated offset.
                if (row != previousRow)
                {
                    currentOffset = 0f;
                    previousRow = row;
                }

                var baseRect = new RectangleF(
                    layoutPadding + column * columnStep + currentOffset,
                    layoutPadding + row * rowStep,
                    glyphSize,
                    glyphSize);
                item.BaseRect = baseRect;

                if (item.IsGlyph)
                {
                    item.DrawRect = CreateDrawRect(baseRect, item);

                    minLeft = Math.Min(minLeft, item.DrawRect.Left);
                    minTop = Math.Min(minTop, item.DrawRect.Top);
                    maxRight = Math.Max(maxRight, item.DrawRect.Right);
                    maxBottom = Math.Max(maxBottom, item.DrawRect.Bottom);
                    hasGlyph = true;
                }
                else
                {
                    item.DrawRect = RectangleF.Empty;
                }

                maxRight = Math.Max(maxRight, baseRect.Right);
                maxBottom = Math.Max(maxBottom, baseRect.Bottom);
                currentColumn++;
                currentShift += item.TrailingSlotShift;
                currentOffset += item.TrailingOffset;
            }
        }

        // Glyphs dragged or scaled above or left of the margin move everything back so their edge
        // sits at the padding: a minimum left of 10 with padding 24 shifts by 14.
        var shiftX = hasGlyph && minLeft < layoutPadding ? layoutPadding - minLeft : 0f;
        var shiftY = hasGlyph && minTop < layoutPadding ? layoutPadding - minTop : 0f;
        if (shiftX != 0f || shiftY != 0f)
        {
            foreach (var item in _items)
            {
                if (!item.BaseRect.IsEmpty)
                {
                    item.BaseRect = new RectangleF(
                        item.BaseRect.X + shiftX,
                        item.BaseRect.Y + shiftY,
                        item.BaseRect.Width,
                        item.BaseRect.Height);
                }

                if (!item.DrawRect.IsEmpty)
                {
                    item.DrawRect = new RectangleF(
                        item.DrawRect.X + shiftX,
                        item.DrawRect.Y + shiftY,
                        item.DrawRect.Width,
                        item.DrawRect.Height);
                }
            }

            maxRight += shiftX;
            maxBottom += shiftY;
        }

        // Padding is added on the far sides; the size is still unzoomed here.
        _contentSize = new Size(
            (int)Math.Ceiling(maxRight + layoutPadding),
            (int)Math.Ceiling(maxBottom + layoutPadding));

        // 按缩放倍率放大所有几何矩形，使画布内容像素尺寸本身随倍率增大，超出视口即可滚动。
        if (_zoom > 1)
        {
            // Positions are multiplied too, so the margin grows with the zoom in step with the
            // content size below.
            foreach (var item in _items)
            {
                if (!item.BaseRect.IsEmpty)
                {
                    item.BaseRect = ScaleRect(item.BaseRect, _zoom);
                }
                if (!item.DrawRect.IsEmpty)
                {
                    item.DrawRect = ScaleRect(item.DrawRect, _zoom);
                }
            }

            _contentSize = new Size(_contentSize.Width * _zoom, _contentSize.Height * _zoom);
        }

        // Gives the panel its scroll range.
        AutoScrollMinSize = _contentSize;
    }

    private static RectangleF ScaleRect(RectangleF rect, int zoom)
    {
        return new RectangleF(rect.X * zoom, rect.Y * zoom, rect.Width * zoom, rect.Height * zoom);
    }

    private static RectangleF CreateDrawRect(RectangleF baseRect, TypographyPreviewItem item)
    {
        // Scales about the cell centre: a 48-pixel cell at (24,24) with scale 1.5 becomes 72
        // pixels at (12,12), then the offsets are added.
        var scaledSize = baseRect.Width * item.Scale;
        var drawX = baseRect.X + item.OffsetX - (scaledSize - baseRect.Width) * 0.5f;
        var drawY = baseRect.Y + item.OffsetY - (scaledSize - baseRect.Height) * 0.5f;
        return new RectangleF(drawX, drawY, scaledSize, scaledSize);
    }

    private void DrawContent(Graphics graphics, Point scrollOffset, bool drawSelection)
    {
        graphics.Clear(Color.White);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TranslateTransform(scrollOffset.X, scrollOffset.Y);
        for (var index = 0; index < _items.Count; index++)
        {
            var item = _items[index];
            if (!item.IsGlyph)
            {
                continue;
            }

            if (item.DrawRect.IsEmpty)
            {
                continue;
            }

            if (drawSelection && index == _selectedIndex)
            {
                DrawGlow(graphics, item.DrawRect);
            }

            // 缓存按像素与轮廓线宽复用。
            var pixelSize = Math.Max(16, (int)Math.Ceiling(item.DrawRect.Width));
            // Line width follows GlyphSize only, not zoom or per-item scale: 48 gives 0.576,
            // raised to 1.
            float outlineWidth = Math.Max(1f, GlyphSize * 0.012f);
            var glyphImage = item.GetImage(pixelSize, outlineWidth);
            graphics.DrawImage(glyphImage, item.DrawRect);
        }

        // Removes the scroll translation before the Graphics goes back to the caller.
        graphics.ResetTransform();
    }

    private static void DrawGlow(Graphics graphics, RectangleF drawRect)
    {
        // 用多层柔和圆形做光环，避免生硬的方框高亮。
        for (var layer = 3; layer >= 1; layer--)
        {
            // Rings are 24, 16 and 8 pixels wide with alpha 72, 48 and 24, drawn widest first so
            // the centre accumulates all three.
            var expand = 8f * layer;
            using var brush = new SolidBrush(Color.FromArgb(24 * layer, 80, 150, 255));
            graphics.FillEllipse(brush, RectangleF.Inflate(drawRect, expand, expand));
        }
    }
}
