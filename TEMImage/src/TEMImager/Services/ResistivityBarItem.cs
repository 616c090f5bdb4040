/*
 * Extends OxyPlot's rectangle bar with a resistivity value stored alongside the bar's corner
 * coordinates.
 */
using LicenseSystem.NetAPI;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;
using TEMImager;

namespace TEMImager.Services;

// 1. 定義一個小類別來承載 Bar 的數值資訊
public class ResistivityBarItem : OxyPlot.Series.RectangleBarItem
{
    public double Resistivity { get; set; }
    /// <summary>
    /// The corners go unchanged to the base rectangle, and resistivity defaults to zero when
    /// omitted.
    /// </summary>
    public ResistivityBarItem(double x0, double y0, double x1, double y1, double resistivity = 0) : base(x0, y0, x1, y1)
    {
        Resistivity = resistivity;
    }
}
