/*
 * Declares opening the inversion dialog for a project.
 */
using System.Threading.Tasks;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataPlotRunInversion
{
    Task ShowInversionDialogAsync(long projectId);
}
