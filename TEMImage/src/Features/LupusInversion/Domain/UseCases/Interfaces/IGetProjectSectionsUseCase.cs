/*
 * Fetches the plot sections of one project, given its id.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface IGetProjectSectionsUseCase
{
	Task<ICollection<PlotSection>> GetProjectSectionsAsync(long projectId);
}
