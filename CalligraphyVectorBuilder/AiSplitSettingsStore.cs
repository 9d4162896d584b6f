/*
 * Stores split settings as key=value lines and a tab-separated history of the most recently saved
 * models, both in the default work directory through TextStoreFile. Load starts from defaults and
 * overrides only the keys it recognises. Save writes the settings, then moves the current model to
 * the front of the history. A failed read yields no lines, so defaults apply, and write failures
 * are swallowed.
 */
namespace CalligraphyVectorBuilder;

/// <summary>
/// 保存 AI 分割参数（ai_split_settings.txt）和用过的模型（ai_model_history.txt），都在工作目录中。
/// 读写失败按默认值处理。
/// </summary>
internal static class AiSplitSettingsStore
{
    /// <summary>
    /// History length cap; older entries beyond it are dropped on each save.
    /// </summary>
    private const int MaxHistoryCount = 20;

    public static string DefaultOutputDirectory => Path.Combine(BuilderOptions.DefaultWorkDirectory, "ai_split");

    public static string SettingsPath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "ai_split_settings.txt");

    public static string HistoryPath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "ai_model_history.txt");

    public static AiSplitSettings Load()
    {
        var settings = new AiSplitSettings();
        foreach (var line in TextStoreFile.ReadLines(SettingsPath))
        {
            // The line splits at its first '=', so values may contain '='. A line with no '=' or
            // with an empty key (separator at 0) is skipped.
            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var value = line.Substring(separator + 1).Trim();
            // Keys are trimmed and lower-cased, so "BaseUrl" and "baseurl" both match. Unknown
            // keys are ignored, and a later line overrides an earlier one.
            switch (line.Substring(0, separator).Trim().ToLowerInvariant())
            {
                case "baseurl":
                    settings.BaseUrl = value;
                    break;
                case "apikey":
                    settings.ApiKey = value;
                    break;
                case "model":
                    settings.Model = value;
                    break;
                case "outputdirectory":
                    // An empty value keeps the default output folder under the work directory.
                    if (value.Length > 0)
                    {
                        settings.OutputDirectory = value;
                    }
                    break;
                case "timeoutseconds":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                    {
                        // Out-of-range values are clamped, so 5 becomes 10 and 900 becomes 600;
                        // unparsable text keeps the default of 300.
                        settings.TimeoutSeconds = Math.Clamp(seconds, 10, 600);
                    }
                    break;
            }
        }

        return settings;
    }

    /// <summary>保存参数，并把所用模型记入模型历史（最近的在前）。</summary>
    public static void Save(AiSplitSettings settings)
    {
        try
        {
            TextStoreFile.WriteLines(SettingsPath,
            [
                "baseUrl=" + settings.BaseUrl,
                "apiKey=" + settings.ApiKey,
                "model=" + settings.Model,
                "outputDirectory=" + settings.OutputDirectory,
                "timeoutSeconds=" + settings.TimeoutSeconds.ToString(CultureInfo.InvariantCulture)
            ]);

            // The settings file is still written when the model is blank; only the history update
            // is skipped.
            if (settings.Model.Length == 0)
            {
                return;
            }

            var history = LoadHistory();
            // Removing by exact model name and then inserting at the front moves a re-saved model
            // to the top with its latest URL and key.
            history.RemoveAll(preset => string.Equals(preset.Model, settings.Model, StringComparison.Ordinal));
            history.Insert(0, new AiModelPreset { Model = settings.Model, BaseUrl = settings.BaseUrl, ApiKey = settings.ApiKey });
            if (history.Count > MaxHistoryCount)
            {
                // After the insert, 21 entries give RemoveRange(20, 1), which drops the oldest.
                history.RemoveRange(MaxHistoryCount, history.Count - MaxHistoryCount);
            }

            TextStoreFile.WriteLines(HistoryPath,
                history.Select(preset => string.Join("\t", preset.Model, preset.BaseUrl, preset.ApiKey)));
        }
        catch
        {
            // 保存失败不影响本次使用。
        }
    }

    /// <summary>读取模型历史：每行“模型名称\t接口地址\tAPI Key”。</summary>
    public static List<AiModelPreset> LoadHistory()
    {
        var history = new List<AiModelPreset>();
        foreach (var line in TextStoreFile.ReadLines(HistoryPath))
        {
            // A line needs at least a model and a URL field, and lines with a blank model are
            // skipped. A missing third field gives an empty API key.
            var parts = line.Split('\t');
            if (parts.Length < 2 || parts[0].Trim().Length == 0)
            {
                continue;
            }

            history.Add(new AiModelPreset
            {
                Model = parts[0].Trim(),
                BaseUrl = parts[1].Trim(),
                ApiKey = parts.Length > 2 ? parts[2].Trim() : string.Empty
            });
        }

        return history;
    }
}
