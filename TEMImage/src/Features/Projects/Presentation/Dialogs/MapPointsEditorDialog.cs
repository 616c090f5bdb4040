/*
 * Opens the point-symbol editor as a non-modal window owned by the caller's window and turns its
 * closing into an awaitable result. The view model is built from the request and from recent
 * colors taken from appearance settings, or from a new AppearanceSettings when no reader is given.
 * While the window is open, every change to one of the twelve symbol properties sends a fresh
 * MapPointsEditorResult to onPreview, so the caller can update the map live. When the window
 * closes, both handlers are detached and the awaited task completes with whatever result the view
 * holds.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Features.Projects.Presentation.Views;
using Avalonia.Controls;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Projects.Presentation.Dialogs;

/// <summary>
/// Coordinates showing the non-modal point-symbol editor and waiting for
/// either Save or Cancel to complete the dialog result.
/// </summary>
public sealed class MapPointsEditorDialog : IMapPointsEditorDialog
{
    /// <summary>
    /// Optional; when null, default appearance settings supply the recent colors.
    /// </summary>
    private readonly ISettingReader<AppearanceSettings>? _appearanceSettings;

    public MapPointsEditorDialog(ISettingReader<AppearanceSettings>? appearanceSettings = null)
    {
        _appearanceSettings = appearanceSettings;
    }

    /// <summary>
    /// Shows the editor owned by <paramref name="owner"/> and asynchronously
    /// returns the chosen symbol settings, or <see langword="null"/> on cancel.
    /// </summary>
    public async Task<MapPointsEditorResult?> ShowAsync(
        Window owner, 
        MapPointsEditorRequest request,
        Action<MapPointsEditorResult> onPreview)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(onPreview);

        var defaultRecentColors = (_appearanceSettings?.Value ?? new AppearanceSettings()).Defaults.Shortcuts.Colors;
        var viewModel = new MapPointsEditorViewModel(request, defaultRecentColors);
        var view = new MapPointsEditorView(viewModel);
        // Bridges the window's Closed event to the awaitable task returned by this method.
        var completion = new TaskCompletionSource<MapPointsEditorResult?>();

        // Marshal the ViewModel's current settings back to the map immediately whenever they change.
        EventHandler previewHandler = (_, __) =>
            onPreview(new MapPointsEditorResult(
                viewModel.Color, 
                viewModel.SelectedSymbol.Value, 
                viewModel.Size,
                viewModel.StationColor,
                viewModel.SelectedStationSymbol.Value,
                viewModel.StationSize,
                viewModel.RawOffLineColor,
                viewModel.SelectedRawOffLineSymbol.Value,
                viewModel.RawOffLineSize,
                viewModel.HighlightColor,
                viewModel.SelectedHighlightSymbol.Value,
                viewModel.HighlightSize));

        // Sends the starting settings once before any edit, so the preview matches the editor from
        // the moment it opens.
        previewHandler(null, EventArgs.Empty);

        PropertyChangedEventHandler propertyChangedHandler = (_, e) =>
        {
            // Only these twelve property names trigger a preview; any other property change on the
            // view model is ignored.
            if (e.PropertyName is nameof(viewModel.Color) or
                                  nameof(viewModel.SelectedSymbol) or
                                  nameof(viewModel.Size) or
                                  nameof(viewModel.StationColor) or
                                  nameof(viewModel.SelectedStationSymbol) or
                                  nameof(viewModel.StationSize) or
                                  nameof(viewModel.RawOffLineColor) or
                                  nameof(viewModel.SelectedRawOffLineSymbol) or
                                  nameof(viewModel.RawOffLineSize) or
                                  nameof(viewModel.HighlightColor) or
                                  nameof(viewModel.SelectedHighlightSymbol) or
                                  nameof(viewModel.HighlightSize))
            {
                previewHandler(null, EventArgs.Empty);
            }
        };
        viewModel.PropertyChanged += propertyChangedHandler;

        // Declared as null first so the lambda can refer to itself when it unsubscribes.
        EventHandler? closedHandler = null;
        closedHandler = (_, __) =>
        {
            view.Closed -= closedHandler;
            viewModel.PropertyChanged -= propertyChangedHandler;
            // TrySetResult does not throw if the task has already completed; the result is null
            // unless the view set one.
            completion.TrySetResult(view.Result);
        };
        view.Closed += closedHandler;
        // Show returns at once because the window is not modal, so the await below is what holds
        // the caller until Closed fires.
        view.Show(owner);

        return await completion.Task;
    }
}
