/*
 * Builds a log entry for the license service. At construction it stamps the client's current UTC
 * time as round-trip ("o") text and the local offset in minutes. It then serializes the entry to
 * JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LicenseSystem.NetAPI;

internal static class ClientClock
{
    public static string UtcNowText()
    {
        return DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static int UtcOffsetMinutes()
    {
        // The offset is taken for the current instant, so daylight saving is reflected; a zone at
        // UTC+5:30 gives 330.
        return (int)TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.UtcNow).TotalMinutes;
    }
}

public class LicenseLogRequest
{
    public string ProductKey { get; set; }
    
    public string UniqueIdentifier  {get; set;}
    public string LicenseType { get; set; }
    public string ClientVersion { get; set; }
    public string Category { get; set; }
    public string Message { get; set; }
    public string ClientTimeUtc { get; set; } = ClientClock.UtcNowText();
    public int ClientUtcOffsetMinutes { get; set; } = ClientClock.UtcOffsetMinutes();
    /// <summary>
    /// Left out of the JSON entirely when null instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Details { get; set; }
    public LicenseLogRequest(string productKey, string machineIdentifier, string licenseType, string clientVersion, 
        string category, string message)
    {
        ProductKey = productKey;
        UniqueIdentifier = machineIdentifier;
        LicenseType = licenseType;
        ClientVersion = clientVersion;
        Category = category;
        Message = message;
    }
    public string ToJson()
    {
        // Uses default serializer options, so property names stay in PascalCase.
        return JsonSerializer.Serialize(this);
    }
}
