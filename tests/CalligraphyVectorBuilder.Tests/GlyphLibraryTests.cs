/*
 * Builds one small glyph library per test class and tests the dictionary, composition, settings,
 * typography preview and remote-source features against it. GlyphLibraryFixture moves the current
 * directory into a temp root and sets the API base URL variable. It draws eight PNGs and
 * vectorizes them into a ShardStore. It builds a contour library and the bezier library at
 * LibraryLocations.BezierDatabasePath, and restores both settings when disposed. GlyphLibraryTests
 * hosts pages in plain forms and works them through private fields and protected On* methods;
 * timers registered before the opening click handle modal dialogs.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ShufaApiStandIn;
using Xunit;

namespace CalligraphyVectorBuilder.Tests;

/// <summary>Builds one small bezier library from drawn images, as the batch tab does, inside a scratch current directory
/// (the program's default work/output folders are relative there on Linux).</summary>
public sealed class GlyphLibraryFixture : IDisposable
{
    /// <summary>
    /// Both values are captured at construction so Dispose can restore the process to how it found
    /// it.
    /// </summary>
    private readonly string _previousDirectory = Environment.CurrentDirectory;
    private readonly string? _previousBaseUrl = Environment.GetEnvironmentVariable("SHUFA_API_BASE_URL");

    public GlyphLibraryFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "glyphlib-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.CurrentDirectory = Root;
        // Keep every run away from the coded server address.
        Environment.SetEnvironmentVariable("SHUFA_API_BASE_URL", "http://127.0.0.1:9/shufa-api");

        string sourceRoot = Path.Combine(Root, "source");
        var shards = new ShardStore(Path.Combine(Root, "build"));
        var vectorizer = new ImageVectorizer(128);
        // 永 gets six samples across 楷书, 行书, 篆书 and 篆体, two of them by one artist in different
        // folders, and 和 gets two 楷书 samples. The artist 未知 is the one the tests see displayed as
        // 佚名.
        foreach (string file in new[]
                 {
                     "永/永-楷书-王羲之.png", "永/b/永-楷书-王羲之.png", "永/永-楷书-未知.png", "永/永-行书-颜真卿.png",
                     "永/永-篆书-李斯.png", "永/永-篆体-李阳冰.png", "和/和-楷书-颜真卿.png", "和/和-楷书-王羲之.png",
                 })
        {
            string path = Path.Combine(sourceRoot, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // file.Length % 7 shifts the drawn bar by 0 to 6 pixels so that samples of one
            // character differ. The path's first character is the glyph drawn.
            DrawGlyphImage(file.Substring(0, 1), file.Length % 7, path);
            shards.Save(vectorizer.Process(SourceImageInfo.Parse(sourceRoot, path)).Shard);
        }

        ContourPath = Path.Combine(Root, "contours.bin");
        // The contour library goes into Root, and the bezier library goes to the program's own
        // location, where the pages load it.
        new DatabaseBuilder(shards).Build(ContourPath, LibraryLocations.BezierDatabasePath);
        Library = VectorLibrary.Load(LibraryLocations.BezierDatabasePath);
    }

    public string Root { get; }

    public string ContourPath { get; }

    internal VectorLibrary Library { get; }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousDirectory;
        Environment.SetEnvironmentVariable("SHUFA_API_BASE_URL", _previousBaseUrl);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Draws a black bar 100 - 4 * shift pixels tall beside the glyph, in a 64-pixel bold font on a
    /// white 120x120 canvas.
    /// </summary>
    private static void DrawGlyphImage(string text, int shift, string path)
    {
        using var bitmap = new Bitmap(120, 120);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var font = new Font("WenQuanYi Zen Hei", 64f, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.White);
            graphics.FillRectangle(Brushes.Black, 6 + shift, 6, 10, 100 - shift * 4);
            graphics.DrawString(text, font, Brushes.Black, 22 + shift, 18);
        }

        bitmap.Save(path, ImageFormat.Png);
    }
}

/// <summary>
/// xUnit creates one GlyphLibraryFixture for all tests in this class and passes it to each
/// instance.
/// </summary>
public sealed class GlyphLibraryTests : IClassFixture<GlyphLibraryFixture>, IDisposable
{
    private static readonly string WorkDirectory = BuilderOptions.DefaultWorkDirectory;
    private readonly GlyphLibraryFixture _fixture;

    public GlyphLibraryTests(GlyphLibraryFixture fixture)
    {
        _fixture = fixture;
        // The default work folder is removed before and after each test, so what one test stores
        // there does not reach the next.
        CleanWork();
    }

    public void Dispose() => CleanWork();

    private static void CleanWork()
    {
        if (Directory.Exists(WorkDirectory))
        {
            Directory.Delete(WorkDirectory, true);
        }
    }

    // ---- jobs ----

    [Fact]
    public void Dictionary_ShowsEverySampleOfTheFontCaptioned_CountsMissing_AndRemembersItsSettings()
    {
        // With the default font, 楷书 as the counts show, 永 has three samples and 和 two, giving 5. 亡
        // has none and is the one missing character.
        using (Form form = Host(new DictionaryPage(), out DictionaryPage page))
        {
            Field<TextBox>(page, "_inputTextBox").Text = "永和亡";
            // The key handler is called directly with a null sender and an Enter key event.
            Call(page, "OnInputKeyDown", null, new KeyEventArgs(Keys.Enter));

            Assert.Contains("已收录：5 幅", Field<Label>(page, "_statusLabel").Text);
            Assert.Contains("未收录：1 个字", Field<Label>(page, "_statusLabel").Text);
            List<string> texts = Descendants(Field<GlyphBoard>(page, "_board")).OfType<Label>().Select(l => l.Text).ToList();
            // 王羲之 appears three times, twice for 永 and once for 和. 未知 is captioned 佚名, and 亡 gets
            // the placeholder caption.
            Assert.Equal(3, texts.Count(t => t == "王羲之"));
            Assert.Contains("佚名", texts);
            Assert.Contains("（该字暂无此字体样本）", texts);

            // Layout, size and font are changed here and checked again on a new page below.
            Field<RadioButton>(page, "_verticalRadio").Checked = true;
            Field<TrackBar>(page, "_sizeTrackBar").Value = 100;
            // Choosing 篆体 also finds 永's 篆书 sample, so two samples are listed.
            Field<Dictionary<string, RadioButton>>(page, "_fontButtons")["篆体"].Checked = true;
            Assert.Contains("已收录：2 幅", Field<Label>(page, "_statusLabel").Text);

            // A character beyond the basic plane is one character.
            Field<TextBox>(page, "_inputTextBox").Text = "\U00020000";
            // This code point takes two UTF-16 chars yet counts as a single missing character.
            Call(page, "OnInputKeyDown", null, new KeyEventArgs(Keys.Enter));
            Assert.Contains("未收录：1 个字", Field<Label>(page, "_statusLabel").Text);
        }

        // A fresh page reads back the settings the first page stored.
        using (Host(new DictionaryPage(), out DictionaryPage again))
        {
            Assert.True(Field<RadioButton>(again, "_verticalRadio").Checked);
            Assert.Equal(100, Field<TrackBar>(again, "_sizeTrackBar").Value);
            Assert.True(Field<Dictionary<string, RadioButton>>(again, "_fontButtons")["篆体"].Checked);
        }

        // Pages subscribe to the static LibrarySourceSettings.Changed event, and none may remain
        // in its invocation list once their forms are disposed.
        Assert.Equal(0, DisposedPagesListeningToTheLibrarySource());
    }

    [Fact]
    public void Composition_FollowsArtistPriority_FallsBack_SavesPng_AndThePickerReplacesAGlyph()
    {
        ArtistOrderStore.Save(["颜真卿"]);
        using Form form = Host(new CompositionPage(), out CompositionPage page);
        Label status = Field<Label>(page, "_statusLabel");
        // The space and the newline produce no cell, so the five cells are 永, 永, 和, 永 and 亡.
        Field<TextBox>(page, "_textBox").Text = "永永 和\n永亡";
        // The status may update only after pending messages run, so the UI is pumped until the
        // fallback count appears or five seconds pass.
        Pump(() => status.Text.Contains("印刷体回退"));

        Assert.Contains("书法轮廓：4 幅", status.Text);
        Assert.True(Field<RadioButton>(page, "_localSourceRadio").Checked && Field<Dictionary<string, RadioButton>>(page, "_fontButtons")["楷书"].Checked);
        Assert.Contains("印刷体回退：1 个字", status.Text);
        // 颜真卿 first, then the library's artists (未知 before 王羲之): the second and third 永 spread over 王羲之's two samples.
        Assert.Equal(["佚名", "王羲之", "颜真卿", "王羲之", "印刷体"], Captions(page));

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        bool hadDesktop = Directory.Exists(desktop);
        // Existing desktop files are listed so the single new file can be found, and a desktop
        // folder created by the save is removed afterwards.
        string[] before = hadDesktop ? Directory.GetFiles(desktop) : [];
        Descendants(page).OfType<Button>().Single(b => b.Text == "保存图片").PerformClick();
        string saved = Assert.Single(Directory.GetFiles(desktop).Except(before));
        try
        {
            Assert.Contains("图片已保存", status.Text);
            using var image = new Bitmap(saved);
            // The saved image must be wider than 3 * 72 = 216 pixels.
            Assert.True(image.Width > 72 * 3);
        }
        finally
        {
            File.Delete(saved);
            if (!hadDesktop)
            {
                Directory.Delete(desktop);
            }
        }

        // Clicking the third glyph (和, 颜真卿) opens the picker; choosing 王羲之's sample replaces it.
        WhenDialogOpens<GlyphPickerDialog>(picker =>
        {
            // An artist's cell in the picker is the parent of its caption label, and
            // double-clicking the cell's picture chooses that sample.
            Control cell = Descendants(picker).OfType<Label>().First(l => l.Text == "王羲之").Parent!;
            Raise(cell.Controls.OfType<PictureBox>().Single(), "OnDoubleClick");
        });
        // The handler above is registered first because this click opens the picker modally and
        // returns only after it closes. Controls[2] is the third cell, 和.
        Raise(Field<GlyphBoard>(page, "_board").Controls[2], "OnClick");
        Assert.Equal(["佚名", "王羲之", "王羲之", "王羲之", "印刷体"], Captions(page));

        Field<RadioButton>(page, "_verticalRadio").Checked = true;
        // Switching to vertical keeps all five cells.
        Assert.Equal(5, Field<GlyphBoard>(page, "_board").Controls.Count);

        Field<TextBox>(page, "_textBox").Text = "永\U00020000";
        Descendants(page).OfType<Button>().Single(b => b.Text == "书法集字").PerformClick();
        // 永 comes from the library, and the code point beyond the basic plane falls back to the
        // printed glyph.
        Assert.Contains("书法轮廓：1 幅    印刷体回退：1 个字", status.Text);
        Assert.Equal("印刷体", Captions(page)[1]);

        // Disposing the form disposes the page, which must then have left the library source
        // event.
        form.Dispose();
        Assert.Equal(0, DisposedPagesListeningToTheLibrarySource());
    }

    [Fact]
    public void Settings_ChosenArtistsAndColours_AreStoredAndChangeCompositionAndGlyphColours()
    {
        // The artwork colours are static, so the test saves them here and restores them in
        // finally.
        Color outline = GlyphArtwork.OutlineColor, fill = GlyphArtwork.FillColor;
        // With a clean work folder, the store returns the defaults.
        Assert.Equal((GlyphArtwork.DefaultOutlineColor, GlyphArtwork.DefaultFillColor), GlyphColorStore.Load());
        try
        {
            using Form form = Host(new CompositionPage(), out CompositionPage page);
            Field<TextBox>(page, "_textBox").Text = "和";
            Pump(() => Field<Label>(page, "_statusLabel").Text.Contains("书法轮廓"));
            string firstCaption = Captions(page).Single();

            // 和 has samples by two artists, and wanted is the one not shown now, so the change is
            // visible.
            string wanted = firstCaption == "王羲之" ? "颜真卿" : "王羲之";
            WhenDialogOpens<ArtistOrderDialog>(dialog =>
            {
                ListBox all = Field<ListBox>(dialog, "_rightList");
                Assert.DoesNotContain("未知", all.Items.Cast<string>());
                all.SelectedItem = wanted;
                // The double-click moves the selected artist into the stored order, and the colour
                // fields are then set directly.
                Raise(all, "OnDoubleClick");
                SetField(dialog, "_outlineColor", Color.FromArgb(200, 10, 20));
                SetField(dialog, "_fillColor", Color.FromArgb(30, 40, 50));
                Assert.Contains(Descendants(dialog).OfType<Button>(), b => b.Text == "导出书法家");
                Descendants(dialog).OfType<Button>().Single(b => b.Text == "确定").PerformClick();
            });
            Descendants(page).OfType<Button>().Single(b => b.Text == "设置").PerformClick();

            // Confirming stores the order and the colours, redraws the composition with the chosen
            // artist and updates the static fill colour.
            Assert.Equal([wanted], ArtistOrderStore.Load());
            Assert.Equal(wanted, Captions(page).Single());
            Assert.Equal((Color.FromArgb(200, 10, 20), Color.FromArgb(30, 40, 50)), GlyphColorStore.Load());
            Assert.Equal(Color.FromArgb(30, 40, 50).ToArgb(), GlyphArtwork.FillColor.ToArgb());
        }
        finally
        {
            GlyphArtwork.OutlineColor = outline;
            GlyphArtwork.FillColor = fill;
        }
    }

    [Fact]
    public void TypographyPreview_LayoutComesBackFromItsCacheOnTheSameText_AndIsRefusedOnAnother()
    {
        using (var dialog = new TypographyPreviewDialog(_fixture.Library, PreviewItems("永和"), "永和", "楷书"))
        {
            dialog.WindowState = FormWindowState.Normal;
            dialog.Show();
            Application.DoEvents();
            var canvas = Field<TypographyPreviewCanvas>(dialog, "_canvas");
            RectangleF rect = canvas.Items[0].DrawRect;
            // A right click at the centre of the first glyph selects it, so the zoom button then
            // grows only that glyph.
            Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, (int)(rect.X + rect.Width / 2), (int)(rect.Y + rect.Height / 2), 0));
            Field<Button>(dialog, "_zoomInButton").PerformClick();
            Field<RadioButton>(dialog, "_horizontalRadio").Checked = true;
            Field<TrackBar>(dialog, "_sizeTrackBar").Value = 60;
            dialog.Close();
        }

        List<TypographyPreviewItem> same = PreviewItems("永和");
        using (var dialog = new TypographyPreviewDialog(_fixture.Library, same, "永和", "楷书"))
        {
            // One zoom step left the first item at scale 1.1, and reopening with the same text and
            // font brings it back along with the direction and size.
            Assert.Equal(1.1f, same[0].Scale, 3);
            Assert.True(Field<RadioButton>(dialog, "_horizontalRadio").Checked);
            Assert.Equal(60, Field<TrackBar>(dialog, "_sizeTrackBar").Value);
        }

        List<TypographyPreviewItem> other = PreviewItems("和永");
        using (var dialog = new TypographyPreviewDialog(_fixture.Library, other, "和永", "楷书"))
        {
            // With 和永 the first item keeps scale 1 and the default vertical direction returns.
            Assert.Equal(1f, other[0].Scale);
            Assert.True(Field<RadioButton>(dialog, "_verticalRadio").Checked);
        }
    }

    [Fact]
    public void TypographyPreview_SavesEveryGlyphAsAnSvgPathWithItsMovedPlace_AndAsDxfPolylinesOnTheCanvas()
    {
        using var dialog = new TypographyPreviewDialog(_fixture.Library, PreviewItems("永和"), "永和", "楷书");
        dialog.WindowState = FormWindowState.Normal;
        dialog.Show();
        Application.DoEvents();
        var canvas = Field<TypographyPreviewCanvas>(dialog, "_canvas");
        RectangleF before = canvas.Items[1].DrawRect;
        int x = (int)(before.X + before.Width / 2), y = (int)(before.Y + before.Height / 2);
        // Down, move and up are raised directly, and the second glyph must move by the same 6 and
        // 4 pixels as the cursor.
        Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        Raise(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x + 6, y + 4, 0));
        Raise(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x + 6, y + 4, 0));
        RectangleF moved = canvas.Items[1].DrawRect;
        Assert.Equal(before.Location + new SizeF(6, 4), moved.Location);

        // PrepareExport returns the canvas size that both writers use as their bounds.
        Size size = canvas.PrepareExport();
        string svg = Path.Combine(_fixture.Root, "layout.svg"), dxf = Path.Combine(_fixture.Root, "layout.dxf");
        Call(dialog, "WriteSvgFile", svg, size.Width, size.Height);
        Call(dialog, "WriteDxfFile", dxf, size.Width, size.Height);

        // Each glyph needs one path whose translate holds its canvas position and whose d starts
        // with M and ends with Z.
        List<Match> paths = Regex.Matches(File.ReadAllText(svg), @"<path transform=""translate\(([-\d.]+) ([-\d.]+)\) scale\(([\d.]+)\)"" stroke-width=""[\d.]+"" d=""M [^""]+Z""/>").Cast<Match>().ToList();
        Assert.Equal(2, paths.Count);
        Assert.Equal(moved.X, float.Parse(paths[1].Groups[1].Value, CultureInfo.InvariantCulture), 2);
        Assert.Equal(moved.Y, float.Parse(paths[1].Groups[2].Value, CultureInfo.InvariantCulture), 2);

        string[] lines = File.ReadAllLines(dxf);
        // The file ends with EOF, and two glyphs need at least two POLYLINE entities.
        Assert.Equal("EOF", lines[^1]);
        Assert.True(lines.Count(l => l == "POLYLINE") >= 2);
        // Code/value pairs after ENTITIES: every vertex lies on the canvas.
        for (int i = Array.IndexOf(lines, "ENTITIES") + 1; i + 1 < lines.Length; i += 2)
        {
            if (lines[i] == "10" || lines[i] == "20")
            {
                // Group code 10 is a vertex X, checked against the width, and 20 is its Y, checked
                // against the height.
                Assert.InRange(float.Parse(lines[i + 1], CultureInfo.InvariantCulture), 0f, lines[i] == "10" ? size.Width : size.Height);
            }
        }

        // Zoomed in twice, a dragged glyph keeps up with the cursor.
        Field<TrackBar>(dialog, "_zoomTrackBar").Value = 2;
        before = canvas.Items[1].DrawRect;
        // AutoScrollPosition is negative once the canvas scrolls, so adding it turns the glyph's
        // position into the mouse coordinates the canvas receives.
        x = (int)(before.X + before.Width / 2 + canvas.AutoScrollPosition.X);
        y = (int)(before.Y + before.Height / 2 + canvas.AutoScrollPosition.Y);
        Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        Raise(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x + 12, y + 8, 0));
        Raise(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x + 12, y + 8, 0));
        Assert.Equal(before.Location + new SizeF(12, 8), canvas.Items[1].DrawRect.Location);

        // 保存排版图片 writes over the chosen file once the overwrite is confirmed, and reports a file it cannot write.
        string png = Path.Combine(_fixture.Root, "layout.png");
        // An existing file makes the save dialog ask about overwriting, and SaveLayoutImage
        // accepts that box.
        File.WriteAllText(png, "old");
        SaveLayoutImage(dialog, png);
        using (var image = new Bitmap(png))
        {
            Assert.True(image.Width > 0);
        }

        // The image is written to the chosen name, not beside it under a numbered one.
        Assert.False(File.Exists(Path.Combine(_fixture.Root, "layout_1.png")));
        // A path under /proc cannot be written, so the error box's text is returned.
        Assert.Contains("无法写入文件", SaveLayoutImage(dialog, "/proc/layout.png"));
    }

    [Fact]
    public void LibrarySource_SwitchesToTheRemoteDatabase_WhoseSamplesDecodeAsTheLocalOnes()
    {
        using var server = new StandInServer(0, Path.Combine(_fixture.Root, "server"), "admin", "secret");
        server.Start();
        // Pointing the variable at the server sends ApiClient and the remote source there, and
        // finally sets it back to the fixture's value.
        Environment.SetEnvironmentVariable("SHUFA_API_BASE_URL", server.ApiBaseUrl);
        try
        {
            Assert.True(ApiClient.Login("admin", "secret", out string error), error);
            LibraryUploader.Upload(LibraryLocations.BezierDatabasePath, VectorLibraryKind.Bezier, _ => { });
            // Invalidate clears any remote library loaded earlier, so the uploaded one is fetched.
            RemoteLibrarySource.Invalidate();
            using Form form = Host(new DictionaryPage(), out DictionaryPage page);
            Field<TextBox>(page, "_inputTextBox").Text = "永和";

            // Checking the radio switches the mode, stores "1" under library.source and looks up
            // the typed text remotely.
            Field<RadioButton>(page, "_remoteSourceRadio").Checked = true;

            Assert.Equal(LibrarySourceMode.Remote, LibrarySourceSettings.Mode);
            Assert.Equal("1", UiSettingsStore.Get("library.source", "0"));
            Assert.Contains("已收录：5 幅", Field<Label>(page, "_statusLabel").Text);
            IGlyphLibrary remote = RemoteLibrarySource.Load();
            List<BezierRing> remoteRings = remote.ReadBezierRings(remote.Query("和", "楷书").Single(s => s.Artist == "颜真卿"));
            List<BezierRing> localRings = _fixture.Library.ReadBezierRings(_fixture.Library.Query("和", "楷书").Single(s => s.Artist == "颜真卿"));
            // Rings decoded from the remote copy match the local ones in orientation, start point
            // and segment count.
            Assert.Equal(localRings.Select(r => (r.IsOuter, r.StartPoint, r.Segments.Count)), remoteRings.Select(r => (r.IsOuter, r.StartPoint, r.Segments.Count)));
        }
        finally
        {
            // The mode and the cache are reset so later tests read the local library.
            LibrarySourceSettings.Mode = LibrarySourceMode.Local;
            RemoteLibrarySource.Invalidate();
            Environment.SetEnvironmentVariable("SHUFA_API_BASE_URL", "http://127.0.0.1:9/shufa-api");
        }
    }

    // ---- rules ----

    [Theory]
    [InlineData("楷书", "王羲之,王羲之,佚名")]
    [InlineData("篆体", "李斯,李阳冰")]
    [InlineData("全部", "王羲之,王羲之,佚名,李斯,李阳冰,颜真卿")]
    public void FontOptions_MapToLibraryFonts_ZhuanAlsoFindsTheOldNameAndAllFindsEveryFont(string option, string artists)
    {
        IReadOnlyList<LibrarySample> found = FontOptionAliases.Query(_fixture.Library, "永", option);
        // Artist names are mapped for display before both sides are sorted, so 未知 compares as 佚名;
        // 全部 yields all six 永 samples.
        Assert.Equal(artists.Split([','], StringSplitOptions.RemoveEmptyEntries).OrderBy(a => a),
            found.Select(s => ArtistDisplayMap.ToDisplay(s.Artist)).OrderBy(a => a));
    }

    [Fact]
    public void Query_IsExact_AndArtistsAreListedForDisplay()
    {
        // The font must match in full, and an empty character and font return nothing.
        Assert.Empty(_fixture.Library.Query("永", "楷"));
        Assert.Empty(_fixture.Library.Query("", ""));
        Assert.Equal(["佚名", "李斯", "李阳冰", "王羲之", "颜真卿"], _fixture.Library.Artists.Select(ArtistDisplayMap.ToDisplay));
        // A blank name is not a known artist.
        Assert.False(ArtistDisplayMap.IsKnown(" "));
    }

    [Fact]
    public void ReadBezierRings_DecodesAPbz1SampleToTheVectorizersRings()
    {
        string path = Path.Combine(_fixture.Root, "source", "和", "和-楷书-颜真卿.png");
        // Vectorizing the same file again with threshold 128 gives the rings that the stored
        // sample was built from.
        VectorizedSample original = new ImageVectorizer(128).Process(SourceImageInfo.Parse(Path.Combine(_fixture.Root, "source"), path)).VectorizedSample;
        LibrarySample sample = _fixture.Library.Query("和", "楷书").Single(s => s.Artist == "颜真卿");

        List<BezierRing> rings = _fixture.Library.ReadBezierRings(sample);

        // Counts and orientation must match exactly, while coordinates may differ by up to 0.1.
        Assert.Equal(original.BezierRings!.Count, rings.Count);
        for (int i = 0; i < rings.Count; i++)
        {
            Assert.Equal(original.BezierRings[i].IsOuter, rings[i].IsOuter);
            Assert.Equal(original.BezierRings[i].Segments.Count, rings[i].Segments.Count);
            Assert.InRange(rings[i].StartPoint.X - original.BezierRings[i].StartPoint.X, -0.1f, 0.1f);
            Assert.InRange(rings[i].Segments[^1].Control1.Y - original.BezierRings[i].Segments[^1].Control1.Y, -0.1f, 0.1f);
        }
    }

    [Fact]
    public void ReadBezierRings_RefusesDataWithoutBezierRings()
    {
        // The contour library holds no bezier rings, so reading them throws.
        VectorLibrary contours = VectorLibrary.Load(_fixture.ContourPath);
        LibrarySample contourSample = contours.Query("永", "行书").Single();
        Assert.Throws<InvalidOperationException>(() => contours.ReadBezierRings(contourSample));

        // A hand-built sample whose range does not fit the six-byte blob is refused as well.
        var blob = new byte[] { 1, 2, 3, 4, 5, 6 };
        var beyond = new LibrarySample(0, "永", "楷书", "王羲之", 0, 10, 10, 4, blob.Length);
        Assert.Throws<InvalidOperationException>(() => VectorLibrary.CreateFromRawSamples(blob, [beyond]).ReadBezierRings(beyond));

        // The picker over that library reports that there is no vector glyph to choose.
        using var picker = new GlyphPickerDialog(VectorLibrary.CreateFromRawSamples(blob, [beyond]), "永", "楷书", null);
        Assert.Contains("没有可选的矢量字", Field<Label>(picker, "_statusLabel").Text);
    }

    [Fact]
    public void PrintedFallback_DrawsAPunctuationMarkOutsideTheZoneTableInsideItsCell()
    {
        using Bitmap dash = GlyphArtwork.RenderTextGlyph("-", 72, "楷书");
        // A row counts as ink when any pixel in it is darker than brightness 0.5.
        List<int> inkRows = Enumerable.Range(0, dash.Height)
            .Where(row => Enumerable.Range(0, dash.Width).Any(column => dash.GetPixel(column, row).GetBrightness() < 0.5f)).ToList();
        Assert.NotEmpty(inkRows);
        // The dash's ink rows must average between a quarter and three quarters of the cell's
        // height.
        Assert.InRange(inkRows.Average(), dash.Height / 4f, dash.Height * 3 / 4f);
    }

    [Theory]
    [InlineData("500", 128)]
    [InlineData("abc", 72)]
    [InlineData("90", 90)]
    public void UiSettings_GetIntClampsToItsRange_AndFallsBackOnText(string stored, int expected)
    {
        // GetInt takes default 72 and range 36 to 128, so 500 is clamped to 128, text that is not
        // a number gives 72, and 90 is kept.
        UiSettingsStore.Set("dictionary.size", stored);
        Assert.Equal(expected, UiSettingsStore.GetInt("dictionary.size", 72, 36, 128));
    }

    // ---- helpers ----

    private List<TypographyPreviewItem> PreviewItems(string text)
    {
        var items = new List<TypographyPreviewItem>();
        for (int i = 0; i < text.Length; i++)
        {
            // Each item takes the first 楷书 sample for its character; text[i] is one UTF-16 char,
            // so only basic-plane text fits.
            LibrarySample sample = _fixture.Library.Query(text[i].ToString(), "楷书")[0];
            items.Add(TypographyPreviewItem.CreateBezierGlyph(text[i].ToString(), _fixture.Library.ReadBezierRings(sample), "楷书", i, sample));
        }

        return items;
    }

    private static Form Host<T>(T page, out T hosted) where T : Control
    {
        var form = new Form { Width = 1100, Height = 800 };
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        form.Show();
        // Pumping messages once lets the shown page create its handles and finish layout before a
        // test reads it.
        Application.DoEvents();
        hosted = page;
        return form;
    }

    /// <summary>
    /// Cells are read top to bottom and then left to right, and each cell must hold exactly one
    /// label.
    /// </summary>
    private static List<string> Captions(Control page) =>
        Field<GlyphBoard>(page, "_board").Controls.Cast<Control>()
            .OrderBy(c => c.Top).ThenBy(c => c.Left)
            .Select(c => c.Controls.OfType<Label>().Single().Text).ToList();

    /// <summary>
    /// Polls every 50 ms for a visible form of type T that passes match, and runs act on the first
    /// one found. It must be called before the action that opens the form, since a modal dialog
    /// blocks that action until it closes.
    /// </summary>
    private static void WhenDialogOpens<T>(Action<T> act, Func<T, bool>? match = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            T? dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
            if (dialog != null)
            {
                // The timer stops before act runs, so a modal box opened inside act cannot trigger
                // it again.
                timer.Stop();
                act(dialog);
                timer.Dispose();
            }
        };
        timer.Start();
    }

    // Types the path into the save dialog, confirms it and the message box that follows, if any; returns that box's text.
    private static string SaveLayoutImage(TypographyPreviewDialog dialog, string path)
    {
        string message = string.Empty;
        WhenDialogOpens<Form>(save =>
        {
            // The inner handler waits for a form other than the save dialog and the preview,
            // records its text and presses OK.
            WhenDialogOpens<Form>(box =>
            {
                message = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box)!;
                Descendants(box).OfType<Button>().First(b => b.Text == "OK").PerformClick();
            }, f => f != save && f != dialog);
            // The file name is typed into the combo box whose text ends in .png.
            Descendants(save).OfType<ComboBox>().Single(c => c.Text.EndsWith(".png")).Text = path;
            Descendants(save).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        }, f => f.Text == "保存排版图片");
        // This click returns only after the save dialog and any box after it have closed, so
        // message is set by then; it stays empty when no box appears.
        Descendants(dialog).OfType<Button>().Single(b => b.Text == "保存排版图片").PerformClick();
        return message;
    }

    /// <summary>
    /// Reads the backing field of the static Changed event and counts the handlers whose target is
    /// a disposed control; with no subscribers it returns 0.
    /// </summary>
    private static int DisposedPagesListeningToTheLibrarySource() =>
        ((EventHandler?)typeof(LibrarySourceSettings).GetField("Changed", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null))?
            .GetInvocationList().Count(handler => handler.Target is Control { IsDisposed: true }) ?? 0;

    /// <summary>
    /// Pumps messages every 20 ms until the condition holds or five seconds pass. On timeout it
    /// returns quietly and the caller's assertions decide.
    /// </summary>
    private static void Pump(Func<bool> until)
    {
        DateTime end = DateTime.Now.AddSeconds(5);
        while (!until() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Yields every control under root, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    private static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    /// <summary>
    /// Resolves the method by name alone, so the name must not be overloaded on that type.
    /// </summary>
    private static void Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Taking the method from Control reaches protected handlers such as OnClick, and the
    /// reflective call still dispatches to any override on the control.
    /// </summary>
    private static void Raise(Control control, string method, EventArgs? args = null) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(control, [args ?? EventArgs.Empty]);
}
