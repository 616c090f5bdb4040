/*
 * Opens data export by project id, or model export by inversion id.
 */
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IExportDialog
{
    Task ShowDataExportDialog(long projectId);
    Task ShowModelExportDialog(long inversionId);
}
