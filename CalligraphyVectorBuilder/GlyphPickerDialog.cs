/*
 * A modal dialog that lists a library's vector samples of one character, filtered by the style
 * chosen with a row of radio buttons. Each sample's Bézier rings are rendered into a clickable
 * cell. A single click marks a sample as pending and recolours all cells. A double click, or
 * closing with OK, publishes the choice through SelectedSample, falling back to the sample already
 * in use. The cells own their rendered bitmaps, which are freed on every refresh and when the
 * dialog is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalligraphyVectorBuilder;

/// <summary>为某个字挑选矢量字：按书体列出候选，单击预览，双击或点“确定”应用。</summary>
internal sealed class GlyphPickerDialog : Form
{
    /// <summary>
    /// Pixel size of each rendered glyph; it is passed to both the renderer and the cell layout.
    /// </summary>
    private const int GlyphSize = 72;

    private static readonly string[] FontOptions = { "行书", "楷书", "篆体", "隶书", "草书", "全部" };
    /// <summary>
    /// Gold marks the sample already in use, and deep blue marks the clicked preview. The pending
    /// colours take precedence when both apply.
    /// </summary>
    private static readonly Color AppliedFillColor = Color.FromArgb(200, 255, 214, 120);
    private static readonly Color AppliedOutlineColor = Color.FromArgb(210, 158, 98, 20);
    private static readonly Color PendingFillColor = Color.FromArgb(235, 62, 112, 190);
    private static readonly Color PendingOutlineColor = Color.FromArgb(235, 14, 38, 84);

    private readonly IGlyphLibrary _library;
    private readonly string _character;
    /// <summary>
    /// The sample in use when the dialog opened; it is the OK result if nothing was clicked.
    /// </summary>
    private readonly LibrarySample? _currentSample;
    private readonly Dictionary<string, RadioButton> _fontButtons;
    private readonly Label _statusLabel;
    private readonly FlowLayoutPanel _board;
    private readonly List<CandidateCell> _cells;
    /// <summary>
    /// Set by a click and compared by Id. It survives a style switch, so OK still returns it even
    /// when its cell is no longer shown.
    /// </summary>
    private LibrarySample? _pendingSample;
    /// <summary>
    /// Checking the initial radio button raises CheckedChanged. This flag stays false until then,
    /// so the constructor's own RefreshCandidates call is the only refresh during construction.
    /// </summary>
    private bool _ready;

    public GlyphPickerDialog(IGlyphLibrary library, string character, string preferredFont, LibrarySample? currentSample)
    {
        _library = library;
        _character = character;
        _currentSample = currentSample;
        _cells = new List<CandidateCell>();

        Text = "选择“" + character + "”的矢量字";
        Width = 920;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        _fontButtons = new Dictionary<string, RadioButton>(StringComparer.Ordinal);

        var fontPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(12, 6, 12, 0),
            WrapContents = false,
            AutoScroll = true,
        };
        fontPanel.Controls.Add(CreateFieldLabel("字体："));

        foreach (string fontName in FontOptions)
        {
            var button = new RadioButton
            {
                Text = fontName,
                AutoSize = true,
                Margin = new Padding(0, 6, 14, 0),
            };
            _fontButtons[fontName] = button;
            button.CheckedChanged += OnFontChanged;
            fontPanel.Controls.Add(button);
        }

        _statusLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Padding = new Padding(14, 6, 12, 0),
            ForeColor = Color.FromArgb(90, 100, 120),
        };

        _board = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            Padding = new Padding(10),
            BackColor = Color.FromArgb(249, 250, 252),
        };

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 8, 10, 8),
        };
        var cancelButton = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        var okButton = new Button { Text = "确定", AutoSize = true, DialogResult = DialogResult.OK };
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(okButton);

        // Docking is laid out starting from the last control added, so the button bar and the
        // style row take their edges first, the status label sits below the style row, and the
        // board fills the remaining space.
        Controls.Add(_board);
        Controls.Add(_statusLabel);
        Controls.Add(fontPanel);
        Controls.Add(buttonPanel);
        // No AcceptButton is set, and Enter is swallowed in ProcessCmdKey, so confirming requires
        // a double click or clicking OK.
        CancelButton = cancelButton;

        string initialFont = ChooseInitialFont(preferredFont);
        // If the chosen name has no radio button, nothing is checked and GetSelectedFont falls
        // back to AllFontsOption.
        if (_fontButtons.TryGetValue(initialFont, out RadioButton? initialButton))
        {
            initialButton.Checked = true;
        }

        _ready = true;
        RefreshCandidates();
    }

    public LibrarySample? SelectedSample { get; private set; }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true consumes Enter before it reaches the focused control, so it neither
        // confirms nor presses a button.
        if (keyData == Keys.Enter)
        {
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Any other result leaves SelectedSample as it was; unless a double click set it, it stays
        // null.
        if (DialogResult == DialogResult.OK)
        {
            SelectedSample = _pendingSample ?? _currentSample;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the form also frees the candidate cells and their bitmaps.
            ClearCandidates();
        }

        base.Dispose(disposing);
    }

    private static Label CreateFieldLabel(string text)
    {
        return new Label
        {
            AutoSize = true,
            Text = text,
            Margin = new Padding(0, 9, 6, 0),
        };
    }

    /// <summary>优先使用指定书体；若其下没有候选，选第一个有候选的书体。</summary>
    private string ChooseInitialFont(string preferredFont)
    {
        if (HasSamples(preferredFont))
        {
            return preferredFont;
        }

        foreach (string fontName in FontOptions)
        {
            if (HasSamples(fontName))
            {
                return fontName;
            }
        }

        // If no style has samples, the preferred name is still returned, and the board then shows
        // the empty-state message.
        return preferredFont;
    }

    private bool HasSamples(string fontName)
    {
        // An empty name never counts as having samples.
        return !string.IsNullOrEmpty(fontName) && FontOptionAliases.Query(_library, _character, fontName).Count > 0;
    }

    private string GetSelectedFont()
    {
        foreach (KeyValuePair<string, RadioButton> pair in _fontButtons)
        {
            if (pair.Value.Checked)
            {
                return pair.Key;
            }
        }

        // Returned only when no radio button is checked.
        return FontOptionAliases.AllFontsOption;
    }

    private void OnFontChanged(object? sender, EventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        // CheckedChanged fires on both the button that was cleared and the one that was newly
        // checked; skipping the cleared one prevents a second refresh.
        if (sender is RadioButton button && !button.Checked)
        {
            return;
        }

        RefreshCandidates();
    }

    private void RefreshCandidates()
    {
        string fontName = GetSelectedFont();
        IReadOnlyList<LibrarySample> samples = FontOptionAliases.Query(_library, _character, fontName);

        _board.SuspendLayout();
        ClearCandidates();

        foreach (LibrarySample sample in samples)
        {
            List<BezierRing> rings;
            try
            {
                // A sample whose rings cannot be read is left out of the board.
                rings = _library.ReadBezierRings(sample);
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            // The cell is first rendered in the default colours. UpdateCellColors then re-renders
            // the applied and pending cells and disposes this first image.
            Control cell = GlyphBoard.CreateGlyphCell(
                GlyphArtwork.RenderBezierRings(rings, GlyphSize),
                ArtistDisplayMap.ToDisplay(sample.Artist),
                GlyphSize,
                GlyphBoard.CaptionHeight,
                8f);
            cell.Margin = new Padding(4);

            PictureBox? picture = FindPicture(cell);
            // The cell's picture box is the only image the dialog tracks. Without it, the cell is
            // discarded so that no bitmap is left without an owner.
            if (picture == null)
            {
                cell.Dispose();
                continue;
            }

            var candidate = new CandidateCell(picture, sample, rings);
            _cells.Add(candidate);
            AttachCellEvents(cell, candidate);
            _board.Controls.Add(cell);
        }

        _board.ResumeLayout(true);
        UpdateCellColors();

        _statusLabel.Text = _cells.Count == 0
            ? $"“{_character}”在“{fontName}”书体下没有可选的矢量字，请切换字体。"
            : $"“{_character}”    书体：{fontName}    候选：{_cells.Count} 个。金色为当前使用，单击预览（颜色加深），双击或点“确定”应用。";
    }

    private void ClearCandidates()
    {
        // The controls are copied before Clear so they can still be disposed after they are
        // removed from the board.
        var controls = new Control[_board.Controls.Count];
        _board.Controls.CopyTo(controls, 0);
        _board.Controls.Clear();

        foreach (CandidateCell candidate in _cells)
        {
            // The bitmap is detached before it is disposed, so the picture box never holds a
            // disposed image.
            var image = candidate.Picture.Image as Bitmap;
            candidate.Picture.Image = null;
            image?.Dispose();
        }

        _cells.Clear();

        foreach (Control control in controls)
        {
            control.Dispose();
        }
    }

    private static PictureBox? FindPicture(Control cell)
    {
        // Only direct children are searched, and the first PictureBox found wins.
        foreach (Control child in cell.Controls)
        {
            if (child is PictureBox picture)
            {
                return picture;
            }
        }

        return null;
    }

    private void AttachCellEvents(Control cell, CandidateCell candidate)
    {
        EventHandler click = (sender, args) => OnCellClick(candidate);
        EventHandler doubleClick = (sender, args) => OnCellDoubleClick(candidate);

        cell.Cursor = Cursors.Hand;
        // Clicks on child controls are not forwarded to their parent, so the same handlers are
        // attached to the cell and to each direct child.
        cell.Click += click;
        cell.DoubleClick += doubleClick;

        foreach (Control child in cell.Controls)
        {
            child.Cursor = Cursors.Hand;
            child.Click += click;
            child.DoubleClick += doubleClick;
        }
    }

    private void OnCellClick(CandidateCell candidate)
    {
        // Clicking the already-pending sample again does not redraw anything.
        if (_pendingSample != null && _pendingSample.Id == candidate.Sample.Id)
        {
            return;
        }

        _pendingSample = candidate.Sample;
        UpdateCellColors();
    }

    private void OnCellDoubleClick(CandidateCell candidate)
    {
        _pendingSample = candidate.Sample;
        // Setting SelectedSample here matches what OnFormClosing will assign, because the pending
        // sample was just set to the same value.
        SelectedSample = candidate.Sample;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>按预览和当前使用状态重新渲染每个候选的颜色。</summary>
    private void UpdateCellColors()
    {
        foreach (CandidateCell candidate in _cells)
        {
            bool isPending = _pendingSample != null && _pendingSample.Id == candidate.Sample.Id;
            bool isApplied = _currentSample != null && _currentSample.Id == candidate.Sample.Id;

            Bitmap image;
            if (isPending)
            {
                image = GlyphArtwork.RenderBezierRings(candidate.Rings, GlyphSize, PendingFillColor, PendingOutlineColor);
            }
            else if (isApplied)
            {
                image = GlyphArtwork.RenderBezierRings(candidate.Rings, GlyphSize, AppliedFillColor, AppliedOutlineColor);
            }
            else
            {
                image = GlyphArtwork.RenderBezierRings(candidate.Rings, GlyphSize);
            }

            // The old bitmap is disposed only after the new one is in place, so the picture box
            // never shows a freed image.
            var previous = candidate.Picture.Image as Bitmap;
            candidate.Picture.Image = image;
            previous?.Dispose();
        }
    }

    /// <summary>
    /// Keeps each sample's rings so recolouring can re-render them without reading the library
    /// again.
    /// </summary>
    private sealed class CandidateCell
    {
        public CandidateCell(PictureBox picture, LibrarySample sample, List<BezierRing> rings)
        {
            Picture = picture;
            Sample = sample;
            Rings = rings;
        }

        public PictureBox Picture { get; }

        public LibrarySample Sample { get; }

        public List<BezierRing> Rings { get; }
    }
}
