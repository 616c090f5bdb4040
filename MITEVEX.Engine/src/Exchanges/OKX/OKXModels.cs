using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// Every OKX v5 REST reply: {"code":"0","msg":"","data":[...]}; a code other than 0 is an error.
    /// </summary>
    public class OKX_QueryResponse_Base<T>
    {
        [JsonPropertyName("code")] public int? Code { get; set; }
        [JsonPropertyName("msg")] public string Message { get; set; } = "";
        [JsonPropertyName("data")] public List<T> Data { get; set; } = [];
    }

    /// <summary>
    /// GET /api/v5/account/config: the account's user id, the key's label and permissions, and its modes.
    /// </summary>
    public class OKX_Account_Config
    {
        [JsonPropertyName("uid")] public long UserId { get; set; }
        [JsonPropertyName("label")] public string? Label { get; set; }
        [JsonPropertyName("perm")] public string? Permissions { get; set; }
        [JsonPropertyName("acctLv")] public string? AccountLevel { get; set; }
        [JsonPropertyName("posMode")] public string? PositionMode { get; set; }
    }
}
