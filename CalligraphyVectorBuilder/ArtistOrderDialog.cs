/*
 * A settings dialog that lets the user pick and order preferred calligraphers and choose the
 * outline and fill drawing colors. The dialog works on private copies: `_selected` and the two
 * color fields change as the user double-clicks, drags or picks colors. Both lists are rebuilt
 * from those copies after every change. Nothing is written back until the form closes with
 * `DialogResult.OK`, when the order goes to `ArtistOrderStore`, the colors to `GlyphArtwork` and
 * `GlyphColorStore`. Callers can also read the final order through `SelectedArtists` after the
 * dialog returns.
 */
namespace CalligraphyVectorBuilder;

using System.Text;
using System.Text.Json;
using SD = System.Drawing;

internal sealed class ArtistOrderDialog : Form
{
    /// <summary>
    /// Only artists accepted by `ArtistDisplayMap.IsKnown`, in input order; this feeds the
    /// searchable list and the export.
    /// </summary>
    private readonly List<string> _allArtists;
    /// <summary>
    /// Working priority order shown in `_leftList`; entries are unique and always members of
    /// `_allArtists`.
    /// </summary>
    private readonly List<string> _selected;
    private readonly ListBox _rightList;
    private readonly ListBox _leftList;
    private readonly TextBox _searchBox;
    private readonly Panel _outlineSwatch;
    private readonly Panel _fillSwatch;
    private readonly Label _outlineHexLabel;
    private readonly Label _fillHexLabel;
    /// <summary>
    /// Pending colors, committed to `GlyphArtwork` only on OK, so cancelling discards any picks.
    /// </summary>
    private SD.Color _outlineColor;
    private SD.Color _fillColor;
    /// <summary>
    /// Row currently being dragged in `_leftList`, or negative when the mouse-down hit no row.
    /// </summary>
    private int _dragIndex = -1;

    public ArtistOrderDialog(IReadOnlyList<string> allArtists, IReadOnlyList<string> currentOrder)
    {
        _allArtists = new List<string>();
        foreach (string artist in allArtists)
        {
            if (ArtistDisplayMap.IsKnown(artist))
            {
                _allArtists.Add(artist);
            }
        }

        _selected = new List<string>();
        // Keeps the saved order but drops unknown and repeated names, e.g. [A, X, A, B] with X
        // unknown becomes [A, B].
        foreach (string artist in currentOrder)
        {
            if (_allArtists.Contains(artist, StringComparer.Ordinal) && !_selected.Contains(artist, StringComparer.Ordinal))
            {
                _selected.Add(artist);
            }
        }

        Text = "设置";
        Width = 780;
        Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimizeBox = false;
        MaximizeBox = true;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = false;

        _searchBox = new TextBox
        {
            Dock = DockStyle.Top
        };
        _searchBox.TextChanged += (sender, args) => RefreshRightList();

        _rightList = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            SelectionMode = SelectionMode.One
        };
        _rightList.DoubleClick += OnRightListDoubleClick;

        _leftList = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            AllowDrop = true,
            SelectionMode = SelectionMode.One
        };
        _leftList.MouseDown += OnLeftListMouseDown;
        _leftList.MouseMove += OnLeftListMouseMove;
        _leftList.DoubleClick += OnLeftListDoubleClick;

        var leftPanel = new Panel
        {
            Dock = DockStyle.Fill
        };
        // The Fill control is added before the Top one because WinForms docks later-added controls
        // first, so the search box claims the top strip and the list fills the rest.
        leftPanel.Controls.Add(_rightList);
        leftPanel.Controls.Add(_searchBox);

        var rightPanel = new Panel
        {
            Dock = DockStyle.Fill
        };
        rightPanel.Controls.Add(_leftList);

        var leftTitle = CreateTitleLabel("全部书法家（双击加入左侧）");
        var rightTitle = CreateTitleLabel("已选书法家（双击移除，上下拖动调整优先顺序）");

        var leftContainer = new Panel
        {
            Dock = DockStyle.Fill
        };
        leftContainer.Controls.Add(leftPanel);
        leftContainer.Controls.Add(leftTitle);

        var rightContainer = new Panel
        {
            Dock = DockStyle.Fill
        };
        rightContainer.Controls.Add(rightPanel);
        rightContainer.Controls.Add(rightTitle);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(10)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.Controls.Add(leftContainer, 0, 0);
        root.Controls.Add(rightContainer, 1, 0);

        var colorPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 38,
            Padding = new Padding(12, 6, 12, 6),
            WrapContents = false
        };
        _outlineColor = GlyphArtwork.OutlineColor;
        _fillColor = GlyphArtwork.FillColor;
        _outlineSwatch = CreateColorSwatch(_outlineColor);
        _fillSwatch = CreateColorSwatch(_fillColor);
        _outlineHexLabel = CreateColorHexLabel(_outlineColor);
        _fillHexLabel = CreateColorHexLabel(_fillColor);
        _outlineSwatch.Click += (sender, args) => PickOutlineColor();
        _fillSwatch.Click += (sender, args) => PickFillColor();

        colorPanel.Controls.Add(CreateInlineLabel("绘图色彩："));
        colorPanel.Controls.Add(CreateInlineLabel("轮廓"));
        colorPanel.Controls.Add(_outlineSwatch);
        colorPanel.Controls.Add(_outlineHexLabel);
        colorPanel.Controls.Add(CreateInlineLabel("填充"));
        colorPanel.Controls.Add(_fillSwatch);
        colorPanel.Controls.Add(_fillHexLabel);

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 8, 10, 8)
        };
        // With `RightToLeft` flow, the first button added sits at the far right, so Cancel is
        // rightmost, then OK, then the export button.
        var cancelButton = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        var okButton = new Button { Text = "确定", AutoSize = true, DialogResult = DialogResult.OK };
        var exportAllArtistsButton = new Button { Text = "导出书法家", AutoSize = true };
        exportAllArtistsButton.Click += OnExportArtistsClick;

        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(okButton);
        if (!StartupMode.IsSimplified)
        {
            buttonPanel.Controls.Add(exportAllArtistsButton);
        }

        // `root` fills whatever space remains after the top color bar and the bottom button bar,
        // for the same docking-order reason.
        Controls.Add(root);
        Controls.Add(colorPanel);
        Controls.Add(buttonPanel);

        // Esc triggers Cancel; no accept button is set, and Enter is swallowed by `ProcessCmdKey`.
        CancelButton = cancelButton;

        // An index of -1 leaves the selected list with no row selected.
        RefreshRightList();
        RefreshLeftList(-1);
    }

    /// <summary>
    /// Returning true for a bare Enter marks the key handled before any control sees it, so Enter
    /// never clicks a focused button or closes the dialog; Enter with modifiers still goes to the
    /// base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Returns a new list each time, so callers cannot mutate the dialog's working order.
    /// </summary>
    public List<string> SelectedArtists => new(_selected);

    private void OnExportArtistsClick(object? sender, EventArgs e)
    {
        // Writes every known artist, not just the selected ones, as a single comma-separated line
        // in UTF-8 without a byte-order mark. The directory is created first so a fresh work
        // directory does not fail the write. Any exception is reported in a warning box instead of
        // propagating.
        string path = Path.Combine(BuilderOptions.DefaultWorkDirectory, "all_artists.txt");
        try
        {
            Directory.CreateDirectory(BuilderOptions.DefaultWorkDirectory);
            File.WriteAllText(
                path,
                string.Join(",", _allArtists),
                new UTF8Encoding(false));
            MessageBox.Show(
                this,
                $"已导出 {_allArtists.Count} 位书法家（逗号分隔一行）：{Environment.NewLine}{path}",
                "导出书法家",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"导出失败：{ex.Message}",
                "导出书法家",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Settings persist only for an OK close; Cancel, Esc or the window close box leave stores and
    /// `GlyphArtwork` unchanged.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            ArtistOrderStore.Save(_selected);
            GlyphArtwork.OutlineColor = _outlineColor;
            GlyphArtwork.FillColor = _fillColor;
            GlyphColorStore.Save(_outlineColor, _fillColor);
        }

        base.OnFormClosing(e);
    }

    private static Panel CreateColorSwatch(SD.Color color)
    {
        return new Panel
        {
            Width = 46,
            Height = 22,
            Margin = new Padding(0, 4, 6, 0),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ToOpaqueColor(color),
            Cursor = Cursors.Hand
        };
    }

    private static Label CreateColorHexLabel(SD.Color color) => new()
    {
        AutoSize = true,
        Text = FormatColorText(color),
        Margin = new Padding(0, 8, 18, 0),
        ForeColor = SD.Color.FromArgb(70, 80, 100)
    };

    private static Label CreateInlineLabel(string text) => new()
    {
        AutoSize = true,
        Text = text,
        Margin = new Padding(0, 8, 6, 0),
        ForeColor = SD.Color.FromArgb(70, 80, 100)
    };

    private void PickOutlineColor()
    {
        if (TryPickColor(_outlineColor, out SD.Color picked))
        {
            _outlineColor = picked;
            ApplySwatch(_outlineSwatch, _outlineHexLabel, _outlineColor);
        }
    }

    private void PickFillColor()
    {
        if (TryPickColor(_fillColor, out SD.Color picked))
        {
            _fillColor = picked;
            ApplySwatch(_fillSwatch, _fillHexLabel, _fillColor);
        }
    }

    /// <summary>
    /// Seeds the picker with the current color forced to full alpha. On cancel, `picked` echoes
    /// `current` and false tells callers to keep their state.
    /// </summary>
    private bool TryPickColor(SD.Color current, out SD.Color picked)
    {
        using var dialog = new ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = SD.Color.FromArgb(255, current.R, current.G, current.B)
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            picked = current;
            return false;
        }

        picked = dialog.Color;
        return true;
    }

    /// <summary>
    /// Keeps swatch and hex label in sync; both ignore alpha.
    /// </summary>
    private static void ApplySwatch(Panel swatch, Label hexLabel, SD.Color color)
    {
        swatch.BackColor = ToOpaqueColor(color);
        hexLabel.Text = FormatColorText(color);
    }

    private static SD.Color ToOpaqueColor(SD.Color color) =>
        SD.Color.FromArgb(255, color.R, color.G, color.B);

    /// <summary>
    /// Formats RGB only, e.g. ARGB (128, 255, 0, 16) gives "#FF0010".
    /// </summary>
    private static string FormatColorText(SD.Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static Label CreateTitleLabel(string text) => new()
    {
        Dock = DockStyle.Top,
        Height = 26,
        Text = text,
        TextAlign = SD.ContentAlignment.MiddleLeft,
        ForeColor = SD.Color.FromArgb(70, 80, 100)
    };

    /// <summary>
    /// Rebuilds the full list from `_allArtists` using a trimmed, case-sensitive ordinal substring
    /// match; an empty or all-space keyword shows everyone. `BeginUpdate`/`EndUpdate` avoid a
    /// repaint per added item.
    /// </summary>
    private void RefreshRightList()
    {
        string keyword = _searchBox.Text.Trim();
        _rightList.BeginUpdate();
        _rightList.Items.Clear();
        foreach (string artist in _allArtists)
        {
            if (keyword.Length == 0 || artist.Contains(keyword, StringComparison.Ordinal))
            {
                _rightList.Items.Add(artist);
            }
        }

        _rightList.EndUpdate();
    }

    /// <summary>
    /// Mirrors `_selected` into the list so row indexes equal list indexes, which the double-click
    /// and drag handlers rely on. The selection is restored only when `selectedIndex` is in range.
    /// </summary>
    private void RefreshLeftList(int selectedIndex)
    {
        _leftList.BeginUpdate();
        _leftList.Items.Clear();
        foreach (string artist in _selected)
        {
            _leftList.Items.Add(artist);
        }

        _leftList.EndUpdate();

        if (selectedIndex >= 0 && selectedIndex < _leftList.Items.Count)
        {
            _leftList.SelectedIndex = selectedIndex;
        }
    }

    private void OnRightListDoubleClick(object? sender, EventArgs e)
    {
        if (_rightList.SelectedItem is not string artist)
        {
            return;
        }

        // Adding an already-selected artist does nothing; a new one goes to the end, lowest
        // priority, and becomes the selected row.
        if (!_selected.Contains(artist, StringComparer.Ordinal))
        {
            _selected.Add(artist);
            RefreshLeftList(_selected.Count - 1);
        }
    }

    private void OnLeftListDoubleClick(object? sender, EventArgs e)
    {
        // Uses the row under the cursor rather than `SelectedItem`, so double-clicking empty space
        // below the rows (index -1) removes nothing.
        int index = _leftList.IndexFromPoint(_leftList.PointToClient(Cursor.Position));
        if (index < 0 || index >= _selected.Count)
        {
            return;
        }

        _selected.RemoveAt(index);
        // Selects the row that slid into the removed slot, or the new last row. E.g. removing
        // index 2 of 3 selects 1, and removing the only item gives -1, meaning no selection.
        RefreshLeftList(Math.Min(index, _selected.Count - 1));
    }

    private void OnLeftListMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Records the pressed row, or -1 on empty space, which disables dragging until the next
        // press.
        _dragIndex = _leftList.IndexFromPoint(e.Location);
    }

    /// <summary>
    /// Reorders live while the left button is held rather than through drag-and-drop events. Each
    /// time the pointer enters another row, the dragged item moves there and `_dragIndex` follows
    /// it, so later moves continue from the new spot. E.g. [A, B, C] dragging A onto row 2 yields
    /// [B, C, A] with `_dragIndex` 2.
    /// </summary>
    private void OnLeftListMouseMove(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || _dragIndex < 0 || _dragIndex >= _selected.Count)
        {
            return;
        }

        int hoveredIndex = _leftList.IndexFromPoint(e.Location);
        if (hoveredIndex < 0 || hoveredIndex == _dragIndex || hoveredIndex >= _selected.Count)
        {
            return;
        }

        string item = _selected[_dragIndex];
        _selected.RemoveAt(_dragIndex);
        _selected.Insert(hoveredIndex, item);
        _dragIndex = hoveredIndex;
        RefreshLeftList(hoveredIndex);
    }
}
