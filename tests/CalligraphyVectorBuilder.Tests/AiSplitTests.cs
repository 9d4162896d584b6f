/*
 * Runs the AI split job against an in-process StandInServer, whose chat endpoint answers with the
 * ink boxes it finds from dark pixels, then tests the parser, the address completion and the
 * settings store directly. xUnit builds a new instance for each test, so each test gets its own
 * GUID-named temp folder. The raw answer, settings and history files sit at fixed shared paths.
 * Dispose deletes them along with the folder, since some tests assert that they do not exist yet.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using CalligraphyVectorBuilder;
using ShufaApiStandIn;
using Xunit;

namespace CalligraphyVectorBuilder.Tests;

// The AI split tab: the job against the vision-model stand-in, then the rules the page adds.
public sealed class AiSplitTests : IDisposable
{
    /// <summary>
    /// The success test reads the model's raw answer here, the blank test expects exactly "[]", and
    /// the validation tests expect the file to be absent.
    /// </summary>
    private static readonly string RawAnswerPath = Path.Combine(BuilderOptions.DefaultWorkDirectory, "ai_split_last_response.txt");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ai-split-tests-" + Guid.NewGuid().ToString("N"));

    public AiSplitTests()
    {
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        // Recursive delete also removes the server data folder and the out folder that the tests
        // create under _root.
        Directory.Delete(_root, true);
        foreach (var path in new[] { RawAnswerPath, AiSplitSettingsStore.SettingsPath, AiSplitSettingsStore.HistoryPath }.Where(File.Exists))
        {
            File.Delete(path);
        }
    }

    // Two columns of two ink blocks each on white; the right column is read first.
    private string DrawImage(string name, params Rectangle[] inks)
    {
        var path = Path.Combine(_root, name);
        // The 300×260 canvas is the same size that the parser tests pass to
        // AiSegmentationParser.Parse.
        using var image = new Bitmap(300, 260);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.Clear(Color.White);
            foreach (var ink in inks)
            {
                graphics.FillRectangle(Brushes.Black, ink);
            }
        }

        image.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// OutputDirectory lies under _root, so Dispose removes it, and the blank test can check that
    /// it was never created.
    /// </summary>
    private AiSplitSettings SettingsFor(string baseUrl) => new()
    {
        BaseUrl = baseUrl,
        Model = "stand-in",
        OutputDirectory = Path.Combine(_root, "out"),
        TimeoutSeconds = 60
    };

    [Fact]
    public async Task SplitWritesEachInkBoxAsDescribedPngBesideJsonAndLines()
    {
        // The chat endpoint ignores the user and password, and port 0 picks a free loopback port.
        using var server = new StandInServer(0, Path.Combine(_root, "server"), "admin", "secret");
        server.Start();
        // The right column spans x 200–260, and its row gap y 90–140 (50 rows) is wider than 60/5
        // = 12. The left column spans x 40–110, and its gap y 80–150 exceeds 70/5 = 14. The
        // columns are therefore read right to left and split top to bottom. The left boxes are
        // then trimmed to their own ink, which gives 40–90 and 40–110.
        var image = DrawImage("poem.png",
            new Rectangle(200, 20, 60, 70), new Rectangle(200, 140, 60, 80),
            new Rectangle(40, 30, 50, 50), new Rectangle(40, 150, 70, 60));

        // The bare root address is completed to {root}/v1/chat/completions.
        var result = await AiSplitPage.SplitAsync(SettingsFor(server.BaseUrl), image, " 静夜思 ", "李白", "行书", CancellationToken.None);
        using var _ = result.Image;

        // The boxes match the drawn rectangles exactly, because the answer is in pixels of the
        // same image.
        Assert.Equal(
            [new Rectangle(200, 20, 60, 70), new Rectangle(200, 140, 60, 80), new Rectangle(40, 30, 50, 50), new Rectangle(40, 150, 70, 60)],
            result.Boxes.Select(box => box.Bounds));
        Assert.Equal(Path.Combine(_root, "out", "静夜思-李白-行书"), result.OutputDirectory);

        // No text in the stand-in's answer: the parser names each glyph 字, made unique by AiSplitWriter.
        var pngs = Directory.GetFiles(result.OutputDirectory, "*.png").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
        // Ordinal order puts '(' (0x28) before '.' (0x2E), so the unsuffixed name sorts last even
        // though the first box took it.
        Assert.Equal(["字-行书-李白(2).png", "字-行书-李白(3).png", "字-行书-李白(4).png", "字-行书-李白.png"], pngs);
        // The (2) file is taken to be the second box: its 60×80 size and its stored position
        // 200,140,260,220 (200+60, 140+80) confirm this.
        var second = Path.Combine(result.OutputDirectory, "字-行书-李白(2).png");
        using (var crop = new Bitmap(second))
        {
            Assert.Equal(new Size(60, 80), crop.Size);
        }

        // Reading the PNG bytes as text finds the iTXt chunk type followed by its Description
        // keyword and the UTF-8 position note.
        var pngText = Encoding.UTF8.GetString(File.ReadAllBytes(second));
        Assert.Contains("iTXtDescription", pngText);
        Assert.Contains("原图位置：200,140,260,220", pngText);

        var lines = File.ReadAllLines(Path.Combine(result.OutputDirectory, "静夜思-李白-行书.txt"));
        // Each line gives text, left, top, right, bottom, in box order.
        Assert.Equal(["字,200,20,260,90", "字,200,140,260,220", "字,40,30,90,80", "字,40,150,110,210"], lines);
        Assert.Contains("\"bbox\"", File.ReadAllText(Path.Combine(result.OutputDirectory, "静夜思-李白-行书.json")));
        Assert.Contains("bbox", File.ReadAllText(RawAnswerPath));
    }

    [Fact]
    public async Task AnswerWithoutBoxesReportsParserMessageAndKeepsRawAnswer()
    {
        using var server = new StandInServer(0, Path.Combine(_root, "server"), "admin", "secret");
        server.Start();
        // The blank image has no dark pixels, so the server's answer content is the empty array
        // "[]". The "/v1" suffix exercises the other address completion.
        var blank = DrawImage("blank.png");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AiSplitPage.SplitAsync(SettingsFor(server.BaseUrl + "/v1"), blank, "空白", "佚名", "楷书", CancellationToken.None));

        // Only the start of the message is fixed.
        Assert.StartsWith("没有从大模型返回内容中解析到有效的文字坐标", error.Message);
        Assert.Equal("[]", File.ReadAllText(RawAnswerPath));
        // No output folder is made when no box is parsed.
        Assert.False(Directory.Exists(Path.Combine(_root, "out")));
    }

    [Fact]
    public void ObjectWrappingTheGlyphArrayGivesEveryBox()
    {
        // The glyph array is wrapped in an object, with a text field for each glyph. The corners
        // [[200,20],[260,90]] become Rectangle(200, 20, 60, 70).
        const string answer = "{\"glyphs\":[{\"text\":\"床\",\"bbox\":[[200,20],[260,90]]},{\"text\":\"前\",\"bbox\":[[40,30],[90,80]]}]}";

        var boxes = AiSegmentationParser.Parse(answer, new Size(300, 260));

        Assert.Equal([("床", new Rectangle(200, 20, 60, 70)), ("前", new Rectangle(40, 30, 50, 50))], boxes.Select(box => (box.Text, box.Bounds)));

        // Another number in a glyph object is not part of its box.
        var indexed = AiSegmentationParser.Parse("[{\"index\": 1, \"text\": \"床\", \"bbox\": [200, 20, 260, 90]}]", new Size(300, 260));
        Assert.Equal(("床", new Rectangle(200, 20, 60, 70)), indexed.Select(box => (box.Text, box.Bounds)).Single());
    }

    [Theory]
    [InlineData("", "poem.png", "请填写诗词标题。")]
    [InlineData("静夜思", "missing.png", "请选择存在的图片文件或填写图片链接。")]
    public async Task EmptyTitleOrMissingImageIsReportedBeforeSending(string title, string imageName, string message)
    {
        var image = imageName.Length == 0 ? string.Empty : Path.Combine(_root, imageName);
        if (imageName == "poem.png")
        {
            // Only poem.png is drawn, so missing.png stays absent.
            DrawImage(imageName, new Rectangle(10, 10, 20, 20));
        }

        // Nothing listens on port 9: a request sent would fail differently.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AiSplitPage.SplitAsync(SettingsFor("http://127.0.0.1:9"), image, title, "李白", "行书", CancellationToken.None));

        Assert.Equal(message, error.Message);
        // The absence of a raw-answer file shows that no request was sent.
        Assert.False(File.Exists(RawAnswerPath));
    }

    [Theory]
    [InlineData("api.example.com", "https://api.example.com/v1/chat/completions")]
    [InlineData("https://api.example.com/", "https://api.example.com/v1/chat/completions")]
    [InlineData("http://127.0.0.1:8080/v1", "http://127.0.0.1:8080/v1/chat/completions")]
    [InlineData("https://host/api/chat/completions", "https://host/api/chat/completions")]
    [InlineData("", "")]
    public void BaseAddressIsCompletedToChatCompletions(string baseUrl, string expected)
    {
        Assert.Equal(expected, new AiSplitSettings { BaseUrl = baseUrl }.ChatCompletionsUrl);
    }

    [Fact]
    public void SettingsAndModelHistoryRoundTrip()
    {
        // This relies on Dispose having removed any settings and history left by earlier tests.
        Assert.Equal(AiSplitSettingsStore.DefaultOutputDirectory, AiSplitSettingsStore.Load().OutputDirectory);
        Assert.Empty(AiSplitSettingsStore.LoadHistory());

        AiSplitSettingsStore.Save(new AiSplitSettings { BaseUrl = "https://a.example/v1", ApiKey = "k1", Model = "qwen-vl", OutputDirectory = "/out/a", TimeoutSeconds = 120 });
        AiSplitSettingsStore.Save(new AiSplitSettings { BaseUrl = "https://b.example", ApiKey = "k2", Model = "gpt-4o", OutputDirectory = "/out/b", TimeoutSeconds = 300 });
        // The third save repeats the model qwen-vl with a new key and folder. Load returns this
        // latest save, and the history keeps qwen-vl once, ahead of gpt-4o.
        AiSplitSettingsStore.Save(new AiSplitSettings { BaseUrl = "https://a.example/v1", ApiKey = "k3", Model = "qwen-vl", OutputDirectory = "/out/c", TimeoutSeconds = 600 });

        var loaded = AiSplitSettingsStore.Load();
        Assert.Equal(("https://a.example/v1", "k3", "qwen-vl", "/out/c", 600),
            (loaded.BaseUrl, loaded.ApiKey, loaded.Model, loaded.OutputDirectory, loaded.TimeoutSeconds));
        // The latest model first, each model once, with its newest address and key.
        Assert.Equal([("qwen-vl", "https://a.example/v1", "k3"), ("gpt-4o", "https://b.example", "k2")],
            AiSplitSettingsStore.LoadHistory().Select(p => (p.Model, p.BaseUrl, p.ApiKey)));

        // In this hand-written file, timeoutSeconds=5 loads as 10 and an empty outputDirectory
        // falls back to the default.
        File.WriteAllText(AiSplitSettingsStore.SettingsPath, "model=m\ntimeoutSeconds=5\noutputDirectory=\n");
        loaded = AiSplitSettingsStore.Load();
        Assert.Equal(("m", 10, AiSplitSettingsStore.DefaultOutputDirectory), (loaded.Model, loaded.TimeoutSeconds, loaded.OutputDirectory));
    }
}
