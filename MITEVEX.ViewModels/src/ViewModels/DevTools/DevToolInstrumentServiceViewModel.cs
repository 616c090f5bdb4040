/*
 * Provides a non-modal developer tool that lists instrument service subscriptions in a grid and
 * opens at 1000 by 500. The constructor builds the grid model and sets its columns, its sort and a
 * three-level grouping, and only then resumes grid updates. Dispose hands disposal on to the grid
 * model.
 */
using System.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using static MITEVEX.ViewModels.Services.InstrumentsService;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DevTools;

[DevToolName("Instrument Service")]
public class DevToolInstrumentServiceViewModel : DevToolViewModelBase, IDisposable
{
	public override bool ShowAsDialog => false;

	public InstrumentServiceSubscriptionsGridViewModel Subscriptions { get; }

	public DevToolInstrumentServiceViewModel() : base(new DialogSize(1000, 500))
	{
		Subscriptions = new InstrumentServiceSubscriptionsGridViewModel();

		Subscriptions.DataGrid
			.WithColumns(InstrumentServiceSubscriptionsGridMetaData.Columns.All, InstrumentServiceSubscriptionsGridMetaData.Columns.Visible)
			.WithSort((InstrumentServiceSubscriptionsGridMetaData.Columns.Exchange, ListSortDirection.Ascending))
			.WithGroups(InstrumentServiceSubscriptionsGridMetaData.Columns.Exchange, InstrumentServiceSubscriptionsGridMetaData.Columns.SymbolSW, InstrumentServiceSubscriptionsGridMetaData.Columns.SubcriptionType);

		// This runs after the columns, sort and groups are set, so the grid starts updating with
		// its full layout already in place.
		Subscriptions.DataGrid.ResumeUpdates();
	}

	public void Dispose()
	{
		Subscriptions.Dispose();
	}
}
