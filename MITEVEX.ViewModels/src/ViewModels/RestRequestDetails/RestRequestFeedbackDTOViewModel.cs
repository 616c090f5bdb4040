/*
 * A row view model for a virtualized grid of REST request feedback records, keyed by a long. When
 * the grid hands it a row projection, ApplyPresentationCore copies each column's projected value
 * into a read-only property. The Observe methods wrap those properties as observables.
 * BuildMenuItems supplies a context menu whose "Detail" item shows the row's current values in a
 * dialog.
 */
using System;
using System.Collections.Generic;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.Services;
using ReactiveUI;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;


namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails
{
	public sealed class RestRequestFeedbackDTOViewModel : VirtualizedRowViewModel<RestRequestFeedbackDTO, long>, IMenuItemsProvider
	{
		/// <summary>
		/// Column descriptors are static, so every row reads its values with the same keys. The
		/// third type argument is the value type that GetProjectedValue returns for that column.
		/// </summary>
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, long> __IdColumn = SWRestRequestFeedbackGridMetaData.Columns.Id;
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, ExchangeName?> __ExchangeColumn = SWRestRequestFeedbackGridMetaData.Columns.Exchange;
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, DateTime?> __StartTimeColumn = SWRestRequestFeedbackGridMetaData.Columns.StartTime;
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, DateTime?> __EndTimeColumn = SWRestRequestFeedbackGridMetaData.Columns.EndTime;
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, double?> __DurationColumn = SWRestRequestFeedbackGridMetaData.Columns.Duration;
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, string?> __EndPointColumn = SWRestRequestFeedbackGridMetaData.Columns.EndPoint;
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, string?> __ErrorMessageColumn = SWRestRequestFeedbackGridMetaData.Columns.ErrorMessage;
		private static readonly DisplayColumn<RestRequestFeedbackDTO, long, string> __HttpRequestorIdColumn = SWRestRequestFeedbackGridMetaData.Columns.HttpRequestorId;
		/// <summary>
		/// Group rows get an empty list, and all other rows get a single "Detail" item. If building
		/// the menu throws, the exception is logged and an empty menu is returned, so the grid
		/// shows no menu instead of failing.
		/// </summary>
		public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
		{
			try
			{
				var menuItems = new List<IMenuItemViewModel>();
				// RowContext may be null; comparing the nullable result with true treats a null
				// context as a non-group row, so it still gets the Detail item.
				if (gridContext.RowContext?.IsGroup == true)
					return menuItems;
				var detailMenuItem = new MenuItemViewModel
				{
					Header = "Detail",
					Command = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
					{
						// The properties are read when the command runs, not when the menu is
						// built, so the dialog shows the row's values at click time. Null values
						// print as empty text. With the N0 format, a Duration of 1234.6 prints as
						// "1,235ms" under an en-US culture.
						string msg = $"Start Time: {StartTime}\r\nEnd Time: {EndTime}\r\nDuration: {Duration:N0}ms\r\nEnd Point: {EndPoint}\r\nException: {ErrorMessage}";
						await MITEVEX.ViewModels.Services.DesktopServices.WindowDialogService.ShowDialog("Rest Request Details", msg, "OK");
					})
				};
				menuItems.Add(detailMenuItem);
				return menuItems;
			}
			catch (Exception ex)
			{
				GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
				return [];
			}
		}
		/// <summary>
		/// These properties are set only in ApplyPresentationCore, because the setters are private.
		/// </summary>
		public long Id { get; private set; }
		public ExchangeName? Exchange { get; private set; }
		public DateTime? StartTime { get; private set; }
		public DateTime? EndTime { get; private set; }
		public double? Duration { get; private set; }
		public string? EndPoint { get; private set; }
		public string? ErrorMessage { get; private set; }
		public string HttpRequestorId { get; private set; }

		/// <summary>
		/// Each call builds a new observable from the property name and a getter that reads the
		/// value from this instance.
		/// </summary>
		public IObservable<long> ObserveId() => new ReactiveUI.Binding.Observables.PropertyObservable<long>(this, nameof(Id), self => ((RestRequestFeedbackDTOViewModel)self).Id, true);
		public IObservable<ExchangeName?> ObserveExchange() => new ReactiveUI.Binding.Observables.PropertyObservable<ExchangeName?>(this, nameof(Exchange), self => ((RestRequestFeedbackDTOViewModel)self).Exchange, true);
		public IObservable<DateTime?> ObserveStartTime() => new ReactiveUI.Binding.Observables.PropertyObservable<DateTime?>(this, nameof(StartTime), self => ((RestRequestFeedbackDTOViewModel)self).StartTime, true);
		public IObservable<DateTime?> ObserveEndTime() => new ReactiveUI.Binding.Observables.PropertyObservable<DateTime?>(this, nameof(EndTime), self => ((RestRequestFeedbackDTOViewModel)self).EndTime, true);
		public IObservable<double?> ObserveDuration() => new ReactiveUI.Binding.Observables.PropertyObservable<double?>(this, nameof(Duration), self => ((RestRequestFeedbackDTOViewModel)self).Duration, true);
		public IObservable<string?> ObserveEndPoint() => new ReactiveUI.Binding.Observables.PropertyObservable<string?>(this, nameof(EndPoint), self => ((RestRequestFeedbackDTOViewModel)self).EndPoint, true);
		public IObservable<string?> ObserveErrorMessage() => new ReactiveUI.Binding.Observables.PropertyObservable<string?>(this, nameof(ErrorMessage), self => ((RestRequestFeedbackDTOViewModel)self).ErrorMessage, true);
		public IObservable<string> ObserveHttpRequestorId() => new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, nameof(HttpRequestorId), self => ((RestRequestFeedbackDTOViewModel)self).HttpRequestorId, true);

		/// <summary>
		/// The base implementation runs first, and then each property is refreshed from its column
		/// in the projection. replacedInstance is passed only to the base call.
		/// </summary>
		protected override void ApplyPresentationCore(RowPresentation<RestRequestFeedbackDTO, long> projection, bool replacedInstance)
		{
			base.ApplyPresentationCore(projection, replacedInstance);
			Id = projection.GetProjectedValue(__IdColumn);
			Exchange = projection.GetProjectedValue(__ExchangeColumn);
			StartTime = projection.GetProjectedValue(__StartTimeColumn);
			EndTime = projection.GetProjectedValue(__EndTimeColumn);
			Duration = projection.GetProjectedValue(__DurationColumn);
			EndPoint = projection.GetProjectedValue(__EndPointColumn);
			ErrorMessage = projection.GetProjectedValue(__ErrorMessageColumn);
			HttpRequestorId = projection.GetProjectedValue(__HttpRequestorIdColumn);
		}
	}
}
