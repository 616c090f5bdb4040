using CommunityToolkit.Mvvm.ComponentModel;

using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Presentation.Components.DemFiles;

/// <summary>
/// One imported DEM, as the user sees it: its file name, the CRS it is in and how much of this project it
/// covered.
/// </summary>
public sealed partial class DemFileItemViewModel : ObservableObject
{
    public DemFileItemViewModel(IDemRaster dem)
    {
        Dem = dem;
        // Sets the labels right away, so the list never shows empty CRS or cell size text before
        // the first coverage comes in. Priority 0 and no coverage hold until the owner calls
        // Refresh again.
        Refresh(0, null);
    }

    public IDemRaster Dem { get; }

    public string FileName => this.Dem.Info.FileName;

    public string FilePath => this.Dem.Info.FilePath;

    public string Format => this.Dem.Info.Format;

    /// <summary>What this file contributed to the project. Null until the panel has had a project to use it with.</summary>
    public DemCoverage? Coverage { get; private set; }

    /// <summary>Stamps the file with its place in the list, the CRS it is in, and what this project got from it.</summary>
    public void Refresh(int priority, DemCoverage? coverage)
    {
        DemRasterInfo info = Dem.Info;
        // Setting Priority and the three labels goes through the generated setters, so bindings
        // update. Coverage is a plain property and raises no change of its own.
        Priority = priority;
        Coverage = coverage;
        CrsLabel = DemDescriptions.CrsLabel(info);
        CellSizeLabel = DemDescriptions.CellSizeLabel(info);
        CoverageLabel = DemDescriptions.CoverageLabel(coverage);
    }

    /// <summary>Where this file is in the list of DEMs.</summary>
    [ObservableProperty]
    private int _priority;

    [ObservableProperty]
    private string _crsLabel = string.Empty;

    [ObservableProperty]
    private string _cellSizeLabel = string.Empty;

    [ObservableProperty]
    private string _coverageLabel = string.Empty;
}
