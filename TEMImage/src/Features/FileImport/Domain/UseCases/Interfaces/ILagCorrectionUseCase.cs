/*
 * Applies lag correction and computes UTM coordinates for raw data records. It takes an EPSG code,
 * protocol blocks, the instrument type, settings and an optional heading. It returns nothing.
 */
using STBReaderNET.Protocol;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface ILagCorrectionUseCase
{
    void CorrectAndCalculateUtmCoordinates(IList<RawData> rawData, int epsg,
        ProtocolAux aux, ProtocolRxTxSpecs rxTxSpecs, ProtocolTiming timing,
        InstrumentType instrumentType, ILagCorrectionSettings settings,
        double? heading = null);
}
