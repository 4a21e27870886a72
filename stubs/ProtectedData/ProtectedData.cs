/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
 * Windows. The tests compile it instead of the package. It encrypts with AES-GCM under a key
 * derived from the current user and machine, so Unprotect gives back what Protect took and throws
 * on data that it did not protect.
 */
using System.Text;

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

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plain);
        return plain;
    }

    private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.CurrentUser
            ? Environment.UserName + "@" + Environment.MachineName
            : Environment.MachineName;
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(owner), 32,
            entropy ?? Array.Empty<byte>(), Encoding.UTF8.GetBytes("ProtectedData stand-in"));
    }
}
