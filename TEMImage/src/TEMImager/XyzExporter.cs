/*
 * Writes a project's station readings and its 1D inversion models to text files. ExportDataToXyz
 * writes one fixed-width row per station. Its header comes from TEMProjectService.GetRxTxSpecs, or
 * from the first station when that returns null. The four model exporters all filter
 * TEMProjectService.InversionModels by an optional line number and inversion name. They then write
 * fixed-width XYZ rows, a right-aligned DAT table with one row per layer, a VTK file of vertical
 * line cells, or one VTK curtain of quad cells per survey line. The curtain export uses
 * SmoothMedian3 and InterpolateClamped to clip cells, and numbers are formatted with the current
 * culture.
 */
using System.IO;
using System.Text;

namespace TEMImager;

using System;
using System.Collections.Generic;
using System.Linq;
using TEMImager.Services;


/// <summary>
/// Provides functionality to export TEM Imager project data and inversion models
/// to XYZ, DAT and VTK formats.
/// </summary>
public static class XyzExporter
{
    /// <summary>
    /// Centres value in a field of width characters, putting any odd spare space on the right:
    /// "abc" at width 8 has padding 5, so pad1 is 2 + 3 = 5, PadLeft(5) gives "  abc" and
    /// PadRight(8) gives "  abc   ".
    /// </summary>
    private static string Center(string value, int width)
    {
        int padding = width - value.Length;
        // A value as long as or longer than the width is returned whole, without truncation, so
        // that row ends up wider than its header column.
        if (padding <= 0) return value;
        int pad1 = padding / 2 + value.Length;
        return value.PadLeft(pad1).PadRight(width);
    }

    /// <summary>
    /// Builds a label such as "WGS84 UTM zone 33N, EPSG:32633" for the model XYZ header, or returns
    /// an empty string when no zone can be found.
    /// </summary>
    private static string GetProjectionSummary(Project project, TEMProjectService temProjectService, int? lineFilter = null)
    {
        // The zone stored in the receiver and transmitter specs is used first; the line filter is
        // passed through so the specs of that line are asked for.
        var rxSpecs = temProjectService.GetRxTxSpecs(lineFilter)?.RxTxSpecs;
        int zoneNum = rxSpecs?.UTMZone ?? 0;
        string zoneLetter = rxSpecs?.UTMZoneLetter ?? string.Empty;

        // If the specs give no usable zone number or letter, the zone is derived from the first
        // station that has finite, non-zero latitude and longitude.
        if (zoneNum <= 0 || string.IsNullOrWhiteSpace(zoneLetter))
        {
            var firstStation = project.StationDataList.FirstOrDefault(station =>
                double.IsFinite(station.Lat) && double.IsFinite(station.Long) &&
                Math.Abs(station.Lat) > 0 && Math.Abs(station.Long) > 0);
            if (firstStation != null)
            {
                // A fresh converter is made for each call; only its zone number and letter are
                // used here, not the easting and northing.
                var utm = new LatLngUTMConverter("WGS 84").convertLatLngToUtm(firstStation.Lat, firstStation.Long);
                zoneNum = utm.ZoneNumber;
                zoneLetter = utm.ZoneLetter;
            }
        }

        // With no zone from either source, the caller leaves the projection out of the header.
        if (zoneNum <= 0)
            return string.Empty;

        // UTM latitude bands N to X lie in the northern hemisphere and C to M in the southern, so
        // a letter at or after 'N' means north. A missing letter is treated as north.
        bool isNorth = string.IsNullOrWhiteSpace(zoneLetter) || char.ToUpperInvariant(zoneLetter[0]) >= 'N';
        string hem = isNorth ? "N" : "S";
        // WGS 84 UTM EPSG codes are 32600 plus the zone for the north and 32700 plus the zone for
        // the south, so zone 33 south gives 32733.
        int epsg = (isNorth ? 32600 : 32700) + zoneNum;

        return $"WGS84 UTM zone {zoneNum}{hem}, EPSG:{epsg}";
    }

    /// <summary>
    /// Writes one row per station, visiting survey lines in TEMProjectService.SurveyLines order.
    /// Each row has 11 fixed columns, then Ch1 dB/dt and stdF, then Ch2 dB/dt and stdF. The project
    /// must have at least one station, because several header blocks read StationDataList[0].
    /// </summary>
    public static void ExportDataToXyz(string filePath, Project project, TEMProjectService temProjectService)
    {
        // The widest channel 1 and channel 2 voltage lists across all stations set how many gate
        // columns each channel gets; DefaultIfEmpty keeps Max from throwing when no channel with
        // that ID exists.
        int maxCh1 = project.StationDataList.SelectMany(s => s.Channels).Where(c => c.ChannelID == 1).Select(c => c.VoltageValues.Count).DefaultIfEmpty(0).Max();
        int maxCh2 = project.StationDataList.SelectMany(s => s.Channels).Where(c => c.ChannelID == 2).Select(c => c.VoltageValues.Count).DefaultIfEmpty(0).Max();

        // columns and widths are parallel lists, and every later row must append exactly one field
        // per entry in the same order, because colIdx walks widths in step with the appends.
        var columns = new List<string> { "/Project", "Date", "Time", "Line", "StationNo", "StbFileName", "Latitude", "Longitude", "Elevation", "TxCur_Ch1", "TxCur_Ch2" };
        var widths = new List<int> { 20, 12, 15, 8, 10, 22, 15, 15, 12, 15, 15 };

        // With maxCh1 = 3 and maxCh2 = 2, the four loops add 3 + 3 + 2 + 2 columns, giving 21
        // columns in all.
        for (int i = 1; i <= maxCh1; i++)
        {
            columns.Add($"dbdt{i:000}_Ch1");
            widths.Add(15);
        }

        for (int i = 1; i <= maxCh1; i++)
        {
            columns.Add($"stdF{i:000}_Ch1");
            widths.Add(15);
        }

        for (int i = 1; i <= maxCh2; i++)
        {
            columns.Add($"dbdt{i:000}_Ch2");
            widths.Add(15);
        }

        for (int i = 1; i <= maxCh2; i++)
        {
            columns.Add($"stdF{i:000}_Ch2");
            widths.Add(15);
        }

        // The file is created or overwritten at once and closed at the end of the method; if an
        // exception is thrown later, any header lines already written stay in the file.
        using var sw = new StreamWriter(filePath);
        // The entry assembly version goes in the header, with "unknown" when there is no entry
        // assembly or version.
        var appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

        // Write the header information
        sw.WriteLine($"/TEMImage_Beta by GarviTor,  version: " + appVersion);
        sw.WriteLine("/Unit dB/dt: [V/(A*m4)]");
        sw.WriteLine("/Dummy dB/dt: 99999, stdF: 99999");
        sw.WriteLine();

        // Called without a line filter, so one set of specs supplies the geometry, waveform, gate
        // and filter blocks for the whole file.
        var rxSpecs = temProjectService.GetRxTxSpecs()?.RxTxSpecs;

        // Each array element is read only if the array is long enough, and a short array gives 0
        // for that value.
        sw.WriteLine("/[Geometry Info]");
        if (rxSpecs != null)
        {
            double txLoopX = rxSpecs.TxLoopXYlength.Length > 0 ? rxSpecs.TxLoopXYlength[0] : 0;
            double txLoopY = rxSpecs.TxLoopXYlength.Length > 1 ? rxSpecs.TxLoopXYlength[1] : 0;
            double txLoopZ = rxSpecs.TxLoopXYZPos.Length > 2 ? rxSpecs.TxLoopXYZPos[2] : 0;
            double rxCoilX = rxSpecs.RxCoilXYZPos.Length > 0 ? rxSpecs.RxCoilXYZPos[0] : 0;
            sw.WriteLine($"/LoopX (m): {txLoopX}");
            sw.WriteLine($"/LoopY (m): {txLoopY}");
            sw.WriteLine($"/LoopZ (m): {txLoopZ}");
            sw.WriteLine($"/LoopArea (m2): {rxSpecs.TxLoopArea}");
            sw.WriteLine($"/LoopTurns : {rxSpecs.NTurnsTxLoop}");
            sw.WriteLine($"/RXcoil X-Position (m): {rxCoilX}");
            sw.WriteLine();
        }
        else
        {
            // Fallback when no specs exist: the first station's own loop geometry fills the block.
            // Here TxLoopXYZPos and RxLoopXYZPos are indexed without length checks.
            var firstStation = project.StationDataList[0];
            sw.WriteLine($"/LoopX (m): {firstStation.LoopX}");
            sw.WriteLine($"/LoopY (m): {firstStation.LoopY}");
            sw.WriteLine($"/LoopZ (m): {firstStation.TxLoopXYZPos[2]}");
            sw.WriteLine($"/LoopArea (m2): {firstStation.TxloopArea}");
            sw.WriteLine($"/LoopTurns : {firstStation.NTurnsTxLoop}");
            sw.WriteLine($"/RXcoil X-Position (m): {firstStation.RxLoopXYZPos[0]}");
            sw.WriteLine();
        }

        // Channel 1 is written under the LM labels and channel 2 under the HM labels, both in the
        // specs branch and in the per-station fallback.
        sw.WriteLine("/[Waveform Info]");
        if (rxSpecs != null)
        {
            // In the specs branch, empty arrays leave their line out. In the fallback, only null
            // arrays do, so an empty array there still writes a label with nothing after it.
            if (rxSpecs.LMWaveformTime.Any()) sw.WriteLine("/LM_WaveformTime:      " + string.Join(",", rxSpecs.LMWaveformTime));
            if (rxSpecs.LMWaveformAmplitude.Any()) sw.WriteLine("/LM_WaveformAmplitude: " + string.Join(",", rxSpecs.LMWaveformAmplitude));
            if (rxSpecs.HMWaveformTime.Any()) sw.WriteLine("/HM_WaveformTime:      " + string.Join(",", rxSpecs.HMWaveformTime));
            if (rxSpecs.HMWaveformAmplitude.Any()) sw.WriteLine("/HM_WaveformAmplitude: " + string.Join(",", rxSpecs.HMWaveformAmplitude));
            sw.WriteLine();
        }
        else
        {
            // The waveform fallback reads the first station's channel 1 and 2, and either channel
            // may be missing, in which case its lines are skipped.
            var firstStation = project.StationDataList[0];
            var ch1 = firstStation.Channels.FirstOrDefault(c => c.ChannelID == 1);
            var ch2 = firstStation.Channels.FirstOrDefault(c => c.ChannelID == 2);
            if (ch1?.WaveformTime != null) sw.WriteLine("/LM_WaveformTime:      " + string.Join(",", ch1.WaveformTime));
            if (ch1?.WaveformAmplitude != null) sw.WriteLine("/LM_WaveformAmplitude: " + string.Join(",", ch1.WaveformAmplitude));
            if (ch2?.WaveformTime != null) sw.WriteLine("/HM_WaveformTime:      " + string.Join(",", ch2.WaveformTime));
            if (ch2?.WaveformAmplitude != null) sw.WriteLine("/HM_WaveformAmplitude: " + string.Join(",", ch2.WaveformAmplitude));
            sw.WriteLine();
        }

        // Gate open, close and centre times follow the same rules as the waveform block, with
        // channel 1 as LM and channel 2 as HM.
        sw.WriteLine("/[Gate Times]");
        if (rxSpecs != null)
        {
            if (rxSpecs.LM_GateOpenTime.Any()) sw.WriteLine("/LM_GateOpenTime:   " + string.Join(",", rxSpecs.LM_GateOpenTime));
            if (rxSpecs.LM_GateCloseTime.Any()) sw.WriteLine("/LM_GateCloseTime:  " + string.Join(",", rxSpecs.LM_GateCloseTime));
            if (rxSpecs.LM_GateCentreTime.Any()) sw.WriteLine("/LM_GateCentreTime: " + string.Join(",", rxSpecs.LM_GateCentreTime));
            if (rxSpecs.HM_GateOpenTime.Any()) sw.WriteLine("/HM_GateOpenTime:   " + string.Join(",", rxSpecs.HM_GateOpenTime));
            if (rxSpecs.HM_GateCloseTime.Any()) sw.WriteLine("/HM_GateCloseTime:  " + string.Join(",", rxSpecs.HM_GateCloseTime));
            if (rxSpecs.HM_GateCentreTime.Any()) sw.WriteLine("/HM_GateCentreTime: " + string.Join(",", rxSpecs.HM_GateCentreTime));
            sw.WriteLine();
        }
        else
        {
            var firstStation = project.StationDataList[0];
            var ch1 = firstStation.Channels.FirstOrDefault(c => c.ChannelID == 1);
            var ch2 = firstStation.Channels.FirstOrDefault(c => c.ChannelID == 2);
            if (ch1?.GateOpenTime != null) sw.WriteLine("/LM_GateOpenTime:   " + string.Join(",", ch1.GateOpenTime));
            if (ch1?.GateCloseTime != null) sw.WriteLine("/LM_GateCloseTime:  " + string.Join(",", ch1.GateCloseTime));
            if (ch1?.GateCentreTime != null) sw.WriteLine("/LM_GateCentreTime: " + string.Join(",", ch1.GateCentreTime));
            if (ch2?.GateOpenTime != null) sw.WriteLine("/HM_GateOpenTime:   " + string.Join(",", ch2.GateOpenTime));
            if (ch2?.GateCloseTime != null) sw.WriteLine("/HM_GateCloseTime:  " + string.Join(",", ch2.GateCloseTime));
            if (ch2?.GateCentreTime != null) sw.WriteLine("/HM_GateCentreTime: " + string.Join(",", ch2.GateCentreTime));
            sw.WriteLine();
        }

        sw.WriteLine("/[1st Order Filters]");
        // Unlike the blocks above, this also falls back to the first station's channel 1 when the
        // specs exist but hold no first-order filter cutoffs.
        if (rxSpecs != null && rxSpecs.LPFilter_1order.Any())
        {
            sw.WriteLine("/Cutoff Frequencies: " + string.Join(",", rxSpecs.LPFilter_1order));
        }
        else
        {
            var firstStation = project.StationDataList[0];
            var ch1 = firstStation.Channels.FirstOrDefault(c => c.ChannelID == 1);
            if (ch1?.FirstOrder_LPFilters != null)
            {
                sw.WriteLine("/Cutoff Frequencies: " + string.Join(",", ch1.FirstOrder_LPFilters));
            }
        }

        sw.WriteLine();

        var firstStationGlobal = project.StationDataList[0];
        var ch1Global = firstStationGlobal.Channels.FirstOrDefault(c => c.ChannelID == 1);
        var ch2Global = firstStationGlobal.Channels.FirstOrDefault(c => c.ChannelID == 2);

        // The header line is centred with the same widths as the data, so each name sits over its
        // column.
        var headerLine = new StringBuilder();
        for (int i = 0; i < columns.Count; i++)
        {
            headerLine.Append(Center(columns[i], widths[i]));
        }

        sw.WriteLine(headerLine.ToString());

        // Write data
        foreach (var line in temProjectService.SurveyLines)
        {
            // Station IDs of the line are de-duplicated and sorted as strings, so "10" sorts
            // before "2".
            var stationsInLine = temProjectService.GetStationStackData(line.LineNumber).Select(s => s.StationId).Distinct().OrderBy(id => id);

            foreach (var stationId in stationsInLine)
            {
                // The stack's string ID is matched against the station's numeric StationID
                // converted to text, and stack entries with no matching station are skipped.
                var station = project.StationDataList.FirstOrDefault(s => s.StationID.ToString() == stationId);
                if (station == null) continue;

                // Every exported station must have both channels, otherwise the export stops with
                // InvalidOperationException and leaves a partly written file.
                var ch1 = station.Channels.FirstOrDefault(c => c.ChannelID == 1) ?? throw new InvalidOperationException($"Station {stationId} missing Ch1");
                var ch2 = station.Channels.FirstOrDefault(c => c.ChannelID == 2) ?? throw new InvalidOperationException($"Station {stationId} missing Ch2");

                var lineInfo = new StringBuilder();
                lineInfo.Append(Center(project.ProjectName ?? "", widths[0]));
                // Date and time are written with the DateTime custom formats; the time uses dots
                // between hours, minutes, seconds and six fractional digits.
                lineInfo.Append(Center(station.StationdateTime.ToString("yyyyMMdd"), widths[1]));
                lineInfo.Append(Center(station.StationdateTime.ToString("HH.mm.ss.ffffff"), widths[2]));
                lineInfo.Append(Center(line.LineNumber.ToString(), widths[3]));
                // StationNo is written as StationID plus one, so StationID 0 appears as 1.
                lineInfo.Append(Center((station.StationID + 1).ToString(), widths[4]));
                // The .stb file name is left-aligned and padded on the right rather than centred.
                lineInfo.Append((station.StationName + ".stb").PadRight(widths[5]));
                lineInfo.Append(Center(station.Lat.ToString("F7"), widths[6]));
                lineInfo.Append(Center(station.Long.ToString("F7"), widths[7]));
                lineInfo.Append(Center(station.Elevation.ToString("F2"), widths[8]));
                lineInfo.Append(Center(ch1.TxCurrent.ToString("F2"), widths[9]));
                lineInfo.Append(Center(ch2.TxCurrent.ToString("F2"), widths[10]));

                // Column 11 is the first gate column, right after the fixed columns 0 to 10.
                int colIdx = 11;
                
                for (int i = 0; i < ch1.VoltageValues.Count; i++)
                {
                    lineInfo.Append(Center(ch1.VoltageValues[i].ToString("E5"), widths[colIdx++]));
                }
                // Stations with fewer gates than the widest one are padded with blank fields, so
                // the later stdF and Ch2 blocks still line up under their headers.
                for (int i = ch1.VoltageValues.Count; i < maxCh1; i++)
                {
                    lineInfo.Append(new string(' ', widths[colIdx++]));
                }

                for (int i = 0; i < ch1.DataStd.Count; i++)
                {
                    lineInfo.Append(Center(ch1.DataStd[i].ToString("E5"), widths[colIdx++]));
                }
                for (int i = ch1.DataStd.Count; i < maxCh1; i++)
                {
                    lineInfo.Append(new string(' ', widths[colIdx++]));
                }

                for (int i = 0; i < ch2.VoltageValues.Count; i++)
                {
                    lineInfo.Append(Center(ch2.VoltageValues[i].ToString("E5"), widths[colIdx++]));
                }
                for (int i = ch2.VoltageValues.Count; i < maxCh2; i++)
                {
                    lineInfo.Append(new string(' ', widths[colIdx++]));
                }

                for (int i = 0; i < ch2.DataStd.Count; i++)
                {
                    lineInfo.Append(Center(ch2.DataStd[i].ToString("E5"), widths[colIdx++]));
                }
                for (int i = ch2.DataStd.Count; i < maxCh2; i++)
                {
                    lineInfo.Append(new string(' ', widths[colIdx++]));
                }

                sw.WriteLine(lineInfo.ToString());
            }
        }
    }

    /// <summary>
    /// Writes one fixed-width row per inversion model: position, DOI, data fit and layer count,
    /// then resistivities, thicknesses, and depths to the top and bottom of each layer, with 99999
    /// for any missing value. Models are grouped by line in ascending order, then by inversion
    /// name, then sorted by profile distance.
    /// </summary>
    public static void ExportModelToXyz(string filePath, Project project, TEMProjectService temProjectService, int? lineFilter = null, string? inversionNameFilter = null, bool showMessageBox = true)
    {
        // The filters are deferred LINQ queries over InversionModels, so each use below runs them
        // again on the current collection.
        IEnumerable<InversionModel> inversionModels = temProjectService.InversionModels.AsEnumerable();
        if (lineFilter.HasValue)
        {
            inversionModels = inversionModels.Where(m => m.LineNumber == lineFilter.Value);
        }
        if (!string.IsNullOrWhiteSpace(inversionNameFilter))
        {
            inversionModels = inversionModels.Where(m => m.InversionName == inversionNameFilter);
        }

        // The layer-column count comes from the model with the most resistivity values. Models
        // with null or empty resistivity count as zero layers.
        int maxNumLayers = inversionModels.Where(m => m.Resistivity != null && m.Resistivity.Any()).Select(m => m.Resistivity!.Length).DefaultIfEmpty(0).Max();

        // StationNo is at least 16 characters wide, and wider when a stack entry's StationId is
        // longer; the 16 floor is larger than the 9 characters of the header name.
        int maxStationNoWidth = Math.Max(
            Math.Max("StationNo".Length, (temProjectService.StationStackData?.Where(s => s != null).Select(s => (s.StationId ?? string.Empty).Length) ?? Enumerable.Empty<int>()).DefaultIfEmpty(0).Max()),
            16);

        // With maxNumLayers = 4 the loops below add 4 Res, 3 Thick, 3 Depth_Top and 3 Depth_Bottom
        // columns, giving 8 + 13 = 21 columns.
        var columns = new List<string> { "Line", "StationNo", "X", "Y", "Z", "DOI", "DataResidual", "NumLayers" };
        var widths = new List<int> { 16, maxStationNoWidth, 15, 15, 15, 15, 15, 10 };

        // One fewer thickness and depth column than layers is written, since the last layer has no
        // bottom interface in these columns.
        for (int i = 1; i <= maxNumLayers; i++)
        {
            columns.Add($"Res_{i:000}");
            widths.Add(15);
        }

        for (int i = 1; i <= maxNumLayers - 1; i++)
        {
            columns.Add($"Thick_{i:000}");
            widths.Add(15);
        }

        for (int i = 1; i <= maxNumLayers - 1; i++)
        {
            columns.Add($"Depth_Top_{i:000}");
            widths.Add(18);
        }

        for (int i = 1; i <= maxNumLayers - 1; i++)
        {
            columns.Add($"Depth_Bottom_{i:000}");
            widths.Add(18);
        }

        // Filled with one line number per written row and used only to pick the message at the
        // end.
        var exportedLines = new List<int>();

        using (var sw = new StreamWriter(filePath))
        {
            var appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            // The projection label uses the same line filter as the models. When it is empty, the
            // Project line has no Projection part.
            var projection = GetProjectionSummary(project, temProjectService, lineFilter);
            sw.WriteLine($"/Resistivity Models exported by TEMimage, version: " + appVersion);
            sw.WriteLine($"/Unit Resistivity: [Ohm-m], Thickness: [m], Depth: [m]");
            sw.WriteLine($"/Dummy Resistivity:99999, Dummy Thickness: 99999, Dummy Depth: 99999");
            sw.WriteLine("/Project: " + (project.ProjectName ?? "unknown") + (string.IsNullOrWhiteSpace(projection) ? string.Empty : ", Projection: " + projection));
            var profileFilter = string.IsNullOrWhiteSpace(inversionNameFilter) ? "All" : inversionNameFilter;
            sw.WriteLine("/InversionName: " + profileFilter);

            var headerLine = new StringBuilder();
            for (int i = 0; i < columns.Count; i++)
            {
                headerLine.Append(Center(columns[i], widths[i]));
            }
            sw.WriteLine(headerLine.ToString());

            // Group by line, then by inversion name, ordered by profile distance
            foreach (var lineGroup in inversionModels.GroupBy(m => m.LineNumber).OrderBy(g => g.Key))
            {
                int lineNumber = lineGroup.Key;

                // Within a line, each inversion name is written as its own run of rows in profile
                // order, in the order the groups first appear.
                foreach (var profileGroup in lineGroup.GroupBy(m => m.InversionName))
                {
                    foreach (var model in profileGroup.OrderBy(m => m.ProfileLocalDistance))
                    {
                        // Each model is tied to its station stack entry by averaged-data ID. A
                        // model with no matching entry is left out of the file and not counted as
                        // exported.
                        var station = temProjectService.StationStackData.FirstOrDefault(s => s.AveragedDataId == model.AverageDataID);
                        if (station == null)
                        {
                            continue;
                        }

                        // col restarts at 0 for every row and advances once per appended field, so
                        // it always matches the header column being filled.
                        var sb = new StringBuilder();
                        int col = 0;
                        sb.Append(Center(lineNumber.ToString(), widths[col++]));
                        sb.Append(Center(station.StationId, widths[col++]));
                        sb.Append(Center(model.UTMx.ToString("F7"), widths[col++]));
                        sb.Append(Center(model.UTMy.ToString("F7"), widths[col++]));
                        sb.Append(Center(model.UTMz.ToString("F2"), widths[col++]));

                        // A missing DOI or data fit is written as 0.000, not as the 99999 dummy.
                        sb.Append(Center(model.DOI.GetValueOrDefault().ToString("F3"), widths[col++]));
                        sb.Append(Center(model.DataFit.GetValueOrDefault().ToString("F3"), widths[col++]));
                        int actualLayers = model.Resistivity?.Length ?? 0;
                        sb.Append(Center(actualLayers.ToString(), widths[col++]));

                        for (int i = 0; i < maxNumLayers; i++)
                        {
                            // Layers beyond this model's own count are written as the 99999 dummy,
                            // so every row has maxNumLayers resistivity fields.
                            string val = (model.Resistivity != null && i < model.Resistivity.Length) ? model.Resistivity[i].ToString("E5") : "99999";
                            sb.Append(Center(val, widths[col++]));
                        }

                        // Thickness columns; missing thicknesses are written as dummies
                        var interfaces = new List<double?>(maxNumLayers - 1);
                        for (int i = 0; i < maxNumLayers - 1; i++)
                        {
                            bool hasThickness = model.Thickness != null && i < model.Thickness.Length;
                            string thickStr = hasThickness ? model.Thickness![i].ToString("F3") : "99999";
                            // interfaces keeps each thickness, or null when missing, so the depth
                            // pass below can stop at the first gap.
                            interfaces.Add(hasThickness ? (double?)model.Thickness![i] : null);
                            sb.Append(Center(thickStr, widths[col++]));
                        }

                        // Depths of the layer tops and bottoms accumulated from the thicknesses
                        var topList = new List<double?>(maxNumLayers - 1);
                        var bottomList = new List<double?>(maxNumLayers - 1);
                        double accumulated = 0.0;
                        // Depths start at 0 at the surface and build up downwards from the
                        // thicknesses. With thicknesses 5, 10 and one missing, the tops are 0, 5
                        // and a dummy, and the bottoms are 5, 15 and a dummy.
                        bool hasGoodInterfaces = true;

                        for (int i = 0; i < maxNumLayers - 1; i++)
                        {
                            if (!hasGoodInterfaces || interfaces[i] == null)
                            {
                                topList.Add(null);
                                bottomList.Add(null);
                                hasGoodInterfaces = false; // Once a thickness is missing, all following depths are invalid
                                continue;
                            }

                            // A layer's top is the bottom of the layer above, so layer i runs from
                            // the sum of the first i thicknesses down to that sum plus its own
                            // thickness.
                            double topDepth = accumulated;
                            double bottomDepth = accumulated + interfaces[i]!.Value;
                            topList.Add(topDepth);
                            bottomList.Add(bottomDepth);
                            accumulated = bottomDepth;
                        }

                        // Write all Depth_Top then all Depth_Bottom
                        for (int i = 0; i < maxNumLayers - 1; i++)
                        {
                            // Null depths, whether from missing thicknesses or from following a
                            // gap, are written as 99999.
                            string topStr = topList[i].HasValue ? topList[i]!.Value.ToString("F3") : "99999";
                            sb.Append(Center(topStr, widths[col++]));
                        }

                        for (int i = 0; i < maxNumLayers - 1; i++)
                        {
                            string bottomStr = bottomList[i].HasValue ? bottomList[i]!.Value.ToString("F3") : "99999";
                            sb.Append(Center(bottomStr, widths[col++]));
                        }

                        // Track exported lines
                        exportedLines.Add(lineNumber);
                        // The row is written only after all its columns are built, so a skipped
                        // model leaves no partial line.
                        sw.WriteLine(sb.ToString());
                    }
                }
            }
        }
        // The message box is shown only on request, and the no-models message appears when every
        // model was filtered out or had no matching station.
        if (showMessageBox)
        {
            if (exportedLines.Count > 0)
                System.Windows.Forms.MessageBox.Show($"Exported xyz file is:\n{filePath}", "Export Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            else
                System.Windows.Forms.MessageBox.Show("No inversion models found to export.", "Export Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Writes one row per layer of every selected model: X, Y, mid-layer elevation, distance along
    /// the profile, surface elevation, mid-layer depth below the surface, resistivity and its
    /// base-10 log. Column widths come from a first pass that formats every value exactly as the
    /// writing pass does, and the fields are then right-aligned with two spaces between them.
    /// </summary>
    public static void ExportModelToDat(string filePath, Project project, TEMProjectService temProjectService, int? lineFilter = null, string? inversionNameFilter = null, bool showMessageBox = true)
    {
        IEnumerable<InversionModel> inversionModels = temProjectService.InversionModels.AsEnumerable();
        if (lineFilter.HasValue)
        {
            inversionModels = inversionModels.Where(m => m.LineNumber == lineFilter.Value);
        }
        if (!string.IsNullOrWhiteSpace(inversionNameFilter))
        {
            inversionModels = inversionModels.Where(m => m.InversionName == inversionNameFilter);
        }

        // Models are sorted by line and then by profile distance. Both passes below walk this
        // list, so it is materialised once.
        var sortedModels = inversionModels.OrderBy(m => m.LineNumber).ThenBy(m => m.ProfileLocalDistance).ToList();

        // Calculate cumulative local distances per line (fallback if ProfileLocalDistance is missing/NaN)
        var cumulativeLocalDist = new Dictionary<InversionModel, double>();
        // Each line and inversion name pair gets its own distance run, ordered by averaged-data ID
        // rather than by profile distance.
        foreach (var lineGroup in sortedModels.GroupBy(m => new { m.LineNumber, m.InversionName }))
        {
            // A finite, non-negative ProfileLocalDistance is used as it stands. Otherwise the
            // first model of the run gets 0, and later ones get the previous value plus the
            // straight-line XY distance from the model before.
            var lineModels = lineGroup.OrderBy(m => m.AverageDataID).ToList();
            double accumulatedDistance = 0.0;

            for (int i = 0; i < lineModels.Count; i++)
            {
                var model = lineModels[i];
                double localDist;

                if (double.IsFinite(model.ProfileLocalDistance) && model.ProfileLocalDistance >= 0.0)
                {
                    localDist = model.ProfileLocalDistance;
                }
                else if (i == 0)
                {
                    localDist = 0.0;
                }
                else
                {
                    // Example: the previous model is at 100 m, and this one is 3 m east and 4 m
                    // north of it, so it gets 100 + 5 = 105 m.
                    var prev = lineModels[i - 1];
                    double dx = model.UTMx - prev.UTMx;
                    double dy = model.UTMy - prev.UTMy;
                    localDist = accumulatedDistance + Math.Sqrt(dx * dx + dy * dy);
                }

                // The dictionary is keyed by the model object, so a later lookup must use the same
                // object from sortedModels.
                cumulativeLocalDist[model] = localDist;
                accumulatedDistance = localDist;
            }
        }

        // Counts written layer rows, not models, and is used only to choose the closing message.
        int exportedCount = 0;
        var headers = new[] { "X", "Y", "Z", "LocalDistance", "Elevation", "Depth", "rho", "log_rho" };
        // Each column starts as wide as its header name and widens to the longest formatted value
        // found in the first pass.
        var widths = headers.Select(name => name.Length).ToArray();

        // First pass: this loop computes the same values as the writing loop but only measures
        // their formatted lengths, so any change to a format string must be made in both loops.
        foreach (var model in sortedModels)
        {
            var rho = model.Resistivity ?? Array.Empty<double>();
            var thickness = new List<double>(model.Thickness ?? Array.Empty<double>());
            int numLayers = rho.Length;

            // A model with one fewer thickness than layers gets a 20 m thickness for its bottom
            // layer, and the while loop gives any other missing layer 20 m as well. Thickness
            // values past the last layer are ignored.
            if (thickness.Count == numLayers - 1)
                thickness.Add(20.0);
            while (thickness.Count < numLayers)
                thickness.Add(20.0);

            // Elevations go down from the model's surface elevation UTMz by subtracting each
            // layer's thickness.
            double zTop = model.UTMz;
            double cumDepthTop = 0.0;

            for (int i = 0; i < numLayers; i++)
            {
                double h = thickness[i];
                double zBot = zTop - h;
                // The Depth column holds the mid-layer elevation: with UTMz 100 and a first layer
                // 10 m thick, zBot is 90 and depth is 95.
                double depth = 0.5 * (zTop + zBot);
                // The Elevation-relative depth is the mid-layer depth below the surface: 5 m for
                // that first layer, then 10 + 7.5 = 17.5 m for a second layer 15 m thick.
                double cumDepth = cumDepthTop + (h / 2.0);

                double ld = cumulativeLocalDist.TryGetValue(model, out double val) ? val : 0.0;
                double rhoVal = rho[i];
                // A resistivity of zero or less has no logarithm, so log_rho becomes NaN and is
                // written as the culture's NaN symbol.
                double logRho = rhoVal > 0 ? Math.Log10(rhoVal) : double.NaN;

                // Widths can only grow, so the widest value of any row sets the column width for
                // the whole file.
                widths[0] = Math.Max(widths[0], $"{model.UTMx:F7}".Length);
                widths[1] = Math.Max(widths[1], $"{model.UTMy:F7}".Length);
                widths[2] = Math.Max(widths[2], $"{depth:F2}".Length);
                widths[3] = Math.Max(widths[3], $"{ld:F2}".Length);
                widths[4] = Math.Max(widths[4], $"{model.UTMz:F2}".Length);
                widths[5] = Math.Max(widths[5], $"{cumDepth:F2}".Length);
                widths[6] = Math.Max(widths[6], $"{rhoVal:F2}".Length);
                widths[7] = Math.Max(widths[7], $"{logRho:F2}".Length);

                zTop = zBot;
                cumDepthTop += h;
            }
        }

        // Second pass: the header names are centred in the measured widths, using the same
        // two-space separator as the data rows.
        using (var sw = new StreamWriter(filePath))
        {
            var headerSb = new StringBuilder();
            for (int i = 0; i < headers.Length; i++)
            {
                headerSb.Append(Center(headers[i], widths[i]));
                if (i < headers.Length - 1)
                    headerSb.Append("  ");
            }
            sw.WriteLine(headerSb.ToString());

            // Lines are written in ascending order, and models within a line by profile distance,
            // which matches the order of sortedModels.
            foreach (var lineGroup in sortedModels.GroupBy(m => m.LineNumber).OrderBy(g => g.Key))
            {
                foreach (var model in lineGroup.OrderBy(m => m.ProfileLocalDistance))
                {
                    var rho = model.Resistivity ?? Array.Empty<double>();
                    var thickness = new List<double>(model.Thickness ?? Array.Empty<double>());
                    int numLayers = rho.Length;

                    if (thickness.Count == numLayers - 1)
                        thickness.Add(20.0);
                    while (thickness.Count < numLayers)
                        thickness.Add(20.0);

                    double zTop = model.UTMz;
                    double cumDepthTop = 0.0;

                    for (int i = 0; i < numLayers; i++)
                    {
                        double h = thickness[i];
                        double zBot = zTop - h;
                        double depth = 0.5 * (zTop + zBot);
                        double cumDepth = cumDepthTop + (h / 2.0);

                        double ld = cumulativeLocalDist.TryGetValue(model, out double val) ? val : 0.0;
                        double rhoVal = rho[i];
                        double logRho = rhoVal > 0 ? Math.Log10(rhoVal) : double.NaN;

                        // Each field is right-aligned to its measured width, so decimal points
                        // line up down each column whenever the formats have fixed decimals.
                        var sb = new StringBuilder();
                        sb.Append($"{model.UTMx:F7}".PadLeft(widths[0]));
                        sb.Append("  ");
                        sb.Append($"{model.UTMy:F7}".PadLeft(widths[1]));
                        sb.Append("  ");
                        sb.Append($"{depth:F2}".PadLeft(widths[2]));
                        sb.Append("  ");
                        sb.Append($"{ld:F2}".PadLeft(widths[3]));
                        sb.Append("  ");
                        sb.Append($"{model.UTMz:F2}".PadLeft(widths[4]));
                        sb.Append("  ");
                        sb.Append($"{cumDepth:F2}".PadLeft(widths[5]));
                        sb.Append("  ");
                        sb.Append($"{rhoVal:F2}".PadLeft(widths[6]));
                        sb.Append("  ");
                        sb.Append($"{logRho:F2}".PadLeft(widths[7]));

                        sw.WriteLine(sb.ToString());
                        // Only rows that are actually written are counted, so models without
                        // resistivity values add nothing.
                        exportedCount++;

                        zTop = zBot;
                        cumDepthTop += h;
                    }
                }
            }
        }

        if (showMessageBox)
        {
            if (exportedCount > 0)
            {
                System.Windows.Forms.MessageBox.Show($"Exported dat file is:\n{filePath}", "Export Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("No inversion models found to export.", "Export Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>
    /// Export all 1D resistivity models to a VTK legacy ASCII file,
    /// each model written as a vertical stick of line cells, one cell per layer.
    /// </summary>
    public static void ExportModelToVtk(
        string filePath,
        Project project,
        TEMProjectService temProjectService,
        int? lineFilter = null,
        string? inversionNameFilter = null,
        bool showMessageBox = true)
    {
        // Each entry holds a model's position, surface elevation, resistivities and thicknesses in
        // write order; null arrays become empty ones.
        var models = new List<(double X, double Y, double Z, IList<double> Resistivity, IList<double> Thickness)>();

        // The same line and inversion-name filters as the other model exports choose the models.
        IEnumerable<InversionModel> inversionModels = temProjectService.InversionModels.AsEnumerable();
        if (lineFilter.HasValue)
        {
            inversionModels = inversionModels.Where(m => m.LineNumber == lineFilter.Value);
        }
        if (!string.IsNullOrWhiteSpace(inversionNameFilter))
        {
            inversionModels = inversionModels.Where(m => m.InversionName == inversionNameFilter);
        }

        // The ordering is grouped per line so the 1D cells remain continuous
        foreach (var lineGroup in inversionModels.GroupBy(m => m.LineNumber).OrderBy(g => g.Key))
        {
            // Models are added line by line in profile-distance order, so each model's points and
            // cells are consecutive in the output.
            foreach (var model in lineGroup.OrderBy(m => m.ProfileLocalDistance))
            {
                double x = model.UTMx;
                double y = model.UTMy;
                models.Add((x, y, model.UTMz, model.Resistivity ?? Array.Empty<double>(), model.Thickness ?? Array.Empty<double>()));
            }
        }

        // With no models, a complete VTK header with zero points, cells and values is still
        // written, so the file exists and is well formed.
        if (models.Count == 0)
        {
            using (var sw = new StreamWriter(filePath))
            {
                sw.WriteLine("# vtk DataFile Version 2.0");
                sw.WriteLine("Empty1DResistivityModels");
                sw.WriteLine("ASCII");
                sw.WriteLine("DATASET UNSTRUCTURED_GRID");
                sw.WriteLine("POINTS 0 float");
                sw.WriteLine("CELLS 0 0");
                sw.WriteLine("CELL_TYPES 0");
                sw.WriteLine("CELL_DATA 0");
                sw.WriteLine("SCALARS Resistivity float 1");
                sw.WriteLine("LOOKUP_TABLE default");
            }

            if (showMessageBox)
            {
                System.Windows.Forms.MessageBox.Show("No inversion models found to export.", "Export Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            return;
        }

        // A model with n layers needs n + 1 points and n line cells. Models of 3 and 2 layers give
        // 4 + 3 = 7 points and 5 cells, and a model with no layers still adds one point.
        int totalPoints = 0;
        int totalCells = 0;
        foreach (var model in models)
        {
            int numLayers = model.Resistivity.Count;
            totalPoints += numLayers + 1;
            totalCells += numLayers;
        }

        // Both lists are given their final sizes up front; the loop below must add exactly
        // totalPoints points and totalCells cells to agree with the counts in the header.
        var pointCoordinates = new List<(double X, double Y, double Z)>(totalPoints);

        // Cell connectivity and values
        var cellIndices = new List<(int PtA, int PtB)>(totalCells);
        var cellValues = new List<double>(totalCells);
        int pointOffset = 0;

        // A local copy of the thicknesses is padded so the original model arrays are not changed.
        foreach (var (x, y, z, rho, modelThickness) in models)
        {
            int numLayers = rho.Count;
            var thickness = new List<double>(modelThickness);

            // Missing thicknesses are filled with 20 m as in the DAT export, so the bottom layer
            // of a model with one fewer thickness than layers is drawn 20 m thick.
            if (thickness.Count == numLayers - 1)
                thickness.Add(20.0);
            else if (thickness.Count < numLayers)
                while (thickness.Count < numLayers)
                    thickness.Add(20.0);

            // numLayers + 1 interfaces for numLayers cells; interface 0 is the surface
            double[] interfaces = new double[numLayers + 1];
            // Interface elevations start at the model's surface elevation and go down by each
            // layer's thickness.
            interfaces[0] = z;
            for (int i = 1; i <= numLayers; i++)
            {
                // With z = 100 and thicknesses 10 and 20, the interfaces are 100, 90 and 70.
                interfaces[i] = interfaces[i - 1] - thickness[i - 1];
            }

            // Add points
            for (int i = 0; i < numLayers + 1; i++)
            {
                // All points of one model share its X and Y, forming a vertical stick.
                pointCoordinates.Add((x, y, interfaces[i]));
            }

            // Add cells (1D lines connecting vertically)
            for (int i = 0; i < numLayers; i++)
            {
                // Point indices are global across the file, so each model's indices are shifted by
                // the number of points written before it.
                int ptA = pointOffset + i;
                int ptB = pointOffset + i + 1;
                cellIndices.Add((ptA, ptB));
                cellValues.Add(rho[i]);
            }

            // After a model with 3 layers starting at offset 0, the next model's first point is
            // index 4.
            pointOffset += numLayers + 1;
        }

        using (var sw = new StreamWriter(filePath))
        {
            // The version goes in the VTK title line, which in the legacy format is free text.
            var appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            sw.WriteLine("# vtk DataFile Version 2.0");
            sw.WriteLine("1D Resistivity Models exported by GarviTor (version " + appVersion + ")");
            sw.WriteLine("ASCII");
            sw.WriteLine("DATASET UNSTRUCTURED_GRID");
            // Points are written in the order they were added, which is the order the cell indices
            // refer to.
            sw.WriteLine($"POINTS {pointCoordinates.Count} float");

            foreach (var (PtX, PtY, PtZ) in pointCoordinates)
            {
                sw.WriteLine($"{PtX:E7} {PtY:E7} {PtZ:E7}");
            }

            // Each cell entry holds a count and two point indices, so the CELLS list size is three
            // numbers per cell.
            int cellListTotalSize = totalCells * 3;
            sw.WriteLine($"CELLS {totalCells} {cellListTotalSize}");

            foreach (var (PtA, PtB) in cellIndices)
            {
                // Every line cell joins a layer's top point to its bottom point.
                sw.WriteLine($"2 {PtA} {PtB}");
            }
            
            // Define cell types as VTK_LINE (3) for all 1D sections
            sw.WriteLine($"CELL_TYPES {totalCells}");
            for (int i = 0; i < totalCells; i++)
            {
                // The cell type list must have exactly one entry per cell, in the same order as
                // the CELLS list.
                sw.WriteLine("3");
            }

            // Cell Data holding the physical numeric resistivity values
            sw.WriteLine($"CELL_DATA {totalCells}");
            sw.WriteLine("SCALARS Resistivity float 1");
            sw.WriteLine("LOOKUP_TABLE default");

            // One resistivity per cell, in cell order, so each line segment takes the value of its
            // own layer.
            foreach (double rho in cellValues)
            {
                sw.WriteLine($"{rho:E7}");
            }
        }

        // Unlike the other exports, no message is shown here for an empty export, because the
        // empty case already returned above.
        if (showMessageBox)
        {
            System.Windows.Forms.MessageBox.Show($"VTK file exported: {filePath}", "Export Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Exports the resistivity models of each survey line as a horizontally interpolated curtain of VTK_QUAD cells,
    /// clipped at the ground surface and at the smoothed depth of investigation.
    /// One separate VTK file is generated per survey line.
    /// </summary>
    public static void ExportInterpolatedGridToVtk(
        string filePath,
        Project project,
        TEMProjectService temProjectService,
        int? lineFilter = null,
        string? inversionNameFilter = null,
        bool showMessageBox = true)
    {
        // Holds the path of each per-line file written and is used only for the final message.
        var exportedFilePaths = new List<string>();

        IEnumerable<InversionModel> inversionModels = temProjectService.InversionModels.AsEnumerable();
        if (lineFilter.HasValue)
        {
            inversionModels = inversionModels.Where(m => m.LineNumber == lineFilter.Value);
        }
        if (!string.IsNullOrWhiteSpace(inversionNameFilter))
        {
            inversionModels = inversionModels.Where(m => m.InversionName == inversionNameFilter);
        }

        foreach (var lineGroup in inversionModels.GroupBy(m => m.LineNumber).OrderBy(g => g.Key))
        {
            int currentLineNumber = lineGroup.Key;

            // Models of one line are taken in profile-distance order, and the DOI smoothing below
            // depends on that order.
            var models = lineGroup.OrderBy(m => m.ProfileLocalDistance).ToList();
            // Only models with a DOI are smoothed, so the smoothed list is shorter than models
            // whenever some DOIs are missing.
            var rawDois = models.Where(m => m.DOI.HasValue).Select(m => m.DOI!.Value).ToList();
            var smoothedDois = SmoothMedian3(rawDois);
            // This index moves through smoothedDois only when a model has a DOI, which keeps each
            // smoothed value with the model it came from.
            int doiSmoothIdx = 0;

            var validModels = new List<(double utmx, double utmy, double utmz, double? doi, IList<double> res, IList<double> thick)>();
            foreach (var model in models)
            {
                double utmx = model.UTMx;
                double utmy = model.UTMy;
                var res = model.Resistivity ?? Array.Empty<double>();
                var thick = new List<double>(model.Thickness ?? Array.Empty<double>());

                // Thicknesses are padded to one per layer with 20 m, so the bottom layer of each
                // sounding gets a 20 m thickness.
                while (thick.Count < res.Length)
                    thick.Add(20.0);

                // Elevation of the smoothed depth of investigation
                double? smoothedDoi = null;
                // The smoothed DOI is a depth, so subtracting it from UTMz gives the elevation
                // below which cells are clipped.
                if (model.DOI.HasValue && doiSmoothIdx < smoothedDois.Count)
                {
                    smoothedDoi = model.UTMz - smoothedDois[doiSmoothIdx];
                    doiSmoothIdx++;
                }

                // The DOI index has already moved on, so skipping a model with no layers here does
                // not shift the smoothed values of later models.
                if (res.Length == 0) continue;

                validModels.Add((utmx, utmy, model.UTMz, smoothedDoi, res, thick));
            }

            // A line with fewer than two soundings cannot be interpolated, so it gets no file.
            if (validModels.Count < 2) continue;

            // After this sort, the frames are ordered along whichever UTM axis (easting or
            // northing) spans more of the line, not by profile distance. All the interpolation
            // below uses that axis alone as its horizontal coordinate.
            bool alongNorthing = validModels.Max(c => c.utmy) - validModels.Min(c => c.utmy) > validModels.Max(c => c.utmx) - validModels.Min(c => c.utmx);
            // The sort also makes localX ascending, which the column walk and the binary search in
            // InterpolateClamped both rely on.
            validModels = alongNorthing
                ? validModels.OrderBy(c => c.utmy).ThenBy(c => c.utmx).ToList()
                : validModels.OrderBy(c => c.utmx).ThenBy(c => c.utmy).ToList();

            // numFrames is at least 2 here because of the check above.
            int numFrames = validModels.Count;
            double[] localX = new double[numFrames];
            double[] localY = new double[numFrames];
            var interfacesList = new List<double[]>(numFrames);
            var resistivitiesList = new List<IList<double>>(numFrames);
            var surfaceSamples = new (double X, double Y)[numFrames];
            var doiSamples = new List<(double X, double Y)>(numFrames);
            for (int j = 0; j < numFrames; j++)
            {
                var m = validModels[j];
                // localX is the coordinate along the chosen axis and localY is the other one. They
                // are swapped back when the points are written.
                localX[j] = alongNorthing ? m.utmy : m.utmx;
                localY[j] = alongNorthing ? m.utmx : m.utmy;
                resistivitiesList.Add(m.res);
                // Surface samples pair each sounding's X with its ground elevation and are in
                // ascending X because of the sort.
                surfaceSamples[j] = (localX[j], m.utmz);
                if (m.doi.HasValue)
                {
                    doiSamples.Add((localX[j], m.doi.Value));
                }

                var thickList = m.thick;
                int numL = m.res.Count;
                // interfaces[k] is the top elevation of layer k, and interfaces[numL] is the base
                // of the bottom layer.
                double[] interfaces = new double[numL + 1];
                interfaces[0] = m.utmz;
                for (int k = 1; k <= numL; k++)
                    interfaces[k] = interfaces[k - 1] - thickList[k - 1];
                
                interfacesList.Add(interfaces);
            }

            // Every layer interface of the line becomes a horizon of the grid, ordered top to bottom
            var allGridHorizons = new HashSet<double>();
            foreach (var columnInterfaces in interfacesList)
            {
                foreach (double z in columnInterfaces)
                {
                    allGridHorizons.Add(z);
                }
            }
            // The horizon set is ordered from highest to lowest elevation. Equal elevations are
            // merged only when the doubles are exactly equal.
            double[] horizons = allGridHorizons.OrderByDescending(z => z).ToArray();
            int numHorizons = horizons.Length;
            // Sorted by X so InterpolateClamped can search it. The list stays empty when no
            // sounding of the line has a DOI.
            var doiSamplesSorted = doiSamples.OrderBy(p => p.X).ToArray();

            // Each gap between neighbouring soundings is covered by 10 grid steps on average.
            const int SAMPLES_PER_INTERVAL = 10;
            // With 5 soundings, numColumns is 4 × 10 + 1 = 41, so stepX is the whole span divided
            // by 40.
            int numColumns = (numFrames - 1) * SAMPLES_PER_INTERVAL + 1;
            double startX = localX[0];
            // The grid spans from the smallest to the largest sounding X, because validModels was
            // sorted along that axis. The step is uniform across the whole line, not per interval.
            double stepX = (localX[numFrames - 1] - startX) / (numColumns - 1);
            // gridX[0] and gridX[numColumns - 1] fall on the first and last sounding X.
            double[] gridX = new double[numColumns];
            for (int c = 0; c < numColumns; c++)
            {
                gridX[c] = startX + c * stepX;
            }

            // Points form a grid with horizons as rows and grid columns as columns. Point (h, c)
            // is at index h × numColumns + c, the same order the loops below add them.
            int totalPoints = numColumns * numHorizons;
            var ptCoords = new List<(double X, double Y, double Z)>(totalPoints);
            double[] pointValues = new double[totalPoints];

            // Every horizon row gets a point in every column, even where the cell pass later clips
            // cells away.
            for (int h = 0; h < numHorizons; h++)
            {
                double zg = horizons[h];

                // This returns the layer resistivity of sounding colIndex at horizon elevation zg.
                // Above the surface it repeats the top layer, and below the last interface it
                // repeats the bottom layer. Soundings with no layers were skipped above, so
                // every column has at least one layer here.
                double GetResAtDepth(int colIndex)
                {
                    // Layer k covers elevations from interfaces[k] down to just above interfaces[k
                    // + 1], so a horizon exactly on an interface takes the layer below it.
                    double[] colInterfaces = interfacesList[colIndex];
                    IList<double> colRes = resistivitiesList[colIndex];
                    int layerCount = colRes.Count;
                    if (zg >= colInterfaces[0]) return colRes[0];
                    if (zg <= colInterfaces[layerCount]) return colRes[layerCount - 1];
                    for (int k = 0; k < layerCount; k++)
                    {
                        if (colInterfaces[k] >= zg && zg > colInterfaces[k + 1]) return colRes[k];
                    }
                    return colRes[layerCount - 1];
                }

                // left only moves forward because gridX grows, so each horizon row finds its
                // bracketing soundings in one pass.
                int left = 0;
                for (int c = 0; c < numColumns; c++)
                {
                    double gx = gridX[c];
                    // The loop stops at the first sounding at or beyond gx, so left is the last
                    // sounding before the grid point.
                    while (left + 1 < numFrames && gx > localX[left + 1])
                        left++;
                    // right equals left only when left is the last sounding.
                    int right = left + 1 < numFrames ? left + 1 : left;
                    // t is the fraction between the left and right soundings. It is 0 past the
                    // last sounding, and also when two soundings share the same X, which avoids
                    // dividing by zero.
                    double t = left == right ? 0.0 : Math.Abs(localX[right] - localX[left]) < 1e-9 ? 0.0 : (gx - localX[left]) / (localX[right] - localX[left]);
                    // The off-axis coordinate is also interpolated, so the curtain follows the
                    // line between soundings.
                    double gy = localY[left] * (1.0 - t) + localY[right] * t;
                    double resLeft = GetResAtDepth(left);
                    double resRight = GetResAtDepth(right);
                    // Resistivity is blended linearly, not in log space: left 10 and right 50 at t
                    // = 0.25 give 20.
                    double resValue = resLeft * (1.0 - t) + resRight * t;

                    // Axes are swapped back for a northing-aligned line so the file holds true
                    // easting, northing and elevation.
                    ptCoords.Add(alongNorthing ? (gy, gx, zg) : (gx, gy, zg));
                    pointValues[h * numColumns + c] = resValue;
                }
            }

            // This is the largest possible number of cells; clipping usually leaves fewer.
            int maxCells = (numColumns - 1) * (numHorizons - 1);
            var cellVerts = new List<(int A, int B, int C, int D)>(maxCells);
            var cellValues = new List<double>(maxCells);

            for (int h = 0; h < numHorizons - 1; h++)
            {
                // Each cell is tested at its centre, taking its vertical midpoint from the two
                // horizons that bound it.
                double midZ = (horizons[h] + horizons[h + 1]) * 0.5;
                for (int c = 0; c < numColumns - 1; c++)
                {
                    double midX = (gridX[c] + gridX[c + 1]) * 0.5;

                    // Skip cells above the ground surface
                    double surfaceZ = InterpolateClamped(surfaceSamples, midX);
                    // The ground elevation at midX is interpolated between soundings and held flat
                    // beyond the end soundings. Cells whose centre lies above it are left out.
                    if (double.IsNaN(surfaceZ) || midZ > surfaceZ) continue;

                    // Skip cells below the depth of investigation
                    double? doiZ = TryInterpolateClamped(doiSamplesSorted, midX);
                    // Without any DOI samples there is no lower clip, and the curtain goes down to
                    // the lowest interface.
                    if (doiZ.HasValue && midZ < doiZ.Value) continue;

                    // The corners go top-left, bottom-left, bottom-right, top-right, in the point
                    // indexing set up above.
                    int idxA = h * numColumns + c;
                    int idxB = (h + 1) * numColumns + c;
                    int idxC = (h + 1) * numColumns + (c + 1);
                    int idxD = h * numColumns + (c + 1);
                    cellVerts.Add((idxA, idxB, idxC, idxD));
                    // A cell's value is the plain mean of the resistivities at its four corners.
                    cellValues.Add((pointValues[idxA] + pointValues[idxB] + pointValues[idxC] + pointValues[idxD]) / 4.0);
                }
            }

            // Set file path using original filePath directory
            string directory = Path.GetDirectoryName(filePath) ?? Environment.CurrentDirectory;
            // Each line gets a file next to the given path, named after it with the line number
            // added; the given path itself is never written.
            string baseFileName = Path.GetFileNameWithoutExtension(filePath);
            string lineFilePath = Path.Combine(directory, $"{baseFileName}_line{currentLineNumber}.vtk");
            exportedFilePaths.Add(lineFilePath);

            // The points are written in full, including those that no kept cell uses.
            using (var sw = new StreamWriter(lineFilePath))
            {
                sw.WriteLine("# vtk DataFile Version 2.0");
                sw.WriteLine($"Line {currentLineNumber} - Horizontally Interpolated Curtain");
                sw.WriteLine("ASCII");
                sw.WriteLine("DATASET UNSTRUCTURED_GRID");
                sw.WriteLine($"POINTS {ptCoords.Count} float");
                foreach (var (X, Y, Z) in ptCoords)
                {
                    sw.WriteLine($"{X:E7} {Y:E7} {Z:E7}");
                }

                // Each quad entry holds a count and four point indices, so the list size is five
                // numbers per cell.
                int cellListTotalSize = cellVerts.Count * 5;
                sw.WriteLine($"CELLS {cellVerts.Count} {cellListTotalSize}");
                foreach (var (A, B, C, D) in cellVerts)
                {
                    sw.WriteLine($"4 {A} {B} {C} {D}");
                }

                sw.WriteLine($"CELL_TYPES {cellVerts.Count}");
                for (int i = 0; i < cellVerts.Count; i++)
                {
                    // The cell type list must have exactly one entry per cell, in the same order
                    // as the CELLS list.
                    sw.WriteLine("9"); // VTK_QUAD
                }

                sw.WriteLine($"CELL_DATA {cellVerts.Count}");
                sw.WriteLine("SCALARS Resistivity float 1");
                sw.WriteLine("LOOKUP_TABLE default");
                foreach (double val in cellValues)
                {
                    sw.WriteLine($"{val:E7}");
                }
            }
        }

        // The file list is built whether or not a message is shown. The no-models message also
        // covers lines skipped for having fewer than two usable soundings.
        if (exportedFilePaths.Count > 0)
        {
            string message = "Following VTK files have been generated:\n" + string.Join("\n", exportedFilePaths);
            if (showMessageBox)
            {
                System.Windows.Forms.MessageBox.Show(
                    message,
                    "VTK Files Generated",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
        else if (showMessageBox)
        {
            System.Windows.Forms.MessageBox.Show("No inversion models found to export.", "Export Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Three-point running median: each inner value becomes the middle of itself and its two
    /// neighbours, and the first and last values are kept. [10, 50, 12, 14] becomes [10, 12, 14,
    /// 14].
    /// </summary>
    private static List<double> SmoothMedian3(List<double> values)
    {
        // Lists of two or fewer values are copied unchanged, since there is no inner value with
        // two neighbours.
        if (values.Count <= 2) return new List<double>(values);
        var result = new List<double>(values.Count);
        for (int i = 0; i < values.Count; i++)
        {
            if (i == 0 || i == values.Count - 1)
                { result.Add(values[i]); continue; }
            // Each window is taken from the input list, not the results so far, so each median
            // comes from original values.
            var window = new List<double> { values[i - 1], values[i], values[i + 1] };
            window.Sort();
            result.Add(window[1]);
        }
        return result;
    }

    /// <summary>
    /// Linear interpolation over samples sorted by ascending X. Queries before the first or after
    /// the last sample return that end sample's Y, and an empty array returns NaN.
    /// </summary>
    private static double InterpolateClamped((double X, double Y)[] samples, double x)
    {
        if (samples.Length == 0) return double.NaN;
        if (samples.Length == 1) return samples[0].Y;
        if (x <= samples[0].X) return samples[0].Y;
        if (x >= samples[^1].X) return samples[^1].Y;

        // The search keeps samples[lo].X below x and samples[hi].X above it, until the two indices
        // are next to each other.
        int lo = 0, hi = samples.Length - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            // An exact X match returns its sample directly.
            if (samples[mid].X == x) return samples[mid].Y;
            if (samples[mid].X > x) hi = mid; else lo = mid;
        }

        double x0 = samples[lo].X, y0 = samples[lo].Y;
        double x1 = samples[hi].X, y1 = samples[hi].Y;
        // Two samples at almost the same X give the mean of their Y values, which avoids dividing
        // by nearly zero.
        if (Math.Abs(x1 - x0) < 1e-9) return (y0 + y1) * 0.5;
        double t = (x - x0) / (x1 - x0);
        return y0 + (y1 - y0) * t;
    }

    /// <summary>
    /// Returns null for an empty array instead of NaN, so callers can tell that no samples exist,
    /// as with a line that has no DOI values.
    /// </summary>
    private static double? TryInterpolateClamped((double X, double Y)[] samples, double x)
    {
        if (samples.Length == 0) return null;
        return InterpolateClamped(samples, x);
    }
}
