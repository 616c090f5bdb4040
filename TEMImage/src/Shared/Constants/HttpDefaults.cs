namespace TEMImage.Shared.Constants;

/// <summary>
/// Shared HTTP defaults used for all network requests.
/// </summary>
public static class HttpDefaults
{
    /// <summary>
    /// Default User-Agent string.
    /// </summary>
    public const string UserAgent = "TEMimage/1.0";
}
