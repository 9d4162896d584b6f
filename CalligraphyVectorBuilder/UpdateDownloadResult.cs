/*
 * Counts downloaded update files and collects a description of each failure.
 */
namespace CalligraphyVectorBuilder;

/// <summary>下载更新补丁文件阶段汇总。</summary>
internal sealed class UpdateDownloadResult
{
    public int Downloaded { get; set; }

    public List<string> Failures { get; } = [];
}
