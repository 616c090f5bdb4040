using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;
using TEMImage.Shared.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Domain.UseCases.Implementations;

/// <summary>
/// Encapsulates creating a line configuration and switching a project to it as a single step, so no caller can leave a project with a stored configuration but no active one.
/// </summary>
/// <param name="configs">Repository used to persist the new configuration.</param>
/// <param name="activation">Repository used to switch the active configuration.</param>
/// <param name="transaction">Transaction boundary so creation and activation succeed or fail together.</param>
public sealed class CreateAndActivateLineConfigUseCase(
    ILineConfigRepository configs,
    ILineConfigActivationRepository activation,
    ILineDivisionTransaction transaction) : ICreateAndActivateLineConfigUseCase
{
    /// <inheritdoc />
    [LogsException]
    public async Task<int> ExecuteAsync(
        long projectId,
        string name,
        LineConfigKind kind,
        IReadOnlyList<LineInterval> intervals,
        LineOrigin origin,
        CancellationToken ct = default)
    {
        // Only intervals is checked; name and the other arguments go to the repository as given.
        ArgumentNullException.ThrowIfNull(intervals);

        await transaction.RunAsync(async token =>
        {
            long configId = await configs.CreateConfigAsync(projectId, name, kind, intervals, origin, token);
            await activation.ActivateConfigAsync(configId, token);
        }, ct);

        // The count returned is the number of intervals passed in, not a count read back from
        // storage.
        return intervals.Count;
    }
}
