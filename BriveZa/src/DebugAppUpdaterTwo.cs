/*
 * Repeats the installed updater's state flow and settings handling, but drives it through a
 * private in-memory manager, so the Checking, Downloading, Applying and Idle sequence runs without
 * a release feed. The mock starts installed, with both its current and target versions at 3.0.0,
 * so checks return null and Update ends at Idle. Checks take three seconds and downloads five; a
 * download sets the mock's current version to the target's. Minimum-version checks always pass,
 * and the minimum reported is 0.0.0.
 */
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Services;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Velopack;
using SemanticVersion = NuGet.Versioning.SemanticVersion;

namespace BriveZa;

public class DebugAppUpdaterTwo : IAppUpdater, IAppVersionProvider
{
	/// <summary>
	/// In-memory manager offering the calls the updater makes: a delayed check, a delayed download
	/// and an apply that only logs.
	/// </summary>
	private class MockUpdateManager
	{
		private readonly ILogger _logger;

		private SemanticVersion _newVersion;

		public SemanticVersion CurrentVersion { get; private set; }

		public bool IsInstalled { get; set; }

		public MockUpdateManager(ILogger logger)
		{
			_logger = logger;
			_newVersion = new SemanticVersion(3, 0, 0);
			CurrentVersion = new SemanticVersion(3, 0, 0);
			IsInstalled = true;
		}

		public async Task<UpdateInfo> CheckForUpdatesAsync()
		{
			await Task.Delay(3000);
			_logger.LogInformation("Checking for updates");
			// An update is offered only when the target is greater than the current version; with
			// both at 3.0.0 this returns null.
			if (_newVersion > CurrentVersion)
			{
				return new UpdateInfo(new VelopackAsset
				{
					Version = _newVersion.ToVelopackVersion()
				}, false, null, null);
			}
			return null;
		}

		public async Task DownloadUpdatesAsync(UpdateInfo updateInfo, Action<int> action)
		{
			await Task.Delay(5000);
			// Adopting the target's version, converted to NuGet form, means a later check finds
			// nothing newer.
			CurrentVersion = updateInfo.TargetFullRelease.Version.ToNuGetVersion();
			_logger.LogInformation("Downloading update");
		}

		public void ApplyUpdatesAndRestart(UpdateInfo updateInfo)
		{
			// Only logs and does not restart, so Update goes on to publish Idle afterwards.
			_logger.LogInformation("Applying update");
		}
	}

	private const int _briveZaAppId = 2;

	private const string _stableReleaseNotes = "https://www.vendor.example/product-notes";

	private const string _rcReleaseNotes = "https://www.vendor.example/product-notes-rc";

	private const string _stableUpdateUrl = "https://updates.vendor.example/desktop/";

	private const string _rcUpdateUrl = "https://updates.vendor.example/desktop-rc/";

	private const string _stableMinVersionKey = "BriveZaMinimumVersion";

	private const string _rcMinVersionKey = "BriveZaRCMinimumVersion";

	private readonly SW_WebService _webService;

	private readonly MockUpdateManager _updateManager;

	private AppUpdaterState _currentState = new AppUpdaterState();

	/// <summary>
	/// Returns the stable key only for Stable builds; any other configuration gets the RC key.
	/// </summary>
	private string _minVersionKey
	{
		get
		{
			if (!BuildConfigStatics.IsStable)
			{
				return _rcMinVersionKey;
			}
			return _stableMinVersionKey;
		}
	}

	private ReplaySubject<AppUpdaterState> _appUpdaterState { get; } = new ReplaySubject<AppUpdaterState>(1);

	public int ApplicationId => _briveZaAppId;

	public string ReleaseNotes
	{
		get
		{
			if (!BuildConfigStatics.IsRC)
			{
				return _stableReleaseNotes;
			}
			return _rcReleaseNotes;
		}
	}

	public IObservable<AppUpdaterState> AppUpdaterState => _appUpdaterState;

	public DebugAppUpdaterTwo(SW_WebService webService, ILogger logger)
	{
		_webService = webService;
		_updateManager = new MockUpdateManager(logger);
	}

	/// <summary>
	/// Exceptions from the check or download propagate with no state change, so the last Checking
	/// or Downloading state stays published; only the apply step has a handler.
	/// </summary>
	public async Task Update(UpdateInfo updateInfo = null)
	{
		UpdateCurrentState(AppUpdaterStateEnum.Checking, null, null, true, _updateManager.CurrentVersion);
		if (updateInfo == null)
		{
			updateInfo = await _updateManager.CheckForUpdatesAsync();
		}
		if (updateInfo == null)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Idle, null, null, true, _updateManager.CurrentVersion);
			return;
		}
		// MeetsMinimumVersion always completes with true here, so every Downloading and Applying
		// state reports the minimum as met.
		bool meetsMinVersion = await MeetsMinimumVersion();
		UpdateCurrentState(AppUpdaterStateEnum.Downloading, 0, updateInfo, meetsMinVersion, _updateManager.CurrentVersion);
		await _updateManager.DownloadUpdatesAsync(updateInfo, delegate(int i)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Downloading, i, updateInfo, meetsMinVersion, _updateManager.CurrentVersion);
		});
		UpdateCurrentState(AppUpdaterStateEnum.Applying, 100, updateInfo, meetsMinVersion, _updateManager.CurrentVersion);
		try
		{
			await GlobalServices.Logger.Debug("Saving user settings. Marking app as safely closed and applying update.");
			UISettingsDTO uISettingsClone = DesktopServices.UISettingsService.GetUISettingsClone();
			uISettingsClone.SafeShutDown = true;
			await DesktopServices.UISettingsService.UpdateTo(uISettingsClone);
			_updateManager.ApplyUpdatesAndRestart(updateInfo);
			UpdateCurrentState(AppUpdaterStateEnum.Idle, null, updateInfo, meetsMinVersion, _updateManager.CurrentVersion);
		}
		catch (Exception)
		{
			await GlobalServices.Logger.Info("Update failed. Marking app running again and rethrowing");
			UISettingsDTO uISettingsClone2 = DesktopServices.UISettingsService.GetUISettingsClone();
			uISettingsClone2.SafeShutDown = false;
			await DesktopServices.UISettingsService.UpdateTo(uISettingsClone2);
			throw;
		}
	}

	public async Task<UpdateInfo> CheckForUpdatesAsync()
	{
		if (!_updateManager.IsInstalled)
		{
			return null;
		}
		// From Idle, publishes Checking for the three-second mock check and then Idle with its
		// result; in any other state the published state is left alone.
		bool updateStateDuringCheck = _currentState.State == AppUpdaterStateEnum.Idle;
		if (updateStateDuringCheck)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Checking, null, null, null, _updateManager.CurrentVersion);
		}
		UpdateInfo updateInfo = await _updateManager.CheckForUpdatesAsync();
		if (updateStateDuringCheck)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Idle, null, updateInfo, null, _updateManager.CurrentVersion);
		}
		return updateInfo;
	}

	public SemanticVersion GetCurrentVersion()
	{
		return _updateManager.CurrentVersion;
	}

	public string GetCurrentVersionString()
	{
		if (!_updateManager.IsInstalled)
		{
			return "Not installed";
		}
		if (_updateManager.CurrentVersion == null)
		{
			return "mgr.CurrentVersion is null, this shouldn't happen";
		}
		return _updateManager.CurrentVersion.ToFullString();
	}

	public Task<bool> MeetsMinimumVersion()
	{
		return Task.FromResult(result: true);
	}

	public Task<SemanticVersion> GetMinimumVersion()
	{
		return Task.FromResult(new SemanticVersion(0, 0, 0));
	}

	/// <summary>
	/// Replaces the state object on each call, so states already sent to subscribers keep their
	/// values.
	/// </summary>
	private void UpdateCurrentState(AppUpdaterStateEnum state, int? downloadProgress, UpdateInfo updateInfo, bool? meetsMinimumVersion, SemanticVersion currentVersion)
	{
		_currentState = new AppUpdaterState
		{
			State = state,
			DownloadProgress = downloadProgress,
			UpdateInfo = updateInfo,
			MeetsMinimumVersion = meetsMinimumVersion,
			CurrentVersion = currentVersion
		};
		_appUpdaterState.OnNext(_currentState);
	}
}
