/*
 * Holds a scrollable grid of glyph cells, each a picture above a caption, and builds standalone
 * header and hint labels. Callers clear the board, place cells at absolute positions, and then
 * call FinishLayout with the content extent so scrolling covers it. Bitmaps handed to cells belong
 * to the board and are released when it clears.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalligraphyVectorBuilder;

internal sealed class GlyphBoard : Panel
{
    public const int CaptionHeight = 22;
    private static readonly Font CaptionFont = new("Microsoft YaHei", 8F);
    private static readonly Font HeaderFont = new("Microsoft YaHei", 10.5F);

    public GlyphBoard()
    {
        AutoScroll = true;
        BackColor = Color.FromArgb(249, 250, 252);
        DoubleBuffered = true;
    }

    public void ClearCells()
    {
        // 清理期间暂停布局，全部清完再恢复，避免逐个移除时反复回流。
        SuspendLayout();

        // The controls are copied first because the collection is emptied before each control is
        // disposed.
        var snapshot = new Control[Controls.Count];
        Controls.CopyTo(snapshot, 0);
        Controls.Clear();
        foreach (var control in snapshot)
        {
            // Bitmaps shown in cells are disposed explicitly here, before the control itself is
            // disposed.
            DisposeImages(control);
            control.Dispose();
        }
        // The scroll extent is reset so an empty board shows no scrollbars until FinishLayout sets
        // a new size.
        AutoScrollMinSize = Size.Empty;
        ResumeLayout(false);
    }

    public void PlaceCell(Control cell, int x, int y)
    {
        cell.Location = new Point(x, y);
        Controls.Add(cell);
    }

    public void FinishLayout(int contentWidth, int contentHeight)
    {
        // Negative extents are clamped to 0.
        AutoScrollMinSize = new Size(Math.Max(0, contentWidth), Math.Max(0, contentHeight));
        ResumeLayout(true);
    }

    /// <summary>
    /// The cell takes ownership of the image. It is freed only when ClearCells disposes the cell
    /// through DisposeImages.
    /// </summary>
    public static Control CreateGlyphCell(Bitmap image, string caption, int imageSize, int captionHeight = CaptionHeight, float captionFontSize = 8F)
    {
        var panel = new Panel
        {
            Width = imageSize,
            Height = imageSize + captionHeight,
            Margin = Padding.Empty,
        };

        var picture = new PictureBox
        {
            Left = 0,
            Top = 0,
            Width = imageSize,
            Height = imageSize,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Image = image,
        };

        // A size of 8 (within 0.01) reuses the shared caption font. Any other size gets its own
        // font, which is disposed together with the label.
        var labelFont = Math.Abs(captionFontSize - 8f) < 0.01f
            ? CaptionFont
            : new Font("Microsoft YaHei", captionFontSize);
        var label = new Label
        {
            Left = 0,
            Top = imageSize,
            Width = imageSize,
            Height = captionHeight,
            Text = caption,
            Font = labelFont,
            ForeColor = Color.FromArgb(70, 80, 100),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
        };
        if (!ReferenceEquals(labelFont, CaptionFont))
        {
            label.Disposed += (_, _) => labelFont.Dispose();
        }

        panel.Controls.Add(picture);
        panel.Controls.Add(label);
        return panel;
    }

    public static Label CreateParagraphHeader(string text)
    {
        return new Label
        {
            AutoSize = false,
            Height = 28,
            Text = text,
            Font = HeaderFont,
            ForeColor = Color.FromArgb(20, 52, 128),
            TextAlign = ContentAlignment.MiddleLeft,
        };
    }

    public static Label CreateHintLabel(string text, int width)
    {
        return new Label
        {
            AutoSize = false,
            Width = Math.Max(80, width),
            Height = CaptionHeight,
            Text = text,
            Font = CaptionFont,
            ForeColor = Color.FromArgb(150, 120, 90),
            TextAlign = ContentAlignment.MiddleLeft,
        };
    }

    /// <summary>
    /// Walks the whole control tree, so pictures nested at any depth have their images detached and
    /// disposed.
    /// </summary>
    private static void DisposeImages(Control control)
    {
        foreach (Control child in control.Controls)
        {
            if (child is PictureBox picture)
            {
                var image = picture.Image;
                picture.Image = null;
                image?.Dispose();
            }

            DisposeImages(child);
        }
    }
}
