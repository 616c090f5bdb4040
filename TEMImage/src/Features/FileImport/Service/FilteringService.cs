/*
 * Adapts imported raw data and project stations to the shared boolean filtering contract. Each
 * RawData is translated into a FilterPointDto, and station filtering is tagged with the FileImport
 * source.
 */
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Contracts.BooleanFiltering;
using Microsoft.Extensions.Logging;

namespace TEMImage.Features.FileImport.Service;

public class FilteringService : IFilteringService
{
    private IBooleanFilteringContract _booleanFiltering;
    private ILogger<FilteringService> _logger;

 
    public FilteringService(ILogger<FilteringService> logger, IBooleanFilteringContract booleanFiltering)
    {
        _booleanFiltering = booleanFiltering;
        _logger = logger;
    }

    public async Task FilterRawDataAsync(ICollection<RawData> data, double lowMomentTarget, double highMomentTarget, CancellationToken ct = default)
    {
        // The projection is lazy and runs once, when ToList materializes it below. An empty
        // collection still produces an empty list for the contract.
        var dataToFilter = data.Select(p => new FilterPointDto
        {
            Channel = p.ReceiverChannel,
            Moment = p.TransmitterMoment,
            DBdt = p.dBdt,
            Std = p.Std,
            TxCurrent = p.TxCurrent,
            FilterReason = p.FilterReasons,
        });

        // The low and high targets go in that order as a two-item list.
        var targetMoments = new List<double> { lowMomentTarget, highMomentTarget };

        await _booleanFiltering.FilterDataAsync(dataToFilter.ToList(), targetMoments, ct);
    }

    public async Task FilterProjectStationsAsync(long projectId, CancellationToken ct = default)
    {
        await _booleanFiltering.FilterStationAsync(projectId, "FileImport", ct);
    }
}
