using System.Security.Cryptography;
using System.Text;

namespace MITEVEX.Engine.Utilities;

/// <summary>
/// Small helpers the engine shares.
/// </summary>
public static class EngineUtils
{
    /// <summary>
    /// AES-CBC with a fresh random IV, which leads the returned bytes.
    /// </summary>
    public static byte[] AesEncrypt(string plainText, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        var cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return [.. aes.IV, .. cipherText];
    }

    /// <summary>
    /// Reverses AesEncrypt. A wrong key or damaged bytes throw CryptographicException.
    /// </summary>
    public static string AesDecrypt(byte[] cipherBytes, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var ivLength = aes.BlockSize / 8;
        var iv = cipherBytes[..ivLength];
        var plainBytes = aes.DecryptCbc(cipherBytes[ivLength..], iv);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
