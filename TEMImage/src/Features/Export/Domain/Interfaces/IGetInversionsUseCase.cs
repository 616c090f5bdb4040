/*
 * Returns inversion info entries for export and takes no arguments.
 */
using TEMImage.Features.Export.Domain.Entities;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IGetInversionsUseCase
{
    Task<ICollection<InversionInfo>> Execute();
}
