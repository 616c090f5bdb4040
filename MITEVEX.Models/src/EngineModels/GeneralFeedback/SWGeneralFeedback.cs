using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.GeneralFeedback;

/// <summary>
/// The outcome of an account request (transfer, margin, leverage, position mode); DisplayString is
/// the line shown to the user.
/// </summary>
public abstract class SWGeneralFeedback
{
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ExchangeFeedback { get; set; }
    public string DisplayString { get; set; } = "";
}
