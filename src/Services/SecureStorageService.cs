using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.Services;

/// <summary>
/// Tài khoản đã đăng nhập trên máy này (để đăng nhập lại / chuyển tài khoản nhanh).
/// The list is kept encrypted in the roaming app folder: with DPAPI for the current Windows user,
/// elsewhere with AES under a key made from this device's id.
/// </summary>
public static class SecureStorageService
{
    private static readonly object StoreLock = new();

    private static readonly string[] AvatarColors =
        { "#77dd77", "#ff6961", "#84b6f4", "#fdfd96", "#ffb347", "#cb99c9", "#a3e4d7", "#f49ac2" };

    private static string StorePath => Path.Combine(AppEnvironment.RoamingFolder, "user_accounts.dat");

    /// <summary>
    /// Saved accounts in the order they were first saved; an empty list when none is saved or the
    /// file cannot be read.
    /// </summary>
    public static List<StoredUserData> GetUserAccounts()
    {
        lock (StoreLock)
        {
            return Read();
        }
    }

    /// <summary>
    /// Saves the account after a login: an account already saved under this id gets the new name,
    /// e-mail, password and token; any other is added.
    /// </summary>
    public static void CheckExistingAccountInSecureStore(int userid, string name, string email, string password, string token)
    {
        lock (StoreLock)
        {
            var accounts = Read();
            var existing = accounts.FirstOrDefault(a => a.AccountId == userid);
            if (existing == null)
            {
                existing = new StoredUserData
                {
                    AccountId = userid,
                    BgColorAvatar = AvatarColors[Math.Abs(userid % AvatarColors.Length)]
                };
                accounts.Add(existing);
            }

            existing.Name = name ?? string.Empty;
            existing.Email = email ?? string.Empty;
            existing.Password = password ?? string.Empty;
            existing.Token = token ?? string.Empty;
            Write(accounts);
        }
    }

    public static void RemoveUserAccountById(int accountId)
    {
        lock (StoreLock)
        {
            var accounts = Read();
            if (accounts.RemoveAll(a => a.AccountId == accountId) > 0)
            {
                Write(accounts);
            }
        }
    }

    private static List<StoredUserData> Read()
    {
        try
        {
            if (!File.Exists(StorePath)) return new List<StoredUserData>();
            var json = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(StorePath)));
            return JsonSerializer.Deserialize<List<StoredUserData>>(json) ?? new List<StoredUserData>();
        }
        catch (Exception)
        {
            // A file that cannot be decrypted or read (another user, another machine) holds no
            // usable account.
            return new List<StoredUserData>();
        }
    }

    private static void Write(List<StoredUserData> accounts)
    {
        Directory.CreateDirectory(AppEnvironment.RoamingFolder);
        File.WriteAllBytes(StorePath, Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(accounts))));
    }

    private static byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectForUser(data) : AesProtect(data);

    private static byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows() ? UnprotectForUser(data) : AesUnprotect(data);

    // Kept in their own methods, so the DPAPI assembly is loaded only where it exists.
    private static byte[] ProtectForUser(byte[] data) =>
        ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    private static byte[] UnprotectForUser(byte[] data) =>
        ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    private static byte[] DeviceKey() =>
        SHA256.HashData(Encoding.UTF8.GetBytes($"{Helper.GetDeviceId()}|{Environment.UserName}"));

    private static byte[] AesProtect(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = DeviceKey();
        aes.GenerateIV();
        return aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray();
    }

    private static byte[] AesUnprotect(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = DeviceKey();
        return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
    }
}
