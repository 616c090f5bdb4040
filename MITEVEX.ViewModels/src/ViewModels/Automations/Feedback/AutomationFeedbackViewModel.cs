/*
 * Keeps a time-sorted, filterable grid of automation log entries that an automation worker
 * supplies. Entries go into a cache keyed by log id. They arrive from live feedback callbacks,
 * plus either recent logs or the full history, which are fetched in the background. Any change to
 * a level toggle makes the grid run Filter again. Full-history mode is used by a second instance
 * opened in a dialog, and that instance is disposed when the dialog closes so its grid and
 * feedback subscription are released.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Automations.Feedback;

public partial class AutomationFeedbackViewModel : ViewModelBase, IDisposable
{
	private readonly IAutomationWorker _automationWorker;
	/// <summary>
	/// Keying by LogId means a log delivered by both the history fetch and live feedback is stored
	/// once, because AddOrUpdate replaces the earlier copy.
	/// </summary>
	private readonly SourceCache<AutomationLogItemBase, Guid> _sourceCache = new(dto => dto.LogId);
	
	public DataGridViewModel<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> DataGrid { get; }
	public FilterFlyoutViewModel FilterFlyoutViewModel { get; }

	public AutomationFeedbackViewModel(IAutomationWorker automationWorker, bool retrieveFullLogs = false)
    {
	    _automationWorker = automationWorker;
		

        // Each toggle change emits Unit so the grid runs Filter again over every cached entry;
        // WhenAnyValue also emits the current value on subscription.
        var filterMerges = Observable.Merge(
	        this.WhenAnyValue(vm => vm.FilterIncludeVerbose),
	        this.WhenAnyValue(vm => vm.FilterIncludeDebug),
	        this.WhenAnyValue(vm => vm.FilterIncludeInfo),
	        this.WhenAnyValue(vm => vm.FilterIncludeWarn),
	        this.WhenAnyValue(vm => vm.FilterIncludeError))
	       .Select(_ => Unit.Default);

    
        DataGrid = AutomationLogEntryDTOGridMetadata.CreateDataGrid()
	       .Configure(x =>
	        {
		        x.ShowHeader = false;
		        x.ShowToolbox = false;
	        })
	       .WithSort((AutomationLogEntryDTOGridMetadata.Columns.LogEntryUtc, ListSortDirection.Descending))
	       .WithFilter(Filter, filterMerges)
	       .Connect(_sourceCache);

        var filterOptions = new ObservableCollection<FilterOption>
        {
	        new("Debug",   () => FilterIncludeDebug,   value => FilterIncludeDebug   = value),
            new("Info",    () => FilterIncludeInfo,    value => FilterIncludeInfo    = value),
            new("Warn",    () => FilterIncludeWarn,    value => FilterIncludeWarn    = value),
            new("Error",   () => FilterIncludeError,   value => FilterIncludeError   = value)
        };
        
        // The Verbose option is offered only in debug builds; Filter hides Verbose entries outside
        // debug builds even though the toggle defaults to true.
        if (BuildConfigStatics.IsDebug)
        {
	        filterOptions.Insert(0, new FilterOption("Verbose", () => FilterIncludeVerbose, value => FilterIncludeVerbose = value));
        }

        if (retrieveFullLogs)
		{
			// ShowingFullLogs is set through the main-thread scheduler, so its change notification
			// is raised on the UI thread.
			RxApp.MainThreadScheduler.Schedule(() =>
			{
				try
				{
					ShowingFullLogs = retrieveFullLogs;
				}
				catch (Exception ex)
				{
					GlobalServices.Logger.Error_UI(ex, ".ctor");
				}
			});
			
			// History is fetched on the thread pool so the constructor returns at once; live
			// feedback subscribed next may arrive before the history, and the keyed cache merges
			// the two.
			_ = Task.Run(async () =>
			{
				try
				{
					_sourceCache.AddOrUpdate(await automationWorker.GetFullLogHistory());
				}
				catch (Exception ex)
				{
					await GlobalServices.Logger.Error_UI(ex, ".ctor");
				}
			});
			
			_automationWorker.SubscribeToFeedback(SWSubscribeType.Subscribe, OnFeedback);
		}
		else
		{
			_automationWorker.SubscribeToFeedback(SWSubscribeType.Subscribe, OnFeedback);
			_ = Task.Run(SetRecentLogs);
		}

		FilterFlyoutViewModel = new FilterFlyoutViewModel(filterOptions);
		DataGrid.ResumeUpdates();
	}

	private bool Filter(AutomationLogItemBase model)
	{
		// For example, a Warn entry is shown only while FilterIncludeWarn is true, and a level not
		// listed here always passes.
		return model.LogLevel switch
		{
			AutomationLogLevel.Verbose => BuildConfigStatics.IsDebug && FilterIncludeVerbose,
			AutomationLogLevel.Debug => FilterIncludeDebug,
			AutomationLogLevel.Info => FilterIncludeInfo,
			AutomationLogLevel.Warn => FilterIncludeWarn,
			AutomationLogLevel.Error => FilterIncludeError,
			_ => true
		};
	}

	[ObservableProperty]
	public partial bool ShowingFullLogs { get; set; }
	
	[RelayCommand]
	private async Task ShowFullLogs()
	{
		try
		{
			// Passing true makes the dialog's instance load the full history and subscribe to
			// feedback on its own.
			var feedback = new AutomationFeedbackViewModel(_automationWorker, true);
			var automation = await _automationWorker.GetLatestAutomationModel();

			var config = new WindowDialogConfig
			{
				Title = "Full Feedback - " + automation.Name,
				Content = feedback,
				InitialSize = new DialogSize(600, 400)
			};

			await DesktopServices.WindowDialogService.ShowDialog(config);
			
			// Disposing removes the dialog instance's feedback subscription once the dialog
			// closes.
			feedback.Dispose();
		}
		catch (Exception ex)
		{
			await GlobalServices.Logger.Error_UI(ex, nameof(ShowFullLogs));
		}
	}

	/// <summary>
	/// Every level starts enabled, so all entries show until a toggle is cleared.
	/// </summary>
	[ObservableProperty]
	public partial bool FilterIncludeVerbose { get; set; } = true;
	
	[ObservableProperty]
	public partial bool FilterIncludeDebug { get; set; } = true;
    
	[ObservableProperty]
	public partial bool FilterIncludeInfo { get; set; } = true;
    
	[ObservableProperty]
	public partial bool FilterIncludeWarn { get; set; } = true;
    
	[ObservableProperty]
	public partial bool FilterIncludeError { get; set; } = true;

	/// <summary>
	/// Live feedback is added synchronously and reported as already complete.
	/// </summary>
	private Task OnFeedback(AutomationLogItemBase log)
	{
		_sourceCache.AddOrUpdate(log);
		return Task.CompletedTask;
	}
	
	private async Task SetRecentLogs()
	{
		var recent = await _automationWorker.GetRecentLogs();
		
		_sourceCache.AddOrUpdate(recent);
	}
	

	public void Dispose()
	{
		DataGrid.Dispose();
		// Passing OnFeedback again yields a delegate equal to the subscribed one (same method,
		// same instance), which lets the worker match it for removal.
		_automationWorker.SubscribeToFeedback(SWSubscribeType.Unsubscribe, OnFeedback);
	}
}
