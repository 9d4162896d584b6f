/*
 * Sends a calligraphy image and a prompt to an OpenAI-compatible chat model, parses the character
 * boxes it returns, and writes one PNG per character. The page collects an image path or link, a
 * title, a calligrapher and a script style, and the start button calls SplitAsync. SplitAsync
 * loads the image bytes, builds the prompt, calls RequestContentAsync, hands the reply to
 * AiSegmentationParser, and has WriteGlyphs save the crops and coordinate files. On success the
 * page shows the annotated copy from DrawBoxes and disposes the original bitmap. The _running flag
 * and the disabled buttons keep one split at a time.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace CalligraphyVectorBuilder;

/// <summary>
/// AI分割图片：把书法作品图片和提示词发给大模型，按返回的文字坐标把每个字切成单字 PNG。
/// </summary>
internal sealed class AiSplitPage : UserControl
{
    /// <summary>
    /// The chosen script style is stored in UiSettingsStore under this key, so the combo box
    /// reopens on the last choice.
    /// </summary>
    private const string FontSettingKey = "ai_split.font";
    private const string DefaultFontOption = "楷书";
    /// <summary>
    /// A saved value that is not in this list falls back to DefaultFontOption when the page is
    /// built.
    /// </summary>
    private static readonly string[] FontOptions = ["行书", "楷书", "篆体", "隶书", "草书", "其它"];

    private readonly TextBox _imageTextBox;
    private readonly TextBox _titleTextBox;
    private readonly TextBox _calligrapherTextBox;
    private readonly ComboBox _fontComboBox;
    private readonly Button _startButton;
    private readonly Button _settingsButton;
    private readonly Label _statusLabel;
    private readonly PictureBox _pictureBox;

    /// <summary>
    /// Replaced only when the settings dialog returns OK; each split uses the instance that is
    /// current when the button is pressed.
    /// </summary>
    private AiSplitSettings _settings;
    /// <summary>
    /// Stops a second click from starting a parallel split while the awaited request is still
    /// running.
    /// </summary>
    private bool _running;

    public AiSplitPage()
    {
        BackColor = Color.White;
        _settings = AiSplitSettingsStore.Load();

        _imageTextBox = new TextBox { Width = 420, Margin = new Padding(0, 6, 8, 0) };
        var browseButton = new Button { Text = "选择图片…", AutoSize = true, Margin = new Padding(0, 4, 8, 0) };
        browseButton.Click += OnBrowseButtonClick;

        var imagePanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 4, 12, 0), WrapContents = false };
        imagePanel.Controls.Add(CreateFieldLabel("图片文件或链接："));
        imagePanel.Controls.Add(_imageTextBox);
        imagePanel.Controls.Add(browseButton);

        _titleTextBox = new TextBox { Width = 180, Margin = new Padding(0, 6, 16, 0) };
        _calligrapherTextBox = new TextBox { Width = 120, Margin = new Padding(0, 6, 16, 0) };
        _fontComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Margin = new Padding(0, 5, 16, 0) };
        _fontComboBox.Items.AddRange(FontOptions);
        var savedFont = UiSettingsStore.Get(FontSettingKey, DefaultFontOption);
        // The check is ordinal, so a saved value that differs in any character from an option is
        // treated as unknown and replaced by the default.
        _fontComboBox.SelectedItem = FontOptions.Contains(savedFont, StringComparer.Ordinal) ? savedFont : DefaultFontOption;
        // Every selection change rewrites the UI settings file at once, so closing the page needs
        // no separate save.
        _fontComboBox.SelectedIndexChanged += (_, _) => UiSettingsStore.Set(FontSettingKey, SelectedFont);

        _startButton = new Button { Text = "开始分割", AutoSize = true, Margin = new Padding(0, 4, 8, 0) };
        _startButton.Click += OnStartButtonClick;
        _settingsButton = new Button { Text = "AI 参数设置", AutoSize = true, Margin = new Padding(0, 4, 8, 0) };
        _settingsButton.Click += OnSettingsButtonClick;

        var infoPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 4, 12, 0), WrapContents = false };
        infoPanel.Controls.Add(CreateFieldLabel("诗词标题："));
        infoPanel.Controls.Add(_titleTextBox);
        infoPanel.Controls.Add(CreateFieldLabel("书法家："));
        infoPanel.Controls.Add(_calligrapherTextBox);
        infoPanel.Controls.Add(CreateFieldLabel("书体："));
        infoPanel.Controls.Add(_fontComboBox);
        infoPanel.Controls.Add(_startButton);
        infoPanel.Controls.Add(_settingsButton);

        _statusLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            Padding = new Padding(14, 4, 12, 0),
            ForeColor = Color.FromArgb(90, 100, 120),
            Text = "请选择书法作品图片，填写诗词标题、书法家和书体后点击“开始分割”。"
        };

        _pictureBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(245, 246, 248) };

        // WinForms docks controls in reverse order of addition. The Top panels added after the
        // picture box therefore stack with imagePanel topmost, then infoPanel, then the status
        // label. The Fill picture box takes the space that is left.
        Controls.Add(_pictureBox);
        Controls.Add(_statusLabel);
        Controls.Add(infoPanel);
        Controls.Add(imagePanel);
    }

    /// <summary>
    /// Falls back to the default when nothing is selected, so neither SplitAsync nor the settings
    /// key ever receives null.
    /// </summary>
    private string SelectedFont => _fontComboBox.SelectedItem as string ?? DefaultFontOption;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The picture box does not dispose its image, so the last bitmap shown is disposed
            // here; earlier ones are disposed by ShowImage as they are replaced.
            _pictureBox.Image?.Dispose();
        }

        base.Dispose(disposing);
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

    private void OnBrowseButtonClick(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "选择书法作品图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|所有文件|*.*"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _imageTextBox.Text = dialog.FileName;
        try
        {
            // This only previews the file and reports its size. SplitAsync reads the source again
            // from the text box, so a link typed into the box is never previewed.
            var image = BitmapFileLoader.Load(dialog.FileName);
            ShowImage(image);
            _statusLabel.Text = $"已选择图片：{image.Width}×{image.Height} 像素。";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "无法读取图片：" + ex.Message;
        }
    }

    private void OnSettingsButtonClick(object? sender, EventArgs e)
    {
        using var dialog = new AiSplitSettingsDialog(_settings);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The dialog's settings replace the current ones and are written to disk, which also
        // updates the model history. The save counts as one use of the settings command.
        _settings = dialog.Settings;
        AiSplitSettingsStore.Save(_settings);
        CommandUsageStore.RecordUsage(CommandUsageStore.AiSplitSettingsCommand, 1);
        _statusLabel.Text = $"AI 参数已保存：模型 {_settings.Model}，接口 {_settings.ChatCompletionsUrl}";
    }

    private async void OnStartButtonClick(object? sender, EventArgs e)
    {
        if (_running)
        {
            return;
        }

        // Only the base URL and the model are required; an empty API key is allowed and just sends
        // no Authorization header.
        if (_settings.BaseUrl.Trim().Length == 0 || _settings.Model.Trim().Length == 0)
        {
            _statusLabel.Text = "请先点击“AI 参数设置”填写接口地址和模型名称。";
            return;
        }

        _running = true;
        _startButton.Enabled = false;
        _settingsButton.Enabled = false;
        // Clearing the preview disposes the old bitmap before the long request begins.
        ShowImage(null);
        _statusLabel.Text = $"正在请求大模型 {_settings.Model}，请稍候（最长等待 {_settings.TimeoutSeconds} 秒）…";
        try
        {
            // With CancellationToken.None only the timeout inside SplitAsync can end the wait; its
            // TimeoutException reaches the catch below and its message is shown.
            var result = await SplitAsync(_settings, _imageTextBox.Text, _titleTextBox.Text, _calligrapherTextBox.Text,
                SelectedFont, CancellationToken.None);
            // DrawBoxes draws on its own canvas, so the original bitmap in the result is disposed
            // right after, and the canvas now belongs to the picture box.
            ShowImage(DrawBoxes(result.Image, result.Boxes));
            result.Image.Dispose();
            // Usage is counted as the number of characters produced, not the number of runs.
            CommandUsageStore.RecordUsage(CommandUsageStore.AiSplitCommand, result.Boxes.Count);
            _statusLabel.Text = $"分割完成：{result.Boxes.Count} 个字，已保存到 {result.OutputDirectory}";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "AI 分割失败：" + ex.Message;
        }
        finally
        {
            // Runs after both success and failure, so the page always becomes usable again.
            _running = false;
            _startButton.Enabled = true;
            _settingsButton.Enabled = true;
        }
    }

    private void ShowImage(Image? image)
    {
        // The new image is assigned before the old one is disposed, so the control never paints a
        // disposed bitmap.
        var old = _pictureBox.Image;
        _pictureBox.Image = image;
        old?.Dispose();
    }

    /// <summary>
    /// 完成一次分割：读取图片（文件或链接），请求大模型，保存原始返回，解析坐标，
    /// 把每个字写成单字 PNG，并在同一文件夹写坐标 JSON 和标准坐标行。
    /// 标题为空或图片缺失时在发送前报错；解析不到坐标时抛出解析器的说明。
    /// </summary>
    internal static async Task<AiSplitResult> SplitAsync(AiSplitSettings settings, string imageSource, string poemTitle,
        string calligrapher, string font, CancellationToken token)
    {
        // Inputs are trimmed before validation, so a title made only of spaces fails the check
        // below.
        poemTitle = poemTitle.Trim();
        calligrapher = calligrapher.Trim();
        imageSource = imageSource.Trim();
        if (poemTitle.Length == 0)
        {
            throw new InvalidOperationException("请填写诗词标题。");
        }

        var isLink = imageSource.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || imageSource.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        // && binds tighter than ||, so this rejects an empty source or a non-link that does not
        // exist on disk.
        if (imageSource.Length == 0 || !isLink && !File.Exists(imageSource))
        {
            throw new InvalidOperationException("请选择存在的图片文件或填写图片链接。");
        }

        // The linked source lets either the caller's token or the settings timeout cancel both the
        // download and the model request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds));
        try
        {
            // A link is downloaded under the same timeout. A file is read whole, and its extension
            // later picks the media type of the data URI.
            var (bytes, extension) = isLink
                ? await AiImageDownloader.DownloadAsync(imageSource, timeout.Token).ConfigureAwait(false)
                : (File.ReadAllBytes(imageSource), Path.GetExtension(imageSource));
            // The image is decoded before the request, so an unreadable image fails without
            // calling the model. Its size also goes into the prompt so that the model answers in
            // the same pixel space.
            var image = LoadBitmap(bytes);
            try
            {
                var prompt = BuildPrompt(image.Size, poemTitle, calligrapher, font);
                var content = await RequestContentAsync(settings, bytes, extension, prompt, timeout.Token).ConfigureAwait(false);
                // SaveRawContent runs before Parse, so it receives the reply even when parsing
                // then throws.
                AiSegmentationParser.SaveRawContent(content);
                var boxes = AiSegmentationParser.Parse(content, image.Size);
                var directory = WriteGlyphs(image, boxes, settings.OutputDirectory, poemTitle, calligrapher, font);
                return new AiSplitResult(image, boxes, directory);
            }
            catch
            {
                // On any failure after decoding, the bitmap is released here; on success it passes
                // to the caller inside AiSplitResult.
                image.Dispose();
                throw;
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The filter matches only when the caller's token was not cancelled. A cancellation
            // caused by CancelAfter is therefore reported as a timeout, while a cancellation by
            // the caller propagates unchanged.
            throw new TimeoutException($"等待大模型返回超过 {settings.TimeoutSeconds} 秒，已放弃。");
        }
    }

    private static Bitmap LoadBitmap(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        using var decoded = Image.FromStream(stream);
        // A GDI+ image decoded from a stream needs that stream to stay open. Copying it into a new
        // Bitmap lets both the stream and the decoded image be disposed here.
        return new Bitmap(decoded);
    }

    private static string BuildPrompt(Size imageSize, string poemTitle, string calligrapher, string font)
    {
        // The prompt states the exact pixel size and asks for top-left and bottom-right corners,
        // so the parser can read coordinates in the bitmap's own space.
        return $"这是一幅书法作品图片，宽 {imageSize.Width} 像素、高 {imageSize.Height} 像素。"
            + $"作品：《{poemTitle}》，书法家：{calligrapher}，书体：{font}。"
            + "请按阅读顺序（竖排从右到左、从上到下）找出图中的每一个字（不含印章），"
            + "只返回 JSON 数组，每个字一项，格式为 {\"text\":\"字\",\"bbox\":[[x1,y1],[x2,y2]]}，"
            + "其中 [x1,y1] 是该字左上角、[x2,y2] 是右下角在原图中的像素坐标。不要返回其它文字。";
    }

    /// <summary>以 OpenAI 兼容的 chat/completions 格式发送图片和提示词，返回模型回答的文本。</summary>
    private static async Task<string> RequestContentAsync(AiSplitSettings settings, byte[] imageBytes, string extension,
        string prompt, CancellationToken token)
    {
        // The body is one user message whose content holds the prompt text and the image as a
        // base64 data URI.
        var body = new JsonObject
        {
            ["model"] = settings.Model,
            ["messages"] = new JsonArray
            {
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray
                    {
                        new JsonObject { ["type"] = "text", ["text"] = prompt },
                        new JsonObject
                        {
                            ["type"] = "image_url",
                            ["image_url"] = new JsonObject
                            {
                                ["url"] = $"data:{GetMediaType(extension)};base64,{Convert.ToBase64String(imageBytes)}"
                            }
                        }
                    }
                }
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, settings.ChatCompletionsUrl)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // The key is trimmed both for the check and for the header value, so whitespace in the
        // saved setting is never sent.
        if (settings.ApiKey.Trim().Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey.Trim());
        }

        using var response = await AiHttpClient.Instance.SendAsync(request, token).ConfigureAwait(false);
        // The body is read before the status check so an error reply can be quoted in the
        // exception, cut to its first 300 characters.
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var detail = text.Length > 300 ? text[..300] : text;
            throw new InvalidOperationException($"大模型接口返回错误 {(int)response.StatusCode}：{detail}");
        }

        JsonNode? message;
        try
        {
            // Takes choices[0].message.content; a missing level anywhere yields null, which ends
            // in the no-content exception below.
            message = JsonNode.Parse(text)?["choices"]?[0]?["message"]?["content"];
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("大模型接口返回的不是 JSON：" + (text.Length > 300 ? text[..300] : text));
        }

        // The content may be a single string or an array of parts. Parts are joined by their text
        // fields, and a part without text adds nothing.
        return message switch
        {
            JsonValue value => value.GetValue<string>(),
            JsonArray parts => string.Concat(parts.Select(part => (string?)part?["text"] ?? string.Empty)),
            _ => throw new InvalidOperationException("大模型接口返回中没有回答内容。")
        };
    }

    private static string GetMediaType(string extension)
    {
        // Any extension not listed, including an empty one, is sent as image/png.
        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "image/png"
        };
    }

    /// <summary>把每个框切成单字 PNG（带说明文本），写入以诗词命名的文件夹，并在旁边写坐标 JSON 和标准坐标行。</summary>
    private static string WriteGlyphs(Bitmap image, IReadOnlyList<AiGlyphBox> boxes, string outputDirectory,
        string poemTitle, string calligrapher, string font)
    {
        // Everything goes into one folder under the configured output directory, named from the
        // title, calligrapher and style. CreateDirectory does nothing if the folder already
        // exists.
        var directoryName = AiSplitWriter.BuildDirectoryName(poemTitle, calligrapher, font);
        var directory = Path.Combine(outputDirectory, directoryName);
        Directory.CreateDirectory(directory);

        foreach (var box in boxes)
        {
            var bounds = box.Bounds;
            // The character is converted to its simplified form before it names the file and
            // appears in the description.
            var glyph = ChineseTextConverter.ToSimplified(box.Text.Trim());
            // The base name depends only on glyph, style and calligrapher, so a character that
            // occurs twice relies on BuildUniquePath for its own path.
            var path = AiSplitWriter.BuildUniquePath(directory, AiSplitWriter.BuildGlyphName(glyph, font, calligrapher), ".png");
            // The bounds must lie inside the image for Clone to succeed. An exception here stops
            // the remaining glyphs and the coordinate files, and SplitAsync then disposes the
            // image.
            using var crop = image.Clone(bounds, PixelFormat.Format32bppArgb);
            // The position is written as left,top,right,bottom in original pixels; a box at x 10,
            // y 20, 50 wide and 60 high gives "10,20,60,80".
            var description = $"文字：{glyph}\n书体：{font}\n书法家：{calligrapher}\n出处：《{poemTitle}》\n"
                + $"原图位置：{bounds.Left},{bounds.Top},{bounds.Right},{bounds.Bottom}";
            PngTextWriter.SaveWithDescription(crop, path, description);
        }

        // The coordinate JSON and the standard lines use the folder name as their base name and
        // are written as UTF-8 without a BOM.
        File.WriteAllText(AiSplitWriter.BuildUniquePath(directory, directoryName, ".json"),
            AiSegmentationParser.ToJson(boxes), new UTF8Encoding(false));
        File.WriteAllText(AiSplitWriter.BuildUniquePath(directory, directoryName, ".txt"),
            AiSegmentationParser.ToStandardLines(boxes), new UTF8Encoding(false));
        return directory;
    }

    /// <summary>在图片副本上画出每个字的框和序号。</summary>
    private static Bitmap DrawBoxes(Bitmap image, IReadOnlyList<AiGlyphBox> boxes)
    {
        // Drawing onto a new 32bpp canvas leaves the source bitmap untouched, so the caller can
        // dispose it.
        var canvas = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(canvas);
        graphics.DrawImage(image, new Rectangle(Point.Empty, image.Size));
        // The line width scales with the shorter side. A 1200×3000 image gives 1200 / 300 = 4
        // pixels, and any image under 600 pixels on its short side stays at 2.
        var lineWidth = Math.Max(2f, Math.Min(image.Width, image.Height) / 300f);
        using var pen = new Pen(Color.FromArgb(220, 230, 40, 40), lineWidth);
        // The label height is six line widths with a 9-pixel minimum, so the 4-pixel example above
        // gets 24-pixel numbers.
        using var font = new Font(SystemFonts.DefaultFont.FontFamily, Math.Max(9f, lineWidth * 6f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.FromArgb(230, 230, 40, 40));
        for (var index = 0; index < boxes.Count; index++)
        {
            var bounds = boxes[index].Bounds;
            graphics.DrawRectangle(pen, bounds);
            // Numbers start at 1 and sit just inside the top-left corner of each box, offset by
            // one line width.
            graphics.DrawString((index + 1).ToString(CultureInfo.InvariantCulture), font, brush, bounds.Left + lineWidth, bounds.Top + lineWidth);
        }

        return canvas;
    }
}

/// <summary>一次 AI 分割的结果：原图、解析出的字框和单字图片所在文件夹。</summary>
internal sealed record AiSplitResult(Bitmap Image, List<AiGlyphBox> Boxes, string OutputDirectory);
