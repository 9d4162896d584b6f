/*
 * Looks up each typed character in a glyph library and shows every matching calligraphy sample as
 * a rendered cell on a GlyphBoard, either in wrapped rows or in one column per character. The
 * constructor builds two control strips, a status line and the board, then restores font, size and
 * orientation from UiSettingsStore. It sets _ready only after that, so the restoring does not
 * trigger a layout. After that, every control change, board resize, becoming visible or
 * library-source change leads to RebuildLayout, which loads the library lazily through
 * EnsureLibrary, clears the board and calls LayoutHorizontal or LayoutVertical. The source radios
 * and LibrarySourceSettings are mirrored both ways, with _syncingSource stopping the echo.
 */
namespace CalligraphyVectorBuilder;

internal sealed class DictionaryPage : UserControl
{
    /// <summary>
    /// Caps both the text box length and the number of entries CollectCharacters returns. The text
    /// box counts UTF-16 units, so a surrogate-pair character uses two of its ten.
    /// </summary>
    private const int MaxCharacterCount = 10;
    private const string FontSettingKey = "dictionary.font";
    private const string OrientationSettingKey = "dictionary.orientation";
    private const string SizeSettingKey = "dictionary.size";
    private const string DefaultFontOption = "楷书";

    private readonly TextBox _inputTextBox;
    private readonly Dictionary<string, RadioButton> _fontButtons;
    private readonly TrackBar _sizeTrackBar;
    private readonly Label _sizeValueLabel;
    private readonly RadioButton _horizontalRadio;
    private readonly RadioButton _verticalRadio;
    private readonly RadioButton _localSourceRadio;
    private readonly RadioButton _remoteSourceRadio;
    private readonly Label _statusLabel;
    private readonly GlyphBoard _board;

    /// <summary>
    /// Cached library. Null means the next RebuildLayout loads it. It is reset to null when the
    /// library source setting changes.
    /// </summary>
    private IGlyphLibrary? _library;
    /// <summary>
    /// Re-entrancy guard. Events raised while cells are cleared or placed cannot start a nested
    /// rebuild while this is set.
    /// </summary>
    private bool _layoutInProgress;
    private bool _syncingSource;
    /// <summary>
    /// False during the constructor. Restoring settings fires CheckedChanged and ValueChanged, and
    /// those handlers still write settings back, but their RebuildLayout calls return early.
    /// </summary>
    private bool _ready;

    public DictionaryPage()
    {
        BackColor = Color.White;
        _fontButtons = new Dictionary<string, RadioButton>(StringComparer.Ordinal);

        _inputTextBox = new TextBox { MaxLength = MaxCharacterCount, Width = 180, Margin = new Padding(0, 6, 8, 0) };
        var showButton = new Button { Text = "显示", AutoSize = true, Margin = new Padding(0, 4, 16, 0) };

        var fontPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        foreach (var option in FontOptions)
        {
            var radio = new RadioButton { Text = option, AutoSize = true, Margin = new Padding(0, 6, 14, 0) };
            _fontButtons[option] = radio;
            fontPanel.Controls.Add(radio);
        }

        _localSourceRadio = new RadioButton { Text = "本地", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
        _remoteSourceRadio = new RadioButton { Text = "远程数据库", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };

        var inputPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(12, 4, 12, 0), WrapContents = false };
        inputPanel.Controls.Add(CreateFieldLabel("文字："));
        inputPanel.Controls.Add(_inputTextBox);
        inputPanel.Controls.Add(showButton);
        inputPanel.Controls.Add(CreateFieldLabel("书体："));
        inputPanel.Controls.Add(fontPanel);
        // The source selector is added to the strip only outside simplified mode. The radios are
        // still created and kept in sync either way.
        if (!StartupMode.IsSimplified)
        {
            inputPanel.Controls.Add(CreateFieldLabel("字库源："));
            inputPanel.Controls.Add(_localSourceRadio);
            inputPanel.Controls.Add(_remoteSourceRadio);
        }

        _sizeTrackBar = new TrackBar
        {
            Minimum = 36,
            Maximum = 128,
            TickFrequency = 4,
            LargeChange = 8,
            SmallChange = 2,
            Value = 72,
            Width = 240,
            Margin = new Padding(0, 2, 4, 0)
        };
        _sizeValueLabel = CreateFieldLabel("72 像素");
        _sizeValueLabel.Width = 62;

        _horizontalRadio = new RadioButton { Text = "横排", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
        _verticalRadio = new RadioButton { Text = "竖排", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };

        var displayPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(12, 4, 12, 0), WrapContents = false };
        displayPanel.Controls.Add(CreateFieldLabel("字号："));
        displayPanel.Controls.Add(_sizeTrackBar);
        displayPanel.Controls.Add(_sizeValueLabel);
        displayPanel.Controls.Add(CreateFieldLabel("排列："));
        displayPanel.Controls.Add(_horizontalRadio);
        displayPanel.Controls.Add(_verticalRadio);

        _statusLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            Padding = new Padding(14, 4, 12, 0),
            ForeColor = Color.FromArgb(90, 100, 120),
            Text = "请输入文字，选择书体后点击“显示”。"
        };

        _board = new GlyphBoard { Dock = DockStyle.Fill };
        Controls.Add(_board);
        Controls.Add(_statusLabel);
        Controls.Add(displayPanel);
        Controls.Add(inputPanel);

        showButton.Click += (_, _) =>
        {
            CommandUsageStore.RecordUsage(CommandUsageStore.DictionaryQueryCommand, 1);
            RebuildLayout();
        };
        _inputTextBox.KeyDown += OnInputKeyDown;
        _sizeTrackBar.ValueChanged += OnSizeTrackBarValueChanged;
        _horizontalRadio.CheckedChanged += OnOrientationChanged;
        _verticalRadio.CheckedChanged += OnOrientationChanged;
        foreach (var radio in _fontButtons.Values)
        {
            radio.CheckedChanged += OnFontChanged;
        }

        _localSourceRadio.CheckedChanged += OnLibrarySourceChanged;
        _remoteSourceRadio.CheckedChanged += OnLibrarySourceChanged;
        LibrarySourceSettings.Changed += OnLibrarySourceSettingsChanged;
        // Set while mirroring the current mode into the radios, so OnLibrarySourceChanged does not
        // write the same mode back to LibrarySourceSettings.
        _syncingSource = true;
        _localSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Local;
        _remoteSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Remote;
        _syncingSource = false;
        _board.Resize += OnBoardResize;

        var font = UiSettingsStore.Get(FontSettingKey, DefaultFontOption);
        // An unknown stored name falls back to the default option, so one font radio ends up
        // checked. Checking it fires OnFontChanged, which saves the font again.
        _fontButtons[_fontButtons.ContainsKey(font) ? font : DefaultFontOption].Checked = true;
        // The track bar's initial 72 is passed as the default together with its range bounds.
        _sizeTrackBar.Value = UiSettingsStore.GetInt(SizeSettingKey, _sizeTrackBar.Value,
            _sizeTrackBar.Minimum, _sizeTrackBar.Maximum);
        // Set here as well because ValueChanged does not fire when the stored value equals the
        // initial 72.
        _sizeValueLabel.Text = $"{_sizeTrackBar.Value} 像素";
        // Only an exact match of the vertical value selects vertical. Anything else, including a
        // missing key, gives horizontal.
        if (string.Equals(UiSettingsStore.Get(OrientationSettingKey, "横排"), "竖排", StringComparison.Ordinal))
        {
            _verticalRadio.Checked = true;
        }
        else
        {
            _horizontalRadio.Checked = true;
        }

        _ready = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removes the handler from the static event so the disposed page is no longer called
            // back or referenced by it.
            LibrarySourceSettings.Changed -= OnLibrarySourceSettingsChanged;
        }

        base.Dispose(disposing);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // RebuildLayout ignores calls while the page is hidden, so the board is refreshed here
        // when the page is shown.
        if (Visible)
        {
            RebuildLayout();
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

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Enter runs the query, and the key press is suppressed so it is not passed on to the
            // text box as a character.
            e.SuppressKeyPress = true;
            RebuildLayout();
        }
    }

    private void OnSizeTrackBarValueChanged(object? sender, EventArgs e)
    {
        _sizeValueLabel.Text = $"{_sizeTrackBar.Value} 像素";
        UiSettingsStore.Set(SizeSettingKey, _sizeTrackBar.Value.ToString());
        RebuildLayout();
    }

    private void OnOrientationChanged(object? sender, EventArgs e)
    {
        // Switching between radios fires CheckedChanged for both the unchecked and the checked
        // button. Ignoring the unchecked one means the save and rebuild happen once per switch.
        if (sender is RadioButton radio && !radio.Checked)
        {
            return;
        }

        UiSettingsStore.Set(OrientationSettingKey, _verticalRadio.Checked ? "竖排" : "横排");
        RebuildLayout();
    }

    private void OnFontChanged(object? sender, EventArgs e)
    {
        if (sender is RadioButton radio && !radio.Checked)
        {
            return;
        }

        UiSettingsStore.Set(FontSettingKey, GetSelectedFont());
        RebuildLayout();
    }

    private void OnLibrarySourceChanged(object? sender, EventArgs e)
    {
        if (_syncingSource)
        {
            return;
        }

        if (sender is RadioButton radio && !radio.Checked)
        {
            return;
        }

        // Writing the mode raises LibrarySourceSettings.Changed, which is where the cached library
        // is dropped and the board rebuilt.
        LibrarySourceSettings.Mode = _remoteSourceRadio.Checked ? LibrarySourceMode.Remote : LibrarySourceMode.Local;
    }

    private void OnLibrarySourceSettingsChanged(object? sender, EventArgs e)
    {
        _syncingSource = true;
        _localSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Local;
        _remoteSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Remote;
        _syncingSource = false;
        // Dropping the cached library makes the next EnsureLibrary load from the newly chosen
        // source.
        _library = null;
        RebuildLayout();
    }

    private void OnBoardResize(object? sender, EventArgs e)
    {
        RebuildLayout();
    }

    private void RebuildLayout()
    {
        // Skips work before construction finishes, during a rebuild already in progress, or while
        // hidden.
        if (!_ready || _layoutInProgress || !Visible)
        {
            return;
        }

        // On a load failure the board is emptied and the error shown. _library stays null, so the
        // next rebuild tries to load again.
        if (!EnsureLibrary(out var loadError))
        {
            _layoutInProgress = true;
            _board.ClearCells();
            _statusLabel.Text = loadError;
            _layoutInProgress = false;
            return;
        }

        _layoutInProgress = true;
        try
        {
            var library = _library!;
            _board.ClearCells();

            // An empty result shows library totals instead of cells.
            var characters = CollectCharacters(_inputTextBox.Text);
            if (characters.Count == 0)
            {
                _statusLabel.Text = $"轮廓库已载入：{library.SampleCount} 个样本，{library.Artists.Count} 位书法家。请输入文字后点击“显示”。";
                _board.FinishLayout(0, 0);
                return;
            }

            var font = GetSelectedFont();
            var imageSize = _sizeTrackBar.Value;
            var cellWidth = imageSize;
            // The caption row sits below the image. At size 72 each cell is 72 wide and 72 plus
            // CaptionHeight tall.
            var cellHeight = imageSize + GlyphBoard.CaptionHeight;
            var found = 0;
            var missing = 0;

            if (_verticalRadio.Checked)
            {
                // 12 is the gap between cells and 14 is the board padding.
                LayoutVertical(library, characters, font, imageSize, cellWidth, cellHeight, 12, 14, ref found, ref missing);
            }
            else
            {
                LayoutHorizontal(library, characters, font, imageSize, cellWidth, cellHeight, 12, 14, ref found, ref missing);
            }

            _statusLabel.Text = $"书体：{font}    已收录：{found} 幅    未收录：{missing} 个字    字号：{imageSize} 像素";
        }
        finally
        {
            // Runs even if rendering or a query throws, so the guard is cleared and the board
            // resumes layout.
            _layoutInProgress = false;
            _board.ResumeLayout(true);
        }
    }

    private void LayoutHorizontal(IGlyphLibrary library, List<string> characters, string font,
        int imageSize, int cellWidth, int cellHeight, int gap, int padding,
        ref int found, ref int missing)
    {
        // Usable width is the client width minus padding on both sides and a vertical scrollbar's
        // width, but never less than one cell plus gap. For example, a client width of 800 with a
        // 17-pixel scrollbar gives 800 − 28 − 17 = 755.
        var paragraphWidth = Math.Max(cellWidth + gap, _board.ClientSize.Width - padding * 2 - SystemInformation.VerticalScrollBarWidth);
        var top = padding;

        foreach (var text in characters)
        {
            var samples = FontOptionAliases.Query(library, text, font);

            var header = GlyphBoard.CreateParagraphHeader(text);
            header.Width = paragraphWidth;
            _board.PlaceCell(header, padding, top);
            top += header.Height + 4;

            if (samples.Count == 0)
            {
                _board.PlaceCell(GlyphBoard.CreateHintLabel("（该字暂无此字体样本）", paragraphWidth), padding, top);
                // A missing character still takes a hint row, and it is counted once in missing.
                top += GlyphBoard.CaptionHeight + gap + 6;
                missing++;
                continue;
            }

            var left = padding;
            foreach (var sample in samples)
            {
                // Wraps when the next cell would pass the right edge, but never for the first cell
                // of a row, so an oversized cell is still placed. With width 755, cell 72 and gap
                // 12, lefts are 14 + 84k; k = 9 gives 842 > 769, so nine cells fit per row.
                if (left + cellWidth > padding + paragraphWidth && left > padding)
                {
                    left = padding;
                    top += cellHeight + gap;
                }

                var image = GlyphArtwork.RenderBezierRings(library.ReadBezierRings(sample), imageSize);
                var cell = GlyphBoard.CreateGlyphCell(image, ArtistDisplayMap.ToDisplay(sample.Artist),
                    imageSize, GlyphBoard.CaptionHeight, 8f);
                _board.PlaceCell(cell, left, top);
                left += cellWidth + gap;
                found++;
            }

            // Moves past the last row of this character with 8 extra pixels before the next
            // header.
            top += cellHeight + gap + 8;
        }

        // Passes only the total height, since rows are wrapped to fit the board width.
        _board.FinishLayout(0, top + padding);
    }

    private void LayoutVertical(IGlyphLibrary library, List<string> characters, string font,
        int imageSize, int cellWidth, int cellHeight, int gap, int padding,
        ref int found, ref int missing)
    {
        // Each character gets one column cellWidth wide. For example, three characters at size 72
        // start columns at 14, 98 and 182; columnLeft ends at 266 and 280 is passed as the width.
        var columnLeft = padding;
        var maxColumnBottom = padding;

        foreach (var text in characters)
        {
            var samples = FontOptionAliases.Query(library, text, font);

            var header = GlyphBoard.CreateParagraphHeader(text);
            header.Width = cellWidth;
            _board.PlaceCell(header, columnLeft, padding);
            var columnTop = padding + header.Height + 4;

            if (samples.Count == 0)
            {
                _board.PlaceCell(GlyphBoard.CreateHintLabel("（未收录）", cellWidth), columnLeft, columnTop);
                columnTop += GlyphBoard.CaptionHeight + gap;
                missing++;
            }
            else
            {
                foreach (var sample in samples)
                {
                    var image = GlyphArtwork.RenderBezierRings(library.ReadBezierRings(sample), imageSize);
                    var cell = GlyphBoard.CreateGlyphCell(image, ArtistDisplayMap.ToDisplay(sample.Artist),
                        imageSize, GlyphBoard.CaptionHeight, 8f);
                    _board.PlaceCell(cell, columnLeft, columnTop);
                    columnTop += cellHeight + gap;
                    found++;
                }
            }

            // The tallest column decides the content height passed to FinishLayout.
            maxColumnBottom = Math.Max(maxColumnBottom, columnTop);
            columnLeft += cellWidth + gap;
        }

        _board.FinishLayout(columnLeft + padding, maxColumnBottom + padding);
    }

    private bool EnsureLibrary(out string error)
    {
        error = string.Empty;
        if (_library is not null)
        {
            return true;
        }

        try
        {
            // The source is chosen from the mode at load time. Later mode changes take effect only
            // after _library is cleared.
            _library = LibrarySourceSettings.Mode == LibrarySourceMode.Remote
                ? RemoteLibrarySource.Load()
                : VectorLibrary.Load(LibraryLocations.BezierDatabasePath);
            // 远程库在首次取数时才连接服务器；先取一次总数，连不上时按载入失败提示，而不是在布局中抛出。
            _ = _library.SampleCount;
            return true;
        }
        catch (Exception ex)
        {
            // Clears any half-assigned instance so a failed remote library is not cached.
            _library = null;
            error = "无法载入矢量轮廓库：" + ex.Message;
            return false;
        }
    }

    private string GetSelectedFont()
    {
        // Returns the key of the first checked radio. If none is checked, it returns the all-fonts
        // option.
        foreach (var pair in _fontButtons)
        {
            if (pair.Value.Checked)
            {
                return pair.Key;
            }
        }

        return FontOptionAliases.AllFontsOption;
    }

    private static List<string> CollectCharacters(string text)
    {
        var characters = new List<string>();
        // Skips whitespace and control characters and keeps at most MaxCharacterCount entries. "a
        // 字" gives ["a", "字"]. A surrogate pair becomes one two-unit entry, and the extra index++
        // skips its low half.
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                continue;
            }

            // 扩展区生僻字由一对代理项组成，按一个字查询。
            characters.Add(char.IsSurrogatePair(text, index) ? text.Substring(index++, 2) : character.ToString());
            if (characters.Count >= MaxCharacterCount)
            {
                break;
            }
        }

        return characters;
    }

    /// <summary>
    /// This order sets the radios from left to right. It includes DefaultFontOption, which the
    /// constructor relies on as a dictionary key.
    /// </summary>
    private static readonly string[] FontOptions = ["行书", "楷书", "篆体", "隶书", "草书", "全部"];
}
