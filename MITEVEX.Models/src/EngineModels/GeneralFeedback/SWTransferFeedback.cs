/*
 * Result of a transfer request, naming the currency it moved.
 */
namespace MITEVEX.Models.EngineModels.GeneralFeedback;

public class SWTransferFeedback : SWGeneralFeedback
{
    public string CurrencySW { get; set; }
}
