/*
 * Compares the files installed beside the running program with a file list fetched from the server
 * to find the files that need downloading. LoadRemoteManifest fetches and filters the list,
 * GetInstallRoot supplies the directory, and BuildPlan checks each record against its local copy
 * by existence, length and MD5. Shared helpers give the staging paths, an extension filter used by
 * both the manifest and publishing, and a program version packed into one integer.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CalligraphyVectorBuilder;

/// <summary>
/// 在线更新清单中的一条文件记录。
/// </summary>
internal sealed class UpdateFileRecord
{
    public long Id { get; init; }

    public string SubDirectory { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public long FileLength { get; init; }

    public string FileMd5 { get; init; } = string.Empty;

    public int FileVersion { get; init; }

    public DateTime FileModifiedTime { get; init; }

    /// <summary>
    /// Combines with the backslash-normalized subdirectory produced by LoadRemoteManifest.
    /// </summary>
    public string RelativePath => string.IsNullOrEmpty(SubDirectory)
        ? FileName
        : Path.Combine(SubDirectory, FileName);
}

/// <summary>
/// 本地差异分析产出的一条待更新记录。
/// </summary>
internal sealed class UpdatePlanItem
{
    public UpdatePlanItem(UpdateFileRecord record, string localPath, string localMd5)
    {
        Record = record;
        LocalPath = localPath;
        LocalMd5 = localMd5;
    }

    public UpdateFileRecord Record { get; }

    public string LocalPath { get; }

    /// <summary>本地文件 MD5（大写十六进制）；本地不存在或大小不一致时为空字符串。</summary>
    public string LocalMd5 { get; }

    /// <summary>本地不存在该文件则为新增项。</summary>
    public bool IsNew => !File.Exists(LocalPath);
}

/// <summary>
/// 更新检查：读取服务器文件清单并与本地文件比对。
/// 所有耗时操作请放到后台线程执行。
/// </summary>
internal static class UpdateChecker
{
    /// <summary>应用更新前的下载暂存目录名（相对于主程序根目录）。</summary>
    public const string StagingDirectoryName = ".update";

    /// <summary>独立更新程序的文件名。</summary>
    public const string UpdaterFileName = "CalligraphyUpdater.exe";

    /// <summary>
    /// 更新机制忽略的扩展名。
    /// </summary>
    private static readonly string[] ExcludedExtensions =
    [
        ".pdb",
        ".log",
        ".tmp",
        ".cache"
    ];

    /// <summary>
    /// 发布时需要额外跳过的目录名。
    /// </summary>
    private static readonly string[] ExcludedDirectories =
    [
        StagingDirectoryName,
        ".git",
        "obj"
    ];

    public static string GetInstallRoot()
    {
        // 更新始终作用于当前正在运行的程序所在目录。
        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// 下载暂存目录。
    /// </summary>
    public static string GetStagingRoot(string installRoot)
    {
        return Path.Combine(installRoot, StagingDirectoryName);
    }

    /// <summary>暂存目录下存放下载文件的子目录。</summary>
    public static string GetStagingFilesRoot(string installRoot)
    {
        return Path.Combine(GetStagingRoot(installRoot), "files");
    }

    /// <summary>
    /// 判断文件扩展名是否需要被更新机制忽略。
    /// </summary>
    public static bool IsExcludedFile(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        foreach (var excluded in ExcludedExtensions)
        {
            // Case-insensitive, so ".PDB" is excluded too; a name without an extension never
            // matches.
            if (extension.Equals(excluded, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 发布时的过滤：除扩展名外还跳过暂存目录、版本库目录与构建目录。
    /// </summary>
    public static bool ShouldSkipForPublish(string root, string fullPath)
    {
        if (IsExcludedFile(Path.GetFileName(fullPath)))
        {
            return true;
        }

        // Every segment of the path relative to root is checked, the file name included:
        // "obj\Debug\a.dll" or a nested ".git" folder is skipped.
        var parts = Path.GetRelativePath(root, fullPath).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var part in parts)
        {
            foreach (var excludedDir in ExcludedDirectories)
            {
                if (part.Equals(excludedDir, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static IReadOnlyList<UpdateFileRecord> LoadRemoteManifest()
    {
        // 过滤掉空文件名、忽略的扩展名与不安全的子目录或文件名。
        var manifest = ApiClient.RequestAnonymous<ApiUpdateManifestResponse>(
            HttpMethod.Get, "/api/update/manifest", null);
        var records = new List<UpdateFileRecord>();
        // A null response yields an empty list.
        if (manifest == null)
        {
            return records;
        }

        foreach (var file in manifest.Files)
        {
            // Separators become backslashes and outer ones are dropped, so "/fonts/" becomes
            // "fonts"; IsUnsafeRelativePath splits on backslash only.
            var subDirectory = file.SubDir.Replace('/', '\\').Trim('\\');
            var fileName = file.FileName;
            if (fileName.Length == 0 || IsExcludedFile(fileName) || IsUnsafeRelativePath(subDirectory)
                || IsUnsafeRelativePath(fileName.Replace('/', '\\')))
            {
                // Rejected records are dropped without notice.
                continue;
            }

            records.Add(new UpdateFileRecord
            {
                Id = file.Id,
                SubDirectory = subDirectory,
                FileName = fileName,
                FileLength = file.FileLength,
                FileMd5 = file.FileMd5.Trim(),
                FileVersion = file.FileVersion,
                FileModifiedTime = DateTime.TryParse(file.FileMtime, out var parsedTime)
                    ? parsedTime
                    : DateTime.MinValue
            });
        }

        return records;
    }

    /// <summary>
    /// 以文件大小为快速过滤、MD5 为最终比对依据，生成待补丁文件列表。
    /// </summary>
    public static List<UpdatePlanItem> BuildPlan(
        string installRoot,
        IReadOnlyList<UpdateFileRecord> records,
        Action<string>? progress)
    {
        var plan = new List<UpdatePlanItem>();
        for (var index = 0; index < records.Count; index++)
        {
            var record = records[index];
            var localPath = Path.Combine(installRoot, record.SubDirectory, record.FileName);
            // Reported before each comparison, counting from 1.
            progress?.Invoke($"正在比对本地文件 {index + 1}/{records.Count}...");
            if (!File.Exists(localPath))
            {
                plan.Add(new UpdatePlanItem(record, localPath, string.Empty));
                continue;
            }

            var localInfo = new FileInfo(localPath);
            // A length mismatch skips hashing and leaves LocalMd5 empty.
            if (localInfo.Length != record.FileLength)
            {
                plan.Add(new UpdatePlanItem(record, localPath, string.Empty));
                continue;
            }

            var localMd5 = ComputeFileMd5(localPath);
            // Ignores case so a lowercase manifest hash matches the uppercase hex from
            // ComputeFileMd5; matching files stay out of the plan.
            if (!localMd5.Equals(record.FileMd5, StringComparison.OrdinalIgnoreCase))
            {
                plan.Add(new UpdatePlanItem(record, localPath, localMd5));
            }
        }

        return plan;
    }

    public static string ComputeFileMd5(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var md5 = MD5.Create();
        // Yields 32 uppercase hex characters.
        return Convert.ToHexString(md5.ComputeHash(stream));
    }

    /// <summary>
    /// 将本地程序的文件版本编码为整数（主版本*10000 + 次版本*100 + 构建号）。
    /// </summary>
    public static int GetLocalProgramVersion()
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            // Round-trips through DescribeVersion only while minor and build parts stay below 100:
            // 1.2.3 becomes 10203; the revision part is not used.
            return info.FileMajorPart * 10000 + info.FileMinorPart * 100 + info.FileBuildPart;
        }
        catch
        {
            // Any failure reading the version info gives 0.
            return 0;
        }
    }

    public static string DescribeVersion(int version)
    {
        // 10203 becomes "1.2.3".
        return $"{version / 10000}.{version / 100 % 100}.{version % 100}";
    }

    /// <summary>
    /// 补丁元数据会被追加到程序目录，拒绝绝对路径和跳出安装根目录的路径。
    /// </summary>
    private static bool IsUnsafeRelativePath(string relativePath)
    {
        // Empty stands for the install root itself and is allowed.
        if (relativePath.Length == 0)
        {
            return false;
        }

        // The colon test also catches drive-qualified forms such as "C:x" that are not rooted.
        if (Path.IsPathRooted(relativePath) || relativePath.Contains(':'))
        {
            return true;
        }

        foreach (var segment in relativePath.Split('\\'))
        {
            // Only whole ".." segments count: "a\..\b" is rejected, "a..b" is not.
            if (segment == "..")
            {
                return true;
            }
        }

        return false;
    }
}
