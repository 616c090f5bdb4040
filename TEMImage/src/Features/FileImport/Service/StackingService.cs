/*
 * Hands requests to stack a file's filtered raw data to the data stacking import contract,
 * labelled with this feature as their source, and holds the contract for every call.
 */
using System;

using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Contracts.DataStacking;
using Microsoft.Extensions.Logging;

namespace TEMImage.Features.FileImport.Service;
public class StackingService : IStackingService
{
    private IDataStackingImportContract _stackingContract;
    private ILogger<StackingService> _logger;

    public StackingService(IDataStackingImportContract stackingContract, ILogger<StackingService> logger)
    {
        _stackingContract = stackingContract;
        _logger = logger;
    }

    /// <summary>
    /// The stacking module owns the stacking. "FileImport" identifies this feature as the caller.
    /// </summary>
    public async Task StackFilteredRawData(long fileId, double soundingDistance, CancellationToken ct = default)
    {
        // The call is awaited, so any exception or cancellation from the contract reaches the
        // caller unchanged.
        await _stackingContract.StackFilteredRawData(fileId, soundingDistance, source: "FileImport", ct: ct);
    }
}
