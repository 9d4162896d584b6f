/*
 * A static, synchronous HTTP client for the management server. It shares one HttpClient with every
 * call, plus a credentials object loaded from disk when the type is first used and guarded by
 * SyncRoot. SendJson attaches the saved bearer token to each JSON request. When an interactive
 * request or an upload gets 401, the client clears the token and opens ApiLoginForm. That form
 * calls Login, which stores a fresh token, and the request is then rebuilt and retried once. A
 * cancelled prompt blocks further prompts for 30 seconds. Failures surface as
 * InvalidOperationException carrying the server's error text or the status code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalligraphyVectorBuilder;

/// <summary>调用管理端服务的 HTTP 客户端。</summary>
internal static class ApiClient
{
    /// <summary>
    /// The Web defaults use camelCase names and case-insensitive reading, so a JSON "token" field
    /// fills ApiLoginResponse.Token.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private static readonly object SyncRoot = new object();

    /// <summary>
    /// Every assignment of _credentials and every change to its token happens under SyncRoot.
    /// </summary>
    private static ApiCredentials _credentials = ApiCredentials.Load();
    /// <summary>
    /// MinValue means login prompts are currently allowed.
    /// </summary>
    private static DateTime _suppressPromptUntil = DateTime.MinValue;

    /// <summary>服务器地址（硬编码；环境变量 SHUFA_API_BASE_URL 可另指）。</summary>
    public static string BaseUrl
    {
        // The address is read again on each access. Trailing slashes are trimmed so that paths
        // such as "/api/auth/login" join without a double slash.
        get { return Environment.GetEnvironmentVariable("SHUFA_API_BASE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://www.syletra.com/shufa-api"; }
    }

    /// <summary>当前已登录的用户名。</summary>
    public static string Username
    {
        get { return _credentials.Username; }
    }

    /// <summary>是否管理员。</summary>
    public static bool IsAdmin
    {
        // The role comparison is ordinal, so "Admin" in any other casing does not count as an
        // administrator.
        get { return string.Equals(_credentials.Role, "admin", StringComparison.Ordinal); }
    }

    /// <summary>是否已保存令牌（不代表令牌仍然有效）。</summary>
    public static bool HasToken
    {
        get { return _credentials.Token.Length > 0; }
    }

    /// <summary>登录并保存令牌。</summary>
    public static bool Login(string username, string password, out string error)
    {
        error = string.Empty;

        ApiLoginRequest request = new ApiLoginRequest
        {
            Username = username,
            Password = password,
            MachineCode = MachineIdentity.GetMachineCode()
        };

        // The response is declared outside the try block so it can be disposed if reading its body
        // throws.
        HttpResponseMessage? response = null;
        string text;
        try
        {
            response = SendJson(HttpMethod.Post, "/api/auth/login", request);
            text = ReadText(response);
        }
        catch (Exception ex)
        {
            response?.Dispose();
            error = "无法连接中间服务器 " + BaseUrl + "：" + ex.Message;
            return false;
        }

        // After the try block succeeds, the response is non-null and is disposed on every return
        // path below.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                error = DescribeError(response, text);
                return false;
            }

            ApiLoginResponse? payload = JsonSerializer.Deserialize<ApiLoginResponse>(text, JsonOptions);
            if (payload == null || payload.Token.Length == 0)
            {
                error = "服务器未返回有效令牌。";
                return false;
            }

            // The whole credentials object is replaced, then written to disk while the lock is
            // still held.
            lock (SyncRoot)
            {
                _credentials = new ApiCredentials
                {
                    Username = payload.Username,
                    Role = payload.Role,
                    Token = payload.Token
                };
                _credentials.Save();
            }

            return true;
        }
    }

    /// <summary>发送一次 JSON 请求并返回解析结果；401 时弹出登录窗口重试。</summary>
    public static T? RequestJson<T>(HttpMethod method, string path, object? body, bool interactive) where T : class
    {
        // Interactive calls get one retry after logging in again. Non-interactive calls make a
        // single attempt, so a 401 falls through to the normal error path.
        int attempts = interactive ? 2 : 1;

        for (int attempt = 0; attempt < attempts; attempt++)
        {
            HttpResponseMessage? response = null;
            string text;
            try
            {
                response = SendJson(method, path, body);
                text = ReadText(response);
            }
            catch (Exception ex)
            {
                response?.Dispose();
                throw new InvalidOperationException("无法连接中间服务器 " + BaseUrl + "：" + ex.Message);
            }

            using (response)
            {
                // The login prompt appears only while a retry remains; on the last attempt a 401
                // is reported like any other failure.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt + 1 < attempts)
                {
                    ClearToken();
                    if (!PromptLogin())
                    {
                        throw new InvalidOperationException("已取消登录，无法访问该功能。");
                    }

                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(DescribeError(response, text));
                }

                // An empty body returns null instead of being deserialized.
                return text.Length == 0 ? null : JsonSerializer.Deserialize<T>(text, JsonOptions);
            }
        }

        return null;
    }

    /// <summary>发送一次非交互请求（401 时不弹出登录窗口）。</summary>
    public static T? RequestAnonymous<T>(HttpMethod method, string path, object? body = null) where T : class
    {
        // A saved token is still attached by SendJson; the only difference is that a 401 never
        // opens the login dialog.
        return RequestJson<T>(method, path, body, false);
    }

    /// <summary>下载升级文件正文到指定临时文件，并返回其大写 MD5。</summary>
    public static string DownloadUpdateFile(long id, string tempPath)
    {
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/update/file/" + id.ToString());
        using HttpResponseMessage response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead);
        // Without the success check, an error body would be written to disk and hashed as if it
        // were the file.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(DescribeError(response, ReadText(response)));
        }

        using Stream stream = response.Content.ReadAsStream();
        using FileStream file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

        // Each chunk is written and hashed in the same pass, so the file never has to be read back
        // to get its MD5.
        byte[] buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            file.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
        }

        // ToHexString returns uppercase hex, which is 32 characters for an MD5 digest.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>按字形样本编号下载样本体。</summary>
    public static byte[] DownloadGlyphBlob(int id)
    {
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/glyph/blob/" + id.ToString());
        using HttpResponseMessage response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(DescribeError(response, ReadText(response)));
        }

        using Stream stream = response.Content.ReadAsStream();
        using MemoryStream memory = new MemoryStream();
        // The whole body is buffered in memory before the array is returned.
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>以 multipart/form-data 上传一个升级文件。</summary>
    public static string UploadUpdateFile(string subDirectory, string fileName, int version, byte[] data)
    {
        // The request and its content are rebuilt on every attempt, because a request message can
        // be sent only once and the token must be reapplied after a new login.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/admin/update/file");
            ApplyToken(request);

            using MultipartFormDataContent content = new MultipartFormDataContent();
            // A null subdirectory is sent as an empty field.
            content.Add(new StringContent(subDirectory ?? string.Empty, Encoding.UTF8), "subDir");
            content.Add(new StringContent(fileName, Encoding.UTF8), "fileName");
            content.Add(new StringContent(version.ToString(), Encoding.UTF8), "fileVersion");

            ByteArrayContent fileContent = new ByteArrayContent(data);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(fileContent, "file", fileName);

            request.Content = content;

            using HttpResponseMessage response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead);
            string text = ReadText(response);

            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                ClearToken();
                if (!PromptLogin())
                {
                    throw new InvalidOperationException("已取消登录，无法上传升级文件。");
                }

                continue;
            }

            // A 403 gets its own message, separate from the general error handling below.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new InvalidOperationException("当前账号没有发布权限，需要管理员账号。");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(DescribeError(response, text));
            }

            ApiUpdateUploadResponse? payload = JsonSerializer.Deserialize<ApiUpdateUploadResponse>(text, JsonOptions);
            // A missing payload or status reads as "unchanged".
            return payload?.Status ?? "unchanged";
        }

        throw new InvalidOperationException("上传升级文件失败。");
    }

    /// <summary>
    /// The body is serialized by its runtime type, so every property of the actual object is
    /// written. The caller owns the returned response and must dispose it.
    /// </summary>
    private static HttpResponseMessage SendJson(HttpMethod method, string path, object? body)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, BaseUrl + path);
        if (body != null)
        {
            string json = JsonSerializer.Serialize(body, body.GetType(), JsonOptions);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        ApplyToken(request);
        return Http.Send(request, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// The token is read under the lock so it cannot change partway through; when it is empty, no
    /// Authorization header is added.
    /// </summary>
    private static void ApplyToken(HttpRequestMessage request)
    {
        string token;
        lock (SyncRoot)
        {
            token = _credentials.Token;
        }

        if (token.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// Only the token is cleared; the username and role are kept so the login dialog can show the
    /// username again. The file is saved only when something actually changed.
    /// </summary>
    private static void ClearToken()
    {
        lock (SyncRoot)
        {
            if (_credentials.Token.Length > 0)
            {
                _credentials.Token = string.Empty;
                _credentials.Save();
            }
        }
    }

    /// <summary>
    /// Returns false without showing anything while prompts are suppressed, when no form is open,
    /// or when showing the dialog throws.
    /// </summary>
    private static bool PromptLogin()
    {
        lock (SyncRoot)
        {
            if (DateTime.UtcNow < _suppressPromptUntil)
            {
                return false;
            }
        }

        bool ok = false;
        try
        {
            // The first open form is used only to reach the UI thread; the dialog itself is shown
            // without an owner.
            Form? owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (owner == null || owner.IsDisposed)
            {
                return false;
            }

            Action showDialog = () =>
            {
                using (ApiLoginForm dialog = new ApiLoginForm(_credentials.Username))
                {
                    ok = dialog.ShowDialog() == DialogResult.OK;
                }
            };

            // Invoke blocks a worker thread until the dialog closes, so the request that caused it
            // waits for the login result.
            if (owner.InvokeRequired)
            {
                owner.Invoke(showDialog);
            }
            else
            {
                showDialog();
            }
        }
        catch
        {
            // An exception returns here before the suppression time is updated.
            return false;
        }

        lock (SyncRoot)
        {
            // A successful login lifts suppression. A cancel suppresses prompts for 30 seconds, so
            // further 401s in that window fail at once instead of reopening the dialog.
            _suppressPromptUntil = ok ? DateTime.MinValue : DateTime.UtcNow.AddSeconds(30);
        }

        return ok;
    }

    private static string ReadText(HttpResponseMessage response)
    {
        using Stream stream = response.Content.ReadAsStream();
        using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
        // The body is always decoded as UTF-8, whatever charset the response headers declare.
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Prefers the "error" field of a JSON body. Otherwise it falls back to the status line: for
    /// example, a non-JSON 502 becomes "服务器返回 502（Bad Gateway）。".
    /// </summary>
    private static string DescribeError(HttpResponseMessage response, string text)
    {
        try
        {
            ApiErrorResponse? error = JsonSerializer.Deserialize<ApiErrorResponse>(text, JsonOptions);
            if (error != null && !string.IsNullOrWhiteSpace(error.Error))
            {
                return error.Error;
            }
        }
        catch
        {
            // 非 JSON 响应按状态码描述
        }

        return $"服务器返回 {(int)response.StatusCode}（{response.ReasonPhrase}）。";
    }
}
