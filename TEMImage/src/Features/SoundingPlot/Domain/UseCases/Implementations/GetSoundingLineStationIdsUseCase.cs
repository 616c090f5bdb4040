/*
 * Lists the station ids of one line in a project by calling the repository synchronously and
 * wrapping the list in a completed task; a null moment is passed to the repository unchanged.
 */
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Implementations;

public sealed class GetSoundingLineStationIdsUseCase : IGetSoundingLineStationIdsUseCase
{
    private readonly ISoundingPlotRepository _repository;

    public GetSoundingLineStationIdsUseCase(ISoundingPlotRepository repository)
    {
        _repository = repository;
    }

    public Task<IReadOnlyList<long>> ExecuteAsync(int projectId, int lineNumber, MomentType? moment = null)
    {
        return Task.FromResult(_repository.GetStationIdsForLine(projectId, lineNumber, moment));
    }
}
