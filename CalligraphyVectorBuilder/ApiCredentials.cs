/*
 * Keeps the login state (username, role and token) as key=value lines in a text file under the
 * work directory. Load returns empty credentials, with role "user", when the file is missing or
 * unreadable. Save creates the directory and overwrites the file with all three lines. Both
 * methods swallow their own errors, so a storage problem never interrupts the caller.
 */
using System.IO;
using System.Text;

namespace CalligraphyVectorBuilder;

/// <summary>
/// 管理端登录凭据。保存到工作目录的 server_credentials.txt。
/// </summary>
internal sealed class ApiCredentials
{
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Empty or missing credentials default to the non-admin role.
    /// </summary>
    public string Role { get; set; } = "user";

    /// <summary>登录令牌（Bearer）。</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>凭据文件路径（位于工作目录）。</summary>
    public static string FilePath => Path.Combine(BuilderOptions.DefaultWorkDirectory, "server_credentials.txt");

    /// <summary>读取已保存的凭据；文件不存在或损坏时返回空凭据。</summary>
    public static ApiCredentials Load()
    {
        ApiCredentials credentials = new ApiCredentials();

        try
        {
            if (!File.Exists(FilePath))
            {
                return credentials;
            }

            string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                // Lines with no '=' or with nothing before it are skipped. Splitting at the first
                // '=' keeps later ones in the value: "token=ab=c" yields "ab=c". Keys are
                // case-insensitive, and a repeated key keeps its last value.
                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, separator).Trim().ToLowerInvariant();
                string value = line.Substring(separator + 1).Trim();
                if (key == "username")
                {
                    credentials.Username = value;
                }
                else if (key == "role")
                {
                    credentials.Role = value;
                }
                else if (key == "token")
                {
                    credentials.Token = value;
                }
            }
        }
        catch
        {
            // 凭据读取失败按未登录处理
        }

        return credentials;
    }

    /// <summary>写入凭据文件。</summary>
    public void Save()
    {
        try
        {
            string? directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string[] lines =
            [
                "username=" + Username,
                "role=" + Role,
                "token=" + Token
            ];

            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
        }
        catch
        {
            // 写入失败不影响功能
        }
    }
}
