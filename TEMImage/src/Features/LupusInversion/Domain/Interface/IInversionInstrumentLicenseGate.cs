/*
 * Reports whether inversion is licensed for a given instrument type.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface IInversionInstrumentLicenseGate
{
    bool IsLicensed(InstrumentType instrumentType);
}
