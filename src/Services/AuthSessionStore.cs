/*
 * Keeps the signed-in session in memory and stores login helpers under the launcher's local
 * directory: a remembered-accounts list saved as JSON passed through PreferenceCrypto's Base64
 * encoding, and a one-line auto-login file holding an account name. The constructor calls Load,
 * which only creates the directory and starts with no session. The file methods swallow I/O and
 * parse errors, so callers get empty or null results instead of exceptions. EncodeProfileForLaunch
 * turns a session into Base64 JSON with the token blanked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

public sealed class AuthSessionStore
{
    private readonly PathLayout _paths;
    private AuthSession? _current;

    public AuthSessionStore(PathLayout paths)
    {
        _paths = paths;
        Load();
    }

    public AuthSession? Current => _current;

    /// <summary>
    /// Needs both a session object and a token that is not blank, so a session set with an empty
    /// token still counts as logged out.
    /// </summary>
    public bool IsLoggedIn => _current != null && !string.IsNullOrWhiteSpace(_current.Token);

    public string SessionFilePath => Path.Combine(_paths.LauncherLocalDir, "auth.session");

    private string AccountsFilePath => Path.Combine(_paths.LauncherLocalDir, "auth.accounts.json");

    private string AutoLoginFilePath => Path.Combine(_paths.LauncherLocalDir, "auth.autologin");

    public void Load()
    {
        Directory.CreateDirectory(_paths.LauncherLocalDir);
        // Any earlier in-memory session is dropped and the session file is not read here, so a new
        // store always starts logged out.
        _current = null;
    }

    public void SetCurrent(AuthSession session)
    {
        // Null is rejected rather than treated as a logout; Clear does that.
        _current = session ?? throw new ArgumentNullException(nameof(session));
    }

    public void Clear()
    {
        _current = null;
        // If deletion fails, the error is swallowed, so the in-memory session is cleared even when
        // the file remains.
        try
        {
            if (File.Exists(SessionFilePath))
                File.Delete(SessionFilePath);
        }
        catch
        {
            // ignore
        }
    }

    public void RememberAccount(string account, string? password = null)
    {
        try
        {
            var accounts = LoadAccounts();
            // Matching ignores case, and the new entry goes first, so the list stays newest-first
            // with one entry per account. For example, saved [bob, Amy] plus amy gives [amy, bob].
            // A null password is stored as an empty string.
            accounts.RemoveAll(a => string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase));
            accounts.Insert(0, new SavedAccount { Account = account, Password = password ?? "" });
            SaveAccounts(accounts);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Clears plaintext login number / password for saved dropdown entries (session token may remain).
    /// </summary>
    public void ClearSavedAccounts()
    {
        try
        {
            // Writes an encoded empty list rather than deleting the file, so later loads decode it
            // to an empty list.
            SaveAccounts(new List<SavedAccount>());
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Each call rereads and decodes the file and returns a new list.
    /// </summary>
    public IReadOnlyList<SavedAccount> GetSavedAccounts() => LoadAccounts();

    public void MarkAutoLoginEligible(string account)
    {
        try
        {
            Directory.CreateDirectory(_paths.LauncherLocalDir);
            // The account is trimmed on write and again on read in GetAutoLoginAccount.
            File.WriteAllText(AutoLoginFilePath, account.Trim());
        }
        catch
        {
            // ignore
        }
    }

    public void ClearAutoLoginEligible()
    {
        try
        {
            if (File.Exists(AutoLoginFilePath))
                File.Delete(AutoLoginFilePath);
        }
        catch
        {
            // ignore
        }
    }

    public string? GetAutoLoginAccount()
    {
        try
        {
            // Null when the file is missing or unreadable; an empty file gives an empty string,
            // not null.
            return File.Exists(AutoLoginFilePath) ? File.ReadAllText(AutoLoginFilePath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    private List<SavedAccount> LoadAccounts()
    {
        try
        {
            if (!File.Exists(AccountsFilePath)) return new List<SavedAccount>();
            var encoded = File.ReadAllText(AccountsFilePath).Trim();
            // A missing file, failed decoding, a JSON null and any exception all end in an empty
            // list.
            if (!PreferenceCrypto.TryDecryptFromBase64(encoded, out var json))
                return new List<SavedAccount>();
            return JsonSerializer.Deserialize<List<SavedAccount>>(json) ?? new List<SavedAccount>();
        }
        catch { return new List<SavedAccount>(); }
    }

    private void SaveAccounts(List<SavedAccount> list)
    {
        // Unlike the public wrappers, this lets exceptions escape; RememberAccount and
        // ClearSavedAccounts catch them.
        Directory.CreateDirectory(_paths.LauncherLocalDir);
        var json = JsonSerializer.Serialize(list);
        File.WriteAllText(AccountsFilePath, PreferenceCrypto.EncryptToBase64(json));
    }

    public static string EncodeProfileForLaunch(AuthSession session)
    {
        // Copies the profile fields, turning null strings into empty ones and setting Token to
        // empty, so the launch payload carries no token; the flags, Language and SavedAt are
        // copied unchanged.
        var safe = new AuthSession
        {
            Token = "",
            Account = session.Account ?? "",
            Name = session.Name ?? "",
            DisplayId = session.DisplayId ?? "",
            Phone = session.Phone ?? "",
            Setting = session.Setting ?? "",
            NeedNppa = session.NeedNppa,
            ISVerify = session.ISVerify,
            ISMsg = session.ISMsg,
            ISWx = session.ISWx,
            Language = session.Language,
            SavedAt = session.SavedAt
        };
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(safe)));
    }

    public sealed class SavedAccount
    {
        public string Account { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
