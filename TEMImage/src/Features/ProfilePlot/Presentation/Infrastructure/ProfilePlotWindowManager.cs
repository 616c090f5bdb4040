using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using Microsoft.Extensions.Logging;
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Interfaces;
using TEMImage.Features.ProfilePlot.Presentation.ViewModels;
using TEMImage.Features.ProfilePlot.Presentation.Views;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.Model1dWindow;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.ProfilePlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.ColorScale;

namespace TEMImage.Features.ProfilePlot.Presentation.Infrastructure;

/// <summary>
/// Controls which profile plot window (if any) is open.
/// Handles open / close / switch upon request
/// from the profile list, and closes the profile plot window when the workspace changes.
/// </summary>
public sealed class ProfilePlotWindowManager : IFeatureStartup
{
	private readonly IEventSystem _events;
	private readonly IGetProfileUseCase _getProfile;
	private readonly IDialogService _dialogs;
	private readonly IOxyResourceResolver _oxyResourceResolver;
	private readonly IPlotStyler _plotStyler;
	private readonly IDispatcher _dispatcher;
	private readonly IColorScaleViewModel _colorScale;
	private readonly IModel1dWindowContract _model1dWindowContract;
	private readonly IProfileBarWidth _barWidth;
	private readonly ILoggerFactory _loggerFactory;
	private readonly ILogger<ProfilePlotWindowManager> _logger;

	/// <summary>The window in which a profile plot is being drawn, mapped to profile id.</summary>
	private readonly Dictionary<long, ProfilePlotWindow> _openWindows = new();

	/// <summary>Windows being closed on our behalf, so their Closed handler does not re-publish CloseRequestedEvent.</summary>
	private readonly HashSet<long> _closingByRequest = new();


	public ProfilePlotWindowManager(
		IEventSystem events,
		IGetProfileUseCase getProfile,
		IDialogService dialogs,
		IColorScaleViewModel colorScale,
		IOxyResourceResolver oxyResourceResolver,
		IPlotStyler plotStyler,
		IDispatcher dispatcher,
		IModel1dWindowContract model1dWindowContract,
		IProfileBarWidth barWidth,
		ILoggerFactory loggerFactory,
		IWorkspacePathProviderContract workspacePath,
		ILogger<ProfilePlotWindowManager> logger)
	{
		_logger = logger;
		_model1dWindowContract = model1dWindowContract;
		_events = events;
		_getProfile = getProfile;
		_dialogs = dialogs;
		_colorScale = colorScale;
		_oxyResourceResolver = oxyResourceResolver;
		_plotStyler = plotStyler;
		_dispatcher = dispatcher;
		_barWidth = barWidth;
		_loggerFactory = loggerFactory;

		// Subscriptions are made once here and live as long as this instance; the handlers run on
		// the event system's thread, so each one hops to the dispatcher before touching windows.
		_events.Subscribe<ProfileOpenRequestedEvent>(this, OnProfileOpenRequested!);
		_events.Subscribe<ProfileCloseRequestedEvent>(this, OnProfileCloseRequested!);
		_events.Subscribe<ProfileCreatedEvent>(this, OnProfileCreated!);

		// Close the plot window when the workspace directory changes
		workspacePath.PropertyChanged += (_, e) =>
		{
			// A null or empty property name means every property may have changed, so it is
			// treated as a workspace change too.
			if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(workspacePath.CurrentPath))
				CloseAllWindows();
		};
	}


	/// <summary>Close all open profile plot windows. Dispatched so window closing is not done while events are being delivered.</summary>
	private void CloseAllWindows()
	{
		_dispatcher.Post(() =>
		{
			// Copied first because each window's Closed handler removes its entry from the
			// dictionary during the loop.
			foreach (var window in _openWindows.Values.ToList())
				window.Close();

			// Clears anything left over; these closes are not marked in _closingByRequest, so each
			// still raises a close request for its profile.
			_openWindows.Clear();
		});
	}


	// Observes ProfileOpenRequestedEvent and opens the profile plot window with the logic of:
	//
	// if no window exists for the requested profile:
	// create one with loaded profile data
	//
	// else if a window already shows the requested profile:
	// promote the preexisting profile window to the front
	private async void OnProfileOpenRequested(object? sender, ProfileOpenRequestedEvent e)
	{
		if (e == null) return;

		// Fast path: if a window already shows this profile, bring it forward
		// straight away, because when you click a profile that is already open
		// the window has to be promoted to the front
		if (_dispatcher.CheckAccess() && _openWindows.TryGetValue(e.ProfileId, out var existing))
		{
			PromoteWindow(existing);
			return;
		}

		ProfileListEntry? entry;
		try
		{
			// ConfigureAwait(false) means the rest may run off the UI thread, which is why window
			// creation below is posted.
			entry = await _getProfile.GetByIdAsync(e.ProfileId).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load profile {ProfileId} to open it", e.ProfileId);
			return;
		}

		// A missing profile still opens a window; the title then falls back to the name carried by
		// the request.
		if (entry is null)
		{
			_logger.LogWarning("Profile {ProfileId} was not found; opening an empty profile plot", e.ProfileId);
		}

		var name = entry?.ProfileName ?? e.ProfileName;

		_dispatcher.Post(() =>
		{
			// A second request for the same profile can arrive while the first load is pending, so
			// the check is repeated here to keep one window per profile.
			if (_openWindows.TryGetValue(e.ProfileId, out var current))
			{
				PromoteWindow(current);
				return;
			}

			var logger = _loggerFactory.CreateLogger<ProfilePlotViewModel>();
			var vm = new ProfilePlotViewModel(
				string.Format(Resources.Profile_WindowTitle, name),
				_dialogs,
				_colorScale,
				_oxyResourceResolver,
				_plotStyler,
				_dispatcher,
				_events,
				_model1dWindowContract,
				_barWidth,
				logger);

			vm.LoadProfile(entry);

			var window = new ProfilePlotWindow { DataContext = vm };

			window.Closed += (_, _) =>
			{
				// Called before Dispose so hover state is cleared while the view model is still
				// usable.
				vm.OnPointerExited();

				vm.Dispose();
				_openWindows.Remove(e.ProfileId);

				// Remove returns true only for closes started by this manager, so those are not
				// echoed back as a new close request.
				if (_closingByRequest.Remove(e.ProfileId))
					return;

				// Closed by the user (the X button), so let
				// the profile plot list know to uncheck the checkbox.
				_events.Raise(new ProfileCloseRequestedEvent(e.ProfileId, name));
			};

			_openWindows[e.ProfileId] = window;
			ShowWindow(window);
		});
	}

	// Observes ProfileCloseRequestedEvent and
	// closes the plot for the requested profile, if it is open
	private void OnProfileCloseRequested(object? sender, ProfileCloseRequestedEvent e)
	{
		if (e == null) return;
		// Already on the UI thread, so the close runs at once instead of waiting for the next
		// dispatcher pass.
		if (_dispatcher.CheckAccess())
		{
			Close();
			return;
		}

		_dispatcher.Post(Close);

		void Close()
		{
			if (_openWindows.TryGetValue(e.ProfileId, out var window))
			{
				// Marked before Close because the Closed handler may run during the call and must
				// already see the mark.
				_closingByRequest.Add(e.ProfileId);
				window.Close();
			}
		}
	}

	/// <summary>
	/// Open the plot for a newly created profile
	/// by reusing the open-request handling.
	/// </summary>
	private void OnProfileCreated(object? sender, ProfileCreatedEvent e)
	{
		// Ids of zero or below are ignored, so no window opens for a profile that has no saved
		// row.
		if (e == null || e.ProfileId <= 0) return;

		OnProfileOpenRequested(sender, new ProfileOpenRequestedEvent(e.ProfileId, e.ProfileName));
	}


	/// <summary>Show a non-modal profile plot window, promoted above the main window.</summary>
	private static void ShowWindow(ProfilePlotWindow window)
	{
		// The profile plot window is not modal, so without this it can open behind the main window.
		// Show the main window first, then show the plot window and bring it on top.
		if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
		{
			// Showing the main window first means the plot window is shown afterwards and ends up
			// above it.
			desktop.MainWindow?.Show();
			window.Show();
			PromoteWindow(window);
		}
		else
		{
			window.Show();
			PromoteWindow(window);
		}
	}

	/// <summary>Raise a window above sibling windows and activate it.</summary>
	private static void PromoteWindow(ProfilePlotWindow window)
	{
		// Topmost stays set after this, so the window keeps floating above other windows.
		window.Topmost = true;
		window.Activate();
	}
}
