using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Presentation.ViewModels;
using TEMImage.Features.MeanResistivityMaps.Presentation.Views;
using TEMImage.Features.MeanResistivityMaps.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.MeanResistivityMaps.Presentation.Infrastructure;

/// <summary>
/// Shows the create resistivity maps dialog and returns its result.
/// </summary>
public sealed class CreateResistivityMapsDialogPortAdapter : ICreateResistivityMapsDialogPort
{
    private readonly ISetting<MeanResistivityMapsSettings> _settings;
    private readonly ISettingReader<ModelUnitSettings> _modelUnitSettings;
    private readonly ILogger<CreateResistivityMapsDialogPortAdapter> _logger;

    /// <summary>Creates an adapter that reads defaults from and persists successful choices to settings.</summary>
    /// <param name="settings">Mean-resistivity map settings.</param>
    /// <param name="modelUnitSettings">Provider of the model's distance unit, used to display search radii.</param>
    /// <param name="logger">Logger.</param>
    public CreateResistivityMapsDialogPortAdapter(
        ISetting<MeanResistivityMapsSettings> settings,
        ISettingReader<ModelUnitSettings> modelUnitSettings,
        ILogger<CreateResistivityMapsDialogPortAdapter> logger)
    {
                _settings = settings;
                _modelUnitSettings = modelUnitSettings;
                _logger = logger;
    }

    /// <inheritdoc />
    public async Task<MeanResistivityMapRequest?> ShowAsync(
        System.Collections.Generic.IReadOnlyList<InversionRunOption> options,
        System.Collections.Generic.IReadOnlyList<string> existingGridSetNames,
        long? preferredInversionRunId = null)
    {
        // With no inversion runs there is nothing to choose, so the dialog is not shown and the
        // call returns null like a cancel.
        if (options.Count == 0)
        {
            return null;
        }

        // A modal dialog needs an owner; without a desktop lifetime or any window the dialog
        // cannot be shown.
        var owner = GetActiveWindow();
        if (owner is null)
        {
            _logger.LogWarning(
                "Cannot show the create resistivity maps dialog: no owner window is available");
            return null;
        }

        var dialog = new CreateResistivityMapsDialog();
        if (dialog.DataContext is not CreateResistivityMapsDialogViewModel viewModel)
        {
            _logger.LogWarning(
                "Cannot show the create resistivity maps dialog: its data context is {DataContextType}",
                dialog.DataContext?.GetType().Name);
            return null;
        }

        // Order matters: saved defaults are applied after the options are loaded so they override
        // the initial choices, and the unit is set last for displaying radii.
        viewModel.Initialize(options, existingGridSetNames, preferredInversionRunId);
        viewModel.ApplyDefaults(_settings.Value);
        viewModel.DisplayUnit = _modelUnitSettings.CurrentModelUnit();

        await dialog.ShowDialog(owner);

        var result = viewModel.Result;
        // Only a confirmed dialog produces a result; a cancelled dialog leaves the saved defaults
        // untouched.
        if (result is not null)
        {
            PersistDefaults(result);
        }

        return result;
    }

    private static Window? GetActiveWindow()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Prefer the focused window so the dialog opens over whatever the user is working in;
            // fall back to the main window when none is active.
            return desktop.Windows.FirstOrDefault(w => w.IsActive)
                   ?? desktop.MainWindow;
        }

        return null;
    }

    private void PersistDefaults(MeanResistivityMapRequest request)
    {
        var settings = _settings.Value;
        settings.DefaultUseLogTransform = request.UseLogTransform;
        settings.LastUseIdw = request.Method == InterpolationMethod.Idw;
        // A zero or negative resolution is not stored, so the previous default resolution
        // survives.
        if (request.GridResolutionMeters > 0)
        {
            settings.DefaultGridResolutionMeters = request.GridResolutionMeters;
        }

        // Older or partial settings may lack these sections, so they are created before being
        // filled.
        settings.IdwDefaults ??= new MeanResistivityIdwDefaults();
        settings.IdwDefaults.Power = request.Idw.Power;
        settings.IdwDefaults.SearchRadiusMeters = request.Idw.SearchRadiusMeters;
        settings.IdwDefaults.MinNeighbors = request.Idw.MinNeighbors;
        settings.IdwDefaults.MaxNeighbors = request.Idw.MaxNeighbors;

        settings.KrigingDefaults ??= new MeanResistivityKrigingDefaults();
        settings.KrigingDefaults.SearchRadiusMeters = request.Kriging.SearchRadiusMeters;
        settings.KrigingDefaults.MaxNeighbors = request.Kriging.MaxNeighbors;

        // The modified object is reassigned so the setting sees a write and can persist it;
        // changing properties alone may not be saved.
        _settings.Value = settings;
    }
}
