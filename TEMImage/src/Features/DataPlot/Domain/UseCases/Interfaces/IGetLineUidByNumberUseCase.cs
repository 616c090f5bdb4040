/*
 * Declares resolving a project's line number to a nullable line uid.
 */
using System.Threading.Tasks;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface IGetLineUidByNumberUseCase
{
    Task<int?> Execute(int projectId, int lineNumber);
}
