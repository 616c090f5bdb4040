/*
 * Backs the system sidebar item: it opens the servers view in a resizable dialog and opens or
 * focuses document tabs chosen from a menu, closing the menu on each action. It subscribes to the
 * tab manager's add and remove events so that three flags can show whether a socket summary, task
 * manager or logs tab exists. The servers view model is started before its dialog opens and
 * stopped once the dialog task ends or fails.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.LogViewer;
using MITEVEX.ViewModels.ViewModels.Servers;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.ViewModels.SocketSummary;
using MITEVEX.ViewModels.ViewModels.TaskManager;

namespace MITEVEX.ViewModels.ViewModels.System;

// -----------------------------------------------------------
// Begin Section: SystemViewModel
// -----------------------------------------------------------
public partial class SystemViewModel : SideBarItemContentBase
{
	private readonly ITabManager _tabManager;
	private readonly ServersViewModel _servers;

	public SystemViewModel(ITabManager tabManager, ServersViewModel servers)
	{
		_tabManager = tabManager;
		_servers = servers;
		ShowServersCommand = new AsyncRelayCommand(ShowServers);

		// Both events share one handler because it recomputes all three flags from scratch each
		// time; until either event fires, the flags stay false.
		_tabManager.DocumentAdded += OnDocumentCountChanged;
		_tabManager.DocumentRemoved += OnDocumentCountChanged;
	}

	// -----------------------------------------------------------
	// Begin Section: Commands
	// -----------------------------------------------------------
	public IAsyncRelayCommand ShowServersCommand { get; }

	private async Task ShowServers()
	{
		// The menu is closed before the dialog is awaited, so it is not left open while the dialog
		// is shown.
		TriggerMenuClosure();

		try
		{
			_servers.Start();
			await DesktopServices.WindowDialogService.Show(new WindowDialogConfig
			{
				Title = "Servers",
				Content = _servers,
				InitialSize = new DialogSize(1060, 700),
				MinimumSize = new DialogSize(600, 420),
				CanResize = true,
				CanMaximize = true,
			});
		}
		catch (Exception ex)
		{
			await GlobalServices.Logger.Error_UI(ex, nameof(ShowServers));
		}
		finally
		{
			// Runs after the dialog closes or after any failure, including one thrown by Start
			// itself, so the servers view is stopped whenever it may have been started.
			_servers.Stop();
		}
	}

	private void OnDocumentCountChanged(object sender, EventArgs e)
	{
		IsSocketSummaryOpen = _tabManager.TabExists<BosSocketsDocumentViewModel>();
		IsTaskManagerOpen = _tabManager.TabExists<TaskManagerDashboardViewModel>();
		IsLogsOpen = _tabManager.TabExists<LogsDocumentViewModel>();
	}

	[ObservableProperty] public partial bool IsSocketSummaryOpen { get; set; }

	[ObservableProperty] public partial bool IsTaskManagerOpen { get; set; }

	[ObservableProperty] public partial bool IsLogsOpen { get; set; }

	[RelayCommand]
	private void OpenOrSelectTab(OpenTabCommandParameters parameters)
	{
		try
		{
			// A MainViewModel context is tested first and supplies its Layout, while any other
			// IRootDock is used as the layout itself. A null TabType, a null Layout or any other
			// context matches neither case and opens nothing, though the menu is still closed.
			switch (parameters)
			{
				//When from Root Desktop menu use the layout given at Tab Manager creation
				case { DockContext: MainViewModel { Layout: { } layout }, TabType: not null }:
					_tabManager.SelectOrCreateTab(layout, parameters.TabType);
					break;

				//When from Floating window menu get the layout of the window
				case { DockContext: IRootDock { } rootDock, TabType: not null }:
					_tabManager.SelectOrCreateTab(rootDock, parameters.TabType);
					break;
			}

			TriggerMenuClosure();
		}
		catch (Exception ex)
		{
			GlobalServices.Logger.Error_UI(ex, nameof(OpenOrSelectTab));
		}
	}
	// -----------------------------------------------------------
	// End Section: Commands
	// -----------------------------------------------------------
}
// -----------------------------------------------------------
// End Section: SystemViewModel
// -----------------------------------------------------------
