/*
 * Reads one model's data fit from the repository and maps it to the contract DTO. When the
 * repository returns null, so does this method. Each dataset's gate open and close times become
 * gate centre times, and its input, standard-deviation and forward lists are copied into new
 * lists. The moment type and the overall fit value pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.LupusInversion.Service;

public sealed class InversionDataFitProvider : IInversionDataFitContract
{
    private readonly ILupusInversionRepository _repository;

    public InversionDataFitProvider(ILupusInversionRepository repository)
    {
        _repository = repository;
    }

    public async Task<InversionModelDataFitDto?> GetModelDataFitAsync(long modelId, CancellationToken ct = default)
    {
        ModelDataFit? dataFit = await _repository.GetModelDataFitAsync(modelId, ct);
        if (dataFit is null) return null;

        List<MomentDataFitDto> datasets = dataFit.Datasets.Select(d =>
        {
            IReadOnlyList<double> gateCenters = ComputeGateCenterTimes(d.TimeOpen, d.TimeClose);
            // A station id of zero or less is reported as null, so the DTO has no station for it.
            long? stationId = d.StationId > 0 ? d.StationId : null;
            return new MomentDataFitDto(d.MomentType, gateCenters, d.DBdtInput.ToList(), d.StdInput.ToList(), d.Forward.ToList(), stationId);
        }).ToList();

        return new InversionModelDataFitDto(dataFit.ModelId, dataFit.DataFit, datasets);
    }

    private static IReadOnlyList<double> ComputeGateCenterTimes(IReadOnlyList<double> open, IReadOnlyList<double> close)
    {
        // Uses the shorter list, so unmatched trailing gates are dropped. For example, open [1, 3]
        // and close [2, 5, 9] give centres [1.5, 4.0].
        int n = Math.Min(open.Count, close.Count);
        double[] result = new double[n];
        for (int i = 0; i < n; i++)
            result[i] = (open[i] + close[i]) / 2.0;
        return result;
    }
}
