/*
 * Downloads an image through the shared AiHttpClient.Instance and returns its bytes with a file
 * extension taken from the response Content-Type, falling back to the URL. A non-success status
 * code or an empty body throws InvalidOperationException.
 */
namespace CalligraphyVectorBuilder;

/// <summary>
/// 从图片链接下载图片，返回图片原始字节和文件后缀。
/// 使用程序自带的同一个 HttpClient。
/// </summary>
internal static class AiImageDownloader
{
    public static async Task<(byte[] Bytes, string Extension)> DownloadAsync(string url, CancellationToken token)
    {
        using var response = await AiHttpClient.Instance.GetAsync(url, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"下载图片失败：{(int)response.StatusCode}");
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        if (bytes.Length == 0)
        {
            throw new InvalidOperationException("下载到的图片内容为空。");
        }

        // A missing Content-Type becomes an empty string, which matches no case in
        // ResolveExtension and sends it to the URL fallback.
        var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        return (bytes, ResolveExtension(contentType, url));
    }

    public static string ResolveExtension(string mediaType, string url)
    {
        switch (mediaType.ToLowerInvariant())
        {
            case "image/jpeg":
            case "image/jpg":
                return ".jpg";
            case "image/png":
                return ".png";
            case "image/gif":
                return ".gif";
            case "image/bmp":
            case "image/x-ms-bmp":
                return ".bmp";
            case "image/webp":
                return ".webp";
        }

        // AbsolutePath drops any query string, so "/img/a.jpeg?x=1" yields ".jpeg". A relative or
        // unparseable URL is examined as raw text.
        var ext = Path.GetExtension(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url);
        // Length counts the dot, so ".jpg" (4) is kept, while an empty result or a long suffix
        // such as ".backup" (7) falls through to ".png".
        if (ext.Length is >= 2 and <= 5)
        {
            return ext;
        }

        return ".png";
    }
}
