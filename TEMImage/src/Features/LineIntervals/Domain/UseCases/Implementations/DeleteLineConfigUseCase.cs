using Microsoft.Extensions.Logging;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;
using TEMImage.Shared.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Domain.UseCases.Implementations;

/// <summary>
/// Deletes a configuration, handing activation to another partition first when the target is the active one.
/// </summary>
/// <param name="configs">Configuration repository.</param>
/// <param name="activation">Activation repository.</param>
/// <param name="transaction">Transaction used to keep the pair consistent.</param>
/// <param name="logger">Logger used to record the outcome.</param>
public sealed class DeleteLineConfigUseCase(
    ILineConfigRepository configs,
    ILineConfigActivationRepository activation,
    ILineDivisionTransaction transaction,
    ILogger<DeleteLineConfigUseCase> logger) : IDeleteLineConfigUseCase
{
    /// <inheritdoc />
    [LogsException(LogLevel.Warning)]
    public async Task ExecuteAsync(long projectId, long configId, CancellationToken ct = default)
    {
        IReadOnlyList<LineConfigSummary> all = await configs.GetConfigsAsync(projectId, ct);
        // An unknown id throws rather than being treated as already deleted.
        LineConfigSummary target = all.FirstOrDefault(c => c.ConfigId == configId)
            ?? throw new InvalidOperationException(
                $"No line configuration with id {configId} in project {projectId}.");

        // An inactive configuration can be removed directly.
        if (!target.IsActive)
        {
            await configs.DeleteConfigAsync(configId, ct);
            logger.LogInformation(
                "Deleted line configuration {ConfigId} ({Kind}) from project {ProjectId}",
                configId, target.Kind, projectId);
            return;
        }

        // Only partition kinds may take over the active role; the target itself is excluded.
        List<LineConfigSummary> remainingPartitions = all
            .Where(c => c.ConfigId != configId)
            .Where(c => c.Kind.IsPartition())
            .ToList();

        long? fallbackConfigId = null;

        // The active configuration cannot be removed through the table directly, so another partition
        // is activated first. When none remains the project is left with no active configuration,
        // which reads as "no lines" rather than failing the delete.
        await transaction.RunAsync(async token =>
        {
            // With no partition left, the active configuration is cleared before the delete, so
            // the project ends with none active.
            if (remainingPartitions.Count == 0)
            {
                await activation.ClearActiveConfigAsync(projectId, token);
            }
            else
            {
                fallbackConfigId = PickFallback(remainingPartitions).ConfigId;
                await activation.ActivateConfigAsync(fallbackConfigId.Value, token);
            }

            // The delete comes after the activation change, in the same transaction, so the active
            // configuration is never removed while it is still active.
            await configs.DeleteConfigAsync(configId, token);
        }, ct);

        if (fallbackConfigId is { } fallback)
        {
            logger.LogInformation(
                "Deleted active line configuration {ConfigId} ({Kind}) from project {ProjectId}; " +
                "configuration {FallbackConfigId} is now active",
                configId, target.Kind, projectId, fallback);
        }
        else
        {
            logger.LogInformation(
                "Deleted active line configuration {ConfigId} ({Kind}) from project {ProjectId}; " +
                "no partition is left, so the project has no lines",
                configId, target.Kind, projectId);
        }
    }

    /// <summary>
    /// Imported partitions are preferred; ties are broken by SortOrder, then ConfigId. For example,
    /// imported configurations with SortOrder 2 and 5 give the one with SortOrder 2, even if a
    /// computed partition has SortOrder 0.
    /// </summary>
    private static LineConfigSummary PickFallback(IReadOnlyList<LineConfigSummary> remaining)
    {
        return remaining
                   .Where(c => c.Kind == LineConfigKind.ImportedPartition)
                   .OrderBy(c => c.SortOrder)
                   .ThenBy(c => c.ConfigId)
                   .FirstOrDefault()
               ?? remaining.OrderBy(c => c.SortOrder).ThenBy(c => c.ConfigId).First();
    }
}
