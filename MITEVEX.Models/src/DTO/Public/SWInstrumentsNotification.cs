/*
 * Instrument notification tagged with the BobId of its source.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Public;

public class SWInstrumentsNotification : SWNotification<SWInstrumentDTO>
{
    public int BobId { get; set; }
}
