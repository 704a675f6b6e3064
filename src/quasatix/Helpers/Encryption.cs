/*
 * AES-CBC helpers with PKCS7 padding, holding two fixed key and IV pairs: one used by Encrypt and
 * Decrypt, and one used for the JWT secret. The encrypt methods write text through a CryptoStream
 * and return Base64; the decrypt methods reverse this. Startup uses Decrypt on the connection
 * string and DecryptJwt on the signing secret.
 */
using System.IO;
using System.Security.Cryptography;

namespace quasatix.Helpers;

public class Encryption
{
    // ADVANCED_ENCRYPTION_STANDARD 256 bit
    private static readonly byte[] _key = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    // Initial Vector
    private static readonly byte[] _iv = Convert.FromHexString("00000000000000000000000000000000");

    // Jwt Secret
    private static readonly byte[] _keyJwtSecret = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    private static readonly byte[] _ivJwtSecret = Convert.FromHexString("00000000000000000000000000000000");

    // Enkripsi String menjadi bytes
    public static string Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        // A 32-byte key selects AES-256, and the 16-byte IV matches the AES block size.
        aes.Key = _key;
        aes.IV = _iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var ms = new MemoryStream();
        // The inner using block has to close before ms.ToArray. Disposing the writer flushes the
        // text, and disposing the CryptoStream writes the final padded block. Example: "hello" is
        // 5 bytes, pads to 16, and comes out as 24 Base64 characters.
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        using (var writer = new StreamWriter(cs))
        {
            writer.Write(plainText);
        }

        return Convert.ToBase64String(ms.ToArray()); // Output base64 string
    }

    // Dekripsi bytes menjadi String
    public static string Decrypt(string encryptedText)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        aes.IV = _iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        // Invalid Base64 throws FormatException here. If the ciphertext does not decrypt to valid
        // PKCS7 padding, ReadToEnd throws.
        using var ms = new MemoryStream(Convert.FromBase64String(encryptedText));
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var reader = new StreamReader(cs);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Same steps as Encrypt but with the JWT key pair. Its output is what JwtSettings:SecretKey
    /// must hold for DecryptJwt at startup.
    /// </summary>
    public static string EncryptJwt(string encryptedText)
    {
        using var aes = Aes.Create();
        aes.Key = _keyJwtSecret;
        aes.IV = _ivJwtSecret;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var ms = new MemoryStream();
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        using (var writer = new StreamWriter(cs))
        {
            writer.Write(encryptedText);
        }

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Reverses EncryptJwt; it fails in the same ways as Decrypt.
    /// </summary>
    public static string DecryptJwt(string encryptedText)
    {
        using var aes = Aes.Create();
        aes.Key = _keyJwtSecret;
        aes.IV = _ivJwtSecret;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var ms = new MemoryStream(Convert.FromBase64String(encryptedText));
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var reader = new StreamReader(cs);
        return reader.ReadToEnd();
    }
}
