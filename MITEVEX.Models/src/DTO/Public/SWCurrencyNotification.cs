/*
 * Currency notification tagged with the bob it came from.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Public;

public class SWCurrencyNotification : SWNotification<SWCurrencyDTO>
{
    public int BobId { get; set; }
}
