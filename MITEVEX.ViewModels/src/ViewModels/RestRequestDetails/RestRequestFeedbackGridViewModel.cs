/*
 * Builds the grid for REST request feedback. Rows come from the source's cache, are sorted by
 * start time with the newest first, and are shown as RestRequestFeedbackDTOViewModel rows.
 */
using DynamicData.Binding;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;
using System.ComponentModel;
using MITEVEX.ViewModels.ViewModels.DataGrid;


namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails
{
	public class RestRequestFeedbackGridViewModel : GridViewModelBase
	{
		public RestRequestFeedbackGridViewModel(RestRequestFeedbackDTOSource dtoSource)
		{
			// The sort is set before the cache is connected, and updates are resumed only after
			// both steps, once the grid is fully configured.
			DataGrid = SWRestRequestFeedbackGridMetaData.CreateDataGrid()
				.WithSort((SWRestRequestFeedbackGridMetaData.Columns.StartTime, ListSortDirection.Descending))
				.Connect<RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel>(dtoSource.Cache);
			DataGrid.ResumeUpdates();
		}
		public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> DataGrid { get; }
		/// <summary>
		/// Hands the typed grid to the base class through its non-generic property.
		/// </summary>
		protected override VirtualGrid.Avalonia.ViewModels.DataGridViewModel DataGridBase => DataGrid;
	}
}
