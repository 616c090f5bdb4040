/*
 * Mutable per-station model: identifiers, profile position and map coordinates with optional
 * latitude and longitude, line and station numbers, layers, DOI, data fit and time. Layers starts
 * as an empty list, so a new instance never holds null there.
 */
using System;
using System.Collections.Generic;

namespace TEMImage.Shared.UI.Plot.ModelPlot.Entities;

public sealed class StationPlotModel
{
    public long ModelId { get; set; }
    public double ProfileCoordinate { get; set; }
    public double XCoordinate { get; set; }
    public double YCoordinate { get; set; }
    public double ZCoordinate { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int LineNumber { get; set; }
    public int StationNumber { get; set; }
    public List<ResistivityLayer> Layers { get; set; } = new();
    public double DOI { get; set; }
    public double DataFit { get; set; }
    public DateTime Time { get; set; }
}
