/*
 * Holds the endpoint, key, model name, output folder and timeout that a split uses, and derives
 * the chat/completions URL from whichever form the base address was typed in. AiModelPreset is the
 * smaller record that the model history keeps.
 */
namespace CalligraphyVectorBuilder;

/// <summary>AI 分割所用的大模型接口参数。</summary>
internal sealed class AiSplitSettings
{
    /// <summary>
    /// Matched at the end of the URL in any letter case, so a pasted full endpoint is not extended
    /// a second time.
    /// </summary>
    private const string ChatCompletionsPath = "/chat/completions";

    /// <summary>接口地址：域名、以 /v1 结尾的地址，或完整的 /chat/completions 地址。</summary>
    public string BaseUrl { get; set; } = string.Empty;

    public string ApiKey { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string OutputDirectory { get; set; } = AiSplitSettingsStore.DefaultOutputDirectory;

    /// <summary>等待大模型返回的最长秒数。</summary>
    public int TimeoutSeconds { get; set; } = 300;

    /// <summary>把填写的接口地址补全为 chat/completions 地址：
    /// 完整地址原样使用，以 /v1 结尾的补 /chat/completions，只有域名的补 /v1/chat/completions；缺协议时补 https://。</summary>
    public string ChatCompletionsUrl
    {
        get
        {
            // Trailing slashes are stripped first, so a value ending in "/v1/" is handled the same
            // as one ending in "/v1".
            var url = BaseUrl.Trim().TrimEnd('/');
            if (url.Length == 0)
            {
                return url;
            }

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }

            if (url.EndsWith(ChatCompletionsPath, StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            if (url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            {
                return url + ChatCompletionsPath;
            }

            return url + "/v1" + ChatCompletionsPath;
        }
    }
}

/// <summary>用过的模型：模型名称和它的接口地址、API Key。</summary>
internal sealed class AiModelPreset
{
    public string Model { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = string.Empty;

    public string ApiKey { get; set; } = string.Empty;
}
