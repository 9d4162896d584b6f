/*
 * Hosts a typesetting preview: a canvas draws the laid-out items, while sliders and radio buttons
 * set glyph size, line spacing, column spacing, whole-page zoom and orientation. Buttons and keys
 * move, scale, reset or change the trailing spacing of the selected glyph. Activating a glyph
 * opens a picker that swaps its sample, and the choice is recorded by source index. The page can
 * be saved as a raster image, or as SVG or DXF built from each glyph's outline path. Layout values
 * and per-item adjustments are written to a cache when the dialog closes, and restored on
 * construction only when the cache matches this exact text and font option.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalligraphyVectorBuilder;

internal sealed class TypographyPreviewDialog : Form
{
    /// <summary>
    /// Maximum number of non-whitespace characters taken from the first line of the source text
    /// when BuildImageFileName proposes a file name.
    /// </summary>
    private const int MaxImageNameLength = 12;

    private readonly IGlyphLibrary _library;
    private readonly List<TypographyPreviewItem> _items;
    private readonly string _sourceText;
    private readonly string _fontOption;
    /// <summary>
    /// Must be the first line of a cache file. TryRestoreCache rejects any cache whose trimmed
    /// first line differs, so changing this value discards every existing cache.
    /// </summary>
    private const string CacheHeader = "CVB-TYPO-1";
    /// <summary>
    /// Samples the user picked by hand, keyed by the item's SourceIndex. A later pick for the same
    /// index overwrites the earlier one, and items with a negative SourceIndex are never recorded
    /// here.
    /// </summary>
    private readonly Dictionary<int, LibrarySample> _manualSamples;
    private readonly TypographyPreviewCanvas _canvas;
    private readonly RadioButton _horizontalRadio;
    private readonly RadioButton _verticalRadio;
    private readonly TrackBar _sizeTrackBar;
    private readonly Label _sizeValueLabel;
    private readonly TrackBar _lineTrackBar;
    private readonly Label _lineValueLabel;
    private readonly TrackBar _columnTrackBar;
    private readonly Label _columnValueLabel;
    private readonly TrackBar _zoomTrackBar;
    private readonly Label _zoomValueLabel;
    private readonly FlowLayoutPanel _sliderRow;
    private readonly CheckBox _followMoveCheckBox;
    private readonly Label _selectionLabel;
    private readonly Button _trailingExpandButton;
    private readonly Button _trailingShrinkButton;
    private readonly Button _moveUpButton;
    private readonly Button _moveDownButton;
    private readonly Button _moveLeftButton;
    private readonly Button _moveRightButton;
    private readonly Button _zoomInButton;
    private readonly Button _zoomOutButton;
    private readonly Button _resetButton;
    private readonly Button _resetAllButton;

    /// <summary>
    /// UiSettingsStore key that remembers the last vector format saved successfully ("svg" or
    /// "dxf"). It is read to preselect the filter and is written only after a write succeeds.
    /// </summary>
    private const string VectorFormatSettingKey = "typography.vectorFormat";

    /// <summary>
    /// Every control is created and wired before the cache is restored. Restoring sets slider
    /// values and radio buttons, and those changes fire handlers that touch the canvas and the
    /// labels.
    /// </summary>
    public TypographyPreviewDialog(IGlyphLibrary library, List<TypographyPreviewItem> items, string sourceText, string fontOption)
    {
        _library = library;
        _items = items;
        _sourceText = sourceText;
        _fontOption = fontOption;
        _manualSamples = new Dictionary<int, LibrarySample>();
        Text = "模拟排版";
        Width = 1280;
        Height = 920;
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;

        _canvas = new TypographyPreviewCanvas(items)
        {
            Dock = DockStyle.Fill
        };
        _canvas.SelectedGlyphChanged += OnSelectedGlyphChanged;
        _canvas.GlyphActivated += OnGlyphActivated;

        _verticalRadio = new RadioButton
        {
            Text = "竖排",
            AutoSize = true,
            Margin = new Padding(0, 6, 12, 0)
        };
        _horizontalRadio = new RadioButton
        {
            Text = "横排",
            AutoSize = true,
            Margin = new Padding(0, 6, 12, 0)
        };

        // Both radios share one handler. Switching fires CheckedChanged on both, and the handler
        // skips the one being unchecked, so the layout is recalculated once.
        _verticalRadio.CheckedChanged += OnOrientationChanged;
        _horizontalRadio.CheckedChanged += OnOrientationChanged;

        Button saveButton = new()
        {
            Text = "保存排版图片",
            AutoSize = true,
            Margin = new Padding(8, 3, 0, 0)
        };
        saveButton.Click += OnSaveButtonClick;

        Button saveVectorButton = new()
        {
            Text = "保存为矢量图格式",
            AutoSize = true,
            Margin = new Padding(8, 3, 0, 0)
        };
        saveVectorButton.Click += OnSaveVectorButtonClick;

        FlowLayoutPanel topRow = new()
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(12, 4, 12, 0),
            WrapContents = false
        };
        topRow.Controls.Add(CreateFieldLabel("排列："));
        topRow.Controls.Add(_verticalRadio);
        topRow.Controls.Add(_horizontalRadio);
        topRow.Controls.Add(saveButton);
        topRow.Controls.Add(saveVectorButton);

        // Arguments are minimum, maximum, initial value, tick frequency, large change and width.
        // Size runs 36–128 starting at 48, line and column spacing run 0–64 starting at 0 and 18,
        // and zoom runs 1–10. Each value label starts with text matching its slider's default.
        _sizeTrackBar = CreateTrackBar(36, 128, 48, 4, 8, 240);
        _sizeValueLabel = CreateValueLabel("48");
        _lineTrackBar = CreateTrackBar(0, 64, 0, 4, 8, 180);
        _lineValueLabel = CreateValueLabel("0");
        _columnTrackBar = CreateTrackBar(0, 64, 18, 4, 8, 180);
        _columnValueLabel = CreateValueLabel("18");
        _zoomTrackBar = CreateTrackBar(1, 10, 1, 1, 2, 180);
        _zoomValueLabel = CreateValueLabel("1 倍");

        // Any slider change re-runs the whole ApplyLayoutSettings. This also happens when
        // TryRestoreCache assigns restored values.
        _sizeTrackBar.ValueChanged += OnLayoutValueChanged;
        _lineTrackBar.ValueChanged += OnLayoutValueChanged;
        _columnTrackBar.ValueChanged += OnLayoutValueChanged;
        _zoomTrackBar.ValueChanged += OnLayoutValueChanged;

        _sliderRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 54,
            Padding = new Padding(12, 4, 12, 0),
            WrapContents = false
        };
        _sliderRow.Controls.Add(CreateFieldLabel("文字大小："));
        _sliderRow.Controls.Add(_sizeTrackBar);
        _sliderRow.Controls.Add(_sizeValueLabel);
        _sliderRow.Controls.Add(CreateFieldLabel("行间距："));
        _sliderRow.Controls.Add(_lineTrackBar);
        _sliderRow.Controls.Add(_lineValueLabel);
        _sliderRow.Controls.Add(CreateFieldLabel("列间距："));
        _sliderRow.Controls.Add(_columnTrackBar);
        _sliderRow.Controls.Add(_columnValueLabel);
        _sliderRow.Controls.Add(CreateFieldLabel("整体放大："));
        _sliderRow.Controls.Add(_zoomTrackBar);
        _sliderRow.Controls.Add(_zoomValueLabel);
        // Re-splits the free row width among the sliders whenever the row is resized.
        _sliderRow.SizeChanged += (_, _) => LayoutSliders();

        _selectionLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            Padding = new Padding(14, 4, 12, 0),
            ForeColor = Color.FromArgb(90, 100, 120),
            Text = "点击文字后可移动、缩放、调间距、复位。可以用键盘加减号和箭头键操作。"
        };

        _trailingExpandButton = CreateCompactOperationButton("后距\r\n+");
        _trailingShrinkButton = CreateCompactOperationButton("后距\r\n-");
        _moveUpButton = CreateOperationButton("↑");
        _moveDownButton = CreateOperationButton("↓");
        _moveLeftButton = CreateOperationButton("←");
        _moveRightButton = CreateOperationButton("→");
        _zoomInButton = CreateOperationButton("+");
        _zoomOutButton = CreateOperationButton("－");
        _resetButton = CreateSquareActionButton("单字\r\n复位");
        _resetAllButton = CreateSquareActionButton("全局\r\n复位");
        _followMoveCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "跟随移动",
            Checked = true,
            Margin = new Padding(10, 12, 0, 0)
        };
        _followMoveCheckBox.CheckedChanged += (_, _) =>
        {
            _canvas.FollowMove = _followMoveCheckBox.Checked;
        };

        // Step sizes come from the current glyph size. At size 48 a click moves or respaces by 48
        // / 12 = 4. At the minimum size 36 the step is 3, so the floor of 2 in the step methods is
        // never reached with this slider's range.
        _trailingExpandButton.Click += (_, _) => AdjustSelectedTrailingSpacing(GetTrailingSpacingStep());
        _trailingShrinkButton.Click += (_, _) => AdjustSelectedTrailingSpacing(-GetTrailingSpacingStep());
        _moveUpButton.Click += (_, _) => MoveSelectedGlyph(0, -GetMoveStep());
        _moveDownButton.Click += (_, _) => MoveSelectedGlyph(0, GetMoveStep());
        _moveLeftButton.Click += (_, _) => MoveSelectedGlyph(-GetMoveStep(), 0);
        _moveRightButton.Click += (_, _) => MoveSelectedGlyph(GetMoveStep(), 0);
        // Scale changes of ±0.1 go straight to the canvas. These buttons are disabled while
        // nothing is selected (see UpdateSelectionState), but the reset-all button stays enabled.
        _zoomInButton.Click += (_, _) => _canvas.ScaleSelectedGlyph(0.1f);
        _zoomOutButton.Click += (_, _) => _canvas.ScaleSelectedGlyph(-0.1f);
        _resetButton.Click += (_, _) => _canvas.ResetSelectedGlyph();
        _resetAllButton.Click += (_, _) => _canvas.ResetAllGlyphs();

        Panel operationArea = new()
        {
            Dock = DockStyle.Right,
            Width = 180,
            Padding = new Padding(8),
            BackColor = Color.FromArgb(246, 247, 250)
        };
        // Fixed pixel grid inside the 180-pixel panel, using three 56-pixel columns at x = 8, 62
        // and 116. Move-up sits between the two trailing-spacing buttons, left and right flank
        // zoom-in, and zoom-out and move-down follow below in the centre column. The two reset
        // buttons share the bottom row.
        _trailingExpandButton.SetBounds(8, 22, 56, 56);
        _moveUpButton.SetBounds(62, 22, 56, 56);
        _trailingShrinkButton.SetBounds(116, 22, 56, 56);
        _moveLeftButton.SetBounds(8, 86, 56, 56);
        _zoomInButton.SetBounds(62, 86, 56, 56);
        _moveRightButton.SetBounds(116, 86, 56, 56);
        _zoomOutButton.SetBounds(62, 150, 56, 56);
        _moveDownButton.SetBounds(62, 214, 56, 56);
        _resetAllButton.SetBounds(8, 276, 80, 72);
        _resetButton.SetBounds(92, 276, 80, 72);
        operationArea.Controls.Add(_trailingExpandButton);
        operationArea.Controls.Add(_moveUpButton);
        operationArea.Controls.Add(_trailingShrinkButton);
        operationArea.Controls.Add(_moveLeftButton);
        operationArea.Controls.Add(_zoomInButton);
        operationArea.Controls.Add(_moveRightButton);
        operationArea.Controls.Add(_zoomOutButton);
        operationArea.Controls.Add(_moveDownButton);
        operationArea.Controls.Add(_resetAllButton);
        operationArea.Controls.Add(_resetButton);
        operationArea.Controls.Add(_followMoveCheckBox);

        // WinForms docks controls in reverse order of adding. The top row is docked first, then
        // the slider row, the selection label and the right-hand panel. The canvas, added first,
        // fills whatever space remains.
        Controls.Add(_canvas);
        Controls.Add(operationArea);
        Controls.Add(_selectionLabel);
        Controls.Add(_sliderRow);
        Controls.Add(topRow);

        // 缓存恢复需要 _canvas、滑块与横/竖单选按钮全部就绪后才能安全触发 ApplyLayoutSettings
        if (!TryRestoreCache())
        {
            // With no usable cache, vertical layout is the default. Checking it fires
            // OnOrientationChanged.
            _verticalRadio.Checked = true;
        }
        // Called unconditionally because a successful restore may leave every slider at its
        // default, so no ValueChanged would fire and the canvas would never receive the settings.
        ApplyLayoutSettings();
        LayoutSliders();
        UpdateSelectionState();
    }

    /// <summary>
    /// Read-only view of the hand-picked samples for the caller to consult after the dialog closes.
    /// </summary>
    public IReadOnlyDictionary<int, LibrarySample> ManualSamples => _manualSamples;

    /// <summary>
    /// 退出模拟排版前把当前参数与所有字偏移固化下来
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Writes the cache before the base handler runs, so every way of closing the dialog stores
        // the current layout and per-item adjustments.
        SaveCache();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches the picker handler from the canvas before the base class disposes the child
            // controls.
            _canvas.GlyphActivated -= OnGlyphActivated;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Adds up the row padding, the margins of each slider, and the width plus margin of every
    /// other control. The client width left over is split evenly among the sliders, with a floor of
    /// 80. For example, a 1200-pixel row with 520 fixed pixels and four sliders gives (1200 − 520)
    /// / 4 = 170 each. A 600-pixel row would give 20, which is raised to 80, and because the row
    /// does not wrap, the sliders then overflow it.
    /// </summary>
    private void LayoutSliders()
    {
        int trackCount = 0;
        int fixedWidth = _sliderRow.Padding.Horizontal;
        foreach (Control control in _sliderRow.Controls)
        {
            if (control is TrackBar)
            {
                trackCount++;
                fixedWidth += control.Margin.Horizontal;
            }
            else
            {
                fixedWidth += control.Width + control.Margin.Horizontal;
            }
        }

        // Guards the division below.
        if (trackCount == 0)
        {
            return;
        }

        int width = Math.Max(80, (_sliderRow.ClientSize.Width - fixedWidth) / trackCount);
        foreach (Control control in _sliderRow.Controls)
        {
            if (control is TrackBar trackBar)
            {
                trackBar.Width = width;
            }
        }
    }

    private static Label CreateFieldLabel(string text)
    {
        return new Label
        {
            AutoSize = true,
            Text = text,
            Margin = new Padding(0, 8, 6, 0)
        };
    }

    private static Label CreateValueLabel(string text)
    {
        return new Label
        {
            Width = 48,
            Text = text,
            Margin = new Padding(0, 8, 12, 0),
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Minimum and Maximum are assigned before Value in the initializer, so the starting value is
    /// checked against the final range. A TrackBar throws ArgumentOutOfRangeException for a value
    /// outside its range.
    /// </summary>
    private static TrackBar CreateTrackBar(int minimum, int maximum, int value, int tickFrequency, int largeChange, int width)
    {
        return new TrackBar
        {
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            TickFrequency = tickFrequency,
            LargeChange = largeChange,
            SmallChange = 1,
            Width = width,
            Margin = new Padding(0, 2, 4, 0)
        };
    }

    /// <summary>
    /// The three button factories differ only in font size: 16 pt for arrow and zoom symbols, 10 pt
    /// for the two-line trailing-spacing labels, and 9.5 pt for the reset buttons.
    /// </summary>
    private static Button CreateOperationButton(string text)
    {
        return new Button
        {
            Text = text,
            Font = new Font("Microsoft YaHei", 16F, FontStyle.Regular, GraphicsUnit.Point),
            FlatStyle = FlatStyle.Standard
        };
    }

    private static Button CreateCompactOperationButton(string text)
    {
        return new Button
        {
            Text = text,
            Font = new Font("Microsoft YaHei", 10F, FontStyle.Regular, GraphicsUnit.Point),
            FlatStyle = FlatStyle.Standard
        };
    }

    private static Button CreateSquareActionButton(string text)
    {
        return new Button
        {
            Text = text,
            Font = new Font("Microsoft YaHei", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            FlatStyle = FlatStyle.Standard
        };
    }

    private void OnOrientationChanged(object? sender, EventArgs e)
    {
        if (sender is RadioButton radioButton && !radioButton.Checked)
        {
            return;
        }

        ApplyLayoutSettings();
    }

    private void OnLayoutValueChanged(object? sender, EventArgs e)
    {
        ApplyLayoutSettings();
    }

    /// <summary>
    /// Refreshes the four value labels, pushes orientation and all slider values into the canvas,
    /// then asks for a single relayout once every property is set.
    /// </summary>
    private void ApplyLayoutSettings()
    {
        _sizeValueLabel.Text = _sizeTrackBar.Value.ToString();
        _lineValueLabel.Text = _lineTrackBar.Value.ToString();
        _columnValueLabel.Text = _columnTrackBar.Value.ToString();
        _zoomValueLabel.Text = $"{_zoomTrackBar.Value} 倍";

        _canvas.VerticalLayout = _verticalRadio.Checked;
        _canvas.GlyphSize = _sizeTrackBar.Value;
        _canvas.LineSpacing = _lineTrackBar.Value;
        _canvas.ColumnSpacing = _columnTrackBar.Value;
        _canvas.Zoom = _zoomTrackBar.Value;
        _canvas.RefreshLayout();
    }

    private void OnSelectedGlyphChanged(object? sender, EventArgs e)
    {
        UpdateSelectionState();
    }

    /// <summary>
    /// A SelectedIndex of 0 or more means a glyph is selected. Every per-glyph button follows that
    /// state, and the label shows the canvas's display index instead of the raw index.
    /// </summary>
    private void UpdateSelectionState()
    {
        bool hasSelection = _canvas.SelectedIndex >= 0;
        _trailingExpandButton.Enabled = hasSelection;
        _trailingShrinkButton.Enabled = hasSelection;
        _moveUpButton.Enabled = hasSelection;
        _moveDownButton.Enabled = hasSelection;
        _moveLeftButton.Enabled = hasSelection;
        _moveRightButton.Enabled = hasSelection;
        _zoomInButton.Enabled = hasSelection;
        _zoomOutButton.Enabled = hasSelection;
        _resetButton.Enabled = hasSelection;
        _selectionLabel.Text = hasSelection
            ? $"已选中第 {_canvas.SelectedDisplayIndex} 个字，可移动、缩放、调间距、复位。"
            : "点击文字后可移动、缩放、调间距、复位。可以用键盘加减号和箭头键操作。";
    }

    /// <summary>
    /// Same formula as GetTrailingSpacingStep: one twelfth of the glyph size, at least 2 pixels.
    /// </summary>
    private int GetMoveStep()
    {
        return Math.Max(2, _sizeTrackBar.Value / 12);
    }

    private int GetTrailingSpacingStep()
    {
        return Math.Max(2, _sizeTrackBar.Value / 12);
    }

    private void MoveSelectedGlyph(int deltaX, int deltaY)
    {
        _canvas.MoveSelectedGlyph(deltaX, deltaY);
    }

    private void AdjustSelectedTrailingSpacing(int delta)
    {
        _canvas.AdjustSelectedTrailingSpacing(delta);
    }

    /// <summary>
    /// Swaps the sample behind the activated glyph. Non-glyph items are ignored, the picker runs
    /// modally, and its chosen sample's Bezier rings are read before anything changes. If reading
    /// throws InvalidOperationException, the item keeps its old sample. On success the item is
    /// updated, the choice is recorded, the canvas redraws, and focus returns to the canvas after
    /// the modal picker.
    /// </summary>
    private void OnGlyphActivated(object? sender, EventArgs e)
    {
        TypographyPreviewItem? item = _canvas.SelectedItem;
        if (item is null || !item.IsGlyph)
        {
            return;
        }

        string character = item.RawCharacter.ToString();
        // 优先按当前样字实际所在的字体子集预选，找不到时再用排版时给定的字体选项。
        string preferredFont = ResolvePreferredFont(character, item.Sample);
        using GlyphPickerDialog picker = new(_library, character, preferredFont, item.Sample);
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        LibrarySample? chosen = picker.SelectedSample;
        if (chosen is null)
        {
            return;
        }

        List<BezierRing> rings;
        try
        {
            rings = _library.ReadBezierRings(chosen);
        }
        catch (InvalidOperationException)
        {
            // 读取失败时放弃切换，保留现有字样。
            return;
        }

        item.ApplySample(chosen, rings);
        // Items without a source position still show the new sample but are left out of
        // ManualSamples.
        if (item.SourceIndex >= 0)
        {
            _manualSamples[item.SourceIndex] = chosen;
        }

        _canvas.InvalidateGlyphs();
        _ = _canvas.Focus();
    }

    /// <summary>
    /// 基于「当前样字就是这个字形的真实来源」应该先进哪个字体子集打开字选窗口。
    /// 遍历所有可选字体选项，看样字是否也出现在那个选项的异体汇总里
    /// ——没命中再退回到入口参数（排版原文元素给了什么就用什么）。
    /// </summary>
    private string ResolvePreferredFont(string character, LibrarySample? sample)
    {
        // Options are tried in GlyphFontOptions order, and the first option whose alias query
        // returns a sample with the same Id wins. A sample listed under both 楷书 and 其它 therefore
        // opens under 楷书. A null sample skips the search.
        if (sample is not null)
        {
            foreach (string option in GlyphFontOptions)
            {
                foreach (LibrarySample candidate in FontOptionAliases.Query(_library, character, option))
                {
                    if (candidate.Id == sample.Id)
                    {
                        return option;
                    }
                }
            }
        }

        return _fontOption;
    }

    /// <summary>
    /// Array order sets the priority in ResolvePreferredFont.
    /// </summary>
    private static readonly string[] GlyphFontOptions = ["行书", "楷书", "篆体", "隶书", "草书", "其它"];

    /// <summary>
    /// Raster export: the canvas renders a bitmap, which is disposed after saving. The desktop is
    /// proposed as the starting folder only if it exists.
    /// </summary>
    private void OnSaveButtonClick(object? sender, EventArgs e)
    {
        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        using SaveFileDialog dialog = new()
        {
            Title = "保存排版图片",
            Filter = "PNG 图片|*.png|BMP 图片|*.bmp|JPEG 图片|*.jpg",
            DefaultExt = "png",
            AddExtension = true,
            InitialDirectory = Directory.Exists(desktopPath) ? desktopPath : string.Empty,
            FileName = BuildImageFileName() + ".png"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        using Bitmap image = _canvas.ExportImage();
        // 对话框已就覆盖已有文件征得同意，按所选文件名保存。
        string targetPath = dialog.FileName;
        // The format follows the final extension, compared in lower case. "A.JPG" saves as JPEG,
        // while an unlisted extension such as ".tif" is written as PNG data under that name.
        ImageFormat format = Path.GetExtension(targetPath).ToLowerInvariant() switch
        {
            ".bmp" => ImageFormat.Bmp,
            ".jpg" or ".jpeg" => ImageFormat.Jpeg,
            _ => ImageFormat.Png
        };
        try
        {
            image.Save(targetPath, format);
        }
        catch (Exception ex)
        {
            // GDI+ 写入失败时抛出的异常类型因平台而异。
            _ = MessageBox.Show(
                this,
                $"无法写入文件，可能已被其它程序打开或占用：\r\n{targetPath}\r\n\r\n{ex.Message}",
                "保存排版图片",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// 导出矢量图：矢量数据来自每个字已有的贝塞尔点/字形轮廓，与“保存排版图片”导出的光栅结果
    /// 使用同一份画布坐标、缩放比例与 GlyphArtwork 填充/描边配色，保证矢量图与光栅图一致。
    /// </summary>
    private void OnSaveVectorButtonClick(object? sender, EventArgs e)
    {
        // The export size is taken before the file dialog opens, and each side is raised to at
        // least 1 so the SVG viewBox and the DXF extents never collapse to zero.
        Size canvasSize = _canvas.PrepareExport();
        int width = Math.Max(1, canvasSize.Width);
        int height = Math.Max(1, canvasSize.Height);

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Anything other than the exact stored string "dxf", including a missing setting,
        // preselects SVG.
        bool useDxf = string.Equals(UiSettingsStore.Get(VectorFormatSettingKey, "svg"), "dxf", StringComparison.Ordinal);
        using SaveFileDialog dialog = new()
        {
            Title = "保存为矢量图格式",
            Filter = "SVG 矢量图|*.svg|DXF 矢量图|*.dxf",
            DefaultExt = useDxf ? "dxf" : "svg",
            AddExtension = true,
            InitialDirectory = Directory.Exists(desktopPath) ? desktopPath : string.Empty,
            FileName = BuildImageFileName() + (useDxf ? ".dxf" : ".svg"),
            FilterIndex = useDxf ? 2 : 1
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The chosen filter decides the format, not the typed name. Path.ChangeExtension forces
        // the matching extension, so "poem.txt" saved with the SVG filter becomes "poem.svg".
        bool saveAsDxf = dialog.FilterIndex == 2;
        string targetPath = Path.ChangeExtension(dialog.FileName, saveAsDxf ? ".dxf" : ".svg");
        try
        {
            if (saveAsDxf)
            {
                WriteDxfFile(targetPath, width, height);
            }
            else
            {
                WriteSvgFile(targetPath, width, height);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _ = MessageBox.Show(
                this,
                $"无法写入文件，可能已被其它程序打开或占用：\r\n{targetPath}\r\n\r\n{ex.Message}",
                "保存为矢量图格式",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        UiSettingsStore.Set(VectorFormatSettingKey, saveAsDxf ? "dxf" : "svg");

        _ = MessageBox.Show(
            this,
            $"矢量图已保存：\r\n{targetPath}",
            "保存为矢量图格式",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// 取矢量源路径：优先用该字的贝塞尔点，没有时用字形轮廓。
    /// 调用方负责 Dispose 返回的路径。
    /// </summary>
    private static GraphicsPath? CreateItemPath(TypographyPreviewItem item, out float scale, out PointF offset)
    {
        // The outline is built at an integer pixel size, taken as the ceiling of the draw width
        // with a floor of 16, and then scaled back to the real width. For a width of 60.4, the
        // path is built at 61 with scale 60.4 / 61 ≈ 0.990. For a width of 10, it is built at 16
        // with scale 0.625. Bezier rings take priority, and text glyphs are the fallback. The
        // offset is the draw rectangle's top-left corner.
        int pixelSize = Math.Max(16, (int)Math.Ceiling(item.DrawRect.Width));
        GraphicsPath? path = item.Rings is not null
            ? GlyphArtwork.CreateBezierRingsPath(item.Rings, pixelSize)
            : GlyphArtwork.CreateTextGlyphPath(item.Text, pixelSize, item.FontOption);

        offset = item.DrawRect.Location;
        scale = item.DrawRect.Width > 0 ? item.DrawRect.Width / pixelSize : 1f;
        return path;
    }

    /// <summary>
    /// Writes one group that carries the shared fill, even-odd rule, outline colour and round
    /// joins. Each glyph becomes a path whose transform translates to its draw rectangle and
    /// applies the build-to-draw scale. The file is UTF-8 without a byte-order mark.
    /// </summary>
    private void WriteSvgFile(string path, int width, int height)
    {
        StringBuilder builder = new();
        _ = builder.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        _ = builder.AppendFormat(
            CultureInfo.InvariantCulture,
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">",
            width,
            height);
        _ = builder.AppendLine();
        string fill = ToSvgColor(GlyphArtwork.FillColor);
        string stroke = ToSvgColor(GlyphArtwork.OutlineColor);
        _ = builder.AppendFormat(CultureInfo.InvariantCulture, "<g fill=\"{0}\" fill-rule=\"evenodd\" stroke=\"{1}\" stroke-linejoin=\"round\">", fill, stroke);
        _ = builder.AppendLine();

        foreach (TypographyPreviewItem item in _canvas.Items)
        {
            if (!item.IsGlyph || item.DrawRect.IsEmpty)
            {
                continue;
            }

            using GraphicsPath? itemPath = CreateItemPath(item, out float scale, out PointF offset);
            if (itemPath is null)
            {
                continue;
            }

            // Stroke width is 1.2% of the draw width with a floor of 1: a width of 100 gives 1.2,
            // and a width of 50 gives 0.6, raised to 1.
            string strokeWidth = Math.Max(1f, item.DrawRect.Width * 0.012f).ToString("0.###", CultureInfo.InvariantCulture);
            _ = builder.AppendFormat(
                CultureInfo.InvariantCulture,
                "<path transform=\"translate({0:0.###} {1:0.###}) scale({2:0.#####})\" stroke-width=\"{3}\" d=\"{4}\"/>",
                offset.X,
                offset.Y,
                scale,
                strokeWidth,
                BuildSvgPathData(itemPath));
            _ = builder.AppendLine();
        }

        _ = builder.AppendLine("</g>");
        _ = builder.AppendLine("</svg>");
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Converts a GDI+ path to SVG path data. The low three bits of each point type mark a start
    /// (0), a line (1) or a cubic Bezier (3), and the 0x80 bit closes the current subpath. A Bezier
    /// uses three points, the two controls and the end point. Any other type, or a Bezier with
    /// fewer than three points left, uses up one point and emits no command. Coordinates keep at
    /// most three decimals.
    /// </summary>
    private static string BuildSvgPathData(GraphicsPath path)
    {
        PointF[] points = path.PathPoints;
        byte[] types = path.PathTypes;
        StringBuilder builder = new();
        int index = 0;
        while (index < points.Length)
        {
            int type = types[index] & 0x07;
            int consumed = 1;
            if (type == 0)
            {
                _ = builder.AppendFormat(CultureInfo.InvariantCulture, "M {0:0.###} {1:0.###} ", points[index].X, points[index].Y);
            }
            else if (type == 1)
            {
                _ = builder.AppendFormat(CultureInfo.InvariantCulture, "L {0:0.###} {1:0.###} ", points[index].X, points[index].Y);
            }
            else if (type == 3 && index + 2 < points.Length)
            {
                _ = builder.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "C {0:0.###} {1:0.###} {2:0.###} {3:0.###} {4:0.###} {5:0.###} ",
                    points[index].X,
                    points[index].Y,
                    points[index + 1].X,
                    points[index + 1].Y,
                    points[index + 2].X,
                    points[index + 2].Y);
                consumed = 3;
            }

            // The close flag sits on the last point used, so for a Bezier it is checked on the end
            // point, not the first control point.
            if ((types[index + consumed - 1] & 0x80) != 0)
            {
                _ = builder.Append("Z ");
            }

            index += consumed;
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Writes ASCII DXF tagged AC1009. The header sets the insertion base to the origin and the
    /// extents to the canvas size. The tables section defines layer "0" with colour 7 and a
    /// continuous linetype. Each glyph's path is cloned and flattened so its curves become straight
    /// segments, because the POLYLINE vertices written here carry only straight edges.
    /// </summary>
    private void WriteDxfFile(string path, int canvasWidth, int canvasHeight)
    {
        StringBuilder builder = new();
        AppendDxfPair(builder, 0, "SECTION");
        AppendDxfPair(builder, 2, "HEADER");
        AppendDxfPair(builder, 9, "$ACADVER");
        AppendDxfPair(builder, 1, "AC1009");
        AppendDxfPair(builder, 9, "$INSBASE");
        AppendDxfPoint(builder, 10, 0, 0, 0);
        AppendDxfPair(builder, 9, "$EXTMIN");
        AppendDxfPoint(builder, 10, 0, 0, 0);
        AppendDxfPair(builder, 9, "$EXTMAX");
        AppendDxfPoint(builder, 10, canvasWidth, canvasHeight, 0);
        AppendDxfPair(builder, 0, "ENDSEC");
        AppendDxfPair(builder, 0, "SECTION");
        AppendDxfPair(builder, 2, "TABLES");
        AppendDxfPair(builder, 0, "TABLE");
        AppendDxfPair(builder, 2, "LAYER");
        AppendDxfPair(builder, 70, "1");
        AppendDxfPair(builder, 0, "LAYER");
        AppendDxfPair(builder, 2, "0");
        AppendDxfPair(builder, 70, "0");
        AppendDxfPair(builder, 62, "7");
        AppendDxfPair(builder, 6, "CONTINUOUS");
        AppendDxfPair(builder, 0, "ENDTAB");
        AppendDxfPair(builder, 0, "ENDSEC");
        AppendDxfPair(builder, 0, "SECTION");
        AppendDxfPair(builder, 2, "ENTITIES");

        foreach (TypographyPreviewItem item in _canvas.Items)
        {
            if (!item.IsGlyph || item.DrawRect.IsEmpty)
            {
                continue;
            }

            using GraphicsPath? itemPath = CreateItemPath(item, out float scale, out PointF offset);
            if (itemPath is null)
            {
                continue;
            }

            using GraphicsPath flat = (GraphicsPath)itemPath.Clone();
            flat.Flatten();
            AppendDxfPolylines(builder, flat, offset.X, offset.Y, scale, canvasHeight);
        }

        AppendDxfPair(builder, 0, "ENDSEC");
        AppendDxfPair(builder, 0, "EOF");
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Splits a flattened path into figures, starting a new one at every start-type point. A figure
    /// counts as closed if any of its points carries the 0x80 flag. The last figure is written
    /// after the loop.
    /// </summary>
    private static void AppendDxfPolylines(StringBuilder builder, GraphicsPath path, float offsetX, float offsetY, float scale, int canvasHeight)
    {
        PointF[] points = path.PathPoints;
        byte[] types = path.PathTypes;
        List<PointF> current = new();
        bool closed = false;

        for (int index = 0; index < points.Length; index++)
        {
            byte type = types[index];
            if ((type & 0x07) == 0 && current.Count > 0)
            {
                AppendDxfPolyline(builder, current, closed, offsetX, offsetY, scale, canvasHeight);
                current.Clear();
                closed = false;
            }

            current.Add(points[index]);
            if ((type & 0x80) != 0)
            {
                closed = true;
            }
        }

        if (current.Count > 0)
        {
            AppendDxfPolyline(builder, current, closed, offsetX, offsetY, scale, canvasHeight);
        }
    }

    /// <summary>
    /// Figures with fewer than two points produce no entity. Group code 66 = 1 announces the VERTEX
    /// records that follow, and 70 = 1 marks the polyline closed. The y value is flipped because
    /// DXF y grows upward and canvas y grows downward. With a canvas height of 800, an offsetY of
    /// 100, a point y of 50 and a scale of 0.5, the result is 800 − (100 + 25) = 675.
    /// </summary>
    private static void AppendDxfPolyline(StringBuilder builder, List<PointF> figure, bool closed, float offsetX, float offsetY, float scale, int canvasHeight)
    {
        if (figure.Count < 2)
        {
            return;
        }

        AppendDxfPair(builder, 0, "POLYLINE");
        AppendDxfPair(builder, 8, "0");
        AppendDxfPair(builder, 66, "1");
        AppendDxfPair(builder, 70, closed ? "1" : "0");
        foreach (PointF point in figure)
        {
            float x = offsetX + (point.X * scale);
            float y = canvasHeight - (offsetY + (point.Y * scale));
            AppendDxfPair(builder, 0, "VERTEX");
            AppendDxfPair(builder, 8, "0");
            AppendDxfPair(builder, 10, x.ToString("0.###", CultureInfo.InvariantCulture));
            AppendDxfPair(builder, 20, y.ToString("0.###", CultureInfo.InvariantCulture));
            AppendDxfPair(builder, 30, "0.0");
        }

        AppendDxfPair(builder, 0, "SEQEND");
        AppendDxfPair(builder, 8, "0");
    }

    /// <summary>
    /// Uses the DXF convention that a point's y and z codes are its x code plus 10 and plus 20, for
    /// example 10, 20 and 30.
    /// </summary>
    private static void AppendDxfPoint(StringBuilder builder, int code, float x, float y, float z)
    {
        AppendDxfPair(builder, code, x.ToString("0.###", CultureInfo.InvariantCulture));
        AppendDxfPair(builder, code + 10, y.ToString("0.###", CultureInfo.InvariantCulture));
        AppendDxfPair(builder, code + 20, z.ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Every DXF item is two lines: the group code, then its value.
    /// </summary>
    private static void AppendDxfPair(StringBuilder builder, int code, string value)
    {
        builder.Append(code.ToString(CultureInfo.InvariantCulture));
        builder.Append('\n');
        builder.Append(value);
        builder.Append('\n');
    }

    /// <summary>
    /// Alpha is dropped. Only red, green and blue go into the #RRGGBB string.
    /// </summary>
    private static string ToSvgColor(Color color)
    {
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Uses the first line of the source text with whitespace removed, keeping at most
    /// MaxImageNameLength characters. Characters not allowed in file names become '_', and an empty
    /// result falls back to "排版". For example, "  春 眠\r\n不觉晓" becomes "春眠".
    /// </summary>
    private string BuildImageFileName()
    {
        string raw = _sourceText;
        int breakPos = raw.IndexOfAny(['\r', '\n']);
        if (breakPos >= 0)
        {
            raw = raw[..breakPos];
        }

        StringBuilder builder = new();
        foreach (char ch in raw)
        {
            if (!char.IsWhiteSpace(ch))
            {
                _ = builder.Append(ch);
                if (builder.Length >= MaxImageNameLength)
                {
                    break;
                }
            }
        }

        string text = builder.ToString();
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            text = text.Replace(invalid, '_');
        }

        return text.Length > 0 ? text : "排版";
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes of the font option, a 0x1F unit separator and the source text,
    /// returned as uppercase hex. The separator keeps pairs such as ("ab", "c") and ("a", "bc")
    /// from hashing the same input.
    /// </summary>
    private string BuildCacheKey()
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(_fontOption + "\x1f" + _sourceText));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Writes the header, the key, the orientation as V or H, and the four layout values read back
    /// from the canvas. Then comes one
    /// "item|kind|code|scale|offsetX|offsetY|slotShift|trailingOffset" line per item, in _items
    /// order. Floats use the round-trip "R" format so restored values match exactly.
    /// </summary>
    private void SaveCache()
    {
        List<string> lines =
        [
            CacheHeader,
            "key=" + BuildCacheKey(),
            "orientation=" + (_canvas.VerticalLayout ? "V" : "H"),
            "size=" + _canvas.GlyphSize.ToString(CultureInfo.InvariantCulture),
            "line=" + _canvas.LineSpacing.ToString(CultureInfo.InvariantCulture),
            "column=" + _canvas.ColumnSpacing.ToString(CultureInfo.InvariantCulture),
            "zoom=" + _canvas.Zoom.ToString(CultureInfo.InvariantCulture)
        ];

        foreach (TypographyPreviewItem item in _items)
        {
            string kindCode = item.Kind switch
            {
                TypographyPreviewItemKind.Glyph => "G",
                TypographyPreviewItemKind.Blank => "B",
                _ => "N"
            };
            // The character is stored as its integer code, so a '|' or a line break in the source
            // text cannot corrupt the line format.
            lines.Add(string.Join(
                '|',
                "item",
                kindCode,
                ((int)item.RawCharacter).ToString(CultureInfo.InvariantCulture),
                item.Scale.ToString("R", CultureInfo.InvariantCulture),
                item.OffsetX.ToString("R", CultureInfo.InvariantCulture),
                item.OffsetY.ToString("R", CultureInfo.InvariantCulture),
                item.TrailingSlotShift.ToString(CultureInfo.InvariantCulture),
                item.TrailingOffset.ToString("R", CultureInfo.InvariantCulture)));
        }

        TypographyCacheStore.Save(lines);
    }

    /// <summary>
    /// Parses the whole cache before changing anything, so a rejected cache leaves the defaults
    /// untouched. Any malformed item line rejects the cache. Rows without '=' or starting with '='
    /// are skipped, and unknown names are ignored. Size, line and column are required. A missing
    /// zoom stays 1, while an unparsable zoom becomes 0 and is clamped up to 1. Every orientation
    /// other than "H" means vertical.
    /// </summary>
    private bool TryRestoreCache()
    {
        string[] lines = TypographyCacheStore.Load();
        if (lines.Length == 0 || !string.Equals(lines[0].Trim(), CacheHeader, StringComparison.Ordinal))
        {
            return false;
        }

        string? key = null;
        string? orientation = null;
        int size = 0, line = 0, column = 0, zoom = 1;
        bool hasSize = false, hasLine = false, hasColumn = false;
        List<(char ch, float scale, float offsetX, float offsetY, int slotShift, float trailingOffset)> itemStates = [];

        for (int i = 1; i < lines.Length; i++)
        {
            string row = lines[i];
            if (row.StartsWith("item|", StringComparison.Ordinal))
            {
                string[] parts = row.Split('|');
                // At least seven fields are required: "item", kind, code, scale, offsetX, offsetY
                // and slotShift. The trailing offset in the eighth field is optional.
                if (parts.Length < 7
                    || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ch)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float scale)
                    || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetX)
                    || !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetY)
                    || !int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slotShift))
                {
                    return false;
                }

                // 缓存中可能没有“尾距”字段；缺失时按 0 处理。
                float trailingOffset = 0f;
                if (parts.Length >= 8 && !float.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out trailingOffset))
                {
                    return false;
                }

                itemStates.Add(((char)ch, scale, offsetX, offsetY, slotShift, trailingOffset));
                continue;
            }

            int eq = row.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            string name = row[..eq];
            string value = row[(eq + 1)..];
            switch (name)
            {
                case "key":
                    key = value;
                    break;
                case "orientation":
                    orientation = value;
                    break;
                case "size":
                    hasSize = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                    break;
                case "line":
                    hasLine = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out line);
                    break;
                case "column":
                    hasColumn = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out column);
                    break;
                case "zoom":
                    _ = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out zoom);
                    break;
            }
        }

        // The stored key must equal a fresh hash of the current font option and text, so a cache
        // from different text or a different font option is never applied.
        if (!hasSize || !hasLine || !hasColumn || !string.Equals(key, BuildCacheKey(), StringComparison.Ordinal))
        {
            return false;
        }

        // The item count and each character, in order, must match exactly. Editing even one
        // character of the layout discards the cached adjustments.
        if (itemStates.Count != _items.Count)
        {
            return false;
        }

        for (int i = 0; i < itemStates.Count; i++)
        {
            if (itemStates[i].ch != _items[i].RawCharacter)
            {
                return false;
            }
        }

        // Each assignment clamps to the slider's range and fires OnLayoutValueChanged, so the
        // canvas is recalculated several times during a restore.
        _sizeTrackBar.Value = Math.Clamp(size, _sizeTrackBar.Minimum, _sizeTrackBar.Maximum);
        _lineTrackBar.Value = Math.Clamp(line, _lineTrackBar.Minimum, _lineTrackBar.Maximum);
        _columnTrackBar.Value = Math.Clamp(column, _columnTrackBar.Minimum, _columnTrackBar.Maximum);
        _zoomTrackBar.Value = Math.Clamp(zoom, _zoomTrackBar.Minimum, _zoomTrackBar.Maximum);

        if (string.Equals(orientation, "H", StringComparison.Ordinal))
        {
            _horizontalRadio.Checked = true;
        }
        else
        {
            _verticalRadio.Checked = true;
        }

        for (int i = 0; i < itemStates.Count; i++)
        {
            TypographyPreviewItem item = _items[i];
            // Scale is clamped to the canvas limits, but offsets and trailing values are applied
            // as stored.
            item.Scale = Math.Clamp(itemStates[i].scale, TypographyPreviewCanvas.MinScale, TypographyPreviewCanvas.MaxScale);
            item.OffsetX = itemStates[i].offsetX;
            item.OffsetY = itemStates[i].offsetY;
            item.TrailingSlotShift = itemStates[i].slotShift;
            item.TrailingOffset = itemStates[i].trailingOffset;
        }

        return true;
    }

    /// <summary>
    /// Runs before the focused control sees the key. Returning true consumes it, so a focused
    /// slider never receives arrow keys here, and Enter is swallowed with no action. Arrows use the
    /// same step as the move buttons. Plus can come from the main-keyboard key, with or without
    /// Shift, or from the numpad, and F12 resets the selected glyph.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Enter:
                return true;
            case Keys.Up:
                MoveSelectedGlyph(0, -GetMoveStep());
                return true;
            case Keys.Down:
                MoveSelectedGlyph(0, GetMoveStep());
                return true;
            case Keys.Left:
                MoveSelectedGlyph(-GetMoveStep(), 0);
                return true;
            case Keys.Right:
                MoveSelectedGlyph(GetMoveStep(), 0);
                return true;
            case Keys.Oemplus:
            case Keys.Add:
            case Keys.Shift | Keys.Oemplus:
                _canvas.ScaleSelectedGlyph(0.1f);
                return true;
            case Keys.OemMinus:
            case Keys.Subtract:
                _canvas.ScaleSelectedGlyph(-0.1f);
                return true;
            case Keys.F12:
                _canvas.ResetSelectedGlyph();
                return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }
}
