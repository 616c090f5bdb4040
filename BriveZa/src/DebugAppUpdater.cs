/*
 * Simulates the updater in memory, with no network: versions live in fields, and an update is
 * available when the offered version is greater than the current one. Update walks Checking,
 * Downloading from 0 to 99 over about ten seconds, then Applying, and then adopts the offered
 * version and returns to Idle. Reset re-arms the scenario, can make the next update compulsory and
 * can raise the offered version. Each published state takes MeetsMinimumVersion and CurrentVersion
 * from the fields at that moment.
 */
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using MITEVEX.Engine.Services;
using MITEVEX.Models;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Velopack;
using SemanticVersion = NuGet.Versioning.SemanticVersion;

namespace BriveZa;

public class DebugAppUpdater : IAppUpdater, IAppVersionProvider
{
	private bool _meetsMinimumVersion;

	private SemanticVersion _updateDebugVersion;

	private SemanticVersion _currentDebugVersion;

	private AppUpdaterState _currentState;

	private ReplaySubject<AppUpdaterState> _appUpdaterState { get; } = new ReplaySubject<AppUpdaterState>(1);

	/// <summary>
	/// Both versions start at 0.0.1, so nothing is offered until Reset is called with
	/// increaseVersion.
	/// </summary>
	private bool _updateAvailable => _currentDebugVersion < _updateDebugVersion;

	public IObservable<AppUpdaterState> AppUpdaterState => _appUpdaterState;

	public DebugAppUpdater(SW_WebService webService, ILogger logger)
	{
		_meetsMinimumVersion = true;
		_updateDebugVersion = new SemanticVersion(0, 0, 1);
		_currentDebugVersion = new SemanticVersion(0, 0, 1);
		_currentState = new AppUpdaterState();
		logger.LogInformation("Debug App Updater Initialised");
	}

	public async Task Update(UpdateInfo updateInfo = null)
	{
		UpdateCurrentState(AppUpdaterStateEnum.Checking, null, null);
		if (!_updateAvailable)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Idle, null, null);
			return;
		}
		if (updateInfo == null)
		{
			updateInfo = new UpdateInfo(new VelopackAsset
			{
				Version = _updateDebugVersion.ToVelopackVersion()
			}, false, null, null);
		}
		UpdateCurrentState(AppUpdaterStateEnum.Downloading, 0, updateInfo);
		// Progress steps through 0 to 99 with 100 ms between steps; Applying then reports 100.
		for (int i = 0; i < 100; i++)
		{
			await Task.Delay(100);
			UpdateCurrentState(AppUpdaterStateEnum.Downloading, i, updateInfo);
		}
		UpdateCurrentState(AppUpdaterStateEnum.Applying, 100, updateInfo);
		_currentDebugVersion = _updateDebugVersion;
		_meetsMinimumVersion = true;
		// Current now equals the offered version, so the final Idle carries no UpdateInfo.
		updateInfo = null;
		UpdateCurrentState(AppUpdaterStateEnum.Idle, null, updateInfo);
	}

	public async Task<UpdateInfo> CheckForUpdatesAsync()
	{
		// Only an idle updater publishes Checking and then Idle around the one-second mock check.
		bool updateStateDuringCheck = _currentState.State == AppUpdaterStateEnum.Idle;
		if (updateStateDuringCheck)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Checking, null, null);
		}
		await Task.Delay(1000);
		UpdateInfo result = (_updateAvailable ? new UpdateInfo(new VelopackAsset
		{
			Version = _updateDebugVersion.ToVelopackVersion()
		}, false, null, null) : null);
		if (updateStateDuringCheck)
		{
			UpdateCurrentState(AppUpdaterStateEnum.Idle, null, result);
		}
		return result;
	}

	public SemanticVersion GetCurrentVersion()
	{
		return _currentDebugVersion;
	}

	public string GetCurrentVersionString()
	{
		return _currentDebugVersion.ToFullString();
	}

	public string ReleaseNotes => "DEBUG BUILD";

	public int ApplicationId => 2;

	public Task<bool> MeetsMinimumVersion()
	{
		return Task.FromResult(_meetsMinimumVersion);
	}

	public Task<SemanticVersion> GetMinimumVersion()
	{
		// A compulsory next update makes the offered version the minimum; otherwise the minimum is
		// the current version.
		return Task.FromResult((!_meetsMinimumVersion) ? _updateDebugVersion : _currentDebugVersion);
	}

	public void Reset(bool isNextUpdateCompulsory, bool increaseVersion)
	{
		// Current always resets to 0.0.1; with increaseVersion the offered patch rises by one, for
		// example 0.0.1 to 0.0.2, which makes an update available. Idle is then published with the
		// matching UpdateInfo.
		_meetsMinimumVersion = !isNextUpdateCompulsory;
		_currentDebugVersion = new SemanticVersion(0, 0, 1);
		if (increaseVersion)
		{
			_updateDebugVersion = new SemanticVersion(0, 0, _updateDebugVersion.Patch + 1);
		}
		UpdateInfo updateInfo = (_updateAvailable ? new UpdateInfo(new VelopackAsset
		{
			Version = _updateDebugVersion.ToVelopackVersion()
		}, false, null, null) : null);
		UpdateCurrentState(AppUpdaterStateEnum.Idle, null, updateInfo);
	}

	private void UpdateCurrentState(AppUpdaterStateEnum state, int? downloadProgress, UpdateInfo updateInfo)
	{
		_currentState = new AppUpdaterState
		{
			State = state,
			DownloadProgress = downloadProgress,
			UpdateInfo = updateInfo,
			MeetsMinimumVersion = _meetsMinimumVersion,
			CurrentVersion = _currentDebugVersion
		};
		_appUpdaterState.OnNext(_currentState);
	}
}
