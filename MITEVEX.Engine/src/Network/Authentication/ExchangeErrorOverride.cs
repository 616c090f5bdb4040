using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// A served rule that changes how an exchange's error message is treated: an error of the exchange
/// that contains ExchangeErrorMessage is shown as NewTextMessage.
/// </summary>
public class ExchangeErrorOverride
{
    public ExchangeName ExchangeName { get; set; }
    public string ExchangeErrorMessage { get; set; } = string.Empty;
    public string NewTextMessage { get; set; } = string.Empty;
}
