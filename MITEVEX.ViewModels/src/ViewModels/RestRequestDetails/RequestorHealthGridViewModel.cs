/*
 * Builds a grid of requestor-health rows keyed by string, bound to the cache of a
 * RequestorHealthDTOSource. The grid is exposed typed through DataGrid and untyped through the
 * DataGridBase override that GridViewModelBase uses.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails;

public class RequestorHealthGridViewModel : GridViewModelBase
{
    public RequestorHealthGridViewModel(RequestorHealthDTOSource dtoSource)
    {
        // Unlike the rate-limit grid, no sort is applied here, so rows keep whatever order the
        // metadata-built grid gives them.
        DataGrid = SWRequestorHealthMetaData.CreateDataGrid()
            .Connect<RequestorHealthDTO, string, RequestorHealthDTOViewModel>(dtoSource.Cache);
        DataGrid.ResumeUpdates();
    }

    protected override DataGridViewModel DataGridBase => DataGrid;

    public DataGridViewModel<RequestorHealthDTO, string, RequestorHealthDTOViewModel> DataGrid { get; }
}
