/*
 * Persists app settings as indented JSON in the roaming application data folder, with the saved
 * password encrypted for the current Windows user through DPAPI. Load decrypts on the way in, and
 * Save encrypts only the written copy. Each Update method reads the file, changes fields and
 * writes it back, skipping the write when that Load hit an IOException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using KatipBrowser.Models;

namespace KatipBrowser.Services;

public class ConfigService
{
    private static readonly string AppDataPath = 
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                     "OsgbKatipBrowser");
    private static readonly string ConfigFilePath = Path.Combine(AppDataPath, "config.json");
    /// <summary>
    /// Load sets this only for IOException. Parse and other errors return defaults with it left
    /// false, so the Update methods then save over the file.
    /// </summary>
    private bool _readFailed;

    public static string GetCachePath(int branchId)
    {
        // One folder per branch, created on demand: branch 7 gives cache_branch_7 under the
        // settings folder.
        var path = Path.Combine(AppDataPath, $"cache_branch_{branchId}");
        Directory.CreateDirectory(path);
        return path;
    }

    public AppConfig Load()
    {
        _readFailed = false;
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                string json = File.ReadAllText(ConfigFilePath);
                var config = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
                config.SavedPassword = Unprotect(config.SavedPassword);
                return config;
            }
        }
        catch (IOException)
        {
            _readFailed = true;
        }
        catch (Exception)
        {
        }
        return new AppConfig();
    }

    public void Save(AppConfig config)
    {
        try
        {
            Directory.CreateDirectory(AppDataPath);
            string json;
            var password = config.SavedPassword;
            try
            {
                // The object's password is swapped for its encrypted form only while serialising
                // and is restored in finally, so callers keep the plain text even if serialisation
                // throws.
                config.SavedPassword = Protect(password);
                json = JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
            }
            finally
            {
                config.SavedPassword = password;
            }
            File.WriteAllText(ConfigFilePath, json);
        }
        catch (Exception)
        {
        }
    }

    private static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Null or empty values pass through. Others are encrypted with the current-user scope and
        // stored as Base64, so another Windows account can't decrypt them.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    private static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException) { return value; }
        catch (CryptographicException) { return value; }
    }

    public void UpdateToken(string token)
    {
        var config = Load();
        // A file that exists but couldn't be read is left untouched rather than replaced by
        // defaults plus this one change.
        if (_readFailed) return;
        config.AuthToken = token;
        Save(config);
    }

    public void UpdateUser(int userId, string fullName)
    {
        var config = Load();
        if (_readFailed) return;
        config.UserId = userId;
        config.UserFullName = fullName;
        Save(config);
    }

    public void UpdateBranch(int branchId)
    {
        var config = Load();
        if (_readFailed) return;
        config.LastSelectedBranchId = branchId;
        Save(config);
    }

    public void SaveCredentials(string username, string password, bool remember)
    {
        var config = Load();
        if (_readFailed) return;
        config.RememberCredentials = remember;
        if (remember)
        {
            config.SavedUsername = username;
            config.SavedPassword = password;
        }
        else
        {
            config.SavedUsername = string.Empty;
            config.SavedPassword = string.Empty;
        }
        Save(config);
    }
}
