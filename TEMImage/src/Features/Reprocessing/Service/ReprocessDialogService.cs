/*
 * Opens the reprocessing dialog for one project. It first finds an owner window, then loads the
 * project's stored processing settings and project info through the repository and builds a
 * view-model from them plus the injected services. The dialog is shown as a child of the owner,
 * and ShowAsync then awaits the dialog's WaitForResultAsync, so the returned task finishes only
 * after that one does.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Reprocessing.Domain.Interfaces;
using TEMImage.Features.Reprocessing.Domain.UseCases.Interfaces;
using TEMImage.Features.Reprocessing.Presentation.ViewModels;
using TEMImage.Features.Reprocessing.Presentation.Views;
using TEMImage.Shared.Contracts.Reprocessing;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Reprocessing.Service;

/// <summary>
/// Owns the reprocessing dialog's own Avalonia window end-to-end: resolves the
/// active main window internally (application-lifetime walk), builds the
/// dialog + view-model from raw services, and shows it. Callers never see or
/// pass a Window.
/// </summary>
public class ReprocessDialogService : IReprocessDialogContract
{
    private readonly IReprocessRepository _repository;
    private readonly IProcessingSettingsProvider _settingsProvider;
    private readonly IReprocessProjectUseCase _reprocess;
    private readonly IMessageDialog _messageDialog;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Kept alongside _logger because each new view-model gets its own typed logger created from
    /// this factory.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ReprocessDialogService> _logger;
    private readonly IDispatcher _dispatcher;

    public ReprocessDialogService(
        IReprocessRepository repository,
        IProcessingSettingsProvider settingsProvider,
        IReprocessProjectUseCase reprocess,
        IMessageDialog messageDialog,
        ILocalizationService localization,
        ILoggerFactory loggerFactory,
        IDispatcher dispatcher)
    {
        _repository = repository;
        _settingsProvider = settingsProvider;
        _reprocess = reprocess;
        _messageDialog = messageDialog;
        _localization = localization;
        _loggerFactory = loggerFactory;
        _dispatcher = dispatcher;
        _logger = loggerFactory.CreateLogger<ReprocessDialogService>();
    }

    public async Task ShowAsync(long projectId, CancellationToken ct = default)
    {
        // With no desktop lifetime, or no active or main window, there is no owner, and the method
        // returns without loading anything or showing a dialog.
        var owner = GetActiveWindow();
        if (owner == null)
            return;

        ProcessingSettings? storedSettings = null;
        // Tells the view-model that the settings it receives replaced an unreadable stored
        // snapshot.
        var snapshotUnreadable = false;
        // Only JsonException is caught; any other repository failure propagates out of ShowAsync.
        try
        {
            storedSettings = await _repository.GetProcessingSettings(projectId, ct);
        }
        catch (JsonException ex)
        {
            // Unreadable stored snapshot -> best-effort fallback to current
            // application settings, dialog still opens.
            _logger.LogWarning(
                "Stored processing settings for project {ProjectId} could not be read; falling back to current application settings: {ErrorMessage}",
                projectId, ex.Message);
            snapshotUnreadable = true;
        }

        // A null result (no stored snapshot) and an unreadable snapshot both end up with settings
        // built from the current application settings.
        var settings = storedSettings ?? _settingsProvider.BuildFromApplicationSettings();
        // This call sits outside the try block, so any failure here propagates to the caller.
        var (projectTitle, instrument) = await _repository.GetProjectInfoAsync(projectId, ct);
        var viewModel = new ReprocessDialogViewModel(
            projectId,
            projectTitle,
            instrument,
            settings,
            _reprocess,
            _messageDialog,
            _localization,
            _settingsProvider,
            _loggerFactory.CreateLogger<ReprocessDialogViewModel>(),
            _dispatcher,
            snapshotUnreadable);

        var window = new ReprocessDialog { DataContext = viewModel };
        // Show with an owner keeps the dialog tied to that window without making it modal; the
        // await below is what holds ShowAsync open.
        window.Show(owner);
        await window.WaitForResultAsync();
    }

    private static Window? GetActiveWindow()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Prefers whichever open window is active, so the dialog attaches to the window in
            // use, and falls back to MainWindow when none is active, which can itself be null.
            return lifetime.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime.MainWindow;
        }
        return null;
    }
}
