/*
 * Keeps the device's cloud credentials and cached plan limits in one AuthData object, persisted as
 * JSON encrypted with Windows DPAPI for the current user. Every public member takes the sync lock
 * and calls EnsureLoaded first, so the file is read lazily on first use and later reads come from
 * memory. Mutators write the whole object back through SaveLocked. A failed load tries the backup
 * file next to the main file and moves the broken file aside under a .broken- name, or blocks
 * saving if it cannot. Changed is raised after most mutations, once the lock has been released.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace PribeZa;

public class CloudAuthStore
{
    private const string FileName = "auth.dat";

    /// <summary>
    /// Guards data, loaded and saveBlocked. EnsureLoaded and SaveLocked touch these without
    /// locking, so their callers must already hold this lock.
    /// </summary>
    private readonly object sync = new();
    private AuthData data = new();
    private bool loaded;

    /// <summary>
    /// Set when an unreadable auth file was moved or copied aside. RestoredFromBackup records that
    /// the credentials in use came from the backup.
    /// </summary>
    public string? QuarantinedPath { get; private set; }
    public bool RestoredFromBackup { get; private set; }

    // Set when the broken file could not be moved aside either. Saving would then
    // overwrite the evidence, so CloudAuthStore refuses to save for the rest of the process.
    private bool saveBlocked;

    public event Action? Changed;

    /// <summary>
    /// Handler exceptions are swallowed, so a failing subscriber cannot break an operation whose
    /// save already happened. Callers invoke this after leaving the lock.
    /// </summary>
    private void NotifyChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception)
        {
        }
    }

    private static string AuthFilePath =>
        Path.Combine(AppSetting.CurrentSettingDir, FileName);

    public class AuthData
    {
        [JsonPropertyName("install_secret")]
        public string InstallSecret { get; set; } = "";

        [JsonPropertyName("jwt")]
        public string Jwt { get; set; } = "";

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = "";

        [JsonPropertyName("user_id")]
        public string UserId { get; set; } = "";

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; } = "";

        [JsonPropertyName("plan")]
        public string Plan { get; set; } = "";

        [JsonPropertyName("auth_type")]
        public string AuthType { get; set; } = "";

        [JsonPropertyName("avatar_url")]
        public string AvatarUrl { get; set; } = "";

        [JsonPropertyName("name_prompt_shown")]
        public bool NamePromptShown { get; set; }

        [JsonPropertyName("plan_limits")]
        public PlanLimitsData? PlanLimits { get; set; }
    }

    public class PlanLimitsData
    {
        [JsonPropertyName("max_owned_rooms")]
        public int MaxOwnedRooms { get; set; }

        [JsonPropertyName("max_room_members")]
        public int MaxRoomMembers { get; set; }

        [JsonPropertyName("default_quality")]
        public string DefaultQuality { get; set; } = "";

        [JsonPropertyName("features")]
        public string[] Features { get; set; } = [];

        [JsonPropertyName("r2_storage_limit_bytes")]
        public long R2StorageLimitBytes { get; set; }
    }

    public string GetOrCreateInstallSecret()
    {
        lock (sync)
        {
            EnsureLoaded();
            // An empty secret, including after ResetAll, is replaced by a fresh one and saved at
            // once. No Changed event is raised here.
            if (string.IsNullOrEmpty(data.InstallSecret))
            {
                data.InstallSecret = GenerateInstallSecret();
                SaveLocked();
            }
            return data.InstallSecret;
        }
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one '=' pad. Trimming the pad and
    /// swapping + and / leaves a 43-character URL-safe string.
    /// </summary>
    internal static string GenerateInstallSecret()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public string Jwt
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.Jwt; }
        }
    }

    public string RefreshToken
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.RefreshToken; }
        }
    }

    public string UserId
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.UserId; }
        }
    }

    public string DisplayName
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.DisplayName; }
        }
    }

    public string Plan
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.Plan; }
        }
    }

    public string AuthType
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.AuthType; }
        }
    }

    public string AvatarUrl
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.AvatarUrl; }
        }
    }

    public bool NamePromptShown
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.NamePromptShown; }
        }
    }

    public void MarkNamePromptShown()
    {
        lock (sync)
        {
            EnsureLoaded();
            // Returns early when the flag is already set, so repeated calls don't rewrite the
            // file.
            if (data.NamePromptShown) return;
            data.NamePromptShown = true;
            SaveLocked();
        }
    }

    public void SetAvatarUrl(string? avatarUrl)
    {
        lock (sync)
        {
            EnsureLoaded();
            data.AvatarUrl = avatarUrl ?? "";
            SaveLocked();
        }
        NotifyChanged();
    }

    public void SaveTokens(string jwt, string refreshToken, string userId, string displayName, string plan, string authType, string? avatarUrl, CloudApiClient.PlanLimits? planLimits = null)
    {
        lock (sync)
        {
            EnsureLoaded();
            data.Jwt = jwt;
            data.RefreshToken = refreshToken;
            data.UserId = userId;
            data.DisplayName = displayName;
            data.Plan = plan;
            data.AuthType = authType;
            data.AvatarUrl = avatarUrl ?? "";
            // A null planLimits keeps the limits cached earlier instead of clearing them.
            if (planLimits != null)
            {
                data.PlanLimits = new PlanLimitsData
                {
                    MaxOwnedRooms = planLimits.MaxOwnedRooms,
                    MaxRoomMembers = planLimits.MaxRoomMembers,
                    DefaultQuality = planLimits.DefaultQuality,
                    Features = planLimits.Features,
                    R2StorageLimitBytes = planLimits.R2StorageLimitBytes
                };
            }
            SaveLocked();
        }
        NotifyChanged();
    }

    /// <summary>
    /// Returns null when no plan limits are cached, so callers can tell "unknown" from "not
    /// included". Otherwise the feature must match an entry of Features exactly.
    /// </summary>
    public bool? HasPlanFeature(string feature)
    {
        lock (sync)
        {
            EnsureLoaded();
            var p = data.PlanLimits;
            if (p == null) return null;
            return Array.IndexOf(p.Features, feature) >= 0;
        }
    }

    public PlanLimitsData? PlanLimits
    {
        get
        {
            lock (sync) { EnsureLoaded(); return data.PlanLimits; }
        }
    }

    public void UpdateJwt(string jwt, string? displayName = null)
    {
        lock (sync)
        {
            EnsureLoaded();
            data.Jwt = jwt;
            // A null displayName keeps the stored name, while an empty string overwrites it.
            if (displayName != null)
                data.DisplayName = displayName;
            SaveLocked();
        }
        NotifyChanged();
    }

    public void ClearTokens()
    {
        lock (sync)
        {
            EnsureLoaded();
            // Only the tokens are cleared. User id, display name, plan, plan limits and the
            // install secret remain.
            data.Jwt = "";
            data.RefreshToken = "";
            SaveLocked();
        }
        NotifyChanged();
    }

    public void ResetAll()
    {
        lock (sync)
        {
            EnsureLoaded();
            // Replaces everything, including the install secret, and writes the empty state
            // through SaveLocked.
            data = new AuthData();
            SaveLocked();
            try
            {
                // The backup is removed because EnsureLoaded restores from it when the main file
                // is unreadable, which would bring the old credentials back after logout.
                var bak = AtomicFile.BackupPathFor(AuthFilePath);
                if (File.Exists(bak)) File.Delete(bak);
            }
            catch (Exception ex)
            {
                AppLog.Warn("CloudAuthStore", "Deleting auth backup on logout failed", ex);
            }
        }
        NotifyChanged();
    }

    private static AuthData ReadAuthFile(string path)
    {
        var encrypted = File.ReadAllBytes(path);
        // Decryption succeeds only for the same Windows user who wrote the file. Any failure in
        // this method throws to the caller.
        var raw = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        var json = Encoding.UTF8.GetString(raw);
        return System.Text.Json.JsonSerializer.Deserialize<AuthData>(json)
            ?? throw new InvalidDataException("auth data is null");
    }

    private void EnsureLoaded()
    {
        // loaded is set before reading, so a failed load is not retried on every access. Whatever
        // data this method settles on is used for the rest of the process.
        if (loaded) return;
        loaded = true;

        var path = AuthFilePath;
        // A missing file leaves data at its empty default, and the backup is not consulted.
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            data = ReadAuthFile(path);
            return;
        }
        catch (Exception ex)
        {
            // DPAPI is unreadable, typically because the Windows profile changed. The
            // broken file must never be deleted: an unreadable backup is still evidence
            // of what this device was registered as.
            AppLog.Warn("CloudAuthStore", "Load failed", ex);
        }

        var backupPath = AtomicFile.BackupPathFor(path);
        AuthData? restored = null;
        if (File.Exists(backupPath))
        {
            try
            {
                restored = ReadAuthFile(backupPath);
                AppLog.Warn("CloudAuthStore", "Restored credentials from backup: " + backupPath);
            }
            catch (Exception ex)
            {
                AppLog.Warn("CloudAuthStore", "Backup load failed", ex);
            }
        }

        // The timestamp, to the second, keeps earlier quarantined files beside the new one.
        var quarantine = path + $".broken-{DateTime.Now:yyyyMMddHHmmss}";
        try
        {
            File.Move(path, quarantine);
            QuarantinedPath = quarantine;
            AppLog.Warn("CloudAuthStore", "Moved broken auth file to: " + quarantine);
        }
        catch (Exception ex)
        {
            // Copying preserves the evidence when the move fails, but the main file stays in place
            // and the next save or restore overwrites it.
            AppLog.Warn("CloudAuthStore", "Moving broken auth file failed, trying copy", ex);
            try
            {
                File.Copy(path, quarantine, overwrite: false);
                QuarantinedPath = quarantine;
                AppLog.Warn("CloudAuthStore", "Copied broken auth file to: " + quarantine);
            }
            catch (Exception copyEx)
            {
                // Neither move nor copy worked, e.g. permissions. Saving now would
                // destroy the only remaining copy of the broken data, so refuse to save.
                saveBlocked = true;
                AppLog.Error("CloudAuthStore", "Could not preserve broken auth file; saving disabled for this session", copyEx);
            }
        }

        // Copying the backup over the main path lets the next process start read it directly.
        // While saving is blocked, the main file is left untouched.
        if (restored != null)
        {
            data = restored;
            RestoredFromBackup = true;
            if (!saveBlocked)
            {
                try { File.Copy(backupPath, path, overwrite: true); }
                catch (Exception ex) { AppLog.Warn("CloudAuthStore", "Restoring main file from backup failed", ex); }
            }
            return;
        }

        AppLog.Warn("CloudAuthStore", "No usable backup, starting fresh");
        // Starting empty also clears the install secret, so GetOrCreateInstallSecret will generate
        // a new one.
        data = new AuthData();
    }

    private void SaveLocked()
    {
        // Once blocked, every later save in this process is skipped, and changes live only in
        // memory.
        if (saveBlocked)
        {
            AppLog.Warn("CloudAuthStore", "Save skipped: broken auth file could not be preserved");
            return;
        }
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(data);
            var raw = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            AtomicFile.WriteAllBytes(AuthFilePath, encrypted, true);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so the in-memory change stays in effect even when the
            // write fails.
            AppLog.Error("CloudAuthStore", "Save failed", ex);
        }
    }
}
