/*
 * Declares manual gate filtering for a project: enabling or disabling a list of FilterGates. Both
 * methods take the same arguments, including the minimum-gates settings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;

namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;

public interface IManuallyFilterGatesUseCase
{
    Task EnableGatesAsync(long projectId, IReadOnlyList<FilterGates> data, IMinimumGatesFilterSettings settings, CancellationToken ct = default);
    Task DisableGatesAsync(long projectId, IReadOnlyList<FilterGates> data, IMinimumGatesFilterSettings settings, CancellationToken ct = default);
}
