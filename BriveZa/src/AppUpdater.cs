/*
 * Wraps a Velopack update manager to check for, download and apply updates, and publishes each
 * step as an AppUpdaterState through a replay subject, so late subscribers still get the latest
 * state. The update feed is fixed at construction from the build configuration. Update runs
 * Checking, Downloading with progress, then Applying, and marks the UI settings as safely shut
 * down before applying and restarting. CheckForUpdatesAsync publishes only when the updater is
 * idle, so calls nested inside Update leave its state alone. MeetsMinimumVersion compares the
 * installed version with a minimum read from a web-service config value.
 */
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using NuGet.Versioning;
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

public class AppUpdater : IAppUpdater, IAppVersionProvider
{
	private const int _briveZaAppId = 2;

	private const string _stableReleaseNotes = "https://www.vendor.example/product-notes";

	private const string _rcReleaseNotes = "https://www.vendor.example/product-notes-rc";

	private const string _stableUpdateUrl = "https://updates.vendor.example/desktop/";

	private const string _rcUpdateUrl = "https://updates.vendor.example/desktop-rc/";

	private const string _stableMinVersionKey = "BriveZaMinimumVersion";

	private const string _rcMinVersionKey = "BriveZaRCMinimumVersion";

	private readonly SW_WebService _webService;

	private readonly UpdateManager _updateManager;

	/// <summary>
	/// Latest published state; CheckForUpdatesAsync reads its State, and the failure path in Update
	/// reuses its UpdateInfo and MeetsMinimumVersion.
	/// </summary>
	private AppUpdaterState _currentState = new AppUpdaterState();

	/// <summary>
	/// Chooses the config key that holds the minimum version: the RC key for RC builds, otherwise
	/// the stable key.
	/// </summary>
	private string _minVersionKey
	{
		get
		{
			if (!BuildConfigStatics.IsRC)
			{
				return _stableMinVersionKey;
			}
			return _rcMinVersionKey;
		}
	}

	/// <summary>
	/// With a buffer of one, a new subscriber at once receives the most recent state, and nothing
	/// until the first publish.
	/// </summary>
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

	public AppUpdater(SW_WebService webService, ILogger logger)
	{
		_webService = webService;
		string updateUrl;
		// A build that is neither RC nor Stable gets a feed address separate from both release
		// channels.
		switch (BuildConfigStatics.SelectedBuildConfiguration)
		{
		case BuildConfiguration.RC:
			updateUrl = _rcUpdateUrl;
			break;
		case BuildConfiguration.Stable:
			updateUrl = _stableUpdateUrl;
			break;
		default:
			updateUrl = "https://thisisnotarealurl.com/dontupdatedebugversions/";
			break;
		}
		_updateManager = new UpdateManager(updateUrl);
	}

	/// <summary>
	/// A caller-supplied updateInfo skips the check; otherwise the manager is asked, and a null
	/// result returns to Idle without downloading.
	/// </summary>
	public async Task Update(UpdateInfo updateInfo = null)
	{
		UpdateCurrentState(AppUpdaterStateEnum.Checking, null, null, true, GetCurrentVersion());
		bool meetsMinVersion;
		try
		{
			if (updateInfo == null)
			{
				updateInfo = await _updateManager.CheckForUpdatesAsync();
			}
			if (updateInfo == null)
			{
				UpdateCurrentState(AppUpdaterStateEnum.Idle, null, null, true, GetCurrentVersion());
				return;
			}
			await GlobalServices.Logger.Debug($"Update to {updateInfo.TargetFullRelease.Version.ToFullString()} with {updateInfo.DeltasToTarget.Length} deltas started");
			// State is Checking here, so if MeetsMinimumVersion calls CheckForUpdatesAsync, that
			// nested call publishes nothing and Checking stays visible.
			meetsMinVersion = await MeetsMinimumVersion();
			UpdateCurrentState(AppUpdaterStateEnum.Downloading, 0, updateInfo, meetsMinVersion, GetCurrentVersion());
			// Each progress value i the manager reports is republished as a Downloading state
			// carrying the same updateInfo and minimum-version result.
			await _updateManager.DownloadUpdatesAsync(updateInfo, delegate(int i)
			{
				UpdateCurrentState(AppUpdaterStateEnum.Downloading, i, updateInfo, meetsMinVersion, GetCurrentVersion());
			});
		}
		catch (Exception)
		{
			// A failed check or download goes back to Idle, keeping what the last state knew, so
			// later checks publish again.
			UpdateCurrentState(AppUpdaterStateEnum.Idle, null, _currentState.UpdateInfo, _currentState.MeetsMinimumVersion, GetCurrentVersion());
			throw;
		}
		// Reached only after the download finished without throwing.
		UpdateCurrentState(AppUpdaterStateEnum.Applying, 100, updateInfo, meetsMinVersion, GetCurrentVersion());
		try
		{
			// SafeShutDown is saved as true before ApplyUpdatesAndRestart, so the restart counts
			// as a clean shutdown; if saving or applying throws, the catch sets it back to false
			// and rethrows.
			await GlobalServices.Logger.Info("Life cycle: Saving user settings. Marking app as safely closed and applying update. This should trigger an app restart");
			UISettingsDTO uISettingsClone = DesktopServices.UISettingsService.GetUISettingsClone();
			uISettingsClone.SafeShutDown = true;
			await DesktopServices.UISettingsService.UpdateTo(uISettingsClone);
			_updateManager.ApplyUpdatesAndRestart(updateInfo);
			// Published only if ApplyUpdatesAndRestart returns instead of ending the process.
			UpdateCurrentState(AppUpdaterStateEnum.Idle, null, updateInfo, meetsMinVersion, GetCurrentVersion());
		}
		catch (Exception)
		{
			await GlobalServices.Logger.Info("Life cycle: Update failed. Marking app running again and rethrowing");
			UISettingsDTO uISettingsClone2 = DesktopServices.UISettingsService.GetUISettingsClone();
			uISettingsClone2.SafeShutDown = false;
			await DesktopServices.UISettingsService.UpdateTo(uISettingsClone2);
			throw;
		}
	}

	public async Task<UpdateInfo> CheckForUpdatesAsync()
	{
		// A copy that is not installed returns null without touching the published state.
		if (!_updateManager.IsInstalled)
		{
			return null;
		}
		// Checking and Idle are published only from Idle; during Update the state is already
		// Checking, so the nested check stays silent.
		bool updateStateDuringCheck = _currentState.State == AppUpdaterStateEnum.Idle;
		if (updateStateDuringCheck)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Checking, null, null, null, GetCurrentVersion());
		}
		UpdateInfo updateInfo = null;
		try
		{
			updateInfo = await _updateManager.CheckForUpdatesAsync();
		}
		finally
		{
			// Runs even when the check throws, restoring Idle with updateInfo still null.
			if (updateStateDuringCheck)
			{
				UpdateCurrentState(AppUpdaterStateEnum.Idle, null, updateInfo, null, GetCurrentVersion());
			}
		}
		if (updateInfo != null)
		{
			await GlobalServices.Logger.LogDebugMessageOnce("Update " + updateInfo.TargetFullRelease.Version.ToFullString() + " available");
		}
		return updateInfo;
	}

	public SemanticVersion GetCurrentVersion()
	{
		// Converts the manager's Velopack version into the NuGet SemanticVersion the interfaces
		// return.
		Velopack.SemanticVersion currentVersion = _updateManager.CurrentVersion;
		if (currentVersion == null)
		{
			return null;
		}
		return SWExtensions.ToNuGetVersion(currentVersion);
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

	public async Task<bool> MeetsMinimumVersion()
	{
		// A missing config value counts as meeting the minimum, as does an unknown current
		// version.
		string minVersionString = await _webService.GetConfigValue(_minVersionKey);
		if (minVersionString == null)
		{
			return true;
		}
		NuGetVersion minVersion = NuGetVersion.Parse(minVersionString);
		if (_updateManager.CurrentVersion == null)
		{
			return true;
		}
		bool meetsMinVersion = SWExtensions.ToNuGetVersion(_updateManager.CurrentVersion) >= minVersion;
		// When below the minimum and no update is offered, each of the minimum's major, minor and
		// build numbers may exceed the current one by at most one. Example: current 3.2.1 against
		// minimum 3.3.2 fails the >= test, but 3>4, 3>3 and 2>2 are all false, so the result is
		// true; against minimum 3.4.0, 4>3 returns false.
		if (!meetsMinVersion && await CheckForUpdatesAsync() == null)
		{
			if (minVersion.Version.Major > _updateManager.CurrentVersion.Major + 1)
			{
				return false;
			}
			if (minVersion.Version.Minor > _updateManager.CurrentVersion.Minor + 1)
			{
				return false;
			}
			if (minVersion.Version.Build > _updateManager.CurrentVersion.Patch + 1)
			{
				return false;
			}
			return true;
		}
		return meetsMinVersion;
	}

	/// <summary>
	/// Completes with 0.0.0 whatever the config value read by MeetsMinimumVersion.
	/// </summary>
	public Task<SemanticVersion> GetMinimumVersion()
	{
		return Task.FromResult(new SemanticVersion(0, 0, 0));
	}

	/// <summary>
	/// Builds a new state object each time rather than mutating the old one, so states already
	/// pushed to subscribers keep their values.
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
