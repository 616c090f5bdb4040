/*
 * Writes tab-free, fixed-width XYZ text files for three kinds of export: raw stacked measurements,
 * station-stacked measurements, and inversion models. Each public export method forces the path to
 * the ".xyz" extension, loads its records and metadata from the repositories, and opens a single
 * StreamWriter. It then calls WriteXyzHeaderAsync, which writes the comment lines and column names
 * and returns the column-to-spacing dictionary that the row writing uses. Data exports hand that
 * dictionary to WriteXyzDataAsync. Model export builds its rows inline. Header columns and row
 * cells are produced by separate code, so both must add columns in the same order for values to
 * line up under their names.
 */
namespace TEMImage.Features.Export.Domain.UseCases;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Entities;
using Infrastructure.Services.Serializers.RType;
using Formatting;

using Interfaces;

using Microsoft.Extensions.Logging;

using Shared.Calculations;
using Shared.Services.Interfaces;
using Shared.Types;

public class XyzExportUseCase(
    IDataRepository dataRepository,
    IProjectInfoRepository projectInfoRepository,
    IModelRepository modelRepository,
    IApplicationVersionProvider applicationVersionProvider,
    ILogger<XyzExportUseCase> logger,
    IModelDisplayUnit modelDisplayUnit)
    : IDataExporter, IModelExporter
{
    public string FormatName => "XYZ";

    /// <summary>
    /// Also used by all three exports through Path.ChangeExtension, so any path passed in is
    /// rewritten to end in ".xyz" before the file is created.
    /// </summary>
    public string FileExtension => "xyz";

    public string DescriptionKey => @"Export_FormatDesc_Xyz";

    /// <summary>
    /// False because each export writes exactly one file at the given path.
    /// </summary>
    public bool RequiresFolderSelection => false;

    /// <summary>
    /// Written into gate cells that a record lacks, and announced in the data-file header as the
    /// dB/dt and std dummy, so the header and the rows share one value; model export uses an empty
    /// string instead.
    /// </summary>
    private const string DummyValue = "99999";
    /// <summary>
    /// Width of every gate and std column in the data exports, and of the model value and depth-top
    /// columns; it is used both when building header columns and when padding row cells.
    /// </summary>
    private const int GateWidth = 15;

    #region Data Export

    public async Task ExportRawDataAsync(long projectId, string path, CancellationToken ct = default)
    {
        // Ensure correct file extension
        path = System.IO.Path.ChangeExtension(path, this.FileExtension);

        logger.LogDebug(@"Exporting raw data of project {ProjectId} to {Path}", projectId, path);

        // The maximum gate counts set how many gate columns the header creates and how many cells
        // each row is padded to, so every row has the same column count.
        var rawRecords = await dataRepository.GetOrderedRawDataAsync(projectId, ct);
        MaxGateCounts maxGatesChannelA = await dataRepository.GetMaxGatesAsync(projectId, ct);

        // Fetch project name
        string projectName = await projectInfoRepository.GetProjectName(projectId);

        // StreamWriter(path) creates or overwrites the file here, before the metadata is fetched;
        // the await using flushes and closes it after the data rows are written.
        await using TextWriter writer = new StreamWriter(path);
        // write header with project info and column spacing info, and get column spacing info for data writing
        GeometryInfo geometryInfo = await projectInfoRepository.GetGeometryInfoAsync(projectId);

        WaveformInfo waveformInfo = await projectInfoRepository.GetWaveformInfoAsync(projectId);

        GateTimeInfo gateTimeInfo = await projectInfoRepository.GetGateTimeInfoAsync(projectId);

        FilterInfo filterInfo = await projectInfoRepository.GetFilterInfoAsync(projectId);

        // The returned dictionary holds one entry per column in header order, including the
        // "Channel" column that only raw export has.
        var columnNameAndSpacing = await WriteXyzHeaderAsync(writer, ExportDataType.RawStack, projectId, maxGatesChannelA.LowMoment,
            maxGatesChannelA.HighMoment, geometryInfo, waveformInfo, gateTimeInfo, filterInfo);

        // Rows are written with the same LowMoment/HighMoment counts used for the header, so
        // padding matches the gate column count.
        await WriteXyzDataAsync(writer, ExportDataType.RawStack, columnNameAndSpacing, maxGatesChannelA.LowMoment, maxGatesChannelA.HighMoment,
            projectName, rawRecords, ct);
    }

    /// <summary>
    /// Same flow as raw export, but the StationStack type gives a "Station" column instead of
    /// "Station-ID", no Channel or TxCurrent column, and four gate blocks (LM data, LM std, HM
    /// data, HM std) per row.
    /// </summary>
    public async Task ExportStationDataAsync(long projectId, string path, CancellationToken ct = default)
    {
        // Ensure correct file extension
        path = System.IO.Path.ChangeExtension(path, this.FileExtension);

        logger.LogDebug(@"Exporting station data of project {ProjectId} to {Path}", projectId, path);

        var stationRecords = await dataRepository.GetOrderedStationDataAsync(projectId, ct);
        MaxGateCounts maxGatesChannelA = await dataRepository.GetMaxGatesAsync(projectId, ct);

        // Fetch project name
        string projectName = await projectInfoRepository.GetProjectName(projectId);

        await using TextWriter writer = new StreamWriter(path);
        // write header with project info and column spacing info, and get column spacing info for data writing
        GeometryInfo geometryInfo = await projectInfoRepository.GetGeometryInfoAsync(projectId);

        WaveformInfo waveformInfo = await projectInfoRepository.GetWaveformInfoAsync(projectId);

        GateTimeInfo gateTimeInfo = await projectInfoRepository.GetGateTimeInfoAsync(projectId);

        FilterInfo filterInfo = await projectInfoRepository.GetFilterInfoAsync(projectId);

        // The header's station-stack branch creates LMgate/LMstd columns from LowMoment and
        // HMgate/HMstd columns from HighMoment, matching the four AppendGates calls in the row
        // writer.
        var columnNameAndSpacing =
            await WriteXyzHeaderAsync(writer, ExportDataType.StationStack, projectId, maxGatesChannelA.LowMoment, maxGatesChannelA.HighMoment,
                geometryInfo, waveformInfo, gateTimeInfo, filterInfo);

        await WriteXyzDataAsync(writer, ExportDataType.StationStack, columnNameAndSpacing, maxGatesChannelA.LowMoment, maxGatesChannelA.HighMoment,
            projectName, stationRecords, ct);
    }

    #endregion

    #region Model Export

    /// <summary>
    /// Writes one line per inversion model with position, fit values, then per-layer model values,
    /// thicknesses and depth tops, padded to the largest layer count; returns the written path on
    /// success or a warning when there are no models.
    /// </summary>
    public async Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default)
    {
        // The display unit is read once, so the header label, column prefix and value conversion
        // all use the same unit for the whole file.
        var modelUnit = modelDisplayUnit.DisplayUnit;

        // Ensure correct file extension
        path = System.IO.Path.ChangeExtension(path, this.FileExtension);

        var models = await modelRepository.GetModelsOrderedAsync(inversionId, ct);
        // The project id is needed only by the header, which prints the project name and EPSG
        // code.
        long projectId = await projectInfoRepository.GetProjectIdFromInversionId(inversionId);

        // Returning here happens before the StreamWriter is opened, so no file is created when
        // there is nothing to export.
        if (models.Count == 0)
        {
            return Result<ICollection<string>>.Warning(@"No inversion models found to export.");
        }

        // Layer count comes from the resistivity arrays; models with null or empty arrays are
        // skipped, and DefaultIfEmpty makes the result 0 instead of throwing when none have
        // layers. Example: lengths 3, 5 and empty give 5.
        int maxLayers = models
            .Where(m => m.Resistivity is not null && m.Resistivity.Any())
            .Select(m => m.Resistivity.Length)
            .DefaultIfEmpty(0)
            .Max();
        // Safe to call Max here because the empty case has already returned.
        int maxStationNumber = models.Max(m => m.StationNumber);
        // The width is at least the length of the header name "StationNo" (9); for station 42 the
        // "D5" text is "00042" (5), so the width is 9, and it only grows for numbers of ten or
        // more digits.
        int maxStationNumberColumnWidth = Math.Max("StationNo".Length, maxStationNumber.ToString("D5").Length);

        await using StreamWriter writer = new StreamWriter(path);

        // maxLayers values need maxLayers - 1 thicknesses; with maxLayers of 0 this passes -1 and
        // the header loops add no value, thickness or depth columns. No metadata sections are
        // passed, so the header has no geometry, waveform, gate time or filter blocks.
        var columnNameAndWidths = await WriteXyzHeaderAsync(writer, ExportDataType.Model, projectId, maxLayers, maxLayers - 1, null, null, null, null,
            maxStationNumberColumnWidth, inversionId, modelUnit);

        // Must be the same prefix the header used to name the value columns, or the lookup below
        // finds no column.
        string valuePrefix = ModelValueColumnPrefix(modelUnit);
        foreach (var m in models)
        {
            // One builder per model; cells are appended in the order the header inserted its keys
            // so each value sits under its column name.
            var builder = new StringBuilder();
            // Line
            ExportFormatter.AppendColumn(builder, m.LineNumber, columnNameAndWidths[@"Line"]);

            // Station no (zero-padded to 5)
            string stationNo = m.StationNumber.ToString("D5");
            ExportFormatter.AppendColumn(builder, stationNo, columnNameAndWidths[@"StationNo"]);

            // Coordinates and elevation use two decimals, DOI and data residual three.
            ExportFormatter.AppendColumn(builder, m.UTM_X, columnNameAndWidths[@"utmx"], format: @"F2");
            ExportFormatter.AppendColumn(builder, m.UTM_Y, columnNameAndWidths[@"utmy"], format: @"F2");
            ExportFormatter.AppendColumn(builder, m.UTM_Z, columnNameAndWidths[@"Z"], format: @"F2");
            ExportFormatter.AppendColumn(builder, m.Doi, columnNameAndWidths[@"DOI"], format: @"F3");
            ExportFormatter.AppendColumn(builder, m.Datafit, columnNameAndWidths[@"DataResidual"], format: @"F3");



            // Number of layers
            ExportFormatter.AppendColumn(builder, m.Resistivity?.Length ?? 0, columnNameAndWidths[@"NumLayers"]);

            // Model values
            var valueColumnSpacing = columnNameAndWidths.FirstOrDefault(d => d.Key.StartsWith(valuePrefix)).Value;
            // With no value columns found, rows with layers would lose their values; when
            // maxLayers is 0 there are no value columns and no values, so nothing is appended.
            if (valueColumnSpacing is null && maxLayers > 0)
            {
                throw new InvalidOperationException($@"Could not find column info for model values('{valuePrefix}')");
            }

            // Conductivity output converts each stored resistivity through ModelUnitConversion and
            // writes NaN as the blank dummy; a null resistivity array stays null after the ?.
            // operator.
            if (valueColumnSpacing is not null && modelUnit == ModelUnit.Conductivity)
            {
                double[]? converted = m.Resistivity?.
                    Select(r => ModelUnitConversion.ToDisplay(r, modelUnit))
                    .ToArray();
                // Writes exactly maxLayers cells, using the content width of the first value
                // column for all of them; layers beyond this model's count are filled with the
                // empty dummy.
                ExportFormatter.AppendValues(builder, converted, maxLayers, valueColumnSpacing.GetContentWidth(),
                    dummyValue: string.Empty, format: @"E5", writeNaNAsDummy: true);
            }
            else if (valueColumnSpacing is not null)
            {
                // Resistivity output writes the stored values unconverted, in the same E5 format
                // and width.
                ExportFormatter.AppendValues(builder, m.Resistivity, maxLayers, valueColumnSpacing.GetContentWidth(),
                    dummyValue: string.Empty, format: @"E5", writeNaNAsDummy: false);
            }

            // Thickness
            var thickSpacing = columnNameAndWidths.FirstOrDefault(d => d.Key.StartsWith(@"Thick")).Value;
            // Null when maxLayers is 1 or less, because the header then creates no Thick_ columns.
            if (thickSpacing is not null)
            {
                // maxLayers - 1 cells keeps thickness columns equal in number to those created by
                // the header.
                ExportFormatter.AppendValues(builder, m.Thickness, maxLayers - 1, thickSpacing.GetContentWidth(),
                    dummyValue: string.Empty, format: @"F3");
            }

            // Depth tops (running sum of thickness, blank for last layers)
            var depthSpacing = columnNameAndWidths.FirstOrDefault(d => d.Key.StartsWith(@"Depth_Top")).Value;
            if (depthSpacing is not null)
            {
                // Depth top of layer i is the sum of thicknesses 0..i-1. Example: thicknesses [2,
                // 3] and 3 layers give 0.000, 2.000, 5.000.
                double running = 0.0;
                double[] th = m.Thickness ?? Array.Empty<double>();
                // The model's own layer count decides which depth cells get a value; the rest up
                // to maxLayers are blank so all rows have the same width.
                int dCount = m.Resistivity?.Length ?? 0;

                for (int i = 0; i < maxLayers; i++)
                {
                    // The depth is written before adding this layer's thickness, so the first
                    // layer's top is 0.
                    if (i < dCount)
                    {
                        string val = ExportFormatter.Double(running, @"F3");
                        builder.Append(ExportFormatter.PadCenter(text: val, width: depthSpacing.GetContentWidth()));
                    }
                    else
                    {
                        // Blank cells are still padded to the column width to keep later columns
                        // aligned.
                        builder.Append(ExportFormatter.PadCenter(text: string.Empty, width: depthSpacing.GetContentWidth()));
                    }

                    // Thicknesses past the array end add nothing, and negative thicknesses are
                    // clamped to 0, so depth tops never decrease.
                    if (i < th.Length)
                    {
                        running += Math.Max(0.0, th[i]);
                    }
                }
            }

            await writer.WriteLineAsync(builder.ToString());
        }

        logger.LogInformation(@"Exported {ModelCount} models of inversion {InversionId} to {Path}", models.Count, inversionId, path);
        // The result carries the single written path.
        return Result<ICollection<string>>.Success(new List<string> { path });
    }

    #endregion

    #region Writing Methods

    /// <summary>
    ///     Write the data rows of the Xyz file, formatted according to the proper column spacing.
    /// </summary>
    private static async Task WriteXyzDataAsync(TextWriter writer, ExportDataType exportType, Dictionary<string, ColumnSpacing> columnNameAndSpacing,
        int maxLMGates, int maxHMGates, string projectName, ICollection<ExportData> data,
        CancellationToken ct = default)
    {
        // Each record becomes one line; fixed columns are looked up by exact key, so a key the
        // header did not add throws KeyNotFoundException.
        foreach (var record in data)
        {
            // Cancellation is checked between records; lines already written stay in the file.
            ct.ThrowIfCancellationRequested();
            StringBuilder line = new StringBuilder();

            ExportFormatter.AppendColumn(line, projectName, columnNameAndSpacing[@"Project"]);
            // Date and time come from the same timestamp, split into "yyyyMMdd" and
            // "HH.mm.ss.ffffff" cells.
            ExportFormatter.AppendColumn(line, record.TimeStamp, columnNameAndSpacing[@"Date"], format: @"yyyyMMdd");
            ExportFormatter.AppendColumn(line, record.TimeStamp, columnNameAndSpacing[@"Time"], format: @"HH.mm.ss.ffffff");
            // "D3" zero-pads the line number to three digits, e.g. 7 becomes 007.
            ExportFormatter.AppendColumn(line, record.LineNumber, columnNameAndSpacing[@"Line"], format: @"D3");
            // Matched by prefix because raw export names this column "Station-ID" and station
            // export names it "Station".
            ExportFormatter.AppendColumn(line, record.StationId,
                columnNameAndSpacing.First(c => c.Key.StartsWith(@"Station")).Value);

            // Only the raw header adds a Channel column, so station rows skip this cell.
            if (columnNameAndSpacing.TryGetValue(@"Channel", out var channelSpacing))
            {
                ExportFormatter.AppendColumn(line, ExportFormatter.MomentToString(record.Moment), channelSpacing);
            }

            ExportFormatter.AppendColumn(line, record.Latitude, columnNameAndSpacing[@"Latitude"], format: @"F8");
            ExportFormatter.AppendColumn(line, record.Longitude, columnNameAndSpacing[@"Longitude"], format: @"F8");
            ExportFormatter.AppendColumn(line, record.Elevation, columnNameAndSpacing[@"Elevation"], format: @"F2");

            switch (exportType)
            {
                // Raw rows have one gate block whose length is the larger of the low and high
                // moment maxima, matching the single Gate### series in the header.
                case ExportDataType.RawStack:
                    // Data source measurements
                    ExportFormatter.AppendColumn(line, record.Current, columnNameAndSpacing[@"TxCurrent"], format: @"F2");

                    // Raw data gates - ALL gates written as a single sequence
                    ExportFormatter.AppendGates(
                        line,
                        record.GetData()?.Data,
                        Math.Max(maxLMGates, maxHMGates),
                        GateWidth,
                        DummyValue, format: @"E5");
                    break;
                // Station rows write four blocks in header order: LM data and std padded to the
                // low moment maximum, then HM data and std padded to the high moment maximum.
                case ExportDataType.StationStack:
                    // Low moment data and stds
                    ExportFormatter.AppendGates(
                        line,
                        record.GetData(MomentType.Low)?.Data,
                        maxLMGates,
                        GateWidth,
                        DummyValue, format: @"E5");
                    // Std uses the same gate count as its data block, so missing stds are padded
                    // with the dummy like missing gates.
                    ExportFormatter.AppendGates(
                        line,
                        record.GetData(MomentType.Low)?.Std,
                        maxLMGates,
                        GateWidth,
                        DummyValue, format: @"E5");

                    // High moment data and stds
                    ExportFormatter.AppendGates(
                        line,
                        record.GetData(MomentType.High)?.Data,
                        maxHMGates,
                        GateWidth,
                        DummyValue, format: @"E5");
                    // A record without high moment data gets a full block of dummy cells here.
                    ExportFormatter.AppendGates(
                        line,
                        record.GetData(MomentType.High)?.Std,
                        maxHMGates,
                        GateWidth,
                        DummyValue, format: @"E5");

                    break;
            }

            // The finished line is written as is; column separation comes only from the padding
            // inside each cell.
            await writer.WriteLineAsync(line.ToString());
        }
    }

    /// <summary>
    ///     Writes the header information and column names and returns the spacing for each column to be written.
    /// </summary>
    /// <param name="exportType">The XYZ export format supports several different kinds of Export Types</param>
    /// <param name="maxDataColumns">How many gates does the longest low moment data contain</param>
    /// <param name="maxExtraDataColumns">How many gates does the longest high moment data contain</param>
    /// <returns>A dictionary with the column name and a ColumnSpacing object containing both the width and the alignment</returns>
    private async Task<Dictionary<string, ColumnSpacing>> WriteXyzHeaderAsync(
        TextWriter writer, ExportDataType exportType,
        long projectId, int maxDataColumns, int maxExtraDataColumns,
        GeometryInfo? geometryInfo = null, WaveformInfo? waveformInfo = null, GateTimeInfo? gateTimeInfo = null,
        FilterInfo? filterInfo = null, int maxStationNumberColumnWidth = -1, long inversionId = -1,
        ModelUnit modelUnit = ModelUnit.Resistivity)
    {
        // Get the date, version and units to use as the header with newline prepended
        string version = applicationVersionProvider.CurrentVersion.ToNormalizedString();
        // The first header lines name the export kind and version; data exports also declare the
        // dB/dt unit and the dummy value used in gate cells.
        switch (exportType)
        {
            case ExportDataType.RawStack:
                await writer.WriteLineAsync($@"/TEMimage Raw Data by GarviTor, version: {version}");
                await writer.WriteLineAsync($@"/Unit dB/dt: [V/(A*m4)]");
                await writer.WriteLineAsync($@"/Dummy dB/dt: {DummyValue}, stdF: {DummyValue}");
                break;
            case ExportDataType.StationStack:
                await writer.WriteLineAsync($@"/TEMimage Station Stacked by GarviTor, version: {version}");
                await writer.WriteLineAsync($@"/Unit dB/dt: [V/(A*m4)]");
                await writer.WriteLineAsync($@"/Dummy dB/dt: {DummyValue}, stdF: {DummyValue}");

                break;
            case ExportDataType.Model:
                await writer.WriteLineAsync($@"/TEMimage Models by GarviTor, version: {version}");
                // The unit label follows the chosen display unit, matching the conversion applied
                // to the value columns.
                await writer.WriteLineAsync(modelUnit == ModelUnit.Conductivity
                    ? @"/Unit Conductivity: [mS/m], Thickness: [m], Depth: [m]"
                    : @"/Unit Resistivity: [Ohm-m], Thickness: [m], Depth: [m]");
                var projectName = await projectInfoRepository.GetProjectName(projectId);
                await writer.WriteLineAsync($@"/Project: {projectName}");
                var epsg = await projectInfoRepository.GetEpsgFromProject(projectId);
                await writer.WriteLineAsync($@"/EPSG: {epsg}");
                // This check runs after some header lines are already written, so a missing
                // inversion id leaves a partial file before the exception.
                if (inversionId == -1)
                {
                    throw new ArgumentException("Inversion ID must be specified for model export");
                }
                var inversionName = await projectInfoRepository.GetInversionName(inversionId);
                await writer.WriteLineAsync($@"/InversionName: {inversionName}");

                break;
        }

        // Data headers get a blank line after the title block; model headers go straight on to the
        // column names.
        if (exportType != ExportDataType.Model)
        {
            await writer.WriteLineAsync();
        }

        // Each metadata block is written only when its info object is passed, and ends with a
        // blank line; model export passes none.
        if (geometryInfo != null)
        {
            await writer.WriteLineAsync(@"/[Geometry Info]");
            await writer.WriteLineAsync(@"/LoopX (m): " + ExportFormatter.Double(geometryInfo.LoopX, @"F3"));
            await writer.WriteLineAsync(@"/LoopY (m): " + ExportFormatter.Double(geometryInfo.LoopY, @"F3"));
            await writer.WriteLineAsync(@"/LoopZ (m): " + ExportFormatter.Double(geometryInfo.LoopZ, @"F3"));
            await writer.WriteLineAsync(@"/LoopEffectiveArea (m2): " + ExportFormatter.Double(geometryInfo.LoopArea, @"F3"));
            await writer.WriteLineAsync(@"/RXcoil X-Position (m): " + ExportFormatter.Double(geometryInfo.RxCoilX, @"F3"));

            await writer.WriteLineAsync();
        }

        if (waveformInfo != null)
        {
            await writer.WriteLineAsync(@"/[Waveform Info]");
            // Each sequence is written only if it has values; waveform values use width 14 and
            // gate times width 0.
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"LM_WaveformTime", waveformInfo.LowMoment.Time, @"E6", 14, @" ");
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"LM_WaveformAmplitude", waveformInfo.LowMoment.Waveform, @"E5", 14, @" ");

            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"HM_WaveformTime", waveformInfo.HighMoment.Time, @"E6", 14, @" ");
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"HM_WaveformAmplitude", waveformInfo.HighMoment.Waveform, @"E5", 14, @" ");

            await writer.WriteLineAsync();
        }

        if (gateTimeInfo != null)
        {
            await writer.WriteLineAsync(@"/[Gate Times]");

            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"LM_GateOpenTime", gateTimeInfo.LowMoment.GateOpenTime, @"E6", 0, @" ");
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"LM_GateCloseTime", gateTimeInfo.LowMoment.GateCloseTime, @"E6", 0, @" ");
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"LM_GateCentreTime", gateTimeInfo.LowMoment.GateCenterTime, @"E6", 0, @" ");

            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"HM_GateOpenTime", gateTimeInfo.HighMoment.GateOpenTime, @"E6", 0, @" ");
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"HM_GateCloseTime", gateTimeInfo.HighMoment.GateCloseTime, @"E6", 0, @" ");
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"HM_GateCentreTime", gateTimeInfo.HighMoment.GateCenterTime, @"E6", 0, @" ");

            await writer.WriteLineAsync();
        }

        if (filterInfo != null)
        {
            await writer.WriteLineAsync(@"/[1st Order Filters]");

            // Filter coefficients are written with no format and comma separated, unlike the
            // space-separated waveform and gate sequences.
            await ExportFormatter.WriteSequenceIfNotEmptyAsync(writer, @"Cutoff Frequencies", filterInfo.FilterCoefficients, null, 0, @",");
            await writer.WriteLineAsync();
        }


        // Insertion order here is the column order written below and must match the order cells
        // are appended to each row.
        var columnNameAndWidths = new Dictionary<string, ColumnSpacing>();

        switch (exportType)
        {
            case ExportDataType.RawStack:
                // Add default columns with reasonable widths
                columnNameAndWidths.Add(@"Project", new ColumnSpacing(20, false, true));
                // Widths are fixed; values longer than a width are left to ExportFormatter's
                // handling.
                columnNameAndWidths.Add(@"Date", new ColumnSpacing(12));
                columnNameAndWidths.Add(@"Time", new ColumnSpacing(16, alignRight: true));
                columnNameAndWidths.Add(@"Line", new ColumnSpacing(6, alignRight: true));
                columnNameAndWidths.Add(@"Station-ID", new ColumnSpacing(12));
                // Channel exists only in raw output; the row writer checks for it with
                // TryGetValue.
                columnNameAndWidths.Add(@"Channel", new ColumnSpacing(8));

                break;
            case ExportDataType.StationStack:
                columnNameAndWidths.Add(@"Project", new ColumnSpacing(20, false, true));
                columnNameAndWidths.Add(@"Date", new ColumnSpacing(12));
                columnNameAndWidths.Add(@"Time", new ColumnSpacing(16, alignRight: true));
                columnNameAndWidths.Add(@"Line", new ColumnSpacing(6, alignRight: true));
                // Station export names this "Station"; the row writer finds either name by the
                // "Station" prefix.
                columnNameAndWidths.Add(@"Station", new ColumnSpacing(12));

                break;
            case ExportDataType.Model:
                // Model export replaces the dictionary; its StationNo width comes from the caller
                // so zero-padded station numbers and the header name both fit.
                columnNameAndWidths = new Dictionary<string, ColumnSpacing>
                {
                    [@"Line"] = new ColumnSpacing(6, false, true),
                    [@"StationNo"] = new ColumnSpacing(maxStationNumberColumnWidth),
                    ["utmx"] = new ColumnSpacing(16),
                    [@"utmy"] = new ColumnSpacing(16),
                    [@"Z"] = new ColumnSpacing(11),

                    [@"DOI"] = new ColumnSpacing(12),
                    [@"DataResidual"] = new ColumnSpacing(14),
                    [@"NumLayers"] = new ColumnSpacing(11)
                };
                break;
        }

        // Position columns follow the identity columns in both data exports; model export has UTM
        // columns instead.
        if (exportType != ExportDataType.Model)
        {
            columnNameAndWidths.Add(@"Latitude", new ColumnSpacing(11, alignRight: true));
            columnNameAndWidths.Add(@"Longitude", new ColumnSpacing(12, alignRight: true));
            columnNameAndWidths.Add(@"Elevation", new ColumnSpacing(10, alignRight: true));
        }

        // Add gate columns based on the maximum number of gates found in the data
        // Each gate is named with a sequential number, e.g. Gate001, Gate002, etc.
        switch (exportType)
        {
            case ExportDataType.RawStack:
                columnNameAndWidths.Add(@"TxCurrent", new ColumnSpacing(12));
                // Raw gate columns are numbered Gate001 upward, up to the larger of the two moment
                // maxima.
                for (int gateCount = 1; gateCount <= Math.Max(maxDataColumns, maxExtraDataColumns); gateCount++)
                {
                    columnNameAndWidths.Add($@"Gate{gateCount:000}", new ColumnSpacing(GateWidth));
                }

                break;
            case ExportDataType.StationStack:
                // With maxDataColumns of 0 no LM columns are added; the same holds for HM below.
                for (int gateCount = 1; gateCount <= maxDataColumns; gateCount++)
                {
                    columnNameAndWidths.Add($@"LMgate{gateCount:000}", new ColumnSpacing(GateWidth));
                }

                for (int gateCount = 1; gateCount <= maxDataColumns; gateCount++)
                {
                    columnNameAndWidths.Add($@"LMstd{gateCount:000}", new ColumnSpacing(GateWidth));
                }

                for (int gateCount = 1; gateCount <= maxExtraDataColumns; gateCount++)
                {
                    columnNameAndWidths.Add($@"HMgate{gateCount:000}", new ColumnSpacing(GateWidth));
                }

                for (int gateCount = 1; gateCount <= maxExtraDataColumns; gateCount++)
                {
                    columnNameAndWidths.Add($@"HMstd{gateCount:000}", new ColumnSpacing(GateWidth));
                }

                break;
            case ExportDataType.Model:
                string valuePrefix = ModelValueColumnPrefix(modelUnit);
                // Value columns are named with the unit prefix, e.g. Res_001 or Cond_001; the
                // model row writer finds them by that prefix.
                for (int valueCount = 1; valueCount <= maxDataColumns; valueCount++)
                {
                    columnNameAndWidths.Add($@"{valuePrefix}_{valueCount:000}", new ColumnSpacing(GateWidth));
                }

                // Thickness columns number one less than value columns, as the caller passes
                // maxLayers - 1.
                for (int thickCount = 1; thickCount <= maxExtraDataColumns; thickCount++)
                {
                    columnNameAndWidths.Add($@"Thick_{thickCount:000}", new ColumnSpacing(11));
                }

                // One depth-top column per layer, the same count as value columns.
                for (int depthCount = 1; depthCount <= maxDataColumns; depthCount++)
                {
                    columnNameAndWidths.Add($@"Depth_Top_{depthCount:000}", new ColumnSpacing(GateWidth));
                }

                break;
        }

        // Write column headers
        foreach ((string columnName, ColumnSpacing columnSpacing) in columnNameAndWidths)
        {
            // Each name is formatted with its own spacing so the header line has the same cell
            // widths as the rows.
            await writer.WriteAsync(ExportFormatter.FormatColumn(columnSpacing, columnName));
        }

        await writer.WriteLineAsync();


        // The caller uses this dictionary for every row, so its keys and widths define the row
        // layout.
        return columnNameAndWidths;
    }

    #endregion

    /// <summary>
    /// Shared by the header and the model row writer so column names and lookups use the same
    /// prefix; any unit other than Conductivity maps to "Res".
    /// </summary>
    private static string ModelValueColumnPrefix(ModelUnit modelUnit) =>
        modelUnit == ModelUnit.Conductivity ? @"Cond" : @"Res";
}
