// Stand-in for the vision model: an OpenAI-style chat-completions endpoint (POST /v1/chat/completions)
// that the AI split tab (AiSplitPage) sends a calligraphy image and a prompt to.
// A plain stand-in, no model: it decodes the image from the data URL in the chat message, finds the ink boxes
// by the gaps in the dark-pixel projections (columns right to left, then the rows inside each column) and
// answers them, in pixels, as the JSON array AiSegmentationParser reads: [{"bbox":[[x1,y1],[x2,y2]]}, ...].
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ShufaApiStandIn;

internal static class VisionModelStandIn
{
    public static void Handle(HttpListenerContext context)
    {
        string model;
        string? dataUrl;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            using var request = JsonDocument.Parse(reader.ReadToEnd());
            model = request.RootElement.TryGetProperty("model", out var name) ? name.GetString() ?? string.Empty : string.Empty;
            dataUrl = FindImageUrl(request.RootElement);
        }
        catch (JsonException)
        {
            StandInServer.WriteError(context.Response, 400, "the request is not JSON");
            return;
        }

        var comma = dataUrl?.IndexOf(',') ?? -1;
        if (dataUrl is null || !dataUrl.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0)
        {
            StandInServer.WriteError(context.Response, 400, "the chat message holds no image data URL");
            return;
        }

        List<Rectangle> boxes;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(dataUrl.Substring(comma + 1)));
            using var image = new Bitmap(stream);
            boxes = FindInkBoxes(image);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            StandInServer.WriteError(context.Response, 400, "the image cannot be decoded");
            return;
        }

        var content = JsonSerializer.Serialize(boxes.Select(box => new { bbox = new[] { new[] { box.Left, box.Top }, new[] { box.Right, box.Bottom } } }));
        StandInServer.WriteJson(context.Response, 200, new
        {
            id = "chatcmpl-standin",
            @object = "chat.completion",
            model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } }
        });
    }

    // The url of the first image_url part in the chat messages.
    private static string? FindImageUrl(JsonElement request)
    {
        if (!request.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array) return null;
        foreach (var message in messages.EnumerateArray())
        {
            if (!message.TryGetProperty("content", out var parts) || parts.ValueKind != JsonValueKind.Array) continue;
            foreach (var part in parts.EnumerateArray())
            {
                if (!part.TryGetProperty("image_url", out var image)) continue;
                if (image.ValueKind == JsonValueKind.String) return image.GetString();
                if (image.TryGetProperty("url", out var url)) return url.GetString();
            }
        }

        return null;
    }

    private static List<Rectangle> FindInkBoxes(Bitmap image)
    {
        int width = image.Width, height = image.Height;
        var pixels = new int[width * height];
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        for (var y = 0; y < height; y++)
        {
            Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
        }
        image.UnlockBits(data);

        var dark = new bool[pixels.Length];
        for (var i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            var luma = (((p >> 16) & 0xFF) * 299 + ((p >> 8) & 0xFF) * 587 + (p & 0xFF) * 114) / 1000;
            dark[i] = ((p >> 24) & 0xFF) >= 128 && luma < 128;
        }

        var boxes = new List<Rectangle>();
        var columns = Runs(width, 1, x => CountDark(dark, width, x, x + 1, 0, height));
        for (var c = columns.Count - 1; c >= 0; c--)
        {
            var (x0, x1) = columns[c];
            // a gap inside one character (前, 三) is narrower than a fifth of the column: it does not split
            foreach (var (y0, y1) in Runs(height, Math.Max(1, (x1 - x0) / 5), y => CountDark(dark, width, x0, x1, y, y + 1)))
            {
                var inked = Runs(x1 - x0, 1, x => CountDark(dark, width, x0 + x, x0 + x + 1, y0, y1));
                if (inked.Count == 0) continue;
                boxes.Add(Rectangle.FromLTRB(x0 + inked[0].Start, y0, x0 + inked[inked.Count - 1].End, y1));
            }
        }

        return boxes;
    }

    private static int CountDark(bool[] dark, int width, int x0, int x1, int y0, int y1)
    {
        var count = 0;
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
                if (dark[y * width + x]) count++;
        return count;
    }

    // Runs of lines holding ink, split where at least minGap blank lines follow each other;
    // runs under two pixels are specks and dropped.
    private static List<(int Start, int End)> Runs(int length, int minGap, Func<int, int> inkAt)
    {
        var runs = new List<(int, int)>();
        int start = -1, end = -1;
        for (var i = 0; i <= length; i++)
        {
            if (i < length && inkAt(i) > 0)
            {
                if (start < 0) start = i;
                end = i + 1;
            }
            else if (start >= 0 && (i - end >= minGap - 1 || i == length))
            {
                if (end - start >= 2) runs.Add((start, end));
                start = -1;
            }
        }

        return runs;
    }
}
