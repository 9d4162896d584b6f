// Stand-in for the program's own server (shufa-api): the endpoints ApiClient and its callers use
// under /shufa-api/api/... It keeps everything it is sent in its data folder and answers from it.
//   auth/login                      sign-in with the user and password given at start (role admin)
//   glyph/artists|count|query|blob  served from the uploaded bezier library samples
//   admin/library/samples           library sample upload (insert / update / skip, artists added)
//   admin/update/file               update file upload (multipart); update/manifest, update/file/{id}[/confirm]
//   admin/version/deadline          deadline for versions <= N; version/deadline?version=V (server date = today)
//   telemetry/login|usage           start-up records and usage counts
// Admin calls without a valid token answer 401.

using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace ShufaApiStandIn;

internal sealed class ShufaApi
{
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        // Chinese text stays readable in the data folder.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
    };

    private readonly object _sync = new object();
    private readonly string _data;
    private readonly string _user;
    private readonly string _password;

    private readonly HashSet<string> _tokens;
    private readonly Dictionary<string, List<LibraryRecord>> _library = new Dictionary<string, List<LibraryRecord>>(StringComparer.Ordinal);
    private readonly List<UpdateRecord> _updates;
    private readonly List<DeadlineRecord> _deadlines;
    private readonly List<UsageRecord> _usage;

    public ShufaApi(string dataDirectory, string user, string password)
    {
        _data = dataDirectory;
        _user = user;
        _password = password;
        Directory.CreateDirectory(_data);
        _tokens = new HashSet<string>(StringComparer.Ordinal);
        foreach (string kind in new[] { "bezier", "contour" })
        {
            _library[kind] = Load<List<LibraryRecord>>(Path.Combine("library", kind + ".json")) ?? new List<LibraryRecord>();
        }

        _updates = Load<List<UpdateRecord>>(Path.Combine("updates", "manifest.json")) ?? new List<UpdateRecord>();
        _deadlines = Load<List<DeadlineRecord>>("deadlines.json") ?? new List<DeadlineRecord>();
        _usage = Load<List<UsageRecord>>("usage.json") ?? new List<UsageRecord>();
    }

    public void Handle(HttpListenerContext context, string path)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string method = request.HttpMethod;
        string[] parts = path.Trim('/').Split('/');

        if (path.StartsWith("/api/admin/", StringComparison.Ordinal) && !IsAuthorized(request))
        {
            StandInServer.WriteError(response, 401, "未登录或登录已失效，请重新登录。");
            return;
        }

        lock (_sync)
        {
            switch (method + " " + path)
            {
                case "POST /api/auth/login": Login(request, response); return;
                case "GET /api/glyph/artists": Artists(response); return;
                case "GET /api/glyph/count": StandInServer.WriteJson(response, 200, new { count = _library["bezier"].Count }); return;
                case "GET /api/glyph/query": Query(request, response); return;
                case "POST /api/admin/library/samples": UploadSamples(request, response); return;
                case "POST /api/admin/update/file": UploadUpdateFile(request, response); return;
                case "GET /api/update/manifest": StandInServer.WriteJson(response, 200, new { files = _updates }); return;
                case "POST /api/admin/version/deadline": SetDeadline(request, response); return;
                case "GET /api/version/deadline": GetDeadline(request, response); return;
                case "POST /api/telemetry/login": RecordLogin(request, response); return;
                case "POST /api/telemetry/usage": RecordUsage(request, response); return;
            }

            // api/glyph/blob/{id}, api/update/file/{id}, api/update/file/{id}/confirm
            if (method == "GET" && parts.Length == 4 && parts[1] == "glyph" && parts[2] == "blob" && int.TryParse(parts[3], out int glyphId))
            {
                LibraryRecord? record = _library["bezier"].FirstOrDefault(r => r.Id == glyphId);
                if (record == null)
                {
                    StandInServer.WriteError(response, 404, "样本不存在：" + glyphId);
                    return;
                }

                WriteBytes(response, File.ReadAllBytes(BlobPath("bezier", record.Id)));
                return;
            }

            if (parts.Length >= 4 && parts[1] == "update" && parts[2] == "file" && long.TryParse(parts[3], out long fileId))
            {
                UpdateRecord? record = _updates.FirstOrDefault(r => r.Id == fileId);
                if (record == null)
                {
                    StandInServer.WriteError(response, 404, "升级文件不存在：" + fileId);
                }
                else if (method == "GET" && parts.Length == 4)
                {
                    WriteBytes(response, File.ReadAllBytes(UpdateFilePath(record.Id)));
                }
                else if (method == "POST" && parts.Length == 5 && parts[4] == "confirm")
                {
                    StandInServer.WriteJson(response, 200, new { ok = true });
                }
                else
                {
                    StandInServer.WriteError(response, 404, "not found: " + path);
                }

                return;
            }
        }

        StandInServer.WriteError(response, 404, "not found: " + method + " " + path);
    }

    private bool IsAuthorized(HttpListenerRequest request)
    {
        string header = request.Headers["Authorization"] ?? string.Empty;
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        lock (_sync)
        {
            return _tokens.Contains(header.Substring(7).Trim());
        }
    }

    private void Login(HttpListenerRequest request, HttpListenerResponse response)
    {
        LoginRequest? body = Read<LoginRequest>(request);
        if (body == null || body.Username != _user || body.Password != _password)
        {
            StandInServer.WriteError(response, 401, "用户名或密码错误。");
            return;
        }

        string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _tokens.Add(token);
        StandInServer.WriteJson(response, 200, new { token, username = _user, role = "admin" });
    }

    private void Artists(HttpListenerResponse response)
    {
        List<string> artists = _library["bezier"].Select(r => r.Artist).Distinct(StringComparer.Ordinal).OrderBy(a => a, StringComparer.Ordinal).ToList();
        StandInServer.WriteJson(response, 200, new { artists });
    }

    private void Query(HttpListenerRequest request, HttpListenerResponse response)
    {
        string character = request.QueryString["character"] ?? string.Empty;
        string font = request.QueryString["font"] ?? string.Empty;
        var samples = _library["bezier"]
            .Where(r => r.Character == character && (font.Length == 0 || r.Font == font))
            .OrderBy(r => r.Font, StringComparer.Ordinal).ThenBy(r => r.Artist, StringComparer.Ordinal).ThenBy(r => r.Sequence)
            .Select(r => new
            {
                id = r.Id,
                sequence = r.Sequence,
                character = r.Character,
                font = r.Font,
                width = r.Width,
                height = r.Height,
                artist = r.Artist,
                blob = Convert.ToBase64String(File.ReadAllBytes(BlobPath("bezier", r.Id))),
            })
            .ToList();
        StandInServer.WriteJson(response, 200, new { samples });
    }

    private void UploadSamples(HttpListenerRequest request, HttpListenerResponse response)
    {
        LibraryBatchRequest? body = Read<LibraryBatchRequest>(request);
        if (body == null || (body.Kind != "bezier" && body.Kind != "contour"))
        {
            StandInServer.WriteError(response, 400, "未知的矢量库类型：" + body?.Kind);
            return;
        }

        List<LibraryRecord> records = _library[body.Kind];
        var knownArtists = new HashSet<string>(records.Select(r => r.Artist), StringComparer.Ordinal);
        int nextId = _library.Values.SelectMany(list => list).Select(r => r.Id).DefaultIfEmpty(0).Max() + 1;
        int inserted = 0, updated = 0, skipped = 0, artistAdded = 0;
        Directory.CreateDirectory(Path.Combine(_data, "library", body.Kind));

        foreach (LibrarySample sample in body.Samples)
        {
            byte[] blob = Convert.FromBase64String(sample.Blob);
            string md5 = Md5(blob);
            LibraryRecord? existing = records.FirstOrDefault(r =>
                r.Character == sample.Character && r.Font == sample.Font && r.Artist == sample.Artist && r.Sequence == sample.Sequence);
            var record = new LibraryRecord
            {
                Id = existing?.Id ?? nextId++,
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
                BlobMd5 = md5,
            };

            if (existing != null && existing.SameContent(record))
            {
                skipped++;
                continue;
            }

            File.WriteAllBytes(BlobPath(body.Kind, record.Id), blob);
            if (existing == null)
            {
                records.Add(record);
                inserted++;
                if (knownArtists.Add(record.Artist))
                {
                    artistAdded++;
                }
            }
            else
            {
                records[records.IndexOf(existing)] = record;
                updated++;
            }
        }

        Save(Path.Combine("library", body.Kind + ".json"), records);
        StandInServer.WriteJson(response, 200, new { inserted, updated, skipped, artistAdded });
    }

    private void UploadUpdateFile(HttpListenerRequest request, HttpListenerResponse response)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        byte[]? content = null;
        MediaTypeHeaderValue mediaType = MediaTypeHeaderValue.Parse(request.ContentType ?? string.Empty);
        string boundary = HeaderUtilities.RemoveQuotes(mediaType.Boundary).Value ?? string.Empty;
        var reader = new MultipartReader(boundary, request.InputStream);
        MultipartSection? section;
        while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
        {
            ContentDispositionHeaderValue disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
            string name = HeaderUtilities.RemoveQuotes(disposition.Name).Value ?? string.Empty;
            using var memory = new MemoryStream();
            section.Body.CopyTo(memory);
            if (name == "file")
            {
                content = memory.ToArray();
            }
            else
            {
                fields[name] = Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        fields.TryGetValue("subDir", out string? subDir);
        fields.TryGetValue("fileName", out string? fileName);
        fields.TryGetValue("fileVersion", out string? versionText);
        if (content == null || string.IsNullOrEmpty(fileName) || !int.TryParse(versionText, out int version))
        {
            StandInServer.WriteError(response, 400, "缺少 file、fileName 或 fileVersion。");
            return;
        }

        subDir ??= string.Empty;
        string md5 = Md5(content);
        UpdateRecord? record = _updates.FirstOrDefault(r => r.SubDir == subDir && r.FileName == fileName);
        string status;
        if (record == null)
        {
            record = new UpdateRecord { Id = _updates.Select(r => r.Id).DefaultIfEmpty(0).Max() + 1, SubDir = subDir, FileName = fileName! };
            _updates.Add(record);
            status = "inserted";
        }
        else if (record.FileMd5 == md5)
        {
            StandInServer.WriteJson(response, 200, new { status = "unchanged", md5 });
            return;
        }
        else
        {
            status = "updated";
        }

        record.FileVersion = version;
        record.FileMd5 = md5;
        record.FileLength = content.Length;
        record.FileMtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Path.Combine(_data, "updates", "files"));
        File.WriteAllBytes(UpdateFilePath(record.Id), content);
        Save(Path.Combine("updates", "manifest.json"), _updates);
        StandInServer.WriteJson(response, 200, new { status, md5 });
    }

    private void SetDeadline(HttpListenerRequest request, HttpListenerResponse response)
    {
        DeadlineRecord? body = Read<DeadlineRecord>(request);
        if (body == null || !DateTime.TryParseExact(body.Deadline, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            StandInServer.WriteError(response, 400, "截止日期格式应为 yyyy-MM-dd。");
            return;
        }

        _deadlines.RemoveAll(d => d.Version == body.Version);
        _deadlines.Add(body);
        Save("deadlines.json", _deadlines);
        StandInServer.WriteJson(response, 200, new { ok = true });
    }

    private void GetDeadline(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (!int.TryParse(request.QueryString["version"], out int version))
        {
            StandInServer.WriteError(response, 400, "缺少 version。");
            return;
        }

        // A deadline set for version N applies to every version <= N; the earliest one that applies counts.
        string? deadline = _deadlines.Where(d => version <= d.Version).Select(d => d.Deadline)
            .OrderBy(d => d, StringComparer.Ordinal).FirstOrDefault();
        StandInServer.WriteJson(response, 200, new { deadline, serverDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
    }

    private void RecordLogin(HttpListenerRequest request, HttpListenerResponse response)
    {
        JsonElement body = Read<JsonElement>(request);
        var line = new Dictionary<string, object?>
        {
            ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["remoteAddress"] = request.RemoteEndPoint?.Address.ToString(),
            ["record"] = body,
        };
        File.AppendAllText(Path.Combine(_data, "startup_records.jsonl"), JsonSerializer.Serialize(line, Json) + "\n", new UTF8Encoding(false));
        StandInServer.WriteJson(response, 200, new { ok = true });
    }

    private void RecordUsage(HttpListenerRequest request, HttpListenerResponse response)
    {
        UsageRecord? body = Read<UsageRecord>(request);
        if (body == null || body.CommandName.Length == 0 || body.Count <= 0)
        {
            StandInServer.WriteError(response, 400, "缺少 commandName 或 count。");
            return;
        }

        UsageRecord? existing = _usage.FirstOrDefault(u => u.MachineCode == body.MachineCode && u.CommandName == body.CommandName);
        if (existing == null)
        {
            _usage.Add(body);
        }
        else
        {
            existing.Count += body.Count;
        }

        Save("usage.json", _usage);
        StandInServer.WriteJson(response, 200, new { ok = true });
    }

    private string BlobPath(string kind, int id) => Path.Combine(_data, "library", kind, id + ".bin");

    private string UpdateFilePath(long id) => Path.Combine(_data, "updates", "files", id + ".bin");

    private static string Md5(byte[] data)
    {
        using var md5 = MD5.Create();
        return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", string.Empty);
    }

    private static T? Read<T>(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        return text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    private static void WriteBytes(HttpListenerResponse response, byte[] bytes)
    {
        response.StatusCode = 200;
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private T? Load<T>(string relativePath) where T : class
    {
        string path = Path.Combine(_data, relativePath);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), Json) : null;
    }

    private void Save<T>(string relativePath, T value)
    {
        string path = Path.Combine(_data, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json), new UTF8Encoding(false));
    }

    private sealed class LoginRequest
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string MachineCode { get; set; } = string.Empty;
    }

    private sealed class LibraryBatchRequest
    {
        public string Kind { get; set; } = string.Empty;
        public List<LibrarySample> Samples { get; set; } = new List<LibrarySample>();
        public bool Finalize { get; set; }
    }

    private class LibrarySample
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
        public string Blob { get; set; } = string.Empty;
    }

    private sealed class LibraryRecord : LibrarySample
    {
        public int Id { get; set; }
        public string BlobMd5 { get; set; } = string.Empty;

        public bool SameContent(LibraryRecord other) =>
            BlobMd5 == other.BlobMd5 && Width == other.Width && Height == other.Height && BboxLeft == other.BboxLeft &&
            BboxTop == other.BboxTop && BboxRight == other.BboxRight && BboxBottom == other.BboxBottom &&
            RingCount == other.RingCount && Flags == other.Flags && ContourChecksum == other.ContourChecksum;
    }

    private sealed class UpdateRecord
    {
        public long Id { get; set; }
        public string SubDir { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public int FileVersion { get; set; }
        public string FileMd5 { get; set; } = string.Empty;
        public string FileMtime { get; set; } = string.Empty;
        public long FileLength { get; set; }
    }

    private sealed class DeadlineRecord
    {
        public int Version { get; set; }
        public string Deadline { get; set; } = string.Empty;
    }

    private sealed class UsageRecord
    {
        public string MachineCode { get; set; } = string.Empty;
        public string CommandName { get; set; } = string.Empty;
        public int Count { get; set; }
    }
}
