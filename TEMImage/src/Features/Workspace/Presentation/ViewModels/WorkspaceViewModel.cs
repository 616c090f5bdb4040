/*
 * Drives the workspace welcome screen. The constructor copies the path port's CurrentPath into
 * CurrentWorkspace and keeps it in step through PropertyChanged. Each of the two commands sets the
 * loading flag and message, awaits the matching IWorkspaceActions call, raises WorkspaceLoaded
 * only when that call returns true, and clears the flag afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TEMImage.Features.Workspace.Domain.Interfaces;
using Avalonia.Media;
using TEMImage.Shared.Localization.Interfaces;

namespace TEMImage.Features.Workspace.Presentation.ViewModels;

/// <summary>
/// ViewModel for the Workspace welcome screen. Owns the recent-workspace and in-flight-load
/// state; delegates well-defined actions to <see cref="IWorkspaceActions"/>.
/// </summary>
public partial class WorkspaceViewModel : ObservableObject
{
	private readonly IWorkspaceActions _workspaceActions;
	private readonly ILocalizationService _l;
	private readonly IWorkspacePathPort _currentWorkspace;

	[ObservableProperty]
	private string? currentWorkspace;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AnySelected))]
	private string? _selectedWorkspace;

	[ObservableProperty]
	private string? _statusMessage;

	[ObservableProperty]
	private IImmutableSolidColorBrush _statusColor = Brushes.Transparent;

	[ObservableProperty]
	private bool _isLoading;

	[ObservableProperty]
	private string? _loadingMessage;

	/// <summary>
	/// Both null and an empty string count as no selection.
	/// </summary>
	public bool AnySelected => !string.IsNullOrEmpty(SelectedWorkspace);

	/// <summary>
	/// Recent workspace paths, provided by <see cref="IWorkspaceActions"/>.
	/// </summary>
	public ObservableCollection<string> RecentWorkspaces => _workspaceActions.RecentWorkspacePaths;

	public IAsyncRelayCommand CreateNewWorkspaceCommand { get; }

	public IAsyncRelayCommand OpenWorkspaceCommand { get; }

	public event System.Action? WorkspaceLoaded;

	public WorkspaceViewModel(
		IWorkspaceActions workspaceActions,
		IWorkspacePathPort currentWorkspace,
		ILocalizationService localization)
	{
		_workspaceActions = workspaceActions;
		_currentWorkspace = currentWorkspace;
		_l = localization;

		CurrentWorkspace = currentWorkspace.CurrentPath;
		// Only CurrentPath changes are copied; other property notifications from the port are
		// ignored.
		_currentWorkspace.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(IWorkspacePathPort.CurrentPath))
			{
				CurrentWorkspace = _currentWorkspace.CurrentPath;
			}
		};

		// AsyncRelayCommand by default reports that it cannot execute while a previous run is
		// still in progress, so repeated clicks do not start overlapping loads.
		CreateNewWorkspaceCommand = new AsyncRelayCommand(CreateNewWorkspaceAsync);
		OpenWorkspaceCommand = new AsyncRelayCommand(OpenExistingWorkspaceAsync);
	}

	private async Task CreateNewWorkspaceAsync()
	{
		IsLoading = true;
		// Both commands show the same localized opening-database message while they run.
		LoadingMessage = _l["Workspace_OpeningDatabase"];
		try
		{
			if (await _workspaceActions.CreateNewWorkspaceAsync())
			{
				WorkspaceLoaded?.Invoke();
			}
		}
		finally
		{
			// The flag is reset in finally, so the loading state ends whether the action succeeds,
			// returns false or throws.
			IsLoading = false;
		}
	}

	private async Task OpenExistingWorkspaceAsync()
	{
		IsLoading = true;
		LoadingMessage = _l["Workspace_OpeningDatabase"];
		try
		{
			if (await _workspaceActions.OpenExistingWorkspaceAsync())
			{
				WorkspaceLoaded?.Invoke();
			}
		}
		finally
		{
			// As in the create path, the flag is cleared on every outcome, including an exception
			// that then propagates to the command.
			IsLoading = false;
		}
	}
}
