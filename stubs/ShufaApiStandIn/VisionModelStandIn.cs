// Stand-in for the vision model: an OpenAI-style chat-completions endpoint (POST /v1/chat/completions)
// that the AI split tab (AiSplitPage) sends a calligraphy image and a prompt to.
// A plain stand-in, no model: it decodes the image from the data URL in the chat message, finds the ink boxes
// by the gaps in the dark-pixel projections (columns right to left, then the rows inside each column) and
// answers them, in pixels, as the JSON array AiSegmentationParser reads: [{"bbox":[[x1,y1],[x2,y2]]}, ...].
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ShufaApiStandIn;

internal static class VisionModelStandIn
{
    private static readonly Regex ImageDataUrl = new(@"data:image/[\w.+-]+;base64,([A-Za-z0-9+/=\\u]+)");
    private static readonly Regex ModelName = new("\"model\"\\s*:\\s*\"([^\"]*)\"");

    public static void Handle(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        var match = ImageDataUrl.Match(body);
        if (!match.Success)
        {
            Write(context, 400, "{\"error\":{\"message\":\"the chat message holds no image data URL\"}}");
            return;
        }

        List<Rectangle> boxes;
        try
        {
            // JSON writers may escape '+' as \u002B and '/' as \/ inside the string.
            var base64 = match.Groups[1].Value.Replace("\\u002B", "+").Replace("\\u002b", "+").Replace("\\/", "/");
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            using var image = new Bitmap(stream);
            boxes = FindInkBoxes(image);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            Write(context, 400, "{\"error\":{\"message\":\"the image cannot be decoded\"}}");
            return;
        }

        var content = new StringBuilder("[");
        foreach (var box in boxes)
        {
            if (content.Length > 1) content.Append(',');
            content.Append($"{{\"bbox\":[[{box.Left},{box.Top}],[{box.Right},{box.Bottom}]]}}");
        }
        content.Append(']');

        var model = ModelName.Match(body).Groups[1].Value;
        Write(context, 200, "{\"id\":\"chatcmpl-standin\",\"object\":\"chat.completion\",\"model\":\"" + model + "\","
            + "\"choices\":[{\"index\":0,\"message\":{\"role\":\"assistant\",\"content\":\""
            + content.ToString().Replace("\"", "\\\"") + "\"},\"finish_reason\":\"stop\"}]}");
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

    private static void Write(HttpListenerContext context, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.OutputStream.Close();
    }
}
