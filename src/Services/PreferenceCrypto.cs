/*
 * Encrypts a string to Base64 text and back with AES in CBC mode and PKCS7 padding. Both
 * directions use the same static Key and IV, so TryDecryptFromBase64 only recovers text that
 * EncryptToBase64 produced with these fields.
 */
using System.Security.Cryptography;
using System.Text;

namespace RaptorLauncher.Services;

/// <summary>偏好 AES-CBC 加解密。</summary>
public static class PreferenceCrypto
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY!");
    private static readonly byte[] IV = Encoding.UTF8.GetBytes("PLACEHOLDER_IV!!");

    public static string EncryptToBase64(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = IV;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        var body = Encoding.UTF8.GetBytes(plainText);
        var crypt = enc.TransformFinalBlock(body, 0, body.Length);
        return Convert.ToBase64String(crypt);
    }

    public static bool TryDecryptFromBase64(string base64, out string plainText)
    {
        // plainText is set before the try so that it is always assigned, and is still empty when
        // the method returns false.
        plainText = "";
        try
        {
            // Trim lets text with surrounding whitespace or a trailing newline, such as text read
            // back from a file, decode normally.
            var crypt = Convert.FromBase64String(base64.Trim());
            using var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var dec = aes.CreateDecryptor();
            var open = dec.TransformFinalBlock(crypt, 0, crypt.Length);
            plainText = Encoding.UTF8.GetString(open);
            return true;
        }
        catch
        {
            // A null argument, malformed Base64 or bad padding after decryption all end here as
            // false rather than throwing.
            return false;
        }
    }
}
