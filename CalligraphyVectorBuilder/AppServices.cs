/*
 * Provides the builder's support services: small integer/text state files in a work directory,
 * expiry cleanup for shard files, command-line options, a one-line console progress bar, the
 * library source setting, and parsing of source image paths. Remote glyph access goes through one
 * shared RemoteGlyphLibrary from RemoteLibrarySource.Load. Its Query checks an in-memory
 * dictionary first, then a disk file from RemoteGlyphCacheStore that must match the current
 * /api/glyph/count version, and only then the HTTP API, whose result is saved back to disk.
 * ReadBezierRings obtains a sample's blob through the same cache layers and decodes it with
 * VectorLibrary. Invalidate drops both the shared instance and the disk cache.
 */
using System.Text;
using System.Security.Cryptography;

namespace CalligraphyVectorBuilder;

/// <summary>
/// Persists one integer index as plain text; a missing or unparseable file reads back as 0, so a
/// run with no saved state starts from the first item.
/// </summary>
internal sealed class BatchResumeStateStore
{
    private readonly string _stateFilePath;

    public BatchResumeStateStore(string workDirectory)
    {
        _stateFilePath = Path.Combine(workDirectory, "batch_resume_state.txt");
    }

    public int LoadNextIndex()
    {
        if (!File.Exists(_stateFilePath))
        {
            return 0;
        }

        // Trim lets a trailing newline or spaces still parse, e.g. "42\r\n" gives 42.
        string text = File.ReadAllText(_stateFilePath, Encoding.UTF8).Trim();
        return int.TryParse(text, out int value) ? value : 0;
    }

    public void SaveNextIndex(int nextIndex)
    {
        // Replaces the whole file; UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(_stateFilePath, nextIndex.ToString(), new UTF8Encoding(false));
    }

    public void Clear()
    {
        if (File.Exists(_stateFilePath))
        {
            File.Delete(_stateFilePath);
        }
    }
}

/// <summary>
/// Persists a resume index together with a root directory, tab-separated; the caller picks the file
/// name so several such stores can share one work directory.
/// </summary>
internal sealed class PreprocessResumeStateStore
{
    private readonly string _stateFilePath;

    public PreprocessResumeStateStore(string workDirectory, string stateFileName)
    {
        _stateFilePath = Path.Combine(workDirectory, stateFileName);
    }

    public (int NextIndex, string RootDirectory) Load()
    {
        if (!File.Exists(_stateFilePath))
        {
            return (0, string.Empty);
        }

        // Example: "17\troot" gives (17, "root"). Only the first two fields are used, so text
        // after a second tab is dropped, and Trim also strips whitespace at the ends of the root.
        string[] parts = File.ReadAllText(_stateFilePath, Encoding.UTF8)
            .Trim()
            .Split('\t');
        // Split always yields at least one element, so a bad number only resets the index to 0
        // while the root is still returned.
        int nextIndex = parts.Length > 0 && int.TryParse(parts[0], out int parsed) ? parsed : 0;
        string rootDirectory = parts.Length > 1 ? parts[1] : string.Empty;
        return (nextIndex, rootDirectory);
    }

    public void Save(int nextIndex, string rootDirectory)
    {
        File.WriteAllText(_stateFilePath, $"{nextIndex}\t{rootDirectory}", new UTF8Encoding(false));
    }

    public void Clear()
    {
        if (File.Exists(_stateFilePath))
        {
            File.Delete(_stateFilePath);
        }
    }
}

/// <summary>
/// Holds a single schema version number in the work directory; 0 when the file is absent or not a
/// number.
/// </summary>
internal sealed class SampleSchemaStateStore
{
    private readonly string _stateFilePath;

    public SampleSchemaStateStore(string workDirectory)
    {
        _stateFilePath = Path.Combine(workDirectory, "sample_schema_version.txt");
    }

    public int LoadVersion()
    {
        if (!File.Exists(_stateFilePath))
        {
            return 0;
        }

        string text = File.ReadAllText(_stateFilePath, Encoding.UTF8).Trim();
        return int.TryParse(text, out int version) ? version : 0;
    }

    public void SaveVersion(int version)
    {
        File.WriteAllText(_stateFilePath, version.ToString(), new UTF8Encoding(false));
    }
}

/// <summary>缓存分片删除器。</summary>
internal static class ShardCacheCleaner
{
    /// <summary>删除早于指定时间的缓存分片。</summary>
    /// <param name="directory">缓存分片目录（工作目录下的 shards）。</param>
    /// <param name="cutoffDate">过期判定的临界时间。</param>
    /// <returns>成功删除缓存分片的数量。</returns>
    public static int DeleteBefore(string directory, DateTime cutoffDate)
    {
        // A missing directory counts as nothing removed rather than an error.
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        int removedCount = 0;
        // Searches subfolders too, and only files ending in .bin are considered.
        foreach (string shardFile in Directory.EnumerateFiles(directory, "*.bin", SearchOption.AllDirectories))
        {
            // Any failure on one file skips it without counting, so the result is the number of
            // files actually deleted.
            try
            {
                // Uses local last-write time; a file written exactly at the cutoff is kept.
                if (File.GetLastWriteTime(shardFile) >= cutoffDate)
                {
                    continue;
                }

                File.Delete(shardFile);
                removedCount++;
            }
            catch
            {
            }
        }

        return removedCount;
    }
}

/// <summary>
/// Starts from the built-in defaults, which Parse then overrides from the command line.
/// </summary>
internal sealed class BuilderOptions
{
    /// <summary>默认输出目录。</summary>
    public static string DefaultOutputDirectory { get; } = @"E:\APP\获取书法字库\char2vec\data";

    /// <summary>默认工作目录。</summary>
    public static string DefaultWorkDirectory { get; } = @"E:\APP\获取书法字库\char2vec\work";

    /// <summary>原始白底大图目录。</summary>
    public string SourceDirectory { get; private set; } = @"E:\APP\获取书法字库\合并字库图片白底";

    /// <summary>原图目录。</summary>
    public string TempCopyTargetDirectory { get; private set; } = @"E:\APP\获取书法字库\合并字库图片原图";

    /// <summary>输出目录。</summary>
    public string OutputDirectory { get; private set; } = DefaultOutputDirectory;

    /// <summary>工作目录。</summary>
    public string WorkDirectory { get; private set; } = DefaultWorkDirectory;

    /// <summary>二值化黑阈值。</summary>
    public byte BlackThreshold { get; private set; } = 250;

    /// <summary>轮廓数据文件名。</summary>
    public string OutputContourFilePath => Path.Combine(OutputDirectory, "calligraphy_contours.bin");

    /// <summary>贝塞尔数据文件名。</summary>
    public string OutputBezierFilePath => Path.Combine(OutputDirectory, "calligraphy_beziers.bin");

    /// <summary>解析命令行参数。</summary>
    public static BuilderOptions Parse(string[] args)
    {
        // Options match case-insensitively and each consumes the following argument; repeating an
        // option keeps the last value, and anything unrecognised throws.
        var options = new BuilderOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg.Equals("--source", StringComparison.OrdinalIgnoreCase))
            {
                options.SourceDirectory = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--output-dir", StringComparison.OrdinalIgnoreCase))
            {
                options.OutputDirectory = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--work-dir", StringComparison.OrdinalIgnoreCase))
            {
                options.WorkDirectory = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--threshold", StringComparison.OrdinalIgnoreCase))
            {
                string value = RequireValue(args, ref i, arg);
                // byte.Parse throws on non-numeric text or values outside 0–255, e.g. "300" fails
                // instead of being clamped.
                options.BlackThreshold = byte.Parse(value);
                continue;
            }

            if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                PrintHelp();
                // Help ends the process with exit code 0 once the dialog is closed, so no options
                // object is returned.
                Environment.Exit(0);
            }

            throw new InvalidOperationException("未知参数：" + arg);
        }

        return options;
    }

    /// <summary>
    /// Advances the caller's index onto the value so the loop's i++ moves past it; e.g.
    /// ["--source","a"] at i=0 returns "a" and the loop resumes at i=2. The value is taken verbatim
    /// even if it begins with "--".
    /// </summary>
    private static string RequireValue(string[] args, ref int index, string arg)
    {
        int next = index + 1;
        if (next >= args.Length)
        {
            throw new InvalidOperationException("参数 " + arg + " 缺少值。");
        }

        index = next;
        return args[next];
    }

    private static void PrintHelp()
    {
        // Shows help in a modal Windows Forms message box instead of on the console.
        MessageBox.Show(
            "用法：" + Environment.NewLine +
            "CalligraphyVectorBuilder.exe [--source 路径] [--output-dir 路径] [--work-dir 路径] [--threshold 0-255]",
            "CalligraphyVectorBuilder 帮助",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }
}

/// <summary>
/// Redraws one console line in place using a carriage return; Dispose ends the line.
/// </summary>
internal sealed class ConsoleProgressBar : IDisposable
{
    private readonly int _total;
    private readonly string _title;
    private int _lastLength;

    public ConsoleProgressBar(int total, string title)
    {
        // A total of 0 or less becomes 1 so Report never divides by zero.
        _total = Math.Max(1, total);
        _title = title;
        _lastLength = 0;
    }

    public void Report(int current, string message)
    {
        // Example: current 7 of 20 gives ratio 0.35, 0.35*28=9.8 rounds to 10 '#' then 18 '-';
        // values past the total show 100%.
        double ratio = Math.Clamp(current / (double)_total, 0, 1);
        int filled = (int)Math.Round(ratio * 28, MidpointRounding.AwayFromZero);
        string bar = new string('#', filled).PadRight(28, '-');
        string text = $"{_title} [{bar}] {ratio * 100,6:0.00}% {current}/{_total} {message}";
        // Pads with spaces so a shorter message fully covers the previous, longer one on the same
        // line.
        if (text.Length < _lastLength)
        {
            text = text.PadRight(_lastLength);
        }

        Console.Write("\r" + text);
        _lastLength = text.Length;
    }

    public void Dispose()
    {
        // Moves to a new line so later output does not overwrite the finished bar.
        Console.WriteLine();
    }
}

/// <summary>全局字库来源设置。
/// <para>决定取数来自本地文件字库还是远程字库；简化启动模式下固定为远程字库。</para></summary>
internal static class LibrarySourceSettings
{
    /// <summary>
    /// Read once from the stored "library.source" setting when the type is first used and cast to
    /// the enum.
    /// </summary>
    private static LibrarySourceMode _mode =
        (LibrarySourceMode)UiSettingsStore.GetInt("library.source", 0, 0, 1);

    public static event EventHandler? Changed;

    public static LibrarySourceMode Mode
    {
        // In simplified startup the getter always reports Remote, yet the setter still stores and
        // announces the chosen mode.
        get => StartupMode.IsSimplified ? LibrarySourceMode.Remote : _mode;
        set
        {
            // Compares against the stored field, so an unchanged value writes no setting and
            // raises no event.
            if (_mode == value)
            {
                return;
            }

            _mode = value;
            UiSettingsStore.Set("library.source", ((int)value).ToString());
            // Raised with a null sender because the setting is static.
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}

/// <summary>远程库外壳。
/// <para>全局只构建一份 <see cref="RemoteGlyphLibrary"/>，作废后下次加载时重建。</para></summary>
internal static class RemoteLibrarySource
{
    private static RemoteGlyphLibrary? _cached;

    /// <summary>作废磁盘与内存缓存。</summary>
    public static void Invalidate()
    {
        _cached = null;
        RemoteGlyphCacheStore.Clear();
    }

    public static IGlyphLibrary Load()
    {
        // Created lazily on first use; after Invalidate the next call builds a new instance, which
        // also re-fetches the library version.
        return _cached ??= new RemoteGlyphLibrary();
    }
}

/// <summary>远程字库。
/// <para>/api/glyph/count 取总数/版本、/api/glyph/artists 取筛选项、
/// /api/glyph/query 按「字+字体」取样本列表。</para>
/// 查询结果持久化到工作目录下的 remote_glyph_cache；
/// 快照记录 /api/glyph/count 版本，该版本变化即视为远程库已变，下次查询会重抓。</summary>
internal sealed class RemoteGlyphLibrary : IGlyphLibrary
{
    // 内存 blob 缓存上限，达到后整体清空。
    private const int BlobCacheLimit = 2000;

    /// <summary>
    /// Blobs keyed by sample id, bounded by BlobCacheLimit through Remember.
    /// </summary>
    private readonly Dictionary<int, byte[]> _blobs = [];
    /// <summary>
    /// Query results keyed by BuildKey(character, font); entries are never evicted for the life of
    /// the instance.
    /// </summary>
    private readonly Dictionary<string, List<LibrarySample>> _queries = new(StringComparer.Ordinal);
    // -1 表示版本未知。
    private long _libraryVersion = -1;
    private IReadOnlyList<string>? _artists;
    private int? _sampleCount;

    public IReadOnlyList<string> Artists
    {
        get
        {
            if (_artists != null)
            {
                return _artists;
            }

            // Fetched once per instance; a null response becomes an empty list, sorted ordinally.
            ApiArtistsResponse? response = ApiClient.RequestAnonymous<ApiArtistsResponse>(HttpMethod.Get, "/api/glyph/artists");
            var artists = response?.Artists ?? [];
            artists.Sort(StringComparer.Ordinal);
            _artists = artists;
            return _artists;
        }
    }
    public int SampleCount
    {
        get
        {
            if (!_sampleCount.HasValue)
            {
                ApiCountResponse? response = ApiClient.RequestAnonymous<ApiCountResponse>(HttpMethod.Get, "/api/glyph/count");
                // A null response caches 0, and the value is not refreshed afterwards.
                _sampleCount = response?.Count ?? 0;
            }

            return _sampleCount.Value;
        }
    }

    /// <summary>当前远程库总行数（用作库版本）。取不到时为 -1 表示版本未知。</summary>
    private long LibraryVersion
    {
        get
        {
            // 版本查询每个实例只做一次。
            if (!_libraryVersionResolved)
            {
                // Marked resolved before the request, so a failure is not retried and the version
                // stays -1 for this instance.
                _libraryVersionResolved = true;
                try
                {
                    ApiCountResponse? response = ApiClient.RequestAnonymous<ApiCountResponse>(HttpMethod.Get, "/api/glyph/count");
                    // The total row count serves as the version: any change in count makes disk
                    // entries with another version miss.
                    _libraryVersion = response == null ? -1 : response.Count;
                }
                catch
                {
                    _libraryVersion = -1;
                }
            }

            return _libraryVersion;
        }
    }
    private bool _libraryVersionResolved;

    public IReadOnlyList<LibrarySample> Query(string character, string font)
    {
        // Empty input returns an empty list without touching any cache or the network.
        if (string.IsNullOrEmpty(character))
        {
            return [];
        }

        string queryKey = BuildKey(character, font);
        if (_queries.TryGetValue(queryKey, out List<LibrarySample>? cached))
        {
            // Returns the same list instance stored earlier, so repeated queries share it.
            return cached;
        }

        // 先查磁盘缓存，命中时把其中的 blob 放入内存缓存。
        if (RemoteGlyphCacheStore.TryLoad(character, font, LibraryVersion, out List<LibrarySample> cachedSamples, out Dictionary<int, byte[]> cachedBlobs))
        {
            foreach ((int id, byte[] cachedBlob) in cachedBlobs)
            {
                _blobs[id] = cachedBlob;
            }

            _queries[queryKey] = cachedSamples;
            return cachedSamples;
        }

        // Both parts are URL-escaped; a null font is sent as an empty value.
        string endpoint = "/api/glyph/query" +
                          "?character=" + Uri.EscapeDataString(character) +
                          "&font=" + Uri.EscapeDataString(font ?? string.Empty);
        ApiGlyphQueryResponse? response = ApiClient.RequestAnonymous<ApiGlyphQueryResponse>(HttpMethod.Get, endpoint);
        var result = new List<LibrarySample>();
        var blobs = new List<byte[]>();
        foreach (ApiGlyphSample item in response?.Samples ?? [])
        {
            // Each blob arrives base64-encoded in the JSON and is decoded per sample.
            byte[] blob = Convert.FromBase64String(item.Blob);
            // Clamps into ushort range, e.g. 70000 becomes 65535 and -3 becomes 0.
            ushort sequence = (ushort)Math.Clamp(item.Sequence, 0, ushort.MaxValue);
            // Offset 0 and length blob.Length mark each sample as occupying its whole own blob.
            result.Add(new LibrarySample(item.Id, item.Character, item.Font, item.Artist, sequence, item.Width, item.Height, 0, blob.Length));
            blobs.Add(blob);
            // Stored in memory as it is read, so a later ReadBezierRings on these samples avoids
            // another request.
            Remember(item.Id, blob);
        }

        // 写入失败由存储层吞掉。
        RemoteGlyphCacheStore.Save(character, font ?? string.Empty, LibraryVersion, result, blobs);
        // An empty result is cached in memory but not on disk, because Save skips empty lists.
        _queries[queryKey] = result;
        return result;
    }

    public List<BezierRing> ReadBezierRings(LibrarySample sample)
    {
        // 把单条样本包成最小库再复用同一段解码。
        byte[] blob = GetBlob(sample);
        // Id 0 and offset 0 point the wrapper sample at the start of the single blob passed
        // alongside it.
        var single = new LibrarySample(
            0,
            sample.Character,
            sample.Font,
            sample.Artist,
            sample.Sequence,
            sample.Width,
            sample.Height,
            0,
            blob.Length);
        return VectorLibrary.CreateFromRawSamples(blob, [single]).ReadBezierRings(single);
    }

    private byte[] GetBlob(LibrarySample sample)
    {
        // 依次查内存缓存、磁盘缓存，最后从远程拉取单条 blob。
        if (_blobs.TryGetValue(sample.Id, out byte[]? cached))
        {
            return cached;
        }

        // A memory miss reloads the whole disk file for that character and font to pick out one
        // blob; it counts only when the stored version matches.
        if (RemoteGlyphCacheStore.TryLoad(sample.Character, sample.Font, LibraryVersion, out _, out Dictionary<int, byte[]> cachedBlobs) &&
            cachedBlobs.TryGetValue(sample.Id, out byte[]? diskCached))
        {
            Remember(sample.Id, diskCached);
            return diskCached;
        }

        byte[] loaded = ApiClient.DownloadGlyphBlob(sample.Id);
        // An empty download is treated as "not found" and throws with the sample's character, font
        // and artist.
        if (loaded.Length == 0)
        {
            throw new InvalidOperationException($"远程库中找不到样本：{sample.Character}/{sample.Font}/{sample.Artist}");
        }

        Remember(sample.Id, loaded);
        return loaded;
    }

    private static string BuildKey(string character, string font)
    {
        // The \x1f separator keeps pairs such as ("ab","c") and ("a","bc") apart; the disk file
        // name hashes the same combination.
        return character + "\x1f" + font;
    }

    private void Remember(int id, byte[] blob)
    {
        // No per-entry eviction: at 2000 entries the next insert empties the dictionary and stores
        // just the new blob, even if that id was already present.
        if (_blobs.Count >= BlobCacheLimit)
        {
            _blobs.Clear();
        }

        _blobs[id] = blob;
    }
}

/// <summary>远程字库查询结果的磁盘缓存。
/// <para>文件名来自参数 SHA1，只含十六进制字符和固定扩展名；内容包含字库版本、样本字段和 blob。</para></summary>
internal static class RemoteGlyphCacheStore
{
    /// <summary>
    /// Written first in every file; a file with any other value is ignored on load.
    /// </summary>
    private const int FormatVersion = 2;

    /// <summary>
    /// Always under the default work directory, independent of a --work-dir option.
    /// </summary>
    private static string CacheDirectory => Path.Combine(BuilderOptions.DefaultWorkDirectory, "remote_glyph_cache");

    /// <summary>
    /// Layout: format, version, count, then per sample id, three strings, sequence, width, height,
    /// blob length and blob bytes; the outputs start empty so a miss never returns stale data.
    /// </summary>
    public static bool TryLoad(string character, string font, long expectedVersion, out List<LibrarySample> samples, out Dictionary<int, byte[]> blobs)
    {
        samples = [];
        blobs = [];
        try
        {
            string filePath = BuildFilePath(character, font);
            if (!File.Exists(filePath))
            {
                return false;
            }

            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            if (reader.ReadInt32() != FormatVersion)
            {
                return false;
            }

            long cachedVersion = reader.ReadInt64();
            // A negative expected version (unknown) accepts whatever version the file holds.
            if (expectedVersion >= 0 && cachedVersion != expectedVersion)
            {
                return false;
            }

            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int id = reader.ReadInt32();
                string itemCharacter = reader.ReadString();
                string itemFont = reader.ReadString();
                string artist = reader.ReadString();
                ushort sequence = reader.ReadUInt16();
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                int blobLength = reader.ReadInt32();
                byte[] blob = reader.ReadBytes(blobLength);
                samples.Add(new LibrarySample(id, itemCharacter, itemFont, artist, sequence, width, height, 0, blob.Length));
                blobs[id] = blob;
            }

            // A file holding zero samples counts as a miss.
            return samples.Count > 0;
        }
        catch
        {
            // A corrupt or truncated file resets both outputs so partly read data is not handed
            // back.
            samples = [];
            blobs = [];
            return false;
        }
    }

    public static void Save(string character, string font, long version, IReadOnlyList<LibrarySample> samples, IReadOnlyList<byte[]> blobs)
    {
        if (samples.Count == 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(CacheDirectory);
            string filePath = BuildFilePath(character, font);
            // Writes to a .tmp file and then moves it over the target, so a reader sees either the
            // old or the complete new file.
            string tempPath = filePath + ".tmp";
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FormatVersion);
                writer.Write(version);
                writer.Write(samples.Count);
                for (int i = 0; i < samples.Count; i++)
                {
                    LibrarySample sample = samples[i];
                    // Fields must be written in exactly the order TryLoad reads them; a sample
                    // without a matching blob gets an empty one.
                    byte[] blob = i < blobs.Count ? blobs[i] : [];
                    writer.Write(sample.Id);
                    writer.Write(sample.Character);
                    writer.Write(sample.Font);
                    writer.Write(sample.Artist);
                    writer.Write(sample.Sequence);
                    writer.Write(sample.Width);
                    writer.Write(sample.Height);
                    writer.Write(blob.Length);
                    writer.Write(blob);
                }
            }

            File.Move(tempPath, filePath, true);
        }
        catch
        {
            // 磁盘缓存只是提速结果，不能影响本次查询。
        }
    }

    public static void Clear()
    {
        try
        {
            if (Directory.Exists(CacheDirectory))
            {
                Directory.Delete(CacheDirectory, recursive: true);
            }
        }
        catch
        {
            // 无法删除时保留旧缓存。
        }
    }

    private static string BuildFilePath(string character, string font)
    {
        // SHA-1 of the UTF-8 text gives 20 bytes, written as 40 uppercase hex characters plus
        // ".bin".
        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(character + "\x1f" + font));
        var builder = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
        {
            builder.Append(b.ToString("X2"));
        }

        return Path.Combine(CacheDirectory, builder + ".bin");
    }
}

internal sealed record SourceImageInfo(
    string FullPath,
    string RelativePath,
    string Character,
    string Font,
    string Artist,
    string FileName,
    long SourceLength,
    long SourceTicks)
{
    /// <summary>是否需要人工确认字体和书法家。
    /// <para>标准格式必须是“字-字体-书法家”。格式或文字不一致时继续导入，交由人工确认。</para></summary>
    public bool NeedsManualMetadata { get; init; }
    public string MetadataPromptReason { get; init; } = string.Empty;

    public static SourceImageInfo Parse(string sourceRoot, string fullPath)
    {
        // Expects at least one folder level: the first segment of the relative path is the
        // character, so a file directly in the root throws.
        string relativePath = Path.GetRelativePath(sourceRoot, fullPath);
        string normalized = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        string[] parts = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            throw new InvalidOperationException("路径层级不符合约定：" + relativePath);
        }

        string character = parts[0];
        string fileName = Path.GetFileName(fullPath);
        // Example: "永/永-楷书-X.png" gives font 楷书 and artist X; missing or blank parts fall back to
        // 其它 and 未知.
        string[] fileParts = Path.GetFileNameWithoutExtension(fileName).Split('-');
        string font = fileParts.Length >= 2 && !string.IsNullOrWhiteSpace(fileParts[1]) ? fileParts[1].Trim() : "其它";
        string artist = fileParts.Length >= 3 && !string.IsNullOrWhiteSpace(fileParts[2]) ? fileParts[2].Trim() : "未知";
        bool needsManualMetadata = false;
        string metadataPromptReason = string.Empty;
        // Anything other than exactly three dash-separated parts is flagged, e.g. "永-楷书.png" keeps
        // font 楷书 with artist 未知, and "a-b-c-d" uses b and c but is still flagged.
        if (fileParts.Length != 3)
        {
            needsManualMetadata = true;
            metadataPromptReason = $"文件名“{fileName}”不符合“文字-字体-书法家”格式，请手工确认书体和书法家。";
        }
        else
        {
            string fileCharacter = fileParts[0].Trim();
            // Compared ordinally after trimming the file-name part; the folder name itself is not
            // trimmed.
            if (!string.Equals(character, fileCharacter, StringComparison.Ordinal))
            {
                needsManualMetadata = true;
                metadataPromptReason = $"目录文字“{character}”与文件名文字“{fileCharacter}”不一致，请手工确认书体和书法家。";
            }
        }

        // Size and last-write time in UTC ticks are captured at parse time.
        var info = new FileInfo(fullPath);
        return new SourceImageInfo(
            fullPath,
            normalized,
            character,
            font,
            artist,
            fileName,
            info.Length,
            info.LastWriteTimeUtc.Ticks)
        {
            NeedsManualMetadata = needsManualMetadata,
            MetadataPromptReason = metadataPromptReason,
        };
    }

    public SourceImageInfo WithManualMetadata(string font, string artist)
    {
        // Keeps every other field and clears the prompt flag and reason once the user supplies
        // font and artist.
        return this with
        {
            Font = font,
            Artist = artist,
            NeedsManualMetadata = false,
            MetadataPromptReason = string.Empty,
        };
    }
}
