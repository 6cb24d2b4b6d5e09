/*
 * Copies saved accounts from the game's encrypted LoginData file into the launcher's account
 * store, but only when the file's secret matches the launcher's.
 */
using System.Text.Json;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

/// <summary>把游戏目录 Local/LoginData 中保存的账号导入登录器的已保存账号。</summary>
public static class GameLoginDataImporter
{
    /// <summary>LoginData 的 Secret 与登录器一致时才导入；返回导入的账号数。</summary>
    public static int TryImport(AuthSessionStore store, PathLayout paths, string launcherSecret, FileLogger? log)
    {
        try
        {
            var path = Path.Combine(paths.GameLocalDir, "LoginData");
            if (!File.Exists(path)) return 0;
            // The file holds Base64 that PreferenceCrypto must decrypt to JSON; a decryption
            // failure returns zero with no log entry.
            if (!PreferenceCrypto.TryDecryptFromBase64(File.ReadAllText(path), out var json)) return 0;
            var data = JsonSerializer.Deserialize<LoginData>(json);
            // A null document and a mismatched secret produce the same warning.
            if (data is null || data.Secret != launcherSecret)
            {
                log?.Warn("LoginData 密钥不匹配，跳过导入");
                return 0;
            }
            var count = 0;
            // Blank account names are skipped and passwords are passed on as stored. Any
            // exception, including malformed JSON, is logged as a warning and counted as zero.
            foreach (var a in data.Accounts.Where(a => !string.IsNullOrWhiteSpace(a.Account)))
            {
                store.RememberAccount(a.Account, a.Password);
                count++;
            }
            return count;
        }
        catch (Exception ex)
        {
            log?.Warn("LoginData 读取失败: " + ex.Message);
            return 0;
        }
    }

    private sealed class LoginData
    {
        public string Secret { get; set; } = "";
        public List<AuthSessionStore.SavedAccount> Accounts { get; set; } = new();
    }
}
