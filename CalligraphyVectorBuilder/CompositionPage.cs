/*
 * Builds a calligraphy composition page: the user types text and picks a script style, an
 * orientation and a zoom, and the page lays out one cell per character on a GlyphBoard. Each cell
 * shows either a vector outline from a glyph library or a printed-font fallback, with a caption.
 * Every input change leads into RebuildLayout. It loads the library on demand through
 * EnsureLibrary, picks a sample for each character through ResolveSample and PickSample, and
 * places cells either in wrapped rows or in right-to-left columns. Samples picked by hand in the
 * picker or preview dialogs live in _manualSamples, keyed by text index, and are dropped whenever
 * the text changes. Style, orientation and zoom are saved through UiSettingsStore, and the board
 * can be saved as a PNG on the desktop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CalligraphyVectorBuilder
{
    internal sealed class CompositionPage : UserControl
    {
        /// <summary>
        /// Order matters here. ResolveSample tries these options in this sequence when the selected
        /// style has no sample, and ResolvePreferredFont returns the first option whose query
        /// contains a given sample.
        /// </summary>
        private static readonly string[] FontOptions = { "行书", "楷书", "篆体", "隶书", "草书", "全部" };
        private const string FontSettingKey = "composition.font";
        private const string OrientationSettingKey = "composition.orientation";
        private const string ZoomSettingKey = "composition.zoom";
        private const string DefaultFontOption = "楷书";
        /// <summary>
        /// Upper bound on how many non-whitespace characters of the text go into the saved image's
        /// file name.
        /// </summary>
        private const int MaxImageNameLength = 10;
        /// <summary>
        /// Base pixel sizes at zoom 1. Every layout and cell dimension multiplies them by Zoom, so
        /// at zoom 3 a cell is 216 pixels wide with 30-pixel gaps.
        /// </summary>
        private const int GlyphSize = 72;
        private const int CellGap = 10;
        private const int BoardPadding = 14;
        private const int SpaceWidth = 36;

        private readonly TextBox _textBox;
        private readonly Dictionary<string, RadioButton> _fontButtons;
        private readonly RadioButton _horizontalRadio;
        private readonly RadioButton _verticalRadio;
        private readonly RadioButton _localSourceRadio;
        private readonly RadioButton _remoteSourceRadio;
        private readonly Label _statusLabel;
        private readonly TrackBar _zoomTrackBar;
        private readonly Label _zoomValueLabel;
        private readonly GlyphBoard _board;
        private readonly System.Windows.Forms.Timer _refreshTimer;
        /// <summary>
        /// Samples picked by hand, keyed by the UTF-16 index of the character in the text.
        /// ResolveSample uses an entry only while the character at that index still equals the
        /// picked sample's character.
        /// </summary>
        private readonly Dictionary<int, LibrarySample> _manualSamples;
        private IGlyphLibrary? _library;
        /// <summary>
        /// Re-entrancy guard. RebuildLayout returns at once while this is set, and its finally
        /// block clears it.
        /// </summary>
        private bool _layoutInProgress;
        /// <summary>
        /// Set while the source radios are being checked from LibrarySourceSettings, so
        /// OnLibrarySourceChanged does not write the same mode back.
        /// </summary>
        private bool _syncingSource;
        /// <summary>
        /// Stays false until the constructor ends. While false, the events raised by restoring
        /// saved settings reach RebuildLayout and OnBoardResize and return without building
        /// anything.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Starts at -1, so the first resize after construction never matches the computed width
        /// and always leads to a rebuild.
        /// </summary>
        private int _lastAvailableWidth = -1;
        private int _lastClientHeight = -1;
        /// <summary>
        /// The text that the indexes in _manualSamples refer to. SyncManualSamples compares it with
        /// the current text.
        /// </summary>
        private string _manualTextSnapshot = string.Empty;

        public CompositionPage()
        {
            BackColor = Color.White;
            _fontButtons = new Dictionary<string, RadioButton>(StringComparer.Ordinal);
            _manualSamples = new Dictionary<int, LibrarySample>();

            _textBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Microsoft YaHei", 12F, FontStyle.Regular, GraphicsUnit.Point)
            };
            // Debounce timer. Each edit restarts it, so the layout is rebuilt only once typing
            // pauses for 300 ms, not on every keystroke.
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 300 };
            _refreshTimer.Tick += OnTextRefreshTick;
            _textBox.TextChanged += OnTextChanged;

            _localSourceRadio = new RadioButton { Text = "本地", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
            _remoteSourceRadio = new RadioButton { Text = "远程数据库", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
            var fontPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(12, 4, 12, 0), WrapContents = false };
            fontPanel.Controls.Add(CreateFieldLabel("书体："));
            foreach (var option in FontOptions)
            {
                var radio = new RadioButton { Text = option, AutoSize = true, Margin = new Padding(0, 6, 14, 0) };
                _fontButtons[option] = radio;
                radio.CheckedChanged += OnFontChanged;
                fontPanel.Controls.Add(radio);
            }

            // The library source selector is added only outside simplified mode. The radios are
            // still created and wired, so the code below can set them either way.
            if (!StartupMode.IsSimplified)
            {
                fontPanel.Controls.Add(CreateFieldLabel("字库源："));
                // 字库源单选放进自己的容器，免得与书体单选互斥。
                var sourcePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                sourcePanel.Controls.Add(_localSourceRadio);
                sourcePanel.Controls.Add(_remoteSourceRadio);
                fontPanel.Controls.Add(sourcePanel);
            }

            _horizontalRadio = new RadioButton { Text = "横排", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
            _verticalRadio = new RadioButton { Text = "竖排", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
            var composeButton = new Button { Text = "书法集字", AutoSize = true, Margin = new Padding(0, 4, 8, 0) };
            composeButton.Click += OnComposeButtonClick;
            var settingsButton = new Button { Text = "设置", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            settingsButton.Click += OnSettingsButtonClick;
            var previewButton = new Button { Text = "模拟排版", AutoSize = true, Margin = new Padding(0, 4, 8, 0) };
            previewButton.Click += OnPreviewButtonClick;
            var saveButton = new Button { Text = "保存图片", AutoSize = true, Margin = new Padding(0, 4, 8, 0) };
            saveButton.Click += OnSaveButtonClick;

            var zoomPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 6, 12, 0), WrapContents = false };
            zoomPanel.Controls.Add(CreateFieldLabel("排版："));
            zoomPanel.Controls.Add(_horizontalRadio);
            zoomPanel.Controls.Add(_verticalRadio);
            zoomPanel.Controls.Add(composeButton);
            zoomPanel.Controls.Add(previewButton);
            zoomPanel.Controls.Add(saveButton);
            zoomPanel.Controls.Add(settingsButton);

            _zoomTrackBar = new TrackBar
            {
                Minimum = 1,
                Maximum = 10,
                Value = 1,
                TickFrequency = 1,
                SmallChange = 1,
                LargeChange = 1,
                AutoSize = false,
                Width = 180,
                Height = 30,
                Margin = new Padding(0, 0, 8, 0)
            };
            _zoomTrackBar.ValueChanged += OnZoomChanged;
            _zoomValueLabel = new Label { AutoSize = true, Text = "1 倍", Margin = new Padding(0, 10, 0, 0) };
            var zoomValuePanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(12, 2, 12, 0), WrapContents = false };
            zoomValuePanel.Controls.Add(CreateFieldLabel("整体放大："));
            zoomValuePanel.Controls.Add(_zoomTrackBar);
            zoomValuePanel.Controls.Add(_zoomValueLabel);

            _statusLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Padding = new Padding(BoardPadding, 4, 12, 0),
                ForeColor = Color.FromArgb(90, 100, 120),
                Text = "请输入文字，选择书体后点击“书法集字”。"
            };

            // Panels docked to the top stack in reverse order of addition: fontPanel, added last,
            // sits highest, followed by zoomPanel, zoomValuePanel and finally the status label.
            var headerPanel = new Panel { Dock = DockStyle.Right, Width = 760 };
            headerPanel.Controls.Add(_statusLabel);
            headerPanel.Controls.Add(zoomValuePanel);
            headerPanel.Controls.Add(zoomPanel);
            headerPanel.Controls.Add(fontPanel);
            var inputPanel = new Panel { Dock = DockStyle.Top, Height = 146 };
            inputPanel.Controls.Add(_textBox);
            inputPanel.Controls.Add(headerPanel);

            var splitter = new Splitter
            {
                Dock = DockStyle.Top,
                Height = 4,
                MinSize = 50,
                MinExtra = 120,
                BackColor = Color.FromArgb(200, 205, 215)
            };
            _board = new GlyphBoard { Dock = DockStyle.Fill };

            // The fill-docked board is added first, so inputPanel and the splitter, added after
            // it, take their top space first and the board fills what is left.
            Controls.Add(_board);
            Controls.Add(splitter);
            Controls.Add(inputPanel);

            _board.Resize += OnBoardResize;
            _horizontalRadio.CheckedChanged += OnOrientationChanged;
            _verticalRadio.CheckedChanged += OnOrientationChanged;
            _localSourceRadio.CheckedChanged += OnLibrarySourceChanged;
            _remoteSourceRadio.CheckedChanged += OnLibrarySourceChanged;
            LibrarySourceSettings.Changed += OnLibrarySourceSettingsChanged;
            // Sets the radios from the saved mode without letting OnLibrarySourceChanged write it
            // back.
            _syncingSource = true;
            _localSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Local;
            _remoteSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Remote;
            _syncingSource = false;
            // A saved style that is not one of FontOptions falls back to the default. Checking the
            // button raises OnFontChanged, which saves the value again but does not build while
            // _ready is false.
            var savedFont = UiSettingsStore.Get(FontSettingKey, DefaultFontOption);
            _fontButtons[FontOptions.Contains(savedFont, StringComparer.Ordinal) ? savedFont : DefaultFontOption].Checked = true;
            // The trackbar range is passed to GetInt as bounds. The label is set directly because
            // assigning the same value raises no ValueChanged.
            _zoomTrackBar.Value = UiSettingsStore.GetInt(ZoomSettingKey, _zoomTrackBar.Value, _zoomTrackBar.Minimum, _zoomTrackBar.Maximum);
            _zoomValueLabel.Text = $"{Zoom} 倍";
            // Any saved value other than the vertical label, including a missing one, selects
            // horizontal layout.
            if (string.Equals(UiSettingsStore.Get(OrientationSettingKey, "横排"), "竖排", StringComparison.Ordinal))
            {
                _verticalRadio.Checked = true;
            }
            else
            {
                _horizontalRadio.Checked = true;
            }
            // From here on, events lead to real rebuilds; the first visible one comes through
            // OnVisibleChanged.
            _ready = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // LibrarySourceSettings.Changed is a static event. Leaving the handler attached
                // would keep this disposed page reachable and still get it called on mode changes.
                LibrarySourceSettings.Changed -= OnLibrarySourceSettingsChanged;
                _refreshTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // RebuildLayout skips work while hidden, so changes made in the meantime are rendered
            // here once the page shows.
            if (Visible)
            {
                RebuildLayout();
            }
        }

        private void OnTextChanged(object? sender, EventArgs e)
        {
            // Stop then Start restarts the countdown, pushing the rebuild back by the full
            // interval after each edit.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        private void OnTextRefreshTick(object? sender, EventArgs e)
        {
            // Stopped first so the timer fires once per pause in typing instead of repeating every
            // 300 ms.
            _refreshTimer.Stop();
            RebuildLayout();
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

        private void OnComposeButtonClick(object? sender, EventArgs e)
        {
            // Usage is recorded with the count of non-whitespace characters before the layout is
            // rebuilt.
            CommandUsageStore.RecordUsage(CommandUsageStore.CompositionCommand, CountCharacters(_textBox.Text));
            RebuildLayout();
        }

        private void OnFontChanged(object? sender, EventArgs e)
        {
            // Changing a radio group raises CheckedChanged on both the old and the new button.
            // Ignoring the one that became unchecked means the setting is saved and the layout
            // rebuilt once.
            if (sender is RadioButton { Checked: false })
            {
                return;
            }

            UiSettingsStore.Set(FontSettingKey, GetSelectedFont());
            RebuildLayout();
        }

        private void OnOrientationChanged(object? sender, EventArgs e)
        {
            if (sender is RadioButton { Checked: false })
            {
                return;
            }

            // Reads the vertical radio, not the sender, so both handlers save the same value
            // whichever button fired.
            UiSettingsStore.Set(OrientationSettingKey, _verticalRadio.Checked ? "竖排" : "横排");
            RebuildLayout();
        }

        private void OnLibrarySourceChanged(object? sender, EventArgs e)
        {
            // Ignores the CheckedChanged events caused by syncing the radios from
            // LibrarySourceSettings.
            if (_syncingSource)
            {
                return;
            }

            if (sender is RadioButton { Checked: false })
            {
                return;
            }

            // Writes only the new mode. The page reacts in OnLibrarySourceSettingsChanged, which
            // handles changes made here and anywhere else.
            LibrarySourceSettings.Mode = _remoteSourceRadio.Checked
                ? LibrarySourceMode.Remote
                : LibrarySourceMode.Local;
        }

        private void OnLibrarySourceSettingsChanged(object? sender, EventArgs e)
        {
            _syncingSource = true;
            _localSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Local;
            _remoteSourceRadio.Checked = LibrarySourceSettings.Mode == LibrarySourceMode.Remote;
            _syncingSource = false;
            // Dropping the cached library makes the next EnsureLibrary load from the newly
            // selected source.
            _library = null;
            _manualSamples.Clear();
            // Manual picks belong to the old library and are cleared. Setting the snapshot to the
            // current text keeps SyncManualSamples from clearing again on the rebuild below.
            _manualTextSnapshot = _textBox.Text;
            RebuildLayout();
        }

        private void OnZoomChanged(object? sender, EventArgs e)
        {
            _zoomValueLabel.Text = $"{Zoom} 倍";
            UiSettingsStore.Set(ZoomSettingKey, Zoom.ToString());
            RebuildLayout();
        }

        private void OnBoardResize(object? sender, EventArgs e)
        {
            if (!_ready)
            {
                return;
            }

            // In horizontal mode only the wrap width matters, so a height change alone does
            // nothing. Vertical mode also depends on the client height through the rows per
            // column.
            var widthChanged = ComputeAvailableWidth() != _lastAvailableWidth;
            var heightChanged = _verticalRadio.Checked && _board.ClientSize.Height != _lastClientHeight;
            if (!widthChanged && !heightChanged)
            {
                return;
            }

            RebuildLayout();
        }

        private void OnSettingsButtonClick(object? sender, EventArgs e)
        {
            // The dialog needs the library's artist list, so a load failure is shown in the status
            // line instead.
            if (!EnsureLibrary(out var error))
            {
                _statusLabel.Text = error;
                return;
            }

            // RebuildLayout reads ArtistOrderStore again through BuildArtistPriorityOrder, so an
            // accepted dialog can change which artist each character gets.
            using var dialog = new ArtistOrderDialog(_library!.Artists, ArtistOrderStore.Load());
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                RebuildLayout();
            }
        }

        private void OnPreviewButtonClick(object? sender, EventArgs e)
        {
            // Usage is recorded even when the library then fails to load or the text is empty.
            CommandUsageStore.RecordUsage(CommandUsageStore.TypographyPreviewCommand, CountCharacters(_textBox.Text));
            if (!EnsureLibrary(out var error))
            {
                _statusLabel.Text = error;
                return;
            }

            var library = _library!;
            var text = _textBox.Text;
            // Clears stale manual picks first so the preview does not reuse indexes from earlier
            // text.
            SyncManualSamples(text);
            if (text.Trim().Length == 0)
            {
                _statusLabel.Text = $"轮廓库已载入：{library.SampleCount} 个样本，{library.Artists.Count} 位书法家。请输入文字后再模拟排版。";
                return;
            }

            var font = GetSelectedFont();
            var artistOrder = BuildArtistPriorityOrder(library);
            var usage = new Dictionary<string, int>(StringComparer.Ordinal);
            // Uses the same resolution path as RebuildLayout with a fresh usage tally, so repeated
            // characters rotate through samples in the same way.
            var items = BuildTypographyPreviewItems(library, text, font, artistOrder, usage, out var found, out var fallback);

            using var dialog = new TypographyPreviewDialog(library, items, text, font);
            dialog.ShowDialog(this);
            var changed = false;
            // Picks returned by the dialog are merged by character index and replace existing
            // entries. The layout is rebuilt only if at least one came back.
            foreach (var item in dialog.ManualSamples)
            {
                _manualSamples[item.Key] = item.Value;
                changed = true;
            }

            _statusLabel.Text = $"书体：{font}    书法轮廓：{found} 幅    印刷体回退：{fallback} 个字";
            if (changed)
            {
                RebuildLayout();
            }
        }

        private void OnSaveButtonClick(object? sender, EventArgs e)
        {
            // Rebuilds first so the saved image matches the current text, style and zoom. An empty
            // board after the rebuild means nothing could be placed.
            RebuildLayout();
            if (_board.Controls.Count == 0)
            {
                _statusLabel.Text = "当前没有可保存的集字图片，请先输入文字。";
                return;
            }

            // Saves as PNG on the desktop. The name comes from the text and gets a suffix if a
            // file already has that name.
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktopPath);
            var baseName = BuildImageFileName();
            var path = Path.Combine(desktopPath, baseName + ".png");
            path = EnsureUniquePath(path);

            // The bitmap is drawn from the board's cells and disposed once saved.
            using var bitmap = RenderBoardImage();
            bitmap.Save(path, ImageFormat.Png);
            _statusLabel.Text = "图片已保存：" + Path.GetFileName(path);
        }

        private Bitmap RenderBoardImage()
        {
            // With auto-scrolling, child locations shift by the scroll offset. Scrolling to the
            // origin first gives cell locations in content coordinates, and the finally block
            // restores the view.
            var oldScroll = _board.AutoScrollPosition;
            _board.AutoScrollPosition = new Point(0, 0);
            try
            {
                var bounds = Rectangle.Empty;
                var first = true;
                foreach (Control cell in _board.Controls)
                {
                    var next = new Rectangle(cell.Location, cell.Size);
                    // Union of all cell rectangles. The first cell seeds it so the empty starting
                    // rectangle does not pull the bounds to the origin.
                    bounds = first ? next : Rectangle.Union(bounds, next);
                    first = false;
                }

                // The bitmap runs from the content origin to the furthest cell edge, so the left
                // and top padding are kept and no right or bottom margin is added. With no cells
                // it is 1×1.
                var width = Math.Max(1, bounds.Right);
                var height = Math.Max(1, bounds.Bottom);
                var bitmap = new Bitmap(width, height);
                using var graphics = Graphics.FromImage(bitmap);
                graphics.Clear(_board.BackColor);

                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                // Redraws each cell from its children instead of capturing the screen. Only
                // picture boxes holding a Bitmap and labels are painted; any other child is left
                // out.
                foreach (Control cell in _board.Controls)
                {
                    foreach (Control child in cell.Controls)
                    {
                        // Child positions are relative to the cell, so the cell's location is
                        // added to place each one on the board image.
                        if (child is PictureBox { Image: Bitmap image } picture)
                        {
                            var target = new Rectangle(cell.Left + picture.Left, cell.Top + picture.Top, picture.Width, picture.Height);
                            graphics.DrawImage(image, target);
                            continue;
                        }

                        if (child is Label label)
                        {
                            var target = new Rectangle(cell.Left + label.Left, cell.Top + label.Top, label.Width, label.Height);
                            using var brush = new SolidBrush(label.ForeColor);
                            graphics.DrawString(label.Text, label.Font, brush, target, format);
                        }
                    }
                }

                return bitmap;
            }
            finally
            {
                // The AutoScrollPosition getter returns negated offsets while the setter takes
                // positive ones, so the saved value is negated to restore the view.
                _board.AutoScrollPosition = new Point(-oldScroll.X, -oldScroll.Y);
            }
        }

        private void RebuildLayout()
        {
            // Hidden pages and calls made during construction or a running rebuild return without
            // touching the board.
            if (!_ready || _layoutInProgress || !Visible)
            {
                return;
            }

            // The finally block resets the guard and resumes board layout on every exit, including
            // the early returns for a load failure, empty text and vertical mode.
            _layoutInProgress = true;
            try
            {
                // Recorded before building so OnBoardResize can tell whether a later resize really
                // changes the layout.
                _lastAvailableWidth = ComputeAvailableWidth();
                _lastClientHeight = _board.ClientSize.Height;
                // Cells are cleared before the library check, so a load failure or empty text
                // leaves an empty board with only a status message.
                _board.ClearCells();
                if (!EnsureLibrary(out var error))
                {
                    _statusLabel.Text = error;
                    _board.FinishLayout(0, 0);
                    return;
                }

                var library = _library!;
                var text = _textBox.Text;
                SyncManualSamples(text);
                // Text made only of whitespace counts as empty and shows the library size instead
                // of cells.
                if (text.Trim().Length == 0)
                {
                    _statusLabel.Text = $"轮廓库已载入：{library.SampleCount} 个样本，{library.Artists.Count} 位书法家。请输入文字后点击“书法集字”。";
                    _board.FinishLayout(0, 0);
                    return;
                }

                var font = GetSelectedFont();
                var artistOrder = BuildArtistPriorityOrder(library);
                // A fresh usage tally per rebuild: the first occurrence of a character gets the
                // first sample in artist order, and later occurrences rotate through the others.
                var usage = new Dictionary<string, int>(StringComparer.Ordinal);
                var zoom = Zoom;
                // Cell height adds the zoomed caption strip under the glyph square.
                var cellWidth = GlyphSize * zoom;
                var cellHeight = GlyphSize * zoom + GlyphBoard.CaptionHeight * zoom;
                var cellGap = CellGap * zoom;
                var boardPadding = BoardPadding * zoom;
                var spaceWidth = SpaceWidth * zoom;

                var found = 0;
                var fallback = 0;
                var availableWidth = ComputeAvailableWidth();
                var x = boardPadding;
                var maxBottom = boardPadding;

                // Vertical mode does its own placement and calls FinishLayout itself, then returns
                // through the finally block.
                if (_verticalRadio.Checked)
                {
                    LayoutVertical(library, text, font, artistOrder, usage, cellWidth, cellHeight, zoom, ref found, ref fallback);
                    _statusLabel.Text = $"书体：{font}    书法轮廓：{found} 幅    印刷体回退：{fallback} 个字";
                    return;
                }

                var y = boardPadding;
                for (var index = 0; index < text.Length; index++)
                {
                    var ch = text[index];
                    // 扩展区生僻字的代理对随高位代理项成为一个字，低位代理项跳过。
                    if (ch == '\r' || char.IsLowSurrogate(ch))
                    {
                        continue;
                    }

                    // A line break starts a new row at the left padding, one cell height plus gap
                    // lower.
                    if (ch == '\n')
                    {
                        x = boardPadding;
                        y += cellHeight + cellGap;
                        continue;
                    }

                    // Spaces and tabs take a narrower advance than a glyph and can wrap the line
                    // themselves. The x > boardPadding check stops a wrap from happening at the
                    // start of a row.
                    if (ch == ' ' || ch == '\t')
                    {
                        x += spaceWidth;
                        if (x + cellWidth > boardPadding + availableWidth && x > boardPadding)
                        {
                            x = boardPadding;
                            y += cellHeight + cellGap;
                        }
                        continue;
                    }

                    // Wraps when the next cell would pass the right edge. Example at zoom 2 with a
                    // 727-pixel available width: cells start at x = 28, 192, 356 and 520, and the
                    // next start of 684 plus 144 ends at 828, beyond 755, so each row holds four
                    // cells.
                    if (x + cellWidth > boardPadding + availableWidth && x > boardPadding)
                    {
                        x = boardPadding;
                        y += cellHeight + cellGap;
                    }

                    // A surrogate pair becomes one glyph of two UTF-16 units. The index of its
                    // high surrogate is the key used for manual picks.
                    var glyph = char.IsSurrogatePair(text, index) ? text.Substring(index, 2) : ch.ToString();
                    var sample = ResolveSample(library, glyph, font, index, artistOrder, usage);
                    Bitmap image;
                    string caption;
                    if (sample != null)
                    {
                        // A library sample is drawn from its Bézier rings at the cell width and
                        // captioned with the artist's display name; otherwise the glyph is printed
                        // in the selected style and captioned as printed type.
                        image = GlyphArtwork.RenderBezierRings(library.ReadBezierRings(sample), cellWidth);
                        caption = ArtistDisplayMap.ToDisplay(sample.Artist);
                        found++;
                    }
                    else
                    {
                        image = GlyphArtwork.RenderTextGlyph(glyph, cellWidth, font);
                        caption = "印刷体";
                        fallback++;
                    }

                    // Each cell remembers its index, glyph and sample, so clicking it opens the
                    // picker for that exact position.
                    _board.PlaceCell(CreateClickableGlyphCell(library, glyph, index, image, caption, sample, zoom), x, y);
                    x += cellWidth + cellGap;
                    maxBottom = Math.Max(maxBottom, y + cellHeight);
                }

                _statusLabel.Text = $"书体：{font}    书法轮廓：{found} 幅    印刷体回退：{fallback} 个字";
                // Only the height of the content is passed; the width is given as 0 in horizontal
                // mode.
                _board.FinishLayout(0, maxBottom + boardPadding);
            }
            finally
            {
                _layoutInProgress = false;
                _board.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Lays text out in columns read top to bottom, with the first column on the right. A first
        /// pass counts the columns so the block can be centered; a second pass places the cells.
        /// </summary>
        private void LayoutVertical(IGlyphLibrary library, string text, string font, List<string> artistOrder, Dictionary<string, int> usage, int cellWidth, int cellHeight, int zoom, ref int found, ref int fallback)
        {
            var glyphSize = GlyphSize * zoom;
            var cellGap = CellGap * zoom;
            var boardPadding = BoardPadding * zoom;
            var columnStep = cellWidth + cellGap;
            var availableWidth = ComputeAvailableWidth();
            // Height left after padding and a reserved horizontal scroll bar, but never less than
            // one cell, so every column holds at least one glyph.
            var availableHeight = Math.Max(cellHeight, _board.ClientSize.Height - boardPadding * 2 - SystemInformation.HorizontalScrollBarHeight);
            // Counts how many cells fit when gaps sit only between cells. Example: available
            // height 500, cell height 100, gap 10 gives 510 / 110 = 4 rows.
            var rowsPerColumn = Math.Max(1, (availableHeight + cellGap) / (cellHeight + cellGap));
            var columns = 1;
            var row = 0;
            var charsInColumn = 0;

            // The counting pass must skip, break and wrap exactly as the placing pass below, or
            // the centering width would not match the placed columns. Spaces and tabs take no room
            // in this mode.
            foreach (var ch in text)
            {
                if (ch == '\r' || char.IsLowSurrogate(ch))
                {
                    continue;
                }

                if (ch == '\n')
                {
                    columns++;
                    charsInColumn = 0;
                    continue;
                }

                if (ch == ' ' || ch == '\t')
                {
                    continue;
                }

                if (charsInColumn >= rowsPerColumn)
                {
                    columns++;
                    charsInColumn = 0;
                }

                charsInColumn++;
            }

            // Example at zoom 1 with three columns: the width is 3 × 72 + 2 × 10 = 236. With 600
            // pixels available, the block starts at 14 + 182 = 196 and ends at 432.
            var placedWidth = columns * cellWidth + (columns - 1) * cellGap;
            var placedLeft = boardPadding;
            // The block is centered only when it fits. A wider block starts at the left padding
            // and runs past the available width.
            if (placedWidth <= availableWidth)
            {
                placedLeft += (availableWidth - placedWidth) / 2;
            }

            var placedRight = placedLeft + placedWidth;
            var columnIndex = 0;
            row = 0;
            charsInColumn = 0;
            var maxBottom = boardPadding;

            // Line breaks and full columns move one column to the left, and rows restart at the
            // top.
            for (var index = 0; index < text.Length; index++)
            {
                var ch = text[index];
                if (ch == '\r' || char.IsLowSurrogate(ch))
                {
                    continue;
                }

                if (ch == '\n')
                {
                    columnIndex++;
                    row = 0;
                    charsInColumn = 0;
                    continue;
                }

                if (ch == ' ' || ch == '\t')
                {
                    continue;
                }

                if (charsInColumn >= rowsPerColumn)
                {
                    columnIndex++;
                    row = 0;
                    charsInColumn = 0;
                }

                var glyph = char.IsSurrogatePair(text, index) ? text.Substring(index, 2) : ch.ToString();
                var sample = ResolveSample(library, glyph, font, index, artistOrder, usage);
                Bitmap image;
                string caption;
                if (sample != null)
                {
                    image = GlyphArtwork.RenderBezierRings(library.ReadBezierRings(sample), glyphSize);
                    caption = ArtistDisplayMap.ToDisplay(sample.Artist);
                    found++;
                }
                else
                {
                    image = GlyphArtwork.RenderTextGlyph(glyph, glyphSize, font);
                    caption = "印刷体";
                    fallback++;
                }

                // Column 0 ends at the right edge of the block, and each later column moves one
                // cell width plus gap to the left. In the example above the columns start at 360,
                // 278 and 196.
                var columnRight = placedRight - columnIndex * columnStep;
                var x = columnRight - cellWidth;
                var y = boardPadding + row * (cellHeight + cellGap);
                _board.PlaceCell(CreateClickableGlyphCell(library, glyph, index, image, caption, sample, zoom), x, y);
                maxBottom = Math.Max(maxBottom, y + cellHeight);
                row++;
                charsInColumn++;
            }

            // Passes a width for the whole block and a height of at least the client height.
            _board.FinishLayout(boardPadding * 2 + placedWidth, Math.Max(maxBottom + boardPadding, _board.ClientSize.Height));
        }

        private LibrarySample? ResolveSample(IGlyphLibrary library, string glyph, string font, int characterIndex, List<string> artistOrder, Dictionary<string, int> usage)
        {
            // A manual pick wins only if its character still equals the glyph at this index, so a
            // stale entry is ignored instead of showing the wrong character.
            if (_manualSamples.TryGetValue(characterIndex, out var manual) && string.Equals(manual.Character, glyph, StringComparison.Ordinal))
            {
                return manual;
            }

            // When the selected style has no sample for this glyph, the other options are tried in
            // FontOptions order and the first option that returns any sample is used.
            var samples = FontOptionAliases.Query(library, glyph, font);
            if (samples.Count == 0)
            {
                foreach (var option in FontOptions)
                {
                    if (StringComparer.Ordinal.Equals(option, font))
                    {
                        continue;
                    }

                    samples = FontOptionAliases.Query(library, glyph, option);
                    if (samples.Count > 0)
                    {
                        break;
                    }
                }
            }
            // Returns null when no style has a sample, which makes the caller draw the printed
            // fallback.
            return samples.Count > 0 ? PickSample(samples, artistOrder, usage) : null;
        }

        private Control CreateClickableGlyphCell(IGlyphLibrary library, string glyph, int characterIndex, Bitmap image, string caption, LibrarySample? sample, int zoom)
        {
            var cell = GlyphBoard.CreateGlyphCell(image, caption, GlyphSize * zoom, GlyphBoard.CaptionHeight * zoom, 8F * zoom);
            cell.Cursor = Cursors.Hand;
            // Clicks on child controls do not reach the parent control, so the same handler is
            // attached to the cell and to each direct child. It captures this cell's glyph, index
            // and sample.
            EventHandler onClick = (_, _) => OnGlyphCellClick(library, glyph, characterIndex, sample);
            cell.Click += onClick;
            foreach (Control child in cell.Controls)
            {
                child.Cursor = Cursors.Hand;
                child.Click += onClick;
            }

            return cell;
        }

        private void OnGlyphCellClick(IGlyphLibrary library, string glyph, int characterIndex, LibrarySample? sample)
        {
            // Opens the picker on the style that holds the current sample, so the user starts from
            // the list the shown glyph came from.
            var preferredFont = ResolvePreferredFont(library, glyph, sample);
            using var dialog = new GlyphPickerDialog(library, glyph, preferredFont, sample);
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedSample != null)
            {
                // Stored under the character's index, so it holds only until the text changes.
                _manualSamples[characterIndex] = dialog.SelectedSample;
                RebuildLayout();
            }
        }

        private string ResolvePreferredFont(IGlyphLibrary library, string glyph, LibrarySample? sample)
        {
            // Returns the first option in FontOptions order whose query contains a sample with the
            // same Id. Fallback glyphs and unmatched samples use the currently selected style.
            if (sample != null)
            {
                foreach (var option in FontOptions)
                {
                    foreach (var candidate in FontOptionAliases.Query(library, glyph, option))
                    {
                        if (candidate.Id == sample.Id)
                        {
                            return option;
                        }
                    }
                }
            }

            return GetSelectedFont();
        }

        /// <summary>
        /// Manual picks are keyed by index, and any text edit can shift indexes, so every change in
        /// text drops all picks instead of trying to remap them.
        /// </summary>
        private void SyncManualSamples(string text)
        {
            if (!StringComparer.Ordinal.Equals(text, _manualTextSnapshot))
            {
                _manualSamples.Clear();
                _manualTextSnapshot = text;
            }
        }

        /// <summary>
        /// Uses the same skipping and sample resolution as the horizontal layout, but produces
        /// preview items: line breaks and blanks become their own items, and each glyph keeps its
        /// text index for manual picks.
        /// </summary>
        private List<TypographyPreviewItem> BuildTypographyPreviewItems(IGlyphLibrary library, string text, string font, List<string> artistOrder, Dictionary<string, int> usage, out int found, out int fallback)
        {
            var items = new List<TypographyPreviewItem>(text.Length);
            found = 0;
            fallback = 0;
            for (var index = 0; index < text.Length; index++)
            {
                var ch = text[index];
                if (ch == '\r' || char.IsLowSurrogate(ch))
                {
                    continue;
                }

                if (ch == '\n')
                {
                    items.Add(TypographyPreviewItem.CreateNewLine());
                    continue;
                }

                if (ch == ' ' || ch == '\t')
                {
                    items.Add(TypographyPreviewItem.CreateBlank(ch, index));
                    continue;
                }

                var glyph = char.IsSurrogatePair(text, index) ? text.Substring(index, 2) : ch.ToString();
                var sample = ResolveSample(library, glyph, font, index, artistOrder, usage);
                if (sample != null)
                {
                    items.Add(TypographyPreviewItem.CreateBezierGlyph(glyph, library.ReadBezierRings(sample), font, index, sample));
                    found++;
                }
                else
                {
                    items.Add(TypographyPreviewItem.CreateFallbackGlyph(glyph, font, index));
                    fallback++;
                }
            }

            return items;
        }

        /// <summary>
        /// The trackbar already limits its value; the clamp keeps every multiplier between 1 and 10
        /// regardless.
        /// </summary>
        private int Zoom => Math.Clamp(_zoomTrackBar.Value, 1, 10);

        private int ComputeAvailableWidth()
        {
            var zoom = Zoom;
            var boardPadding = BoardPadding * zoom;
            var cellWidth = GlyphSize * zoom;
            // Reserves two paddings and a vertical scroll bar's width, and never returns less than
            // one cell plus gap, so at least one glyph fits per row.
            return Math.Max(cellWidth + CellGap * zoom, _board.ClientSize.Width - boardPadding * 2 - SystemInformation.VerticalScrollBarWidth);
        }

        /// <summary>
        /// Saved artists that are present in the library come first, without duplicates, followed
        /// by the remaining library artists in library order. Example: saved [B, X, B] with library
        /// [A, B, C] gives [B, A, C].
        /// </summary>
        private static List<string> BuildArtistPriorityOrder(IGlyphLibrary library)
        {
            var artists = library.Artists;
            var ordered = new List<string>();
            foreach (var artist in ArtistOrderStore.Load())
            {
                if (artists.Contains(artist, StringComparer.Ordinal) && !ordered.Contains(artist, StringComparer.Ordinal))
                {
                    ordered.Add(artist);
                }
            }
            foreach (var artist in artists)
            {
                if (!ordered.Contains(artist, StringComparer.Ordinal))
                {
                    ordered.Add(artist);
                }
            }
            return ordered;
        }

        /// <summary>
        /// Groups samples by artist, walks artists in priority order and hands out each artist's
        /// samples in list order before moving on to the next artist. Samples whose artist is
        /// absent from artistOrder are never returned.
        /// </summary>
        private static LibrarySample? PickSample(IReadOnlyList<LibrarySample> samples, IReadOnlyList<string> artistOrder, Dictionary<string, int> usage)
        {
            var groups = new Dictionary<string, List<LibrarySample>>(StringComparer.Ordinal);
            foreach (var sample in samples)
            {
                if (!groups.TryGetValue(sample.Artist, out var list))
                {
                    list = new List<LibrarySample>();
                    groups[sample.Artist] = list;
                }
                list.Add(sample);
            }

            LibrarySample? firstCandidate = null;
            var firstCandidateKey = string.Empty;
            var firstCandidateIndex = 0;
            foreach (var artist in artistOrder)
            {
                if (!groups.TryGetValue(artist, out var candidates) || candidates.Count == 0)
                {
                    continue;
                }

                // The tally key joins character, style and artist with a unit separator, so each
                // combination keeps its own count within one layout.
                var key = $"{samples[0].Character}\u001F{samples[0].Font}\u001F{artist}";
                var index = usage.TryGetValue(key, out var used) ? used : 0;
                // Example: artist A has two samples and B has one. Successive occurrences get
                // A[0], A[1], B[0], then wrap to A[0] and A[1], because the tally for A keeps
                // growing past its count.
                if (index < candidates.Count)
                {
                    usage[key] = index + 1;
                    return candidates[index];
                }

                // Only the first artist in priority order that has candidates is kept as the
                // wrap-around choice, using its tally modulo its count.
                if (firstCandidate == null)
                {
                    firstCandidate = candidates[index % candidates.Count];
                    firstCandidateKey = key;
                    firstCandidateIndex = index;
                }
            }

            if (firstCandidate != null)
            {
                // Advancing the tally for the wrap-around pick makes the next occurrence move on
                // to the following sample of that artist.
                usage[firstCandidateKey] = firstCandidateIndex + 1;
            }

            return firstCandidate;
        }

        /// <summary>
        /// Counts characters for usage records: whitespace and line breaks are skipped, and a
        /// surrogate pair counts once because its low half is skipped.
        /// </summary>
        private static int CountCharacters(string text)
        {
            var count = 0;
            foreach (var ch in text)
            {
                if (ch == '\r' || ch == '\n' || char.IsWhiteSpace(ch) || char.IsLowSurrogate(ch))
                {
                    continue;
                }
                count++;
            }

            return count;
        }

        /// <summary>
        /// Takes up to MaxImageNameLength non-whitespace UTF-16 units from the text. Characters not
        /// allowed in file names become underscores, and an empty result falls back to a fixed
        /// name.
        /// </summary>
        private string BuildImageFileName()
        {
            var text = new StringBuilder();
            foreach (var ch in _textBox.Text)
            {
                if (ch == '\r' || ch == '\n' || char.IsWhiteSpace(ch))
                {
                    continue;
                }

                text.Append(ch);
                if (text.Length >= MaxImageNameLength)
                {
                    break;
                }
            }

            var name = text.ToString();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }

            return name.Length > 0 ? name : "集字";
        }

        /// <summary>
        /// Returns the path unchanged if it is free; otherwise appends _1, _2 and so on up to _9999
        /// before the extension.
        /// </summary>
        private static string EnsureUniquePath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            var directory = Path.GetDirectoryName(path) ?? string.Empty;
            var stem = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            for (var index = 1; index < 10000; index++)
            {
                var candidate = Path.Combine(directory, $"{stem}_{index}{extension}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Last resort after 9999 taken names: a millisecond timestamp suffix.
            return Path.Combine(directory, $"{stem}_{DateTime.Now:yyyyMMddHHmmssfff}{extension}");
        }

        /// <summary>
        /// Loads the library once from the source in LibrarySourceSettings and caches it in
        /// _library until the source changes. Returns false with a message instead of throwing.
        /// </summary>
        private bool EnsureLibrary(out string error)
        {
            error = string.Empty;
            if (_library != null)
            {
                return true;
            }

            try
            {
                _library = LibrarySourceSettings.Mode == LibrarySourceMode.Remote
                    ? RemoteLibrarySource.Load()
                    : VectorLibrary.Load(LibraryLocations.BezierDatabasePath);
                // 远程库在首次取数时才连接服务器；先取一次总数，连不上时按载入失败提示，而不是在布局中抛出。
                _ = _library.SampleCount;
                return true;
            }
            catch (Exception ex)
            {
                // Left null on failure, so the next call tries to load again.
                _library = null;
                error = "无法载入矢量轮廓库：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Only one style button can be checked at a time because they share fontPanel, so the
        /// first checked one found is the selection.
        /// </summary>
        private string GetSelectedFont()
        {
            foreach (var pair in _fontButtons)
            {
                if (pair.Value.Checked)
                {
                    return pair.Key;
                }
            }
            // Reached only when no style button is checked.
            return FontOptionAliases.AllFontsOption;
        }
    }
}
