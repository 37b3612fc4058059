/*
 * Save and Load share one 32-byte key, read from .store.key in the data file's folder or created
 * there on first use. The file holds a 12-byte nonce, then a 16-byte tag, then ciphertext as long
 * as the UTF-8 plaintext.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvsaLin;

/// <summary>
/// Keeps config.dat (SIP password, device token) unreadable as plain text: AES-GCM with a random key
/// kept beside it in a file only this user may read.
/// </summary>
internal static class SecureStore
{
    private static string KeyPath(string path) => Path.Combine(Path.GetDirectoryName(path) ?? "", ".store.key");

    private static byte[] Key(string path)
    {
        var keyPath = KeyPath(path);
        if (File.Exists(keyPath)) return File.ReadAllBytes(keyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(keyPath, key);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }

    public static void Save(string path, string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(Key(path), 16))
            aes.Encrypt(nonce, plain, cipher, tag);
        File.WriteAllBytes(path, [.. nonce, .. tag, .. cipher]);
    }

    public static string? Load(string path)
    {
        if (!File.Exists(path)) return null;
        var data = File.ReadAllBytes(path);
        // The 28 bytes are the nonce plus the tag. A file shorter than that gives a negative array
        // length and throws. A changed file or a different key makes Decrypt throw.
        var plain = new byte[data.Length - 28];
        using (var aes = new AesGcm(Key(path), 16))
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
