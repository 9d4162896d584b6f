/*
 * Tallies how many uploaded file records were inserted, updated or left unchanged.
 */
namespace CalligraphyVectorBuilder;

/// <summary>上传更新文件元数据的结果汇总。</summary>
internal sealed class UpdateUploadResult
{
    public int Total { get; set; }

    public int Inserted { get; set; }

    public int Updated { get; set; }

    public int Unchanged { get; set; }
}
