/*
 * Exercises the program's server-facing jobs end to end against a StandInServer instance that each
 * test starts on port 0 and stores under its own temporary root. The constructor starts the server
 * and sets SHUFA_API_BASE_URL to its address. Dispose stops it, restores the variable, drops the
 * cached remote library, deletes the saved credentials file and removes the whole root, so no test
 * sees another's state. Most tests call SignIn first. The 401 and startup-record tests do not, and
 * they depend on starting without a session.
 */
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ShufaApiStandIn;
using Xunit;

namespace CalligraphyVectorBuilder.Tests;

/// <summary>The program's server jobs through ApiClient against the stand-in server started on a free loopback port.</summary>
public sealed class ServerJobTests : IDisposable
{
    /// <summary>
    /// These are the credentials the server is created with, and SignIn logs in with them. The
    /// login-form test types a different password first to get a rejection.
    /// </summary>
    private const string User = "admin";
    private const string Password = "secret";

    /// <summary>
    /// A fresh GUID gives each test instance its own root. The server data, source images, publish
    /// and install folders all live under it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "server-job-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is captured before StartServer overwrites the process-wide variable, so that Dispose
    /// can put it back.
    /// </summary>
    private readonly string? _savedBaseUrl = Environment.GetEnvironmentVariable("SHUFA_API_BASE_URL");
    /// <summary>
    /// The field is not readonly because the library test stops this server and starts a new one
    /// over the same data folder.
    /// </summary>
    private StandInServer _server;

    public ServerJobTests()
    {
        _server = StartServer();
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("SHUFA_API_BASE_URL", _savedBaseUrl);
        // The remote library cache is process-wide, so it is invalidated here to keep one test's
        // loaded library from answering another's queries.
        RemoteLibrarySource.Invalidate();
        // Deleting the credentials file keeps a session from an earlier sign-in out of the next
        // test. That matters for the tests that must start signed out.
        File.Delete(ApiCredentials.FilePath);
        Directory.Delete(_root, true);
    }

    private string ServerData => Path.Combine(_root, "server");

    private StandInServer StartServer()
    {
        // The server is given the same data folder on every start, so a restarted server sees what
        // was uploaded before.
        var server = new StandInServer(0, ServerData, User, Password);
        server.Start();
        Environment.SetEnvironmentVariable("SHUFA_API_BASE_URL", server.ApiBaseUrl);
        return server;
    }

    /// <summary>
    /// A failed login puts the error text returned by ApiClient into the assertion message.
    /// </summary>
    private static void SignIn() => Assert.True(ApiClient.Login(User, Password, out string error), error);

    /// <summary>
    /// Each (relative path, text) pair is written below _root/name, and missing subfolders are
    /// created. For example, ("data/words.txt", "same") becomes _root/publish/data/words.txt. With
    /// no files, the returned folder is not created.
    /// </summary>
    private string Folder(string name, params (string Path, string Text)[] files)
    {
        string folder = Path.Combine(_root, name);
        foreach ((string path, string text) in files)
        {
            string full = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }

        return folder;
    }

    /// <summary>Vectorizes one drawn glyph per (character, font, artist) and builds the bezier library file with DatabaseBuilder.</summary>
    private string BuildBezierLibrary(string name, params (string Character, string Font, string Artist)[] glyphs)
    {
        string source = Path.Combine(_root, name, "source");
        var store = new ShardStore(Path.Combine(_root, name, "work"));
        var vectorizer = new ImageVectorizer(128);
        for (int i = 0; i < glyphs.Length; i++)
        {
            (string character, string font, string artist) = glyphs[i];
            // The image path takes the form source/<character>/<character>-<font>-<artist>.png,
            // and SourceImageInfo.Parse reads the sample's details from it.
            string path = Path.Combine(source, character, $"{character}-{font}-{artist}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var bitmap = new Bitmap(64, 64))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                // The shapes are shifted by the glyph index (the bar sits at x=10 for i=0 and x=11
                // for i=1), so each image vectorizes to a different shard.
                graphics.FillRectangle(Brushes.Black, 10 + i, 8, 12, 48);
                graphics.FillEllipse(Brushes.Black, 30, 20 + i, 24, 24);
                bitmap.Save(path);
            }

            store.Save(vectorizer.Process(SourceImageInfo.Parse(source, path)).Shard);
        }

        string output = Path.Combine(_root, name);
        // Build writes both the contour file and the bezier file next to each other. Only the
        // bezier path is returned, because the uploads in these tests use the Bezier kind.
        new DatabaseBuilder(store).Build(Path.Combine(output, "contour.bin"), Path.Combine(output, "bezier.bin"));
        return Path.Combine(output, "bezier.bin");
    }

    [Fact]
    public void UploadedLibrary_IsServedByTheRemoteLibrary_WhoseDiskCacheFollowsTheServerCount()
    {
        SignIn();
        string bezier = BuildBezierLibrary("lib1", ("永", "楷书", "王羲之"), ("永", "行书", "颜真卿"));

        // Declaring the bezier file as a contour library must throw before anything reaches the
        // server. Otherwise the later count of 2 would be off.
        var wrongKind = Assert.Throws<InvalidOperationException>(() => LibraryUploader.Upload(bezier, VectorLibraryKind.Contour, _ => { }));
        Assert.Contains("不一致", wrongKind.Message);

        LibraryUploadResult first = LibraryUploader.Upload(bezier, VectorLibraryKind.Bezier, _ => { });
        Assert.Equal((2, 2), (first.Total, first.Inserted));

        // The cache is cleared so that Load fetches from the server that has just received the
        // upload.
        RemoteLibrarySource.Invalidate();
        IGlyphLibrary library = RemoteLibrarySource.Load();
        Assert.Equal(2, library.SampleCount);
        Assert.Equal(new[] { "王羲之", "颜真卿" }, library.Artists);
        Assert.Equal("王羲之", Assert.Single(library.Query("永", "楷书")).Artist);
        // An empty font matches every sample of the character, so both uploaded glyphs come back.
        Assert.Equal(2, library.Query("永", string.Empty).Count);

        // With the server gone, a fresh library answers from remote_glyph_cache.
        _server.Dispose();
        Assert.Single(new RemoteGlyphLibrary().Query("永", "楷书"));

        // Once the server's count changes, the cached answer is dropped and fetched anew.
        _server = StartServer();
        // After the restart, the test signs in again before uploading to the new instance.
        SignIn();
        LibraryUploader.Upload(BuildBezierLibrary("lib2", ("永", "楷书", "柳公权")), VectorLibraryKind.Bezier, _ => { });
        // The old 楷书 sample survives on disk and the new one is added, giving 2. The library must
        // notice the higher server count and refetch rather than return its single cached sample.
        Assert.Equal(2, new RemoteGlyphLibrary().Query("永", "楷书").Count);
    }

    [Fact]
    public void AdminCallAnswered401_OpensTheLoginForm_WrongPasswordShowsTheServerMessage_ThenTheCallGoesOn()
    {
        // The tick handler fills in the login form. WinForms timer ticks only run while messages
        // are pumped on this thread, which the DoEvents loop below provides.
        using var owner = new Form();
        owner.Show();
        int step = 0;
        string? shownMessage = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // This is a small state machine. At step 0 it submits a wrong password. At step 1 it reads
        // the error label and submits the right one. Later ticks, and ticks with no login form
        // open, do nothing.
        timer.Tick += (_, _) =>
        {
            ApiLoginForm? login = Application.OpenForms.OfType<ApiLoginForm>().FirstOrDefault();
            if (login == null || step > 1)
            {
                return;
            }

            // The order of the text boxes is taken as user name first and password second.
            List<TextBox> boxes = login.Controls.OfType<TextBox>().ToList();
            Button ok = login.Controls.OfType<Button>().Single(button => button.Text == "登录");
            if (step == 0)
            {
                step = 1;
                boxes[0].Text = User;
                boxes[1].Text = "wrong";
                ok.PerformClick();
            }
            else
            {
                step = 2;
                // The error label is found by its colour, because its text is the value under
                // test.
                shownMessage = login.Controls.OfType<Label>().Single(label => label.ForeColor == Color.FromArgb(192, 64, 64)).Text;
                boxes[1].Text = Password;
                ok.PerformClick();
            }
        };
        timer.Start();

        // The save runs on a worker thread while the test is signed out, so the admin call is
        // refused and the login form opens on this UI thread. Calling Wait on the UI thread alone
        // would deadlock against the form.
        Task save = Task.Run(() => VersionDeadlineStore.Save(10203, new DateTime(2030, 1, 2)));
        while (!save.Wait(20))
        {
            Application.DoEvents();
        }

        // This rethrows any exception from the save itself, instead of letting it pass silently.
        save.GetAwaiter().GetResult();
        Assert.Equal("用户名或密码错误。", shownMessage);
        Assert.True(ApiClient.IsAdmin);
        Assert.Equal(new DateTime(2030, 1, 2), VersionDeadlineStore.LoadDeadline(10203).Deadline);
    }

    [Fact]
    public void PublishedProgramFolder_IsComparedWithTheInstallFolder_AndChangedFilesAreStaged()
    {
        SignIn();
        // The .pdb file is left out of publishing, so the first upload counts 2 files, both
        // inserted.
        string publish = Folder("publish", ("CalligraphyVectorBuilder.exe", "exe v2"), ("data/words.txt", "same"), ("debug.pdb", "skipped"));
        UpdateUploadResult first = UpdateUploader.Upload(publish, 10001, _ => { }, () => false);
        File.WriteAllText(Path.Combine(publish, "CalligraphyVectorBuilder.exe"), "exe v3");
        // Only the exe has changed, so the second upload updates one file and leaves words.txt
        // unchanged.
        UpdateUploadResult second = UpdateUploader.Upload(publish, 10002, _ => { }, () => false);
        Assert.Equal((2, 2, 0, 0), (first.Total, first.Inserted, first.Updated, first.Unchanged));
        Assert.Equal((0, 1, 1), (second.Inserted, second.Updated, second.Unchanged));

        string install = Folder("install", ("CalligraphyVectorBuilder.exe", "exe v1"), ("data/words.txt", "same"));
        // The install holds exe v1 against v3 on the server, and words.txt is identical. That
        // makes the plan a single existing exe entry.
        List<UpdatePlanItem> plan = UpdateChecker.BuildPlan(install, UpdateChecker.LoadRemoteManifest(), null);
        Assert.Equal("CalligraphyVectorBuilder.exe", Assert.Single(plan).Record.FileName);
        File.WriteAllText(Path.Combine(install, "data", "words.txt"), "changed size");
        // A size change alone puts words.txt into the plan, but as an existing file, so no item is
        // new.
        Assert.All(UpdateChecker.BuildPlan(install, UpdateChecker.LoadRemoteManifest(), null), item => Assert.False(item.IsNew));

        string staging = UpdateChecker.GetStagingFilesRoot(install);
        // The earlier plan is reused, so exactly one file is downloaded.
        UpdateDownloadResult result = UpdateDownloader.Download(plan, staging, _ => { }, () => false);
        Assert.Equal(1, result.Downloaded);
        Assert.Empty(result.Failures);
        Assert.Equal("exe v3", File.ReadAllText(Path.Combine(staging, "CalligraphyVectorBuilder.exe")));
    }

    [Fact]
    public void DownloadWhoseMd5DiffersFromTheManifest_FailsAndLeavesNothingStaged()
    {
        SignIn();
        ApiClient.UploadUpdateFile(string.Empty, "app.dll", 10001, Encoding.UTF8.GetBytes("payload"));
        UpdateFileRecord record = Assert.Single(UpdateChecker.LoadRemoteManifest());
        // The recorded hash is replaced so that the downloaded bytes fail the check, while the id,
        // name and length stay valid.
        var tampered = new UpdateFileRecord { Id = record.Id, FileName = record.FileName, FileLength = record.FileLength, FileMd5 = new string('0', 32) };

        string staging = Path.Combine(_root, "staging");
        UpdateDownloadResult result = UpdateDownloader.Download([new UpdatePlanItem(tampered, "app.dll", string.Empty)], staging, _ => { }, () => false);

        Assert.Equal(0, result.Downloaded);
        Assert.Contains("校验失败", Assert.Single(result.Failures));
        // The failed file must not be left behind, not even partially written.
        Assert.Empty(Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ManifestEntriesWithUnsafePaths_AreSkipped()
    {
        // Four files are published, and only the plugins entry may survive. The others climb out
        // through "..", use a rooted folder, or hide ".." inside the file name.
        SignIn();
        (string SubDir, string FileName)[] published =
        [
            ("plugins", "safe.dll"),
            ("..", "parent.dll"),
            ("C:\\Windows", "rooted.dll"),
            (string.Empty, "..\\name.dll"),
        ];
        foreach ((string subDir, string fileName) in published)
        {
            ApiClient.UploadUpdateFile(subDir, fileName, 10001, Encoding.UTF8.GetBytes(fileName));
        }

        UpdateFileRecord kept = Assert.Single(UpdateChecker.LoadRemoteManifest());
        Assert.Equal(("plugins", "safe.dll"), (kept.SubDirectory, kept.FileName));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Updater_CopiesStagedFilesOverTheInstall_WithBackups_AndRemovesStagingWhenDone(bool copyFails)
    {
        string install = Folder("install", ("app.exe", "old app"), ("keep.txt", "untouched"));
        string staging = Path.Combine(install, UpdateChecker.StagingDirectoryName);
        // The staged copies are written under .update/files inside the install, which the test
        // uses as the staging folder that Apply reads from.
        Folder(Path.Combine("install", ".update", "files"), ("app.exe", "new app"), ("z/added.txt", "added"));
        if (copyFails)
        {
            // A file where a staged folder must go makes the second copy fail after the first was backed up.
            File.WriteAllText(Path.Combine(install, "z"), "in the way");
        }

        // Apply is non-public and static, so it is reached by reflection. Its exception arrives
        // wrapped, and Record.Exception only needs to see that something was thrown.
        Assembly updater = Assembly.Load("CalligraphyUpdater");
        object options = updater.GetType("CalligraphyUpdater.UpdateOptions")!.GetMethod("Parse")!
            .Invoke(null, [new[] { "--target", install, "--staging", staging, "--exe", "app.exe", "--pid", "0" }])!;
        MethodInfo apply = updater.GetType("CalligraphyUpdater.Program")!.GetMethod("Apply", BindingFlags.NonPublic | BindingFlags.Static)!;
        Exception? failure = Record.Exception(() => apply.Invoke(null, [options]));

        // app.exe holds the new text in both cases. On failure this means the first copy had
        // already happened before the blocked folder stopped the second.
        Assert.Equal("new app", File.ReadAllText(Path.Combine(install, "app.exe")));
        Assert.Equal("untouched", File.ReadAllText(Path.Combine(install, "keep.txt")));
        Assert.Equal(copyFails, failure != null);
        // On failure, staging is kept and still holds the backup of the old app.exe. On success,
        // the whole staging folder is deleted.
        Assert.Equal(copyFails, Directory.Exists(staging));
        if (copyFails)
        {
            string backup = Assert.Single(Directory.GetFiles(Path.Combine(staging, "backup"), "app.exe", SearchOption.AllDirectories));
            Assert.Equal("old app", File.ReadAllText(backup));
        }
        else
        {
            Assert.Equal("added", File.ReadAllText(Path.Combine(install, "z", "added.txt")));
        }
    }

    [Fact]
    public void VersionDeadline_ExpiresAfterItsDay_AndNoDeadlineNeverExpires()
    {
        SignIn();
        // With nothing saved, the deadline is null and the version does not count as expired.
        VersionDeadlineResult none = VersionDeadlineStore.LoadDeadline(10203);
        Assert.Null(none.Deadline);
        Assert.False(none.IsExpired);

        // A deadline of today is still valid, and one set to yesterday is expired. That shows
        // expiry starts the day after the deadline.
        VersionDeadlineStore.Save(10203, DateTime.Today);
        Assert.False(VersionDeadlineStore.LoadDeadline(10203).IsExpired);
        VersionDeadlineStore.Save(10203, DateTime.Today.AddDays(-1));
        Assert.True(VersionDeadlineStore.LoadDeadline(10203).IsExpired);
    }

    [Fact]
    public void StartupRecordAndUsageCounts_ReachTheServer()
    {
        // No sign-in is needed for these two calls.
        LoginRecordStore.RecordStartup(10203);
        CommandUsageStore.RecordUsage(CommandUsageStore.DictionaryQueryCommand, 2);

        string usage = Path.Combine(ServerData, "usage.json");
        DateTime until = DateTime.UtcNow.AddSeconds(10);
        // The usage file may be written after the calls return, so it is polled for up to ten
        // seconds. If it never appears, the read below throws and the test fails.
        while (!File.Exists(usage) && DateTime.UtcNow < until)
        {
            Thread.Sleep(50);
        }

        string sent = File.ReadAllText(usage);
        Assert.Contains("\"commandName\":\"字典查询\",\"count\":2", sent);
        // The usage report must carry this machine's code, and the startup record must carry the
        // machine name.
        Assert.Contains(MachineIdentity.GetMachineCode(), sent);
        string startup = File.ReadAllText(Path.Combine(ServerData, "startup_records.jsonl"));
        Assert.Contains("\"version100\":123", startup);
        Assert.Contains(Environment.MachineName, startup);
    }
}
