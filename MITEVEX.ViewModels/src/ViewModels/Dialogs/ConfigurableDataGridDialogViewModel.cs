/*
 * Holds a dialog for a widget's data grid whose title can be edited inline, and writes the result
 * back to the widget on close. StartEdit copies Title into EditableTitle, and CommitEditName or
 * CancelEditName ends the edit. SaveAndClose first commits any open edit, then copies Title to the
 * widget, queues a layout save when the widget's factory is a DockFactoryBase, and closes with
 * true.
 */
using System.Windows.Input;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using ReactiveUI;
using ReactiveUI.Binding.Generated;
using VirtualGrid.Avalonia.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Dialogs;

public partial class ConfigurableDataGridDialogViewModel : DialogViewModelBase<bool>
{
	private readonly WidgetViewModel _widget;

	public DataGridViewModel Grid { get; }
	public bool CanRename { get; }

	[ObservableProperty]
	public partial string? Title { get; set; }

	[ObservableProperty]
	public partial string? EditableTitle { get; set; }

	[ObservableProperty]
	public partial bool IsEditingName { get; set; }

	public ICommand CloseCommand { get; }
	public ICommand StartEditNameCommand { get; }

	public ConfigurableDataGridDialogViewModel(WidgetViewModel widget, DataGridViewModel grid)
	{
		_widget = widget;
		Grid = grid;
		Title = widget.Title ?? string.Empty;
		EditableTitle = widget.Title ?? string.Empty;
		// Renaming is turned off when the widget's dashboard is a DMAViewModel.
		CanRename = widget.Dashboard is not MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel;

		// Close stays disabled while EditableTitle is null, empty or whitespace.
		var canClose = this.WhenAnyValue(x => x.EditableTitle, t => !string.IsNullOrWhiteSpace(t));
		CloseCommand = ReactiveUI.ReactiveCommand.Create(SaveAndClose, canClose);

		StartEditNameCommand = ReactiveUI.ReactiveCommand.Create(StartEdit);
	}

	private void StartEdit()
	{
		EditableTitle = Title;
		IsEditingName = true;
	}

	public void CommitEditName()
	{
		if (!IsEditingName)
		{
			return;
		}

		// A blank entry is not committed, and the edit field reverts to the current Title. A
		// non-blank one is trimmed, so "  Orders " becomes the Title "Orders".
		if (!string.IsNullOrWhiteSpace(EditableTitle))
		{
			Title = EditableTitle.Trim();
			IsEditingName = false;
			return;
		}

		EditableTitle = Title;
		IsEditingName = false;
	}

	public void CancelEditName()
	{
		EditableTitle = Title;
		IsEditingName = false;
	}

	private void SaveAndClose()
	{
		CommitEditName();

		if (!string.IsNullOrWhiteSpace(Title))
		{
			_widget.Title = Title;
			if (_widget.Factory is DockFactoryBase dockFactory)
			{
				dockFactory.QueueSave();
			}
			Close(true);
		}
	}
}
