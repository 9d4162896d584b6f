/*
 * Turns a language model's text reply describing character boxes into AiGlyphBox records in image
 * pixel coordinates. Parse first runs Normalize, which gathers the top-level {...} blocks, reads
 * four coordinates from each (by JSON fields or by scraping numbers from loose text) and rewrites
 * them as a canonical JSON array. ParseCore then cuts out the JSON span and reads each object
 * through a chain of field-name fallbacks, scaling fractional or thousandths coordinates to pixels
 * and clamping them to the image. If the normalized text yields nothing, the raw reply is parsed
 * again. ToJson and ToStandardLines format results back out, and SaveRawContent keeps the reply in
 * the work directory.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Globalization;

namespace CalligraphyVectorBuilder;

/// <summary>
/// Bounds is in pixels, clamped inside the image with width and height of at least 2; Text is "字"
/// when no glyph text was found.
/// </summary>
internal readonly record struct AiGlyphBox(string Text, Rectangle Bounds);

/// <summary>
/// 把大模型返回的文字坐标解析成程序当前像素坐标。
/// 既能解析合法的 JSON 数组，也能从不规范的对象块里逐个读取坐标。
/// </summary>
internal static class AiSegmentationParser
{
    /// <summary>
    /// Tried in this order by TryReadBoxValues; the first name whose value TryReadPoints can read
    /// wins.
    /// </summary>
    private static readonly string[] BoxNames = { "bbox", "box", "bounds", "rect", "coordinates", "坐标" };
    /// <summary>
    /// Tried in order by ReadText; the first non-empty string value is used.
    /// </summary>
    private static readonly string[] TextNames = { "text", "char", "character", "word", "文字" };
    private static readonly string[] PointNames = { "x1", "y1", "x2", "y2" };
    /// <summary>
    /// Keys for TryReadCornerPair; a top-left key and a bottom-right key must both resolve to a
    /// point.
    /// </summary>
    private static readonly string[] TopLeftNames = { "左上角坐标", "左上角", "左上", "top_left", "topLeft", "topleft", "start", "起点" };
    private static readonly string[] BottomRightNames = { "右下角坐标", "右下角", "右下", "bottom_right", "bottomRight", "bottomright", "end", "终点" };
    /// <summary>
    /// Stripped from loose text before TryReadRecord scrapes numbers, and from glyph text in
    /// CleanGlyphText.
    /// </summary>
    private static readonly char[] StandardRemovedSymbols = { '{', '}', '[', ']', '(', ')', '"', '\'', '‘', '’', ':', ';', '<', '>' };
    /// <summary>
    /// Erased case-insensitively from loose text so only the glyph and numbers remain. Longer
    /// labels come before their prefixes ("character" before "char", "左上角坐标" before "左上角") so the
    /// whole label is removed at once.
    /// </summary>
    private static readonly string[] StandardLabelWords = { "text", "bbox", "box", "bounds", "rect", "coordinates", "character", "char", "word", "point", "左上角坐标", "右下角坐标", "左上角", "右下角", "文字", "坐标" };
    private static readonly char[] StandardSeparators = { ',', '，', '、', ' ', '\t', '\r', '\n' };
    private static readonly JsonSerializerOptions IndentedOptions = new() { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

    /// <summary>
    /// relativeThousand forces coordinates to be read as thousandths of the image size. The method
    /// never returns an empty list: no boxes means an exception.
    /// </summary>
    public static List<AiGlyphBox> Parse(string content, Size imageSize, bool relativeThousand = false)
    {
        var normalized = Normalize(content);
        // && binds tighter than ||, so the thousandths guess applies only when Normalize actually
        // rewrote the text. Normalize returns the very same string instance when it produced
        // nothing, which is what ReferenceEquals detects.
        var scale1000 = relativeThousand || !ReferenceEquals(normalized, content) && IsRelativeThousand(normalized, imageSize);
        var boxes = ParseCore(normalized, imageSize, scale1000);

        // The raw retry uses only the caller's flag, because the thousandths guess was made on the
        // normalized text.
        if (boxes.Count == 0 && !ReferenceEquals(normalized, content))
        {
            boxes = ParseCore(content, imageSize, relativeThousand);
        }

        if (boxes.Count == 0)
        {
            // The message refers to the file SaveRawContent writes; Parse does not call
            // SaveRawContent itself.
            throw new InvalidOperationException("没有从大模型返回内容中解析到有效的文字坐标。原始返回已保存到 work\\ai_split_last_response.txt。");
        }

        return boxes;
    }

    /// <summary>
    /// ExtractJson throws on blank input or input without brackets or braces, so this can throw
    /// rather than return empty. When the text is not an array (or an object holding one) with at
    /// least one readable box, the partial list is discarded and each top-level object block is
    /// parsed on its own, so one malformed object does not lose the rest.
    /// </summary>
    private static List<AiGlyphBox> ParseCore(string content, Size imageSize, bool relativeThousand)
    {
        var json = ExtractJson(content);
        var boxes = new List<AiGlyphBox>();

        if (!TryParseArray(json, imageSize, relativeThousand, boxes))
        {
            boxes.Clear();
            foreach (var block in EnumerateObjectBlocks(json))
            {
                TryParseSingleObject(block, imageSize, relativeThousand, boxes);
            }
        }

        return boxes;
    }

    /// <summary>
    /// Only the array found by TryGetArray is read. AppendBox skips non-object elements and objects
    /// without readable bounds, so this returns true only if at least one box was added.
    /// </summary>
    private static bool TryParseArray(string json, Size imageSize, bool relativeThousand, List<AiGlyphBox> boxes)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            if (!TryGetArray(document.RootElement, out var array))
            {
                return false;
            }

            foreach (var element in array.EnumerateArray())
            {
                AppendBox(element, imageSize, relativeThousand, boxes);
            }
        }

        return boxes.Count > 0;
    }

    private static void TryParseSingleObject(string block, Size imageSize, bool relativeThousand, List<AiGlyphBox> boxes)
    {
        try
        {
            using var document = JsonDocument.Parse(block);
            AppendBox(document.RootElement, imageSize, relativeThousand, boxes);
        }
        catch (JsonException)
        {
            // 单个坏对象跳过。
        }
    }

    private static void AppendBox(JsonElement element, Size imageSize, bool relativeThousand, List<AiGlyphBox> boxes)
    {
        if (element.ValueKind != JsonValueKind.Object) return;
        if (!TryReadBounds(element, imageSize, relativeThousand, out var bounds)) return;
        boxes.Add(new AiGlyphBox(ReadText(element), bounds));
    }

    /// <summary>
    /// Yields each outermost {...} substring by tracking brace depth, ignoring braces inside
    /// double-quoted strings and honoring backslash escapes there. Example: `x {"a":"}"} y
    /// {"b":{"c":1}}` yields `{"a":"}"}` and `{"b":{"c":1}}`. An unclosed final block is never
    /// yielded. The iterator is lazy, so each caller rescans the text.
    /// </summary>
    private static IEnumerable<string> EnumerateObjectBlocks(string json)
    {
        var start = -1;
        var depth = 0;
        var inString = false;
        var escaped = false;

        for (var i = 0; i < json.Length; i++)
        {
            var ch = json[i];
            if (inString)
            {
                if (escaped) escaped = false;
                else if (ch == '\\') escaped = true;
                else if (ch == '"') inString = false;
                continue;
            }

            if (ch == '"')
            {
                inString = true;
                continue;
            }

            if (ch == '{')
            {
                if (depth == 0) start = i;
                depth++;
                continue;
            }

            // The depth > 0 guard keeps a stray closing brace from driving depth negative and
            // breaking later blocks.
            if (ch == '}' && depth > 0)
            {
                depth--;
                if (depth == 0 && start >= 0)
                {
                    yield return json[start..(i + 1)];
                    start = -1;
                }
            }
        }
    }

    /// <summary>
    /// Overwrites ai_split_last_response.txt in BuilderOptions.DefaultWorkDirectory with the reply
    /// as UTF-8 without a byte-order mark. Any exception is swallowed.
    /// </summary>
    internal static void SaveRawContent(string content)
    {
        try
        {
            Directory.CreateDirectory(BuilderOptions.DefaultWorkDirectory);
            File.WriteAllText(Path.Combine(BuilderOptions.DefaultWorkDirectory, "ai_split_last_response.txt"), content, new UTF8Encoding(false));
        }
        catch
        {
            // 保存原始返回失败不影响主流程。
        }
    }

    /// <summary>
    /// Writes each box as {"text", "bbox": [[left, top], [right, bottom]]}, the two-pair shape
    /// TryReadPoints accepts. Right and Bottom are exclusive edges (Left + Width, Top + Height).
    /// </summary>
    public static string ToJson(IReadOnlyList<AiGlyphBox> boxes)
    {
        var array = new JsonArray();
        foreach (var box in boxes)
        {
            array.Add(new JsonObject
            {
                ["text"] = box.Text,
                ["bbox"] = new JsonArray
                {
                    new JsonArray(box.Bounds.Left, box.Bounds.Top),
                    new JsonArray(box.Bounds.Right, box.Bounds.Bottom)
                }
            });
        }

        return array.ToJsonString(IndentedOptions);
    }

    /// <summary>
    /// Returns the same string instance when the content is blank, has no object blocks, or has no
    /// block that TryReadRecord accepts. Otherwise it returns a new canonical array. Example:
    /// `{"文字":"永","坐标":"(12,30),(80,95)"}` becomes `[{"text":"永","bbox":[[12,30],[80,95]]}]`.
    /// </summary>
    private static string Normalize(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return content;

        // SelectMany through UnwrapArrayBlocks replaces a wrapper object with the glyph objects in
        // its array.
        var blocks = EnumerateObjectBlocks(content).SelectMany(UnwrapArrayBlocks).ToList();
        if (blocks.Count == 0) return content;

        var builder = new StringBuilder("[");
        var wrote = false;
        foreach (var block in blocks)
        {
            if (!TryReadRecord(block, out var glyph, out var x1, out var y1, out var x2, out var y2)) continue;
            if (wrote) builder.Append(',');
            wrote = true;
            builder.Append("{\"text\":\"")
                   .Append(glyph.Replace("\\", "\\\\"))
                   .Append("\",\"bbox\":[[")
                   .Append(FormatNumber(x1)).Append(',').Append(FormatNumber(y1)).Append("],[")
                   .Append(FormatNumber(x2)).Append(',').Append(FormatNumber(y2)).Append("]]}");
        }

        // Blocks existed but none gave four numbers; the original is returned so Parse can tell
        // that nothing was rewritten.
        if (!wrote) return content;
        builder.Append(']');
        return builder.ToString();
    }

    // 外层对象包着字对象数组（如 {"glyphs":[{...},{...}]}）时，改取数组里的各个对象块。
    private static IEnumerable<string> UnwrapArrayBlocks(string block)
    {
        try
        {
            using var document = JsonDocument.Parse(block);
            // Unwrapping requires at least one inner block that TryReadRecord accepts; otherwise
            // the wrapper is kept whole so its own fields can still be read. Only the first
            // array-valued property is considered.
            if (TryGetArray(document.RootElement, out var array))
            {
                var inner = EnumerateObjectBlocks(array.GetRawText()).ToList();
                if (inner.Any(item => TryReadRecord(item, out _, out _, out _, out _, out _))) return inner;
            }
        }
        catch (JsonException)
        {
            // 不是合法 JSON 时按原块读取。
        }

        return new[] { block };
    }

    /// <summary>
    /// Guesses whether coordinates use a 0–1000 scale. Numbers are taken in groups of x1,y1,x2,y2,
    /// so the count must be a nonzero multiple of four. A maximum above 1300 is taken as pixels;
    /// otherwise exceeding the image by more than 5% on either axis means thousandths. Example: on
    /// an 800×600 image a max x of 950 exceeds 840, so the result is true, while maxima of 700 and
    /// 500 give false.
    /// </summary>
    private static bool IsRelativeThousand(string content, Size imageSize)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0) return false;
        var numbers = ReadNumbers(content);
        if (numbers.Count < 4 || numbers.Count % 4 != 0) return false;

        var maxX = 0f;
        var maxY = 0f;
        for (var i = 0; i + 3 < numbers.Count; i += 4)
        {
            maxX = Math.Max(maxX, Math.Max(numbers[i], numbers[i + 2]));
            maxY = Math.Max(maxY, Math.Max(numbers[i + 1], numbers[i + 3]));
        }

        if (Math.Max(maxX, maxY) > 1300f) return false;
        return maxX > imageSize.Width * 1.05f || maxY > imageSize.Height * 1.05f;
    }

    /// <summary>
    /// Reads one glyph and four coordinates from a block. A JSON object is read by named fields
    /// first; anything else is scraped as text, where the glyph is the first token that is not a
    /// number and the first four numbers are x1,y1,x2,y2. Example: `{文字: 永, 12, 30, 80, 95}` loses
    /// its braces, colon and label and splits into "永","12","30","80","95", giving glyph 永 and box
    /// (12,30)-(80,95).
    /// </summary>
    private static bool TryReadRecord(string block, out string glyph, out float x1, out float y1, out float x2, out float y2)
    {
        glyph = string.Empty;
        x1 = y1 = x2 = y2 = 0;
        try
        {
            // 合法的 JSON 字对象按字段取框，免得把序号等其它数字当成坐标。
            using var document = JsonDocument.Parse(block);
            if (document.RootElement.ValueKind == JsonValueKind.Object && TryReadBoxValues(document.RootElement, out x1, out y1, out x2, out y2))
            {
                glyph = ReadText(document.RootElement);
                return true;
            }
        }
        catch (JsonException)
        {
            // 不是合法 JSON 时按文本逐个读数。
        }

        var cleaned = block;
        foreach (var symbol in StandardRemovedSymbols)
        {
            cleaned = cleaned.Replace(symbol.ToString(), string.Empty);
        }

        foreach (var label in StandardLabelWords)
        {
            cleaned = Regex.Replace(cleaned, Regex.Escape(label), string.Empty, RegexOptions.IgnoreCase);
        }

        var numbers = new List<float>();
        foreach (var part in cleaned.Split(StandardSeparators, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
        {
            if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                numbers.Add(number);
            }
            else if (glyph.Length == 0)
            {
                glyph = part;
            }
        }

        // Fewer than four numbers means no box; extra numbers after the fourth are ignored.
        if (numbers.Count < 4) return false;
        x1 = numbers[0];
        y1 = numbers[1];
        x2 = numbers[2];
        y2 = numbers[3];

        // A "<point" tag in the original block marks values in thousandths. Dividing by 1000 turns
        // them into fractions, which TryReadBounds then scales by the image size once the maximum
        // is at most 1.5.
        if (block.Contains("<point", StringComparison.OrdinalIgnoreCase))
        {
            x1 /= 1000f;
            y1 /= 1000f;
            x2 /= 1000f;
            y2 /= 1000f;
        }

        return true;
    }

    /// <summary>
    /// Uses invariant culture, at most four decimals and no trailing zeros, so 12.5 gives "12.5"
    /// and 80 gives "80".
    /// </summary>
    private static string FormatNumber(float value)
    {
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes one line per box as glyph,left,top,right,bottom, with exclusive right and bottom, for
    /// example "永,12,30,80,95".
    /// </summary>
    public static string ToStandardLines(IReadOnlyList<AiGlyphBox> boxes)
    {
        var builder = new StringBuilder();
        foreach (var box in boxes)
        {
            builder.Append(CleanGlyphText(box.Text)).Append(',')
                   .Append(box.Bounds.Left).Append(',')
                   .Append(box.Bounds.Top).Append(',')
                   .Append(box.Bounds.Right).Append(',')
                   .Append(box.Bounds.Bottom).AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    /// Removes StandardRemovedSymbols and whitespace from the glyph; text that is empty or fully
    /// stripped becomes "字".
    /// </summary>
    private static string CleanGlyphText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "字";
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (Array.IndexOf(StandardRemovedSymbols, ch) >= 0 || char.IsWhiteSpace(ch)) continue;
            builder.Append(ch);
        }

        return builder.Length == 0 ? "字" : builder.ToString();
    }

    /// <summary>
    /// Strips Markdown code fences, then prefers the span from the first '[' to the last ']',
    /// falling back to the first '{' to the last '}'. Such a span can include prose between
    /// separate arrays; ParseCore then falls back to per-object parsing. Throws when the reply is
    /// blank or has neither span.
    /// </summary>
    private static string ExtractJson(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("大模型没有返回任何内容。");
        var cleaned = Regex.Replace(content, "```json", string.Empty, RegexOptions.IgnoreCase).Replace("```", string.Empty);

        var arrayStart = cleaned.IndexOf('[');
        var arrayEnd = cleaned.LastIndexOf(']');
        if (arrayStart >= 0 && arrayEnd > arrayStart)
        {
            return cleaned[arrayStart..(arrayEnd + 1)];
        }

        var objectStart = cleaned.IndexOf('{');
        var objectEnd = cleaned.LastIndexOf('}');
        if (objectStart >= 0 && objectEnd > objectStart)
        {
            return cleaned[objectStart..(objectEnd + 1)];
        }

        throw new InvalidOperationException("大模型返回内容里找不到 JSON 坐标数据。");
    }

    /// <summary>
    /// Accepts a root array, or the first array-valued property of a root object in document order;
    /// for example, {"count":2,"glyphs":[...]} yields the glyphs array.
    /// </summary>
    private static bool TryGetArray(JsonElement root, out JsonElement array)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            array = root;
            return true;
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    array = property.Value;
                    return true;
                }
            }
        }

        array = default;
        return false;
    }

    private static string ReadText(JsonElement element)
    {
        foreach (var name in TextNames)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(value.GetString()))
            {
                return value.GetString()!;
            }
        }

        // "字" is the placeholder used whenever no text field holds a non-empty string.
        return "字";
    }

    /// <summary>
    /// Converts raw corners to a pixel rectangle. If every value is at most 1.5 they are fractions
    /// of the image size; otherwise, with relativeThousand, they are thousandths; otherwise they
    /// are pixels. Example: (0.1,0.2)-(0.3,0.4) on a 1000×500 image becomes (100,100)-(300,200).
    /// </summary>
    private static bool TryReadBounds(JsonElement element, Size imageSize, bool relativeThousand, out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        // An image smaller than 2×2 cannot hold a box of the 2-pixel minimum.
        if (imageSize.Width < 2 || imageSize.Height < 2) return false;

        if (!TryReadBoxValues(element, out var x1, out var y1, out var x2, out var y2)) return false;

        var maxValue = Math.Max(Math.Max(x1, y1), Math.Max(x2, y2));
        if (maxValue <= 1.5f)
        {
            x1 *= imageSize.Width;
            x2 *= imageSize.Width;
            y1 *= imageSize.Height;
            y2 *= imageSize.Height;
        }
        else if (relativeThousand)
        {
            // Example: x = 250 on an 800-pixel-wide image gives 250 / 1000 × 800 = 200.
            x1 = x1 / 1000f * imageSize.Width;
            x2 = x2 / 1000f * imageSize.Width;
            y1 = y1 / 1000f * imageSize.Height;
            y2 = y2 / 1000f * imageSize.Height;
        }

        // Min and Max accept corners in either order, and Floor/Ceiling round outward so the box
        // never shrinks: x from 12.3 to 80.2 becomes 12..81.
        var left = (int)Math.Floor(Math.Min(x1, x2));
        var top = (int)Math.Floor(Math.Min(y1, y2));
        var right = (int)Math.Ceiling(Math.Max(x1, x2));
        var bottom = (int)Math.Ceiling(Math.Max(y1, y2));
        // Left is capped at Width − 2 so two pixels remain. Example: width 100 and x from 99.5 to
        // 120 gives left 99 → 98 and right 120 → 100, a 2-pixel box.
        left = Math.Clamp(left, 0, imageSize.Width - 2);
        top = Math.Clamp(top, 0, imageSize.Height - 2);
        right = Math.Clamp(right, left + 1, imageSize.Width);
        bottom = Math.Clamp(bottom, top + 1, imageSize.Height);
        // Example: x from −10 to −5 gives left 0 and right clamped up to 1, width 1, so the box is
        // dropped.
        if (right - left < 2 || bottom - top < 2) return false;

        bounds = new Rectangle(left, top, right - left, bottom - top);
        return true;
    }

    /// <summary>
    /// Tries the BoxNames properties in order, then top-left/bottom-right corner keys, then flat
    /// x1,y1,x2,y2 fields on the object itself; the first success wins.
    /// </summary>
    private static bool TryReadBoxValues(JsonElement element, out float x1, out float y1, out float x2, out float y2)
    {
        x1 = y1 = x2 = y2 = 0;
        foreach (var name in BoxNames)
        {
            if (element.TryGetProperty(name, out var box) && TryReadPoints(box, out x1, out y1, out x2, out y2))
            {
                return true;
            }
        }

        if (TryReadCornerPair(element, out x1, out y1, out x2, out y2)) return true;
        return TryReadNumbers(element, PointNames[0], PointNames[1], PointNames[2], PointNames[3], out x1, out y1, out x2, out y2);
    }

    /// <summary>
    /// Accepts an {"x1","y1","x2","y2"} object, text with at least four numbers such as
    /// "(12,30),(80,95)", [[x1,y1],[x2,y2]], or [x1,y1,x2,y2]. Any other array, such as a list of
    /// four corner points, is rejected.
    /// </summary>
    private static bool TryReadPoints(JsonElement value, out float x1, out float y1, out float x2, out float y2)
    {
        x1 = y1 = x2 = y2 = 0;

        if (value.ValueKind == JsonValueKind.Object)
        {
            return TryReadNumbers(value, PointNames[0], PointNames[1], PointNames[2], PointNames[3], out x1, out y1, out x2, out y2);
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString() ?? string.Empty;
            var numbers = ReadNumbers(text);
            if (numbers.Count < 4) return false;
            x1 = numbers[0];
            y1 = numbers[1];
            x2 = numbers[2];
            y2 = numbers[3];
            ApplyPointScale(text, ref x1, ref y1);
            ApplyPointScale(text, ref x2, ref y2);
            return true;
        }

        if (value.ValueKind != JsonValueKind.Array) return false;
        var array = value.EnumerateArray().ToArray();
        if (array.Length == 2 && array[0].ValueKind == JsonValueKind.Array && array[1].ValueKind == JsonValueKind.Array)
        {
            return TryReadPair(array[0], out x1, out y1) && TryReadPair(array[1], out x2, out y2);
        }

        if (array.Length == 4 && array.All(item => item.ValueKind == JsonValueKind.Number))
        {
            x1 = (float)array[0].GetDouble();
            y1 = (float)array[1].GetDouble();
            x2 = (float)array[2].GetDouble();
            y2 = (float)array[3].GetDouble();
            return true;
        }

        return false;
    }

    private static bool TryReadCornerPair(JsonElement element, out float x1, out float y1, out float x2, out float y2)
    {
        x1 = y1 = x2 = y2 = 0;
        // Both corners must resolve; all outputs are reset to zero on failure so a half-read
        // corner does not leak out.
        if (element.ValueKind != JsonValueKind.Object
            || !TryReadNamedPoint(element, TopLeftNames, out x1, out y1)
            || !TryReadNamedPoint(element, BottomRightNames, out x2, out y2))
        {
            x1 = y1 = x2 = y2 = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the first key in names whose value parses as a point, in the order of that array.
    /// </summary>
    private static bool TryReadNamedPoint(JsonElement element, string[] names, out float x, out float y)
    {
        x = y = 0;
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) && TryReadPoint(value, out x, out y)) return true;
        }

        x = y = 0;
        return false;
    }

    /// <summary>
    /// Accepts [x, y], {"x", "y"}, or text such as "(12, 30)".
    /// </summary>
    private static bool TryReadPoint(JsonElement value, out float x, out float y)
    {
        x = y = 0;
        switch (value.ValueKind)
        {
            case JsonValueKind.Array:
                return TryReadPair(value, out x, out y);
            case JsonValueKind.Object:
                return TryReadNumber(value, "x", out x) && TryReadNumber(value, "y", out y);
            case JsonValueKind.String:
                return TryReadPointText(value.GetString(), out x, out y);
            default:
                return false;
        }
    }

    private static bool TryReadPointText(string? text, out float x, out float y)
    {
        x = y = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var numbers = ReadNumbers(text);
        if (numbers.Count < 2) return false;
        x = numbers[0];
        y = numbers[1];
        ApplyPointScale(text, ref x, ref y);
        return true;
    }

    /// <summary>
    /// Divides only when the text carries a "&lt;point" tag, turning thousandths into fractions
    /// that TryReadBounds multiplies by the image size.
    /// </summary>
    private static void ApplyPointScale(string text, ref float x, ref float y)
    {
        if (!text.Contains("<point", StringComparison.OrdinalIgnoreCase)) return;
        x /= 1000f;
        y /= 1000f;
    }

    /// <summary>
    /// Treats every maximal run of digits, '-' and '.' as one number and anything else as a
    /// separator: "(120,45),(300,210)" gives 120,45,300,210. Runs that fail to parse, such as a
    /// lone "-", "1.2.3" or "3-5", are dropped.
    /// </summary>
    private static List<float> ReadNumbers(string text)
    {
        var numbers = new List<float>();
        var index = 0;
        while (index < text.Length)
        {
            if (!char.IsDigit(text[index]) && text[index] != '-' && text[index] != '.')
            {
                index++;
                continue;
            }

            var start = index;
            while (index < text.Length && (char.IsDigit(text[index]) || text[index] == '-' || text[index] == '.')) index++;
            if (float.TryParse(text[start..index], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                numbers.Add(number);
            }
        }

        return numbers;
    }

    /// <summary>
    /// The first two elements must be JSON numbers; further elements, such as a third value, are
    /// ignored.
    /// </summary>
    private static bool TryReadPair(JsonElement pair, out float x, out float y)
    {
        x = y = 0;
        if (pair.ValueKind != JsonValueKind.Array) return false;
        var array = pair.EnumerateArray().ToArray();
        if (array.Length < 2 || array[0].ValueKind != JsonValueKind.Number || array[1].ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        x = (float)array[0].GetDouble();
        y = (float)array[1].GetDouble();
        return true;
    }

    /// <summary>
    /// All four named fields must be JSON numbers (a string such as "12" does not count); on any
    /// miss every output is reset to zero.
    /// </summary>
    private static bool TryReadNumbers(JsonElement element, string x1Name, string y1Name, string x2Name, string y2Name,
        out float x1, out float y1, out float x2, out float y2)
    {
        x1 = y1 = x2 = y2 = 0;
        if (element.ValueKind != JsonValueKind.Object
            || !TryReadNumber(element, x1Name, out x1)
            || !TryReadNumber(element, y1Name, out y1)
            || !TryReadNumber(element, x2Name, out x2)
            || !TryReadNumber(element, y2Name, out y2))
        {
            x1 = y1 = x2 = y2 = 0;
            return false;
        }

        return true;
    }

    private static bool TryReadNumber(JsonElement element, string name, out float value)
    {
        value = 0;
        if (!element.TryGetProperty(name, out var number) || number.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        value = (float)number.GetDouble();
        return true;
    }
}
