/*
 * Turns inversion models into a KML document of coloured vertical polygons, with one folder per
 * survey line. Models are filtered by inversion name and grouped by line number. Each line's
 * stations, sorted by profile distance, get layer tops computed downward from their elevation.
 * Neighbouring stations are then joined layer by layer into four-sided cells, each tagged with a
 * mean resistivity and a style id. Colours are chosen from the log-scaled colour bar range only
 * after every line is built, and then the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using TEMImager;
using TEMImager.Services;

public static class KmlExporter
{
    /// <summary>
    /// Shared by every call and replaced at the start of each export with the palette named in the
    /// user settings, before any colour is looked up.
    /// </summary>
    static OxyPlot.OxyPalette _palette = OxyPlot.OxyPalettes.Jet(256);

    /// <summary>
    /// Reorders the bytes as alpha, blue, green, red; for example, opaque red (A 255, R 255, G 0, B
    /// 0) becomes FF0000FF.
    /// </summary>
    static string ColorToKmlHex(OxyPlot.OxyColor color)
    {
        // KML color: aabbggrr
        return $"{color.A:X2}{color.B:X2}{color.G:X2}{color.R:X2}";
    }

    static bool IsValidLatLon(double lon, double lat)
    {
        // Bounds are inclusive, so exact poles and ±180 pass, while NaN fails every comparison and
        // is rejected.
        return lon >= -180 && lon <= 180 && lat >= -90 && lat <= 90;
    }

    /// <summary>
    /// Returns a list holding the written path, or an empty list when no line has two valid
    /// stations with layers; unless suppressed, a message box reports either outcome.
    /// </summary>
    public static List<string> ExportInterpolatedGridToKml(string filePath, Project project, TEMProjectService temProjectService, int? lineFilter = null, string inversionNameFilter = null, bool showMessageBox = true)
    {
        var userSettings = UserSettings.Instance;
        _palette = PlottingHelper.GetPaletteByName(userSettings.ColorbarSettings.SelectedColormapName);

        var filteredModels = temProjectService.InversionModels.AsEnumerable();
        // A null, empty or whitespace filter keeps every inversion model.
        if (!string.IsNullOrWhiteSpace(inversionNameFilter))
            filteredModels = filteredModels.Where(m => m.InversionName == inversionNameFilter);

        var lines = filteredModels
            .GroupBy(m => m.LineNumber)
            .OrderBy(g => g.Key)
            .ToList();

        var outputFiles = new List<string>();

        // Counts across all lines, so every style id in the document is distinct.
        int polyIndex = 0;

        var linePolyStyles = new List<(int, List<(double, string, List<string>)>)>();

        foreach (var lineGroup in lines)
        {
            var segments = new List<(double, double, double, IList<double>, IList<double>)>(); // (Lon, Lat, UTMz, Resistivity, Thickness)

            foreach (var model in lineGroup.OrderBy(m => m.ProfileLocalDistance))
            {
                double lat = model.Latitude;
                double lon = model.Longitude;

                // Skipped stations do not count toward the two-station minimum below.
                if (!IsValidLatLon(lon, lat)) continue;

                var res = model.Resistivity ?? Array.Empty<double>();
                var th = new List<double>(model.Thickness ?? Array.Empty<double>());
                // A thickness list shorter than the resistivity list is padded with 20 per missing
                // layer, so every layer has a base; surplus thicknesses are never read.
                while (th.Count < res.Length)
                    th.Add(20);

                segments.Add((lon, lat, model.UTMz, res, th));
            }

            // At least two usable stations are needed to form any cell, so shorter lines get no
            // folder.
            if (segments.Count < 2) continue;

            // Stations keep the profile-distance order, and cells join neighbours in this order.
            int N = segments.Count;
            var tops = new List<double[]>(N);
            var ress = new List<IList<double>>(N);

            // The lowest layer base on the line; every height is lifted by it so that the deepest
            // point sits 5 above ground.
            double minBottom = double.MaxValue;

            for (int seg = 0; seg < N; seg++)
            {
                var res = segments[seg].Item4;
                var th = segments[seg].Item5;

                int layrs = res.Count;
                var top = new double[layrs + 1];
                top[0] = segments[seg].Item3;

                // Example: elevation 100 with thicknesses 10 and 20 gives tops 100, 90 and 70.
                for (int lyr = 1; lyr <= layrs; lyr++)
                    top[lyr] = top[lyr - 1] - th[lyr - 1];

                tops.Add(top);
                ress.Add(res);

                double bottom = top.Min();
                if (bottom < minBottom) minBottom = bottom;
            }

            // Cells between each consecutive station
            var cells = new List<(double, string, List<string>)>();
            for (int seg = 0; seg < N - 1; seg++)
            {
                var (lon1, lat1, utm1, res1, th1) = segments[seg];
                var (lon2, lat2, utm2, res2, th2) = segments[seg + 1];

                var top1 = tops[seg];
                var top2 = tops[seg + 1];
                var resL = ress[seg];
                var resR = ress[seg + 1];

                int layers1 = top1.Length - 1;
                int layers2 = top2.Length - 1;
                int layersMax = Math.Max(layers1, layers2);

                for (int lyr = 0; lyr < layersMax; lyr++)
                {
                    // When a station has fewer layers than its neighbour, both of its edges fall
                    // on its last base, so the cell narrows to a point on that side.
                    double ti1 = lyr < layers1 ? top1[lyr] : top1[layers1];
                    double tj1 = (lyr + 1) < top1.Length ? top1[lyr + 1] : top1.Last();
                    double ti2 = lyr < layers2 ? top2[lyr] : top2[layers2];
                    double tj2 = (lyr + 1) < top2.Length ? top2[lyr + 1] : top2.Last();

                    // Example: a top of 100 on a line whose minimum is 70 gives 100 − 70 + 5 = 35,
                    // used as height in the relativeToGround mode.
                    double a1 = ti1 - minBottom + 5;
                    double a2 = tj1 - minBottom + 5;
                    double b1 = ti2 - minBottom + 5;
                    double b2 = tj2 - minBottom + 5;

                    // A layer missing on one side reuses that station's deepest resistivity, or the
                    // other station's value when that station has none.
                    double resval = lyr < resL.Count ? resL[lyr] : resL.Count > 0 ? resL.Last() : resR[lyr];
                    // Neither fallback index overflows, because when one side has no layers,
                    // layersMax equals the other side's count.
                    double resval2 = lyr < resR.Count ? resR[lyr] : resR.Count > 0 ? resR.Last() : resL[lyr];

                    // Uses the arithmetic mean, not a log mean; for example, 10 and 1000 give 505.
                    double zmid = (resval + resval2) / 2;

                    // The ring runs down the left station, across to the right base, up the right
                    // station and back to the first point, which closes it as KML requires.
                    var coords = new List<string>(5)
                    {
                        FormattableString.Invariant($"{lon1:F7},{lat1:F7},{a1:F2}"),
                        FormattableString.Invariant($"{lon1:F7},{lat1:F7},{a2:F2}"),
                        FormattableString.Invariant($"{lon2:F7},{lat2:F7},{b2:F2}"),
                        FormattableString.Invariant($"{lon2:F7},{lat2:F7},{b1:F2}"),
                        FormattableString.Invariant($"{lon1:F7},{lat1:F7},{a1:F2}") // close polygon
                    };

                    var styleId = $"res{polyIndex++}";

                    cells.Add((zmid, styleId, coords));
                }
            }

            // A line whose stations all lack layers yields no cells and is left out.
            if (cells.Count > 0)
                linePolyStyles.Add((lineGroup.Key, cells));
        }

        if (!linePolyStyles.Any())
        {
            if (showMessageBox)
                System.Windows.Forms.MessageBox.Show("No valid lines found for KML export.", "KML Export", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return outputFiles;
        }

        // Prepare color ramp
        double minLog = Math.Log10(userSettings.ColorbarSettings.MinValue);
        double maxLog = Math.Log10(userSettings.ColorbarSettings.MaxValue);

        // Write KML file
        using (var sw = new StreamWriter(filePath))
        {
            sw.WriteLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
            sw.WriteLine(@"<kml xmlns=""http://www.opengis.net/kml/2.2"" xmlns:gx=""http://www.google.com/kml/ext/2.2"">");
            sw.WriteLine(@"  <Document>");
            sw.WriteLine(@"    <name>Resistivity Models</name>");

            foreach (var (lineKey, polys) in linePolyStyles)
            {
                sw.WriteLine($"    <Folder><name>Line {lineKey}</name>");
                foreach (var (resVal, styleId, coords) in polys)
                {
                    // Style entry
                    double zval = Math.Log10(resVal);
                    // Example: limits 1 and 1000 give a log range of 0 to 3; a cell of 10 has log
                    // 1 and maps to round(1/3 × 255) = 85 in a 256-colour palette.
                    int paletteIdx = (int)Math.Round((zval - minLog) / (maxLog - minLog) * (_palette.Colors.Count - 1));
                    // Values outside the colour bar limits take the end colours.
                    paletteIdx = Math.Clamp(paletteIdx, 0, _palette.Colors.Count - 1);
                    string colorHex = ColorToKmlHex(_palette.Colors[paletteIdx]);

                    // Each style is written just before the placemark that references it, inside
                    // that line's folder.
                    sw.WriteLine(@"      <Style id=""" + styleId + @""">");
                    sw.WriteLine(@"        <PolyStyle>");
                    sw.WriteLine(@"          <color>" + colorHex + @"</color>");
                    // With outlines off, adjacent cells show no border lines.
                    sw.WriteLine(@"          <outline>0</outline>");
                    sw.WriteLine(@"        </PolyStyle>");
                    sw.WriteLine(@"      </Style>");

                    sw.WriteLine(@"      <Placemark>");
                    sw.WriteLine(@"        <styleUrl>#" + styleId + @"</styleUrl>");
                    sw.WriteLine(@"        <Polygon>");
                    sw.WriteLine(@"          <altitudeMode>relativeToGround</altitudeMode>");
                    sw.WriteLine(@"          <outerBoundaryIs>");
                    sw.WriteLine(@"            <LinearRing>");
                    sw.WriteLine(@"              <coordinates>");
                    foreach (var coord in coords)
                    {
                        sw.WriteLine(@"                " + coord);
                    }
                    sw.WriteLine(@"              </coordinates>");
                    sw.WriteLine(@"            </LinearRing>");
                    sw.WriteLine(@"          </outerBoundaryIs>");
                    sw.WriteLine(@"        </Polygon>");
                    sw.WriteLine(@"      </Placemark>");
                }
                sw.WriteLine(@"    </Folder>");
            }

            sw.WriteLine(@"  </Document>");
            sw.WriteLine(@"</kml>");
        }

        // The using block has closed the file before its path is added.
        outputFiles.Add(filePath);

        if (showMessageBox)
            System.Windows.Forms.MessageBox.Show("KML file exported: " + filePath, "KML Export", MessageBoxButtons.OK, MessageBoxIcon.Information);

        return outputFiles;
    }
}
