/*
 * Builds an inversion input from station stacks, run settings and a protocol. It is synchronous,
 * so callers load all three beforehand.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface ICreateLupusInputUseCase
{
    InversionInput CreateInversionInput(
        IEnumerable<StationStack> stations,
        ILupusRunSettings settings,
        Protocol protocol);
}
