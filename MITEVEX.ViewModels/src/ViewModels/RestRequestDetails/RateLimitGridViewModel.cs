/*
 * Builds a grid of rate-limit snapshots keyed by string and bound to the cache of a
 * RateLimitDTOSource, sorted ascending by topic. The grid is exposed typed through DataGrid and
 * untyped through the DataGridBase override that GridViewModelBase uses.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using System.ComponentModel;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails;

public class RateLimitGridViewModel : GridViewModelBase
{
    public RateLimitGridViewModel(RateLimitDTOSource dtoSource)
    {
        DataGrid = SWRateLimitGridMetaData.CreateDataGrid()
            .WithSort([(SWRateLimitGridMetaData.Columns.Topic, ListSortDirection.Ascending)])
            .Connect<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel>(dtoSource.Cache);
        // Called last, once the sort and the cache connection are both in place, so updates resume
        // on a fully configured grid.
        DataGrid.ResumeUpdates();
    }

    protected override DataGridViewModel DataGridBase => DataGrid;

    public DataGridViewModel<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> DataGrid { get; }
}
