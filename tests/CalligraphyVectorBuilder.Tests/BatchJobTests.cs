/*
 * Drives the program's private static batch actions through reflection against a real
 * PreviewWindow, then checks what they leave on disk: resume and schema state, preprocess state
 * and logs, shards and the two output libraries. Each test gets a fresh temp root. The constructor
 * sets up its src and work folders and the matching options, and Dispose removes them. MakeImage
 * writes 64x64 PNGs with a black ellipse, and Run calls a Program method by name and rethrows its
 * own exception. A WindowDriver answers dialogs, the metadata prompt and the pause button from a
 * UI timer while a job pumps messages.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace CalligraphyVectorBuilder.Tests;

// Batch tab jobs, run through Program's own action methods with a real PreviewWindow (needs Xvfb).
public sealed class BatchJobTests : IDisposable
{
    /// <summary>
    /// Program is found by name in the assembly that holds PreviewWindow. Passing true makes a
    /// missing type throw when this class is first used, instead of leaving a null.
    /// </summary>
    private static readonly Type ProgramType = typeof(PreviewWindow).Assembly.GetType("CalligraphyVectorBuilder.Program", true)!;

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and never sees
    /// another test's shards or state files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "batchjobs-" + Guid.NewGuid().ToString("N"));
    private readonly string _source;
    private readonly string _work;
    private readonly BuilderOptions _options;

    public BatchJobTests()
    {
        _source = Path.Combine(_root, "src");
        _work = Path.Combine(_root, "work");
        Directory.CreateDirectory(_source);
        // Only the source folder is created here. The work folder appears when a test or the
        // program creates it, and the output folder is left to the program.
        _options = BuilderOptions.Parse(new[] { "--source", _source, "--output-dir", Path.Combine(_root, "out"), "--work-dir", _work });
    }

    public void Dispose()
    {
        try
        {
            // A delete that fails with an IOException is ignored, so a file still held open cannot
            // fail the test; other exceptions still surface.
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The scan runs in ordinal order, so 一 (U+4E00) comes before 三 (U+4E09) and 二 (U+4E8C). 二.png
    /// has no font or artist in its name and is the only file that needs the prompt.
    /// </summary>
    [Fact]
    public void Batch_asks_for_metadata_pauses_continues_and_writes_both_libraries()
    {
        MakeImage(Src("一", "一-楷书-甲.png"));
        MakeImage(Src("二", "二.png"));
        MakeImage(Src("三", "三-行书-丙.png"));
        using var driver = new WindowDriver(_work) { PauseAtStart = true };

        // The driver clicks pause as soon as the job enables it, so this run stops after the first
        // image. The saved next index is 1, one shard exists, and the prompt for 二, which comes
        // last, has not been reached.
        Run("RunBatch", driver.Window, _options);
        Assert.Equal(1, new BatchResumeStateStore(_work).LoadNextIndex());
        Assert.Single(new ShardStore(_work).EnumerateShardPaths());
        Assert.Equal(0, driver.Prompts);
        Assert.Empty(driver.Dialogs);

        // The second run resumes at index 1 and reaches 二, which gets the driver's 隶书 / 乙 answer
        // once. On finishing, the run resets the saved index to 0, and one dialog is recorded.
        Run("RunBatch", driver.Window, _options);
        Assert.Equal(0, new BatchResumeStateStore(_work).LoadNextIndex());
        Assert.Equal(1, driver.Prompts);
        Assert.Single(driver.Dialogs);

        LibraryBinContent beziers = LibraryBinReader.Read(_options.OutputBezierFilePath);
        Assert.Equal(VectorLibraryKind.Bezier, beziers.Kind);
        Assert.Equal(VectorLibraryKind.Contour, LibraryBinReader.Read(_options.OutputContourFilePath).Kind);
        // Ordinal ordering puts 三 before 二, which is why the expected list is not in counting
        // order; 二 carries the prompted font and artist.
        Assert.Equal(new[] { "一/楷书/甲", "三/行书/丙", "二/隶书/乙" },
            beziers.Samples.Select(s => $"{s.Character}/{s.Font}/{s.Artist}").OrderBy(s => s, StringComparer.Ordinal));
        var library = VectorLibrary.Load(_options.OutputBezierFilePath);
        // With one image per character, a query with an empty font string returns exactly one
        // sample for each.
        Assert.All(new[] { "一", "二", "三" }, c => Assert.Single(library.Query(c, string.Empty)));
    }

    [Fact]
    public void Batch_resumes_at_saved_index_restarts_on_schema_change_and_reuses_only_current_shards()
    {
        string first = Src("一", "一-楷书-甲.png");
        MakeImage(first);
        MakeImage(Src("二", "二-楷书-乙.png"));
        MakeImage(Src("三", "三-楷书-丙.png"));
        var resume = new BatchResumeStateStore(Directory.CreateDirectory(_work).FullName);
        var schema = new SampleSchemaStateStore(_work);
        using var driver = new WindowDriver(_work);

        // With version 2 saved, the program honours next index 2, so only the third image in scan
        // order, 二, is vectorized and it is the only shard.
        schema.SaveVersion(2);
        resume.SaveNextIndex(2);
        Run("RunBatch", driver.Window, _options);
        Assert.Equal(new[] { "二" }, ShardTimes().Keys);

        // With version 1 saved, the same index is ignored and the batch starts over, giving shards
        // for all three characters.
        schema.SaveVersion(1);
        resume.SaveNextIndex(2);
        Run("RunBatch", driver.Window, _options);
        Dictionary<string, DateTime> before = ShardTimes();
        Assert.Equal(new[] { "一", "三", "二" }, before.Keys.OrderBy(k => k, StringComparer.Ordinal));

        // Inset 8 redraws 一 with a 48-pixel ellipse instead of 32. The write time a minute ahead
        // makes the source newer than its shard.
        MakeImage(first, inset: 8);
        File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddMinutes(1));
        // Waits briefly so that a rewritten shard's write time can differ from the one recorded in
        // before.
        Thread.Sleep(50);
        Run("RunBatch", driver.Window, _options);
        Dictionary<string, DateTime> after = ShardTimes();
        // Only the changed source is vectorized again. The other two shards keep their write
        // times, which shows they were reused.
        Assert.NotEqual(before["一"], after["一"]);
        Assert.Equal(before["二"], after["二"]);
        Assert.Equal(before["三"], after["三"]);
    }

    [Fact]
    public void Unreadable_image_pauses_the_batch_when_pause_was_requested_and_is_skipped_after_the_wait_otherwise()
    {
        // 一 comes first in the scan.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_source, "一")).FullName, "一-楷书-某.png"), "not an image");
        // The unreadable 一 comes first, so with pause requested the first run stops on it. It
        // writes no shard, keeps the next index at 0 and shows no dialog.
        MakeImage(Src("二", "二-楷书-甲.png"));
        using var driver = new WindowDriver(_work) { PauseAtStart = true };

        Run("RunBatch", driver.Window, _options);
        Assert.Equal(0, new BatchResumeStateStore(_work).LoadNextIndex());
        Assert.Empty(new ShardStore(_work).EnumerateShardPaths());
        Assert.Empty(driver.Dialogs);

        // Without a pause, the failing file is skipped, one dialog appears, and only 二 reaches the
        // bezier library.
        Run("RunBatch", driver.Window, _options);
        Assert.Single(driver.Dialogs);
        Assert.Equal(new[] { "二" }, LibraryBinReader.Read(_options.OutputBezierFilePath).Samples.Select(s => s.Character));
    }

    // Pixel (A,R,G,B) before -> after; "changed" says whether the file is rewritten.
    [Theory]
    [InlineData(true, 255, 10, 20, 30, false, 255, 10, 20, 30)]
    [InlineData(true, 254, 0, 0, 0, true, 255, 1, 1, 1)]
    [InlineData(true, 102, 0, 0, 0, true, 255, 153, 153, 153)]
    [InlineData(false, 255, 211, 211, 211, true, 255, 255, 255, 255)]
    [InlineData(false, 255, 210, 210, 210, false, 255, 210, 210, 210)]
    [InlineData(false, 255, 255, 255, 255, false, 255, 255, 255, 255)]
    [InlineData(false, 255, 240, 224, 232, true, 255, 255, 255, 255)]
    [InlineData(false, 255, 241, 224, 232, false, 255, 241, 224, 232)]
    public void Preprocess_rules_at_and_around_their_bounds(bool transparent, int a, int r, int g, int b, bool changed, int ea, int er, int eg, int eb)
    {
        // In TransparentBackground mode the rows match blending over white: alpha 254 black gives
        // 255*(255-254)/255 = 1 per channel, and alpha 102 gives 255*153/255 = 153. In
        // LightGrayPixels mode, gray 211 turns white while 210 stays. (240,224,232), 16 apart
        // between channels, turns white, while (241,224,232), 17 apart, stays. Pure white counts
        // as unchanged.
        string path = Path.Combine(_root, "pixel.png");
        using (var bitmap = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
        {
            bitmap.SetPixel(0, 0, Color.FromArgb(a, r, g, b));
            bitmap.Save(path, ImageFormat.Png);
        }

        byte[] original = File.ReadAllBytes(path);
        // The return value says whether the file was rewritten; true in the data selects
        // TransparentBackground, false selects LightGrayPixels.
        Assert.Equal(changed, (bool)Run("PreprocessImageFile", path, transparent ? PreprocessMode.TransparentBackground : PreprocessMode.LightGrayPixels)!);
        // Identical bytes prove the file was not saved again, not just saved with the same pixels.
        if (!changed)
        {
            Assert.Equal(original, File.ReadAllBytes(path));
        }

        using Bitmap result = BitmapFileLoader.Load(path);
        Color pixel = result.GetPixel(0, 0);
        Assert.Equal(new[] { ea, er, eg, eb }, new int[] { pixel.A, pixel.R, pixel.G, pixel.B });
    }

    [Fact]
    public void Preprocess_rewrites_and_logs_only_changed_images_and_resumes_from_saved_index()
    {
        string a = Src("甲", "甲-楷书-x.png");
        string b = Src("乙", "乙-楷书-x.png");
        string c = Src("丙", "丙-楷书-x.png");
        // 甲 and 丙 each get one light gray pixel at (2,2), of 230 and 220, which the gray rule
        // whitens; 乙 has none.
        MakeImage(a, extra: Color.FromArgb(230, 230, 230));
        MakeImage(b);
        MakeImage(c, extra: Color.FromArgb(220, 220, 220));
        byte[] clean = File.ReadAllBytes(b);
        var state = new PreprocessResumeStateStore(Directory.CreateDirectory(_work).FullName, "preprocess_gray_state.txt");
        string log = Path.Combine(_work, "preprocess_gray_changed.txt");
        using var driver = new WindowDriver(_work);
        // The job reads its folder from this private field, so the test sets it here and no folder
        // picker is involved.
        SetField(driver.Window, "_preprocessDirectory", _source);

        // Scan order: 丙, 乙, 甲 (ordinal); resuming at 1 leaves 丙 alone.
        state.Save(1, Path.GetFullPath(_source));
        // Resuming at 1 processes 乙, which is left alone and counted as skipped, and 甲, which is
        // filled and logged. The label counts all 3 files.
        Run("RunPreprocess", driver.Window, _options, false);
        Assert.Equal(new[] { a }, File.ReadAllLines(log));
        Assert.Equal(new object[] { "甲-楷书-x.png" }, GetField<ListBox>(driver.Window, "_preprocessListBox").Items.Cast<object>());
        Assert.Contains("共 3 张，填充 1 张，跳过 1 张，失败 0 张", GetField<Label>(driver.Window, "_batchActionLabel").Text);
        Assert.Equal(clean, File.ReadAllBytes(b));
        // A finished run resets the state to index 0 with an empty folder.
        Assert.Equal((0, string.Empty), state.Load());

        // This run starts at 0 and pauses after 丙, the first file. 丙 is whitened and appended to
        // the log, and the state saves index 1 with the folder's full path.
        driver.PauseAtStart = true;
        Run("RunPreprocess", driver.Window, _options, false);
        Assert.Equal(new[] { a, c }, File.ReadAllLines(log));
        Assert.Equal((1, Path.GetFullPath(_source)), state.Load());
        using Bitmap fixedImage = BitmapFileLoader.Load(c);
        Assert.Equal(Color.White.ToArgb(), fixedImage.GetPixel(2, 2).ToArgb());
    }

    [Fact]
    public void Refresh_and_temp_copy_take_the_logged_files_under_the_source_folder()
    {
        string one = Src("一", "一-楷书-甲.png");
        string two = Src("二", "二.png");
        string three = Src("三", "三-行书-丙.png");
        string outside = Path.Combine(_root, "other", "四", "四-楷书-丁.png");
        // 一 and 二 get a gray pixel and 三 a transparent background. The file under other lies
        // outside the source folder but still gets its own gray run below.
        MakeImage(one, extra: Color.LightGray);
        MakeImage(two, extra: Color.LightGray);
        MakeImage(three, background: Color.Transparent);
        MakeImage(outside, extra: Color.LightGray);
        var shards = new ShardStore(Directory.CreateDirectory(_work).FullName);
        using var driver = new WindowDriver(_work);
        SetField(driver.Window, "_preprocessDirectory", _source);
        // These three runs fill the change logs: a gray run and a transparent run for the source
        // folder, then a gray run for the other folder.
        Run("RunPreprocess", driver.Window, _options, false);
        Run("RunPreprocess", driver.Window, _options, true);
        SetField(driver.Window, "_preprocessDirectory", Path.Combine(_root, "other"));
        Run("RunPreprocess", driver.Window, _options, false);
        // 二 was confirmed by hand in an earlier batch: refresh keeps that answer.
        shards.Save(new ImageVectorizer(250).Process(SourceImageInfo.Parse(_source, two).WithManualMetadata("隶书", "乙")).Shard);

        string originals = Path.Combine(_root, "originals");
        // The copy target is set on the options object through reflection, so the copy goes to a
        // folder inside the temp root.
        typeof(BuilderOptions).GetProperty(nameof(BuilderOptions.TempCopyTargetDirectory))!.SetValue(_options, originals);
        Run("RunTempCopy", driver.Window, _options);
        // Only 一 and 二 are copied, keeping their paths relative to the source folder, and the
        // status line counts one file as skipped.
        Assert.Equal(new[] { Path.Combine("一", "一-楷书-甲.png"), Path.Combine("二", "二.png") },
            Directory.GetFiles(originals, "*", SearchOption.AllDirectories).Select(f => f.Substring(originals.Length + 1)).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Contains("已复制 2 张，跳过 1 张，失败 0 张", GetField<Label>(driver.Window, "_batchActionLabel").Text);

        // Refresh re-vectorizes the three logged files under the source folder. No prompt appears
        // for 二 because its stored shard already holds the manual answer.
        Run("RunRefreshCache", driver.Window, _options);
        Assert.Contains("重新矢量化 3 张，跳过 1 张，失败 0 张", GetField<Label>(driver.Window, "_batchActionLabel").Text);
        Assert.Equal(0, driver.Prompts);
        // Every refreshed source has a shard that TryLoadCurrent accepts.
        Assert.All(new[] { one, two, three }, f => Assert.True(shards.TryLoadCurrent(SourceImageInfo.Parse(_source, f), out _)));
        Assert.Equal(new[] { "一/楷书/甲", "三/行书/丙", "二/隶书/乙" },
            LibraryBinReader.Read(_options.OutputBezierFilePath).Samples.Select(s => $"{s.Character}/{s.Font}/{s.Artist}").OrderBy(s => s, StringComparer.Ordinal));
    }

    [Fact]
    public void Missing_glyph_query_checks_gb2312_level_one_and_writes_the_missing_ones()
    {
        // The level one list comes from the program itself: 3755 distinct characters, each
        // starting in the range U+4E00 to U+9FA5.
        var characters = (List<string>)Run("LoadGb2312LevelOneCharacters")!;
        Assert.Equal(3755, characters.Distinct().Count());
        Assert.Equal(("啊", "座"), (characters[0], characters[^1]));
        Assert.All(characters, c => Assert.InRange(c[0], '\u4E00', '\u9FA5'));

        MakeImage(Src("一", "一-楷书-甲.png"));
        MakeImage(Src("永", "永-行书-乙.png"));
        // 丨 is in the library but not in the level one list. Only 一 and 永 therefore leave the
        // missing file: 3755 - 2 = 3753.
        MakeImage(Src("丨", "丨-行书-乙.png"));
        var shards = new ShardStore(Directory.CreateDirectory(_work).FullName);
        foreach (string file in Directory.GetFiles(_source, "*.png", SearchOption.AllDirectories))
        {
            shards.Save(new ImageVectorizer(250).Process(SourceImageInfo.Parse(_source, file)).Shard);
        }

        new DatabaseBuilder(shards).Build(_options.OutputContourFilePath, _options.OutputBezierFilePath);
        using var driver = new WindowDriver(_work);
        Run("RunMissingGlyphQuery", driver.Window, _options);
        string[] missing = File.ReadAllLines(Path.Combine(_work, "missing_glyphs.txt"));
        // The missing file keeps the list's order.
        Assert.Equal(characters.Where(c => c != "一" && c != "永"), missing);
        Assert.Contains("共查询 3755 个汉字，空缺 3753 个", GetField<Label>(driver.Window, "_batchActionLabel").Text);
    }

    [Fact]
    public void Add_missing_vectorizes_the_chosen_folder_into_the_store_and_rebuilds_the_libraries()
    {
        string folder = Path.Combine(_root, "new", "龙");
        // The chosen folder lies outside the source folder, and 一 already has a shard before the
        // job runs.
        MakeImage(Path.Combine(folder, "龙-楷书-甲.png"));
        MakeImage(Path.Combine(folder, "龙-行书-乙.png"));
        MakeImage(Src("一", "一-楷书-甲.png"));
        var shards = new ShardStore(Directory.CreateDirectory(_work).FullName);
        shards.Save(new ImageVectorizer(250).Process(SourceImageInfo.Parse(_source, Src("一", "一-楷书-甲.png"))).Shard);
        // A file that is not a shard, placed among the stored ones, must be reported and skipped
        // without stopping the rebuild.
        File.WriteAllText(Path.Combine(_work, "shards", "broken.bin"), "not a shard");
        using var driver = new WindowDriver(_work);
        SetField(driver.Window, "_addMissingDirectory", folder);

        Run("RunAddMissingGlyph", driver.Window, _options);
        // Messages holds each dialog's body text, so the report of the one unreadable shard is
        // found there.
        Assert.Contains(driver.Messages, message => message.Contains("跳过无法读取的分片 1 个"));
        Assert.Equal(new[] { "一/楷书", "龙/楷书", "龙/行书" },
            LibraryBinReader.Read(_options.OutputBezierFilePath).Samples.Select(s => $"{s.Character}/{s.Font}").OrderBy(s => s, StringComparer.Ordinal));

        // Running again on the same folder adds nothing, and both 龙 images are counted as skipped.
        Run("RunAddMissingGlyph", driver.Window, _options);
        Assert.Contains("入库 0 张，跳过 2 张，失败 0 张", GetField<Label>(driver.Window, "_batchActionLabel").Text);
    }

    [Fact]
    public void Delete_cache_removes_the_shards_from_before_today_in_the_work_folder_the_program_was_started_with()
    {
        // Shards sit one folder below shards, so the deletion has to search subfolders.
        string shards = Directory.CreateDirectory(Path.Combine(_work, "shards", "ab")).FullName;
        foreach (string name in new[] { "old1.bin", "old2.bin", "today.bin" })
        {
            File.WriteAllText(Path.Combine(shards, name), name);
        }

        // old2 is dated one second before midnight today, the latest time still before today;
        // today.bin keeps its current time.
        File.SetLastWriteTime(Path.Combine(shards, "old1.bin"), DateTime.Today.AddDays(-1));
        File.SetLastWriteTime(Path.Combine(shards, "old2.bin"), DateTime.Today.AddSeconds(-1));
        // Yes answers the confirmation box that the delete button shows.
        using var driver = new WindowDriver(_work) { Answer = DialogResult.Yes };

        // The button is clicked on the window without going through Program, so it uses the work
        // folder the window was created with.
        GetField<Button>(driver.Window, "_deleteCacheButton").PerformClick();
        Assert.Equal(new[] { "today.bin" }, Directory.GetFiles(shards).Select(Path.GetFileName));
        Assert.Equal("已删除今天之前的缓存文件 2 个。", GetField<Label>(driver.Window, "_batchActionLabel").Text);
    }

    [Fact]
    public void Command_line_sets_folders_and_threshold_refuses_unknown_arguments_and_simplified_mode_follows_the_source_folder()
    {
        // Values are kept as given, relative paths included, and the threshold is parsed as a
        // byte.
        BuilderOptions options = BuilderOptions.Parse(new[] { "--source", _source, "--output-dir", "out", "--work-dir", "work", "--threshold", "128" });
        Assert.Equal((_source, "out", "work", (byte)128), (options.SourceDirectory, options.OutputDirectory, options.WorkDirectory, options.BlackThreshold));
        Assert.Equal("未知参数：--fast", Assert.Throws<InvalidOperationException>(() => BuilderOptions.Parse(new[] { "--fast" })).Message);
        Assert.Equal("参数 --work-dir 缺少值。", Assert.Throws<InvalidOperationException>(() => BuilderOptions.Parse(new[] { "--work-dir" })).Message);
        // StartupMode is shared static state, so the finally block restores valid options whatever
        // the assertion does.
        try
        {
            // A source folder that does not exist switches the program to simplified mode.
            StartupMode.Initialize(BuilderOptions.Parse(new[] { "--source", Path.Combine(_root, "absent") }));
            Assert.True(StartupMode.IsSimplified);
        }
        finally
        {
            StartupMode.Initialize(options);
        }

        Assert.False(StartupMode.IsSimplified);
    }

    [Fact]
    public void Bezier_test_tab_shows_the_contours_and_control_points_follow_the_slider()
    {
        string path = Src("一", "一-楷书-甲.png");
        MakeImage(path);
        using var driver = new WindowDriver(_work);
        // LoadBezierTestImage is a private instance method, reached through reflection.
        typeof(PreviewWindow).GetMethod("LoadBezierTestImage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(driver.Window, new object[] { path });
        Label count = GetField<Label>(driver.Window, "_controlPointCountLabel");
        string smooth = count.Text;
        // Moving the slider to 5 must change the control point count shown, and the earlier text
        // must be a positive count.
        GetField<TrackBar>(driver.Window, "_smoothTrackBar").Value = 5;
        Assert.Matches("^控制点数量：[1-9][0-9]*$", smooth);
        Assert.NotEqual(smooth, count.Text);
        // The single ellipse gives one contour at the image's 64x64 size.
        Assert.StartsWith("尺寸：64x64    轮廓数：1", GetField<Label>(driver.Window, "_testStatusLabel").Text);
    }

    private string Src(string character, string fileName) => Path.Combine(_source, character, fileName);

    /// <summary>
    /// Maps each character to its shard's UTC write time; a second shard for the same character
    /// would overwrite the first entry.
    /// </summary>
    private Dictionary<string, DateTime> ShardTimes()
    {
        var store = new ShardStore(_work);
        var times = new Dictionary<string, DateTime>();
        foreach (string path in store.EnumerateShardPaths())
        {
            Assert.True(store.TryReadSource(path, out SourceImageInfo? source));
            times[source!.Character] = File.GetLastWriteTimeUtc(path);
        }

        return times;
    }

    /// <summary>
    /// With the default inset 16, the ellipse fills 32x32 pixels centred in the 64x64 image. The
    /// optional extra pixel at (2,2) stays on the background at the insets used here.
    /// </summary>
    private static void MakeImage(string path, int inset = 16, Color? background = null, Color? extra = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new Bitmap(64, 64, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Without anti-aliasing, the ellipse edge has only black and background pixels, so no
            // stray gray pixel reaches the preprocess rules.
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.Clear(background ?? Color.White);
            graphics.FillEllipse(Brushes.Black, inset, inset, 64 - 2 * inset, 64 - 2 * inset);
        }

        if (extra is Color color)
        {
            bitmap.SetPixel(2, 2, color);
        }

        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Calls a non-public static Program method by name; reflection wraps anything it throws in a
    /// TargetInvocationException.
    /// </summary>
    private static object? Run(string method, params object[] args)
    {
        try
        {
            return ProgramType.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        }
        catch (TargetInvocationException ex)
        {
            // Rethrows the inner exception with its own type and stack trace, so Assert.Throws and
            // the test output see the real failure.
            ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
            // Never reached; it only gives the compiler a statement that ends this path.
            throw;
        }
    }

    /// <summary>
    /// Finds only fields declared on the object's runtime type. A wrong name fails with a
    /// NullReferenceException.
    /// </summary>
    private static T GetField<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    private static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(target, value);

    // Plays the user: closes message boxes, answers the metadata prompt (隶书 / 乙), clicks 暂停 as soon as a job enables it.
    private sealed class WindowDriver : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread only while messages are pumped, so the
        /// driver acts only while a job or a modal box pumps them.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 40 };

        public WindowDriver(string workDirectory)
        {
            Window = new PreviewWindow(250, workDirectory);
            Window.Show();
            Button pause = GetField<Button>(Window, "_pauseButton");
            // The handler runs on every Enabled change but clicks only when a pause was requested
            // and the button has become enabled. It then clears the request, so only the first job
            // is paused.
            pause.EnabledChanged += (_, _) =>
            {
                if (PauseAtStart && pause.Enabled)
                {
                    PauseAtStart = false;
                    pause.PerformClick();
                }
            };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        public PreviewWindow Window { get; }

        public bool PauseAtStart { get; set; }

        /// <summary>
        /// The DialogResult given to every dialog the driver closes; tests set Yes where a
        /// confirmation must be accepted.
        /// </summary>
        public DialogResult Answer { get; set; } = DialogResult.OK;

        public int Prompts { get; private set; }

        /// <summary>
        /// Titles of the closed dialogs, in order; Messages holds their body text at the same
        /// positions.
        /// </summary>
        public List<string> Dialogs { get; } = new();

        public List<string> Messages { get; } = new();

        public void Dispose()
        {
            _timer.Dispose();
            Window.Dispose();
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // The list is copied first because closing a form removes it from
            // Application.OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != Window).ToList())
            {
                Dialogs.Add(form.Text);
                // The message box form keeps its text in a private msgbox_text field, and any
                // other form records an empty string.
                Messages.Add(form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? string.Empty);
                form.DialogResult = Answer;
                form.Close();
            }

            // The _manualConfirmRequested check keeps later ticks from answering a prompt whose
            // confirm has already been clicked.
            if (GetField<Panel>(Window, "_manualPanel").Visible && !GetField<bool>(Window, "_manualConfirmRequested"))
            {
                GetField<Dictionary<string, RadioButton>>(Window, "_fontRadioButtons")["隶书"].Checked = true;
                GetField<TextBox>(Window, "_artistTextBox").Text = "乙";
                GetField<Button>(Window, "_confirmButton").PerformClick();
                Prompts++;
            }
        }
    }
}
