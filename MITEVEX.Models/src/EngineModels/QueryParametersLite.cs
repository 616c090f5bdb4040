namespace MITEVEX.Models.EngineModels;

/// <summary>
/// The request a JSON parse error came from.
/// </summary>
public class QueryParametersLite
{
    public string EndPoint { get; set; }
}
