namespace CalligraphyVectorBuilder;

/// <summary>
/// AI 分割共用的 HttpClient（请求大模型接口、下载图片链接）。
/// 不设整体超时，每次请求由调用方的取消令牌控制等待时间。
/// </summary>
internal static class AiHttpClient
{
    /// <summary>
    /// The 100-second default would cut off slow model replies before the configured TimeoutSeconds
    /// runs out.
    /// </summary>
    public static HttpClient Instance { get; } = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
}
