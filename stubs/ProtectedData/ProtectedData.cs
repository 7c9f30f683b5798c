// Stand-in for the package System.Security.Cryptography.ProtectedData (Windows DPAPI), compiled into the test
// project only: Protect/Unprotect with AES-GCM under a random key kept in the user's profile (per scope).
using System;
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(NonceSize + TagSize),
            result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        // A wrong key or changed bytes fail the tag check with a CryptographicException, as DPAPI does.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        string folder = Environment.GetFolderPath(scope == DataProtectionScope.CurrentUser
            ? Environment.SpecialFolder.ApplicationData
            : Environment.SpecialFolder.CommonApplicationData);
        string path = Path.Combine(folder, "ProtectedDataStandIn", "key");
        lock (Gate)
        {
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                // CreateNew: when another process made the key first, its key is used.
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                file.Write(key);
                return key;
            }
            catch (IOException)
            {
                return File.ReadAllBytes(path);
            }
        }
    }
}
