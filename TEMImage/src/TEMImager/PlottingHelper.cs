/*
 * Draws measured and forward-fit data against time for one or more data sets onto a SkiaSharp
 * OxyPlot view, either as dB/dt values or converted to apparent resistivity. PlotInversionData
 * builds a fresh PlotModel with log-log axes whose limits come from UserSettings, then adds, per
 * data set, a forward line, sign-split scatter points and error bars, and finally binds and
 * refreshes the view. The class also maps palette names to 256-colour OxyPalettes and defines a
 * rectangle bar item that carries a resistivity.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace TEMImager
{
    class PlottingHelper
    {
        private static OxyPlot.SkiaSharp.Wpf.PlotView _lmPlotView=new PlotView();
        private static OxyPlot.SkiaSharp.Wpf.PlotView _hmPlotView
            = new PlotView();

        public static void PlotInversionData(
            OxyPlot.SkiaSharp.Wpf.PlotView dataPlot,
            IList<DataSet> dataSets,
            bool useRhoa)
        {
            // Null or empty input returns at once and leaves the current plot model in place.
            if (dataSets == null || dataSets.Count == 0)
            { return; }

            var us = UserSettings.Instance;

            // Reset existing model (no title on plot itself)
            dataPlot.Model = null;
            var model = new PlotModel
            {
                Background = OxyColors.White
            };

            // Axes
            model.Axes.Add(new LogarithmicAxis
            {
                Position = AxisPosition.Bottom,
                Title = $"Time (s)",
                Minimum = us.Voltage_Plot_AxisSettings.XAxisMin,
                Maximum = us.Voltage_Plot_AxisSettings.XAxisMax,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = "0e00"
            });

            model.Axes.Add(new LogarithmicAxis
            {
                Position = AxisPosition.Left,
                Title = useRhoa ? "ρₐ (Ω·m)" : "dB/dt (V/Am⁴)",
                Minimum = useRhoa ? us.Rhoa_Plot_AxisSettings.YAxisMin : us.Voltage_Plot_AxisSettings.YAxisMin,
                Maximum = useRhoa ? us.Rhoa_Plot_AxisSettings.YAxisMax : us.Voltage_Plot_AxisSettings.YAxisMax,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = useRhoa ? null : "0e00"
            });

            // Color palette per dataset
            var seriesColors = new[]
                {
                OxyColors.Black, OxyColors.DarkGreen,
                OxyColors.DarkOrange, OxyColors.Purple, OxyColors.Brown
            };

            for (int idx = 0; idx < dataSets.Count; idx++)
            {
                // Each time is the geometric mean of its open and close times, e.g. 1e-5 and 4e-5
                // give sqrt(4e-10) = 2e-5. Zip stops at the shorter list, and the loops below
                // index Datafwr, DataInput and DataSTD up to that count, so each must be at least
                // that long.
                var d = dataSets[idx];
                // Colours cycle by index modulo 5, e.g. the seventh data set (idx 6) gets 6 % 5 =
                // 1, DarkGreen.
                var color = seriesColors[idx % seriesColors.Length];

                // Geometric mean time
                var times = d.TimeOpen
                    .Zip(d.TimeClose, (o, c) => Math.Sqrt(o * c))
                    .ToList();

                // FWR values & inputs
                var fwr = d.Datafwr;
                var dataInput = d.DataInput;

                // Convert to Rhoa if needed
                if (useRhoa)
                {
                    // The conversion is fed magnitudes, so the sign is lost here; only Item1 of
                    // each dBdt2Rhoa result is used.
                    double[] absFwr = fwr.Select(Math.Abs).ToArray();
                    double[] absInput = dataInput.Select(Math.Abs).ToArray();
                    fwr = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(
                              absFwr, times.ToArray(), 1, 1)
                          .Item1.ToList();
                    dataInput = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(
                              absInput, times.ToArray(), 1, 1)
                          .Item1.ToList();
                }

                // Forward-fit line
                var lineSeries = new LineSeries
                {
                    Title = (idx == 0)
                               ? $"LM_FWR{idx + 1}"
                               : $"HM_FWR{idx + 1}",
                    Color = color,
                    StrokeThickness = 1,
                    MarkerType = MarkerType.None
                };
                // Only the first data set is titled LM, every later one HM, with a 1-based suffix:
                // idx 0 gives LM_FWR1, idx 1 gives HM_FWR2. Magnitudes are plotted because a
                // logarithmic axis cannot show values at or below zero.
                for (int i = 0; i < times.Count; i++)
                    lineSeries.Points.Add(new DataPoint(times[i], Math.Abs(fwr[i])));
                model.Series.Add(lineSeries);

                var scatterPos = new ScatterSeries
                {
                    Title = (idx == 0) ? $"LM_POS{idx + 1}" : $"HM_POS{idx + 1}",
                    MarkerType = MarkerType.Square,
                    MarkerSize = 3,
                    MarkerFill = color
                };

                var scatterNeg = new ScatterSeries
                {
                    Title = (idx == 0) ? $"LM_NEG{idx + 1}" : $"HM_NEG{idx + 1}",
                    MarkerType = MarkerType.Triangle,
                    MarkerSize = 3,
                    MarkerFill = color
                };

                for (int i = 0; i < times.Count; i++)
                {
                    double y = Math.Abs(dataInput[i]);
                    var pt = new ScatterPoint(x: times[i], y: y, value: double.NaN, size: double.NaN, tag: null);

                    // The sign comes from the raw d.DataInput, not dataInput, because in
                    // resistivity mode the converted values were built from magnitudes; zero
                    // counts as positive and is drawn as a square, negatives as triangles.
                    if (d.DataInput[i] >= 0)
                        scatterPos.Points.Add(pt);
                    else
                        scatterNeg.Points.Add(pt);
                }
                model.Series.Add(scatterPos);
                model.Series.Add(scatterNeg);


                // Error bars via DataPointSeries poly‑line
                var errSeries = new LineSeries
                {
                    Title = (idx == 0)? $"LM_ERR{idx + 1}": $"HM_ERR{idx + 1}",
                    Color = color,
                    StrokeThickness = 2,
                    LineStyle = LineStyle.Solid
                };

                for (int i = 0; i < times.Count; i++)
                {
                    double x = times[i];
                    double y = Math.Abs(dataInput[i]);
                    double e = d.DataSTD[i];

                    // Bars are multiplicative, so they look symmetric on the log axis: y = 100
                    // with e = 0.1 spans 100 / 1.1 ≈ 90.9 to 110.
                    double high = y * (1 + e);
                    double low = y / (1 + e);
                    errSeries.Points.Add(new DataPoint(x, low));
                    errSeries.Points.Add(new DataPoint(x, high));
                    // The undefined point breaks the line so each bar is drawn as its own vertical
                    // segment.
                    errSeries.Points.Add(DataPoint.Undefined);
                }
                model.Series.Add(errSeries);
            }

            // Finally bind to the UI and refresh
            dataPlot.Model = model;
            // Passing true makes OxyPlot re-read the series data instead of only redrawing.
            dataPlot.InvalidatePlot(true);
        }



        /// <summary>
        /// Adds a Resistivity value to OxyPlot's rectangle bar item, which is given by its x0, y0
        /// and x1, y1 corners.
        /// </summary>
        public class ResistivityBarItem : RectangleBarItem
        {
            public double Resistivity { get; set; }

            // Constructor matching boundary coordinates along x and y values at boundaries.
            public ResistivityBarItem(double x0, double y0, double x1, double y1, double resistivity)
                : base(x0, y0, x1, y1)
            {
                Resistivity = resistivity;
            }
        }

        public static OxyPalette GetPaletteByName(string paletteName)
        {
            // Names match exactly and case-sensitively; an unknown name or null falls to the
            // default branch and yields Jet. Every branch asks for 256 colours.
            switch (paletteName)
            {
                case "Jet":
                    return PlottingHelper.CreateJetPalette(256);

                case "Gray":
                    return OxyPalettes.Gray(256);

                case "Viridis":
                    return OxyPalettes.Viridis(256);

                case "Plasma":
                    return OxyPalettes.Plasma(256);

                case "CET-R1":
                    return new OxyPalette(ExternalPalette.CreateCetR1Palette(256));

                case "Turbo":
                    return PlottingHelper.CreateTurboPalette(256);

                case "Gist_ncar":
                    return PlottingHelper.CreateDistPalette(256);
                case "Rainbow":
                    return new OxyPalette(ExternalPalette.CreateRainbowPalette(256));
                default:
                    return PlottingHelper.CreateJetPalette(256);
            }
        }
        /// <summary>
        /// This and the two helpers below only wrap the colour lists returned by ExternalPalette in
        /// an OxyPalette, passing the colour count through.
        /// </summary>
        public static OxyPalette CreateTurboPalette(int colorCount)
        {
            var mapColors = ExternalPalette.CreateTurboPalette(colorCount);
            return new OxyPalette(mapColors);
        }

        public static OxyPalette CreateDistPalette(int colorCount)
        {
            var jetPalette = ExternalPalette.CreateDistNcarPalette(colorCount);
            return new OxyPalette(jetPalette);
        }

        public static OxyPalette CreateJetPalette(int colorCount)
        {
            var jetPalette = ExternalPalette.CreateCustomJetPalette(colorCount);
            return new OxyPalette(jetPalette);
        }
    }
}
