/*
 * Protects a string for the current user through the system's data protection and stores it as
 * base64; an empty string stays empty both ways.
 */
using System.Security.Cryptography;
using System.Text;

namespace IaxTest;

public static class Dpapi
{
    public static string Protect(string plain)
        => plain.Length == 0 ? "" : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>What can't be unprotected (another user's or PC's secret) reads as empty.</summary>
    public static string Unprotect(string stored)
    {
        if (stored.Length == 0) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is CryptographicException or FormatException) { return ""; }
    }
}
