/*
 * Declares fetching gates for one plot section or for a whole project, with the moment filter
 * defaulting to Both.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface IShowRawStackDataUseCase
{
    Task<List<Gate>> Execute(int projectUid, PlotSection plotSection, MomentFilter moment = MomentFilter.Both);
    Task<List<Gate>> Execute(int projectUid, MomentFilter momentFilter = MomentFilter.Both);
}
