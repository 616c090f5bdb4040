namespace MITEVEX.Models.EngineModels;

/// <summary>
/// The outcome of checking an API key with its exchange.
/// </summary>
public class SWApiKeyValidationResultInfo
{
    public bool Valid { get; set; }
    public string? Name { get; set; }
    public DateTime? Expiry { get; set; }
    public string? Error { get; set; }
    public DateTime Created { get; set; }
    public string? EmailAddress { get; set; }
    public string? Permissions { get; set; }
    public long UserID { get; set; }
}
