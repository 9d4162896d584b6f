/*
 * Applies a staged update to an installed program. Arguments are parsed into UpdateOptions, and
 * the updater waits for the running program's process to end. It then copies every file under the
 * staging "files" folder over the install folder, saving any file it overwrites to a timestamped
 * backup, and deletes the staging folder. Whether or not copying failed, it relaunches the main
 * executable and starts a delayed shell command that removes the updater's own folder. The exit
 * code is 0 on success, 1 if applying failed and 2 if the arguments were invalid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CalligraphyUpdater;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();

        UpdateOptions options;
        try
        {
            options = UpdateOptions.Parse(args);
        }
        catch (Exception ex)
        {
            ShowError("更新器参数错误：" + ex.Message);
            return 2;
        }

        string? error = null;
        try
        {
            Apply(options);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // Staging is only deleted as Apply's last step, so after a failure the downloaded files
        // are still there for the message to point to; the main program is restarted regardless.
        if (error is not null)
        {
            ShowError(
                $"自动更新未完成：{error}{Environment.NewLine}{Environment.NewLine}已下载的文件仍保留在：{options.StagingRoot}{Environment.NewLine}" +
                "下次启动程序时会再次尝试更新。");
        }

        StartMainProgram(options);
        // Runs after the restart so the main program is already launched; the spawned command
        // itself waits before deleting.
        CleanupWorkingDirectory();

        return error is null ? 0 : 1;
    }

    private static void Apply(UpdateOptions options)
    {
        WaitForMainProcessExit(options.ProcessId);

        string filesRoot = Path.Combine(options.StagingRoot, "files");
        if (!Directory.Exists(filesRoot))
            return;

        // One backup folder per run, named by local time as yyyyMMddHHmmss. It sits inside
        // StagingRoot, so the recursive delete at the end of Apply removes it too on success.
        string backupRoot = Path.Combine(options.StagingRoot, "backup", DateTime.Now.ToString("yyyyMMddHHmmss"));
        foreach (string source in Directory.EnumerateFiles(filesRoot, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps the subfolder layout, e.g. files/plugins/a.dll goes to
            // TargetRoot/plugins/a.dll and to backup/<stamp>/plugins/a.dll.
            string relativePath = Path.GetRelativePath(filesRoot, source);
            string target = Path.Combine(options.TargetRoot, relativePath);
            string? targetDirectory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            if (File.Exists(target))
            {
                string backup = Path.Combine(backupRoot, relativePath);
                string? backupDirectory = Path.GetDirectoryName(backup);
                if (!string.IsNullOrEmpty(backupDirectory))
                    Directory.CreateDirectory(backupDirectory);
                File.Copy(target, backup, overwrite: true);
            }

            // An exception here ends the loop, leaving earlier files replaced and later ones
            // untouched, with the backups made so far kept under staging.
            File.Copy(source, target, overwrite: true);
        }

        Directory.Delete(options.StagingRoot, recursive: true);
    }

    private static void WaitForMainProcessExit(int processId)
    {
        // A pid of zero or less, including an unparseable --pid value, skips waiting.
        if (processId <= 0)
            return;

        try
        {
            using Process process = Process.GetProcessById(processId);
            // Waits at most 120 seconds. GetProcessById throws ArgumentException when no such
            // process is running, and that is treated as already exited.
            process.WaitForExit(120_000);
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        // A short pause after the exit before any file is overwritten.
        Thread.Sleep(800);
    }

    private static void StartMainProgram(UpdateOptions options)
    {
        // Nothing is launched when the executable is absent from the target folder.
        if (string.IsNullOrWhiteSpace(options.MainExecutablePath) ||
            !File.Exists(options.MainExecutablePath))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = options.MainExecutablePath,
                WorkingDirectory = options.TargetRoot,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowError("更新完成，但重新启动程序失败：" + ex.Message);
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(
            message,
            "书法集字自动更新",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    private static void CleanupWorkingDirectory()
    {
        string? current = Path.GetDirectoryName(Environment.ProcessPath);
        if (string.IsNullOrEmpty(current) || !Directory.Exists(current))
            return;

        try
        {
            // The three pings to localhost act as a delay of about two seconds, letting this
            // updater exit before rmdir deletes the folder holding its executable. Running cmd
            // from the temp folder keeps it from sitting inside the folder being removed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c ping -n 3 127.0.0.1 > nul & rmdir /s /q \"{current}\"",
                WorkingDirectory = Path.GetTempPath(),
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
        catch
        {
        }
    }
}

internal sealed class UpdateOptions
{
    public string TargetRoot { get; private set; } = string.Empty;

    public string StagingRoot { get; private set; } = string.Empty;

    public string MainExecutableName { get; private set; } = string.Empty;

    public int ProcessId { get; private set; }

    /// <summary>
    /// Path.Combine returns MainExecutableName unchanged if it is a rooted path.
    /// </summary>
    public string MainExecutablePath => Path.Combine(TargetRoot, MainExecutableName);

    public static UpdateOptions Parse(string[] args)
    {
        UpdateOptions options = new();
        // Unknown arguments are ignored, and a repeated flag keeps its last value.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--target":
                    options.TargetRoot = RequireValue(args, ref i);
                    break;
                case "--staging":
                    options.StagingRoot = RequireValue(args, ref i);
                    break;
                case "--exe":
                    options.MainExecutableName = RequireValue(args, ref i);
                    break;
                case "--pid":
                    // An unparseable value leaves pid at 0, so WaitForMainProcessExit returns
                    // immediately.
                    int.TryParse(RequireValue(args, ref i), out int pid);
                    options.ProcessId = pid;
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(options.TargetRoot))
            throw new InvalidOperationException("缺少 --target 参数。");
        if (string.IsNullOrWhiteSpace(options.StagingRoot))
            throw new InvalidOperationException("缺少 --staging 参数。");
        if (string.IsNullOrWhiteSpace(options.MainExecutableName))
            throw new InvalidOperationException("缺少 --exe 参数。");

        return options;
    }

    /// <summary>
    /// Moves index onto the consumed value so the loop's i++ lands on the next flag. A flag given
    /// as the last argument throws, and Main reports this with exit code 2.
    /// </summary>
    private static string RequireValue(string[] args, ref int index)
    {
        int next = index + 1;
        if (next >= args.Length)
            throw new InvalidOperationException($"参数 {args[index]} 缺少值。");

        index = next;
        return args[next];
    }
}
