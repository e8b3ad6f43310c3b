// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. FieldConsole.Core compiles this file in place of the
// ProtectedData package when it is not built on Windows. It encrypts for real: AES-GCM under a
// random per-user key kept in the user's profile (made on first use, readable by that user alone),
// with the entropy bound in as associated data.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static string KeyPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "FieldConsole", "protected-data.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = new AesGcm(Key(), TagSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is too short to have been protected.");
        using var aes = new AesGcm(Key(), TagSize);
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        // Throws AuthenticationTagMismatchException, a CryptographicException, for other entropy,
        // another key or altered bytes.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }

    private static byte[] Key()
    {
        var path = KeyPath;
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options)) stream.Write(RandomNumberGenerator.GetBytes(32));
            // A key written meanwhile by another process wins; this one is dropped.
            try { File.Move(temporary, path); }
            catch (IOException) when (File.Exists(path)) { File.Delete(temporary); }
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != 32) throw new CryptographicException("The data protection key is damaged: " + path);
        return key;
    }
}
