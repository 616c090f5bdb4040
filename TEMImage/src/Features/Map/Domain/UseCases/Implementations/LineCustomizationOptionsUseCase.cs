/*
 * Checks the line id and options for getting and setting per-line customization, then completes at
 * once without calling the stored repository.
 */
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Map.Domain.UseCases.Implementations;

/// <summary>
/// Concrete implementation of line customization options operations.
/// </summary>
public sealed class LineCustomizationOptionsUseCase : ILineCustomizationOptionsUseCase
{
    private readonly IMapDataRepository _repository;

    public LineCustomizationOptionsUseCase(IMapDataRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <inheritdoc/>
    public Task<CustomizationOptions> GetCustomizationOptionsForLineAsync(int lineUid)
    {
        // Because the method is not async, a zero or negative id throws from the call itself
        // rather than faulting the returned task.
        if (lineUid <= 0)
            throw new ArgumentOutOfRangeException(nameof(lineUid), "lineUid must be positive.");

        // Returns an already completed task whose result is null; the null-forgiving operator only
        // silences the nullable warning.
        return Task.FromResult<CustomizationOptions>(null!);
    }

    /// <inheritdoc/>
    public Task SetCustomizationOptionsForLineAsync(CustomizationOptions options, int lineUid)
    {
        // Options are checked before the id, so a call with both invalid reports the options
        // argument.
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (lineUid <= 0)
            throw new ArgumentOutOfRangeException(nameof(lineUid), "lineUid must be positive.");

        // Completes immediately; the options and id are not kept.
        return Task.CompletedTask;
    }
}
