/*
 * Request and response shapes exchanged with the management server. ApiClient serializes them with
 * the Web JSON defaults, so each property appears as its camelCase name. String members default to
 * empty, so a field missing from a response reads as "" rather than null; the exception is
 * Deadline, which stays null. Role and Status have non-empty defaults that match the fallbacks
 * used elsewhere.
 */
namespace CalligraphyVectorBuilder;

/// <summary>描述服务器返回的错误。</summary>
internal sealed class ApiErrorResponse
{
    /// <summary>
    /// DescribeError uses this text only when it is not blank.
    /// </summary>
    public string Error { get; set; } = string.Empty;
}

/// <summary>登录请求。</summary>
internal sealed class ApiLoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Login fills this from MachineIdentity.GetMachineCode.
    /// </summary>
    public string MachineCode { get; set; } = string.Empty;
}

/// <summary>登录响应。</summary>
internal sealed class ApiLoginResponse
{
    /// <summary>
    /// The empty default lets Login reject a response that carries no token.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// A response without a role leaves the user as a non-admin.
    /// </summary>
    public string Role { get; set; } = "user";
}

/// <summary>通用成功响应。</summary>
internal sealed class ApiOkResponse
{
    public bool Ok { get; set; }
}

/// <summary>作者列表响应。</summary>
internal sealed class ApiArtistsResponse
{
    public List<string> Artists { get; set; } = new List<string>();
}

/// <summary>数量响应。</summary>
internal sealed class ApiCountResponse
{
    public int Count { get; set; }
}

/// <summary>字形样本（带图像数据）。</summary>
internal sealed class ApiGlyphSample
{
    public int Id { get; set; }
    public int Sequence { get; set; }
    public string Character { get; set; } = string.Empty;
    public string Font { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public string Artist { get; set; } = string.Empty;
    public string Blob { get; set; } = string.Empty;
}

/// <summary>三元查询响应。</summary>
internal sealed class ApiGlyphQueryResponse
{
    public List<ApiGlyphSample> Samples { get; set; } = new List<ApiGlyphSample>();
}

/// <summary>升级清单中的一个文件。</summary>
internal sealed class ApiUpdateFile
{
    /// <summary>
    /// DownloadUpdateFile puts an id of this type into its request path.
    /// </summary>
    public long Id { get; set; }
    public string SubDir { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int FileVersion { get; set; }
    public string FileMd5 { get; set; } = string.Empty;
    public string FileMtime { get; set; } = string.Empty;
    public long FileLength { get; set; }
}

/// <summary>升级清单响应。</summary>
internal sealed class ApiUpdateManifestResponse
{
    public List<ApiUpdateFile> Files { get; set; } = new List<ApiUpdateFile>();
}

/// <summary>升级文件上传响应。</summary>
internal sealed class ApiUpdateUploadResponse
{
    /// <summary>
    /// This default matches the fallback UploadUpdateFile returns when no payload is parsed.
    /// </summary>
    public string Status { get; set; } = "unchanged";
    public string Md5 { get; set; } = string.Empty;
}

/// <summary>版本截止期限响应。</summary>
internal sealed class ApiVersionDeadlineResponse
{
    /// <summary>
    /// Unlike the other strings, this stays null when the server sends no deadline.
    /// </summary>
    public string? Deadline { get; set; }
    public string ServerDate { get; set; } = string.Empty;
}

/// <summary>设置截止期限请求。</summary>
internal sealed class ApiSetDeadlineRequest
{
    public int Version { get; set; }
    public string Deadline { get; set; } = string.Empty;
}

/// <summary>启动登记请求。</summary>
internal sealed class ApiStartupRecordRequest
{
    public int Version100 { get; set; }
    public string MachineCode { get; set; } = string.Empty;
    public string ComputerName { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string CpuId { get; set; } = string.Empty;
    public string LoginIp { get; set; } = string.Empty;
}

/// <summary>次数上报请求。</summary>
internal sealed class ApiUsageRecordRequest
{
    public int Count { get; set; }
    public string MachineCode { get; set; } = string.Empty;
    public string CommandName { get; set; } = string.Empty;
}

/// <summary>本地库样本（随批量推送一同上传）。</summary>
internal sealed class ApiLibrarySample
{
    public int Sequence { get; set; }
    public string Character { get; set; } = string.Empty;
    public string Font { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public int BboxLeft { get; set; }
    public int BboxTop { get; set; }
    public int BboxRight { get; set; }
    public int BboxBottom { get; set; }
    public int RingCount { get; set; }
    public int Flags { get; set; }
    public string Artist { get; set; } = string.Empty;
    public long ContourChecksum { get; set; }
    public long Offset { get; set; }
    public int Length { get; set; }
    public string Blob { get; set; } = string.Empty;
}

/// <summary>本地库批量推送请求。</summary>
internal sealed class ApiLibraryBatchRequest
{
    /// <summary>
    /// The kind defaults to "contour" unless the caller sets another.
    /// </summary>
    public string Kind { get; set; } = "contour";
    public List<ApiLibrarySample> Samples { get; set; } = new List<ApiLibrarySample>();
    public bool Finalize { get; set; }
}

/// <summary>本地库批量推送响应。</summary>
internal sealed class ApiLibraryBatchResponse
{
    /// <summary>
    /// Per-batch counts reported by the server.
    /// </summary>
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int ArtistAdded { get; set; }
}
