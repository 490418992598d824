/*
 * STAND-IN for the Windows data-protection API (System.Security.Cryptography.ProtectedData), which
 * only throws on systems other than Windows. Builds not for Windows compile this file in its
 * place. It protects for real: AES-GCM under a random 256-bit key kept per user in a file only
 * that user can read (ApplicationData/.protected-data.key), the entropy bound in as associated
 * data. Output: 12-byte nonce, 16-byte tag, then the ciphertext.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    private static readonly object Gate = new();

    private static byte[] Key()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(dir, ".protected-data.key");
        lock (Gate)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var f = new FileStream(path, new FileStreamOptions
                   { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                f.Write(key);
            return key;
        }
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(Key(), 16)) aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    /// <summary>Throws CryptographicException for data this user's key didn't protect.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - 28];
        using (var aes = new AesGcm(Key(), 16))
            aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
