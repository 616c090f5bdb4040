/*
 * Groups a project id, a hash string and seven protocol section objects from STBReaderNET; every
 * property is required in the object initializer and stays settable afterwards.
 */
using STBReaderNET.Protocol;

namespace TEMImage.Features.FileImport.Domain.Entities;

public class ProtocolFile
{
    public required long ProjectId { get; set; }
    public required string ProtocolHash { get; set; }

    public required ProtocolTiming Timing { get; set; }
    public required ProtocolProcessedGateTimes ProcessedGateTimes { get; set; }
    public required ProtocolInstrumentInfo InstrumentInfo { get; set; }
    public required ProtocolRxTxSpecs RxTxSpecs { get; set; }
    public required ProtocolProcessing Processing { get; set; }
    public required ProtocolTapering Tapering { get; set; }
    public required ProtocolAux Aux { get; set; }
}
