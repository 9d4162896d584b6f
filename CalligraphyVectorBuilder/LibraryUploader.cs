/*
 * Uploads a library file to the server in fixed-size batches. It first reads the file fully with
 * LibraryBinReader and rejects it if the header's type differs from the kind the caller chose.
 * Each sample's metadata and its base64-encoded payload, sliced from the in-memory file, go into a
 * batch request posted to the admin samples endpoint. Only the last batch is flagged as Finalize,
 * and the server's per-batch counts are summed into a LibraryUploadResult.
 */
using System.Net.Http;

namespace CalligraphyVectorBuilder;

/// <summary>上传结果统计。</summary>
internal sealed class LibraryUploadResult
{
    /// <summary>
    /// Total is the number of samples in the file; the other counts are the sums returned by the
    /// server.
    /// </summary>
    public int Total { get; set; }
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int ArtistAdded { get; set; }
}

/// <summary>把单个合并后的 .bin 矢量库分批上传到服务端。</summary>
internal static class LibraryUploader
{
    /// <summary>每批样本数量。轮廓坐标/贝塞尔笔画序列较大，批次过大容易触发超时与请求体上限。</summary>
    private const int BatchSize = 200;

    public static LibraryUploadResult Upload(string binPath, VectorLibraryKind kind, Action<string> progress)
    {
        LibraryBinContent content = LibraryBinReader.Read(binPath);
        if (content.Kind != kind)
        {
            throw new InvalidOperationException($"所选文件的实际类型是「{VectorLibraryKindText.Describe(content.Kind)}」，与选择的「{VectorLibraryKindText.Describe(kind)}」不一致。");
        }

        // An empty library returns right away without any request, so no finalizing batch is sent
        // in that case.
        var result = new LibraryUploadResult { Total = content.Samples.Count };
        if (content.Samples.Count == 0)
        {
            progress("库中没有可上传的样本。");
            return result;
        }

        progress($"正在上传：共 {content.Samples.Count} 条样本...");
        string kindText = kind == VectorLibraryKind.Bezier ? "bezier" : "contour";

        // Ceiling division: for example, 450 samples give (450 + 199) / 200 = 3 batches of 200,
        // 200 and 50.
        int batchCount = (content.Samples.Count + BatchSize - 1) / BatchSize;
        for (int batch = 0; batch < batchCount; batch++)
        {
            int start = batch * BatchSize;
            int end = Math.Min(start + BatchSize, content.Samples.Count);
            // The finalize flag is set only on the last batch, so the server can tell when the
            // whole library has arrived.
            var request = new ApiLibraryBatchRequest { Kind = kindText, Finalize = batch == batchCount - 1 };
            for (int i = start; i < end; i++)
            {
                RawLibrarySample sample = content.Samples[i];
                request.Samples.Add(new ApiLibrarySample
                {
                    Character = sample.Character,
                    Font = sample.Font,
                    Artist = sample.Artist,
                    Sequence = sample.Sequence,
                    Width = sample.Width,
                    Height = sample.Height,
                    BboxLeft = sample.BboxLeft,
                    BboxTop = sample.BboxTop,
                    BboxRight = sample.BboxRight,
                    BboxBottom = sample.BboxBottom,
                    RingCount = sample.RingCount,
                    Flags = sample.Flags,
                    ContourChecksum = sample.ContourChecksum,
                    Offset = sample.DataOffset,
                    Length = sample.DataLength,
                    Blob = Convert.ToBase64String(ReadBlob(content, sample)),
                });
            }
            ApiLibraryBatchResponse? response = ApiClient.RequestJson<ApiLibraryBatchResponse>(HttpMethod.Post, "/api/admin/library/samples", request, true);
            // A null response adds nothing to the counts, but the loop still continues with the
            // next batch.
            if (response != null)
            {
                result.Inserted += response.Inserted;
                result.Updated += response.Updated;
                result.Skipped += response.Skipped;
                result.ArtistAdded += response.ArtistAdded;
            }
            progress($"正在上传：{end}/{content.Samples.Count}");
        }
        return result;
    }

    private static byte[] ReadBlob(LibraryBinContent content, RawLibrarySample sample)
    {
        // DataOffset is relative to the sample data section, so it is added to that section's
        // start; the bounds check throws before any copy if the slice would fall outside the
        // loaded file.
        long start = content.SampleDataSectionOffset + sample.DataOffset;
        if (start < 0 || sample.DataLength < 0 || start + sample.DataLength > content.Data.Length)
        {
            throw new InvalidOperationException($"样本数据越界：{sample.Character}/{sample.Font}/{sample.Artist}");
        }
        var blob = new byte[sample.DataLength];
        Buffer.BlockCopy(content.Data, (int)start, blob, 0, sample.DataLength);
        return blob;
    }
}
