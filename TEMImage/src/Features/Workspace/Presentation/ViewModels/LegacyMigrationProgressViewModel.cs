/*
 * Backs the modal legacy-import dialog. UpdateInfo loads the legacy and target paths and the
 * callback from LegacyMigrationDialogInfo and resets the progress state. RunAsync then starts the
 * import once, maps each reported fraction onto a 0–100 progress value with its status text, and
 * hands the resulting Error to RequestClose.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Features.Workspace.Domain.Entities;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Presentation.ViewModels;

/// <summary>
/// Hosts the modal legacy-import dialog: runs the import with progress reporting
/// and signals completion via <see cref="RequestClose"/>.
/// </summary>
public sealed partial class LegacyMigrationProgressViewModel : ObservableObject, IUpdateWithInfo
{
	private readonly IImportLegacyDatabaseUseCase _import;
	/// <summary>
	/// Forwarded unchanged to ImportAsync; a null value means the import has no point-of-no-return
	/// step.
	/// </summary>
	private System.Func<System.Threading.CancellationToken, Task>? _onPointOfNoReturn;

	public event Action<Error>? RequestClose;

	[ObservableProperty]
	private string _statusText = Resources.Workspace_MigrationPreparing;

	[ObservableProperty]
	private double _progressValue;

	private string _legacyPath = string.Empty;
	private string _targetPath = string.Empty;
	/// <summary>
	/// Blocks a second start of RunAsync; UpdateInfo clears it so the dialog can be reused for
	/// another import.
	/// </summary>
	private bool _started;

	public bool IsRunning { get; private set; } = true;

	public LegacyMigrationProgressViewModel(IImportLegacyDatabaseUseCase import)
	{
		_import = import;
	}

	public void UpdateInfo(object info)
	{
		// Info of any other type is ignored and leaves the previous paths and state untouched.
		if (info is not LegacyMigrationDialogInfo dialogInfo)
		{
			return;
		}

		_legacyPath = dialogInfo.LegacyPath;
		_targetPath = dialogInfo.TargetPath;
		_onPointOfNoReturn = dialogInfo.OnPointOfNoReturn;
		ProgressValue = 0;
		StatusText = Resources.Workspace_MigrationPreparing;
		IsRunning = true;
		_started = false;
	}

	/// <summary>
	/// Starts the import in the background, streaming progress onto the UI thread (<see cref="IProgress{T}"/> captures it).
	/// Idempotent.
	/// </summary>
	public async Task RunAsync()
	{
		if (_started)
		{
			return;
		}

		_started = true;
		var progress = new Progress<(double Fraction, string Status)>(report =>
		{
			// The import reports fractions, for example 0.10 while creating the workspace, which
			// shows here as 10.
			ProgressValue = report.Fraction * 100.0;
			StatusText = report.Status;
		});

		Error result;
		try
		{
			// The work runs on the thread pool without a cancellation token, so once started the
			// import runs until it succeeds or fails.
			result = await Task.Run(() => _import.ImportAsync(_legacyPath, _targetPath, progress, _onPointOfNoReturn));
		}
		catch (Exception ex)
		{
			// Catches anything that escapes ImportAsync's own handling, so RequestClose is still
			// raised with a failure.
			result = Error.Failure(ex, Resources.Workspace_MigrationFailed);
		}

		// Cleared before RequestClose, so handlers already see the finished state.
		IsRunning = false;
		RequestClose?.Invoke(result);
	}
}
