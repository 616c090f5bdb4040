namespace MITEVEX.Models.EngineModels;

/// <summary>
/// Options for validating an API key.
/// </summary>
public class ValidationParameters
{
    public bool IsRequiredToSignBuilderCodes { get; set; }
}
