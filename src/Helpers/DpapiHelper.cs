/*
 * Protects text for the current Windows user with DPAPI: UTF-8 bytes through ProtectedData,
 * stored as base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObviLix.Helpers;

public static class DpapiHelper
{
    public static string Protect(string plainText) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string protectedText) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
}
