/*
 * Collects 1D resistivity models so they can be compared in a single plot. A model arrives through
 * AddModel, or through UpdateInfo with a Model1dWindowDialogInfo. Exact duplicates are skipped,
 * and each new model takes the next palette color. Adding, removing or clearing models, and
 * changing the model unit setting, all call Render. Render updates the title and empty flag and
 * replaces the whole PlotModel. The unit subscription made in the constructor stays active until
 * DetachFromSettings disposes it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Model1dWindow;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Plot;
using TEMImage.Shared.UI.Settings;
using System.Collections.ObjectModel;

namespace TEMImage.Features.Model1dWindow.Presentation.ViewModels;

public sealed partial class Model1dWindowViewModel : ObservableObject,
    IResistivity1DPlot,
    IUpdateWithInfo
{
    /// <summary>
    /// Eight colors, which are handed out in turn through _colorCursor.
    /// </summary>
    private static readonly OxyColor[] Palette =
    {
        OxyColor.FromRgb(0xE6, 0x19, 0x4B),
        OxyColor.FromRgb(0x43, 0x63, 0xD8),
        OxyColor.FromRgb(0x3C, 0xB4, 0x4B),
        OxyColor.FromRgb(0xF5, 0x82, 0x31),
        OxyColor.FromRgb(0x91, 0x1E, 0xB4),
        OxyColor.FromRgb(0x42, 0xD4, 0xF4),
        OxyColor.FromRgb(0x9A, 0x63, 0x24),
        OxyColor.FromRgb(0xF0, 0x32, 0xE6),
    };

    private readonly ISettingReader<ModelUnitSettings> _modelUnitSettings;
    private readonly IDisposable _modelUnitSubscription;
    /// <summary>
    /// This counts the colors handed out since the last ClearAll and is not decremented when an
    /// item is removed. For example, if three models take indices 0, 1 and 2 and the second is
    /// removed, the next model takes index 3.
    /// </summary>
    private int _colorCursor;

    public Model1dWindowViewModel(ISettingReader<ModelUnitSettings> modelUnitSettings)
    {
        _modelUnitSettings = modelUnitSettings;
        // A change of model unit rebuilds the plot with the new unit. The returned handle is kept
        // so that DetachFromSettings can end the subscription.
        _modelUnitSubscription = modelUnitSettings.SubscribeModelUnitChanged(_ => Render());
    }

    public ObservableCollection<Model1dItemViewModel> Models { get; } = new();

    [ObservableProperty]
    private PlotModel _resistivityPlotModel = CreateThemedPlot();

    [ObservableProperty]
    private string _windowTitle = string.Format(Resources.Model1dWindow_Title, 0);

    [ObservableProperty]
    private bool _isEmpty = true;

    public void AddModel(
        IReadOnlyList<double> resistivities,
        IReadOnlyList<double> thicknesses,
        double depthOfInvestigation,
        string label,
        double? latitude = null,
        double? longitude = null)
    {
        // Two models count as duplicates when their depth of investigation is equal and their
        // resistivities and thicknesses match element by element. Label and coordinates are
        // ignored, so an identical model with a different label is dropped.
        var duplicate = Models.Any(m =>
            m.DepthOfInvestigation.Equals(depthOfInvestigation) &&
            m.Resistivities.SequenceEqual(resistivities) &&
            m.Thicknesses.SequenceEqual(thicknesses));
        if (duplicate)
            return;

        // The modulo wraps the palette, so the ninth model (cursor 8) gets Palette[0] again.
        var color = Palette[_colorCursor % Palette.Length];
        _colorCursor++;

        Models.Add(new Model1dItemViewModel(
            label,
            color,
            resistivities,
            thicknesses,
            depthOfInvestigation,
            RemoveModel,
            latitude,
            longitude));

        Render();
    }

    public void UpdateInfo(object info)
    {
        if (info is Model1dWindowDialogInfo dialogInfo)
        {
            AddModel(
                dialogInfo.Resistivities,
                dialogInfo.Thicknesses,
                dialogInfo.DepthOfInvestigation,
                dialogInfo.Label,
                dialogInfo.Latitude,
                dialogInfo.Longitude);
        }
    }

    [RelayCommand]
    private void ClearAll()
    {
        Models.Clear();
        // Resetting the cursor makes the next model start again at the first palette color.
        _colorCursor = 0;
        Render();
    }

    [RelayCommand]
    private void ResetView()
    {
        // Only the axis ranges are reset. The series are left untouched, so the redraw does not
        // need to update data.
        ResistivityPlotModel.ResetAllAxes();
        ResistivityPlotModel.InvalidatePlot(false);
    }

    private void RemoveModel(Model1dItemViewModel item)
    {
        Models.Remove(item);
        Render();
    }

    private void Render()
    {
        WindowTitle = string.Format(Resources.Model1dWindow_Title, Models.Count);
        IsEmpty = Models.Count == 0;

        // With no models, an empty themed plot replaces the old one instead of building a plot
        // with no series.
        if (Models.Count == 0)
        {
            ResistivityPlotModel = CreateThemedPlot();
            return;
        }

        // Limits are computed over all models together, so every series shares the same axis
        // ranges.
        var limits = Resistivity1DPlotBuilder.ComputeLimits(
            Models.Select(ToPlotInput).ToList());
        var series = Models.Select(m => new Resistivity1DPlotBuilder.Resistivity1DSeries(
                ToPlotInput(m),
                m.Color,
                m.Label))
            .ToList();
        // The model unit is read at render time, which is why the unit subscription only needs to
        // call Render.
        var plot = Resistivity1DPlotBuilder.Build(
            series,
            limits,
            _modelUnitSettings.CurrentModelUnit());
        PlotThemeStyling.Apply(plot);
        // Assigning a new PlotModel raises the property change that makes the view rebind. Because
        // the previous model is discarded, any zoom or pan state is lost on every render.
        ResistivityPlotModel = plot;
    }

    public void DetachFromSettings()
    {
        _modelUnitSubscription.Dispose();
    }

    private static Resistivity1DModel ToPlotInput(Model1dItemViewModel item)
        => new(item.Resistivities, item.Thicknesses, null, item.DepthOfInvestigation);

    private static PlotModel CreateThemedPlot()
    {
        var plot = new PlotModel();
        PlotThemeStyling.Apply(plot);
        return plot;
    }
}
