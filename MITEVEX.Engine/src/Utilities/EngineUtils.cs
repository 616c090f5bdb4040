using System.Security.Cryptography;
using System.Text;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Logging;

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

    /// <summary>
    /// The level an algo's log entry is written at: warnings and exceptions as such, debug entries
    /// as debug, everything else as information.
    /// </summary>
    public static LoggerLevel GetLoggerLevel(AlgoEventType algoEventType) => algoEventType switch
    {
        AlgoEventType.Warning => LoggerLevel.Warning,
        AlgoEventType.Exception => LoggerLevel.Error,
        AlgoEventType.Debug => LoggerLevel.Debug,
        _ => LoggerLevel.Info
    };

    /// <summary>
    /// A draw from the normal distribution with the mean and standard deviation given (Box-Muller).
    /// </summary>
    public static decimal NextGaussian(this Random random, decimal mean, decimal standardDeviation)
    {
        double u1 = 1.0 - random.NextDouble();
        double u2 = random.NextDouble();
        double standardNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        return mean + standardDeviation * (decimal)standardNormal;
    }

    /// <summary>
    /// The text of a gzip-compressed UTF-8 frame, as the trading server sends its socket data.
    /// </summary>
    public static string Decompress(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The sign of a fiat currency code, such as "$" for USD; any other code comes back as given.
    /// </summary>
    public static string ConvertToSymbolWherePossible(this string currency) => currency?.ToUpperInvariant() switch
    {
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        "JPY" or "CNY" => "¥",
        "INR" => "₹",
        "KRW" => "₩",
        "CHF" => "CHF ",
        "AUD" => "A$",
        "CAD" => "C$",
        _ => currency ?? string.Empty
    };

    /// <summary>
    /// At most maxLength characters of the text.
    /// </summary>
    public static string Truncate(this string text, int maxLength) =>
        text.Length <= maxLength ? text : text[..maxLength];

    /// <summary>
    /// The text cut or padded with spaces on the right to exactly width characters, for columns.
    /// </summary>
    public static string TruncateAndStuff(this string text, int width) => text.Truncate(width).PadRight(width);

    /// <summary>
    /// The text padded with spaces on the left to width characters.
    /// </summary>
    public static string RightAlign(this string text, int width) => text.PadLeft(width);
}
