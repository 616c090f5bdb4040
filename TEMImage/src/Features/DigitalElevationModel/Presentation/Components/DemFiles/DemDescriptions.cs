/*
 * Turns DEM file metadata (DemRasterInfo) and sampling results (DemCoverage, DemSampleResult) into
 * display text: short labels, a multi-line tooltip, failure reasons and a list of warnings. Every
 * message comes from a localised resource string filled in through Format with the current
 * culture, so numbers follow the user's decimal separator. Details builds its lines in a fixed
 * order and joins them with newlines. Warnings adds the project-wide warnings first, then one pass
 * per kind of per-file warning through AddFileWarnings, which caps how many lines each kind may
 * add. All methods are static and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Exceptions;
using TEMImage.Lang;

namespace TEMImage.Features.DigitalElevationModel.Presentation.Components.DemFiles;

/// <summary>
/// How a DEM file and its coverage are described, as plain text for labels, tooltips, the reason a file
/// could not be used and the warnings. Nothing here touches Avalonia.
/// </summary>
internal static class DemDescriptions
{
    /// <summary>The name of a CRS, whatever its type, which may be none at all.</summary>
    public static string CrsName(DemRasterInfo info) => info.CrsDescription ?? Resources.DEM_CrsCustom;

    /// <summary>The CRS a file is listed under, including where that CRS came from. A zone that was
    /// assumed is marked as such.</summary>
    public static string CrsLabel(DemRasterInfo info) => info.CrsOrigin switch
    {
        DemCrsOrigin.Missing => Resources.DEM_CrsMissing,
        DemCrsOrigin.AssumedProjectZone => Format(Resources.DEM_CrsAssumedFormat, CrsName(info)),
        DemCrsOrigin.SetByUser => Format(Resources.DEM_CrsSetFormat, CrsName(info)),
        _ => CrsName(info)
    };

    /// <summary>Cell size on the ground in metres, preceded by the size in arc seconds for a geographic CRS.</summary>
    public static string CellSizeLabel(DemRasterInfo info)
    {
        double ground = info.GroundResolutionMetres;
        // A NaN or infinite ground resolution gives an empty label, so the arc-second part is
        // dropped too.
        if (!double.IsFinite(ground)) {
            return string.Empty;
        }

        // Below 10 m up to two decimals are kept, so 2.5 gives "2.5 m"; from 10 m the value is
        // rounded to whole metres, so 30.4 gives "30 m".
        string metres = ground.ToString(ground < 10.0 ? "0.##" : "0", CultureInfo.CurrentCulture) + " m";
        if (!info.IsGeographic) {
            return metres;
        }

        // PixelSizeX is in degrees for a geographic CRS, so multiplying by 3600 gives arc seconds:
        // 0.000833333° becomes "3″", followed by the metre label in parentheses.
        return $"{(info.PixelSizeX * 3600.0).ToString("0.##", CultureInfo.CurrentCulture)}{"″"} (~{metres})";
    }

    /// <summary>How many positions a file sampled and how many fell on no-data. A file that sampled nothing
    /// because of an issue is shown as not used.</summary>
    public static string CoverageLabel(DemCoverage? coverage)
    {
        // Null means the file has no coverage yet, as when DemFileItemViewModel is built with
        // null, so nothing is shown.
        if (coverage is null) {
            return string.Empty;
        }

        // A file that sampled nothing without any issue falls through and shows "0" rather than
        // "not used".
        if (coverage.Sampled == 0 && coverage.Issue != DemCoverageIssue.None) {
            return Resources.DEM_CoverageNotUsed;
        }

        // With Sampled 120 and NoData 5 both counts are shown; with no no-data hits only "120" is
        // shown.
        return coverage.NoData > 0
            ? Format(Resources.DEM_CoverageWithNoDataFormat, coverage.Sampled, coverage.NoData)
            : coverage.Sampled.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>Everything known about a file, for its tooltip.</summary>
    public static string Details(DemRasterInfo info, DemCoverage? coverage)
    {
        // The full path is always the first line of the tooltip.
        var lines = new List<string> { info.FilePath };

        string format = Format(Resources.DEM_DetailFormatFormat, info.FormatName, info.Format, info.Width, info.Height, info.DataTypeName);
        // The band count is appended to the same format line, and only when the file has more than
        // one band.
        if (info.BandCount > 1) {
            format += Format(Resources.DEM_DetailBandOfFormat, info.BandCount);
        }
        lines.Add(format);

        if (info.Subdataset is not null) {
            lines.Add(Format(Resources.DEM_DetailSubdatasetFormat, info.Subdataset));
        }

        // Same cases as CrsLabel, but with the longer detail wording, and a CRS read from the file
        // is stated as such.
        lines.Add(info.CrsOrigin switch
        {
            DemCrsOrigin.Missing => Resources.DEM_DetailCrsMissing,
            DemCrsOrigin.AssumedProjectZone => Format(Resources.DEM_DetailCrsAssumedFormat, CrsName(info)),
            DemCrsOrigin.SetByUser => Format(Resources.DEM_DetailCrsSetFormat, CrsName(info)),
            _ => Format(Resources.DEM_DetailCrsFromFileFormat, CrsName(info))
        });

        // When the user overrode a CRS that the file did declare, the file's own CRS is also
        // listed; an unnamed one falls back to the custom-CRS name, as in CrsName.
        if (info.CrsOrigin == DemCrsOrigin.SetByUser && info.HasFileCrs) {
            lines.Add(Format(Resources.DEM_DetailFileCrsFormat, info.FileCrsDescription ?? Resources.DEM_CrsCustom));
        }

        if (info.VerticalCrsName is not null) {
            lines.Add(Format(Resources.DEM_DetailVerticalDatumFormat, info.VerticalCrsName));
        }

        lines.Add(Format(Resources.DEM_DetailHeightUnitFormat, HeightUnit(info)));

        // Degrees for a geographic CRS, " m" only when the linear unit converts to metres at
        // exactly 1.0, otherwise no unit at all.
        string unit = info.IsGeographic ? "°" : info.LinearUnitsToMetres == 1.0 ? " m" : string.Empty;
        string cell = Format(Resources.DEM_DetailCellSizeFormat, Number(info.PixelSizeX) + unit, Number(info.PixelSizeY) + unit);
        if (info.IsRotated) {
            cell += Resources.DEM_DetailRotated;
        }
        lines.Add(cell);
        // The extent is in the raster's own CRS units, formatted by Number.
        lines.Add(Format(Resources.DEM_DetailExtentFormat, Number(info.Extent.XMin), Number(info.Extent.XMax), Number(info.Extent.YMin), Number(info.Extent.YMax)));

        // The WGS84 location appears only when bounds are known, with the latitude range first and
        // then the longitude range.
        if (info.Wgs84Bounds is { } bounds) {
            lines.Add(Format(Resources.DEM_DetailLocationFormat, Latitude(bounds.YMin), Latitude(bounds.YMax), Longitude(bounds.XMin), Longitude(bounds.XMax)));
        }

        // A declared no-data value takes precedence over an undeclared void value; G9 keeps enough
        // digits to tell any single-precision value apart.
        lines.Add(info.NoDataValue is { } noData
            ? Format(Resources.DEM_DetailNoDataFormat, noData.ToString("G9", CultureInfo.CurrentCulture))
            : info.UndeclaredVoidValue is { } void_
                ? Format(Resources.DEM_DetailNoDataUndeclaredFormat, void_.ToString("G9", CultureInfo.CurrentCulture))
                : Resources.DEM_DetailNoDataNone);

        // The height range is listed only when both minimum and maximum are known.
        if (info.MinHeight is { } min && info.MaxHeight is { } max) {
            lines.Add(Format(Resources.DEM_DetailHeightsFormat, min.ToString("0.##", CultureInfo.CurrentCulture), max.ToString("0.##", CultureInfo.CurrentCulture)));
        }

        // All coverage counts go on one line, and each extra count is appended only when it is
        // non-zero.
        if (coverage is not null) {
            string sampled = Format(Resources.DEM_DetailSampledFormat, coverage.Sampled);
            if (coverage.NoData > 0) {
                sampled += Format(Resources.DEM_DetailNoDataCountFormat, coverage.NoData);
            }

            if (coverage.TransformFailed > 0) {
                sampled += Format(Resources.DEM_DetailTransformFailedFormat, coverage.TransformFailed);
            }

            if (coverage.ReadFailures > 0) {
                sampled += Format(Resources.DEM_DetailReadFailuresFormat, coverage.ReadFailures);
            }

            lines.Add(sampled);

            // The bounds of the positions that were asked for, when the coverage carries them.
            if (coverage.PositionBounds is { } asked) {
                lines.Add(Format(Resources.DEM_DetailAskedBoundsFormat, Number(asked.XMin), Number(asked.XMax), Number(asked.YMin), Number(asked.YMax)));
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>How the heights are expressed.</summary>
    public static string HeightUnit(DemRasterInfo info) => info.HeightUnit switch
    {
        DemHeightUnit.NotStated => Resources.DEM_HeightUnitNotStated,
        DemHeightUnit.Metres => Resources.DEM_HeightUnitMetres,
        DemHeightUnit.Decimetres => Resources.DEM_HeightUnitDecimetres,
        DemHeightUnit.Centimetres => Resources.DEM_HeightUnitCentimetres,
        DemHeightUnit.Millimetres => Resources.DEM_HeightUnitMillimetres,
        DemHeightUnit.Feet => Resources.DEM_HeightUnitFeet,
        DemHeightUnit.UsSurveyFeet => Resources.DEM_HeightUnitUsSurveyFeet,
        DemHeightUnit.VerticalCrsUnit => Format(Resources.DEM_HeightUnitVerticalCrsFormat, info.HeightUnitName ?? string.Empty, info.HeightToMetres.ToString("0.#########", CultureInfo.CurrentCulture)),
        _ => Format(Resources.DEM_HeightUnitUnrecognisedFormat, info.HeightUnitName ?? string.Empty)
    };

    /// <summary>Everything worth a line of text about this import, found or not.</summary>
    public static IReadOnlyList<string> Warnings(
        IReadOnlyList<DemRasterInfo> dems, DemSampleResult? coverage, ProjectElevationTargets? targets)
    {
        var warnings = new List<string>();

        // A project that has positions but EPSG code 0 cannot be matched to any DEM CRS; a null
        // targets skips both project checks.
        if (targets is { Epsg: 0, Positions.Count: > 0 }) {
            warnings.Add(Resources.DEM_WarningProjectWithoutCrs);
        }

        if (targets is { RowsWithoutPosition: > 0 }) {
            warnings.Add(Format(Resources.DEM_WarningWithoutPositionFormat, targets.StationRowsWithoutPosition, targets.ModelRowsWithoutPosition));
        }

        // Coverage warnings need at least one DEM and at least one sampled position; when nothing
        // at all was covered, that single warning replaces the outside and no-data counts.
        if (coverage is { } && dems.Count > 0 && coverage.Status.Length > 0) {
            if (coverage.SampledCount == 0) {
                warnings.Add(Resources.DEM_WarningNothingCovered);
            } else {
                if (coverage.OutsideCount > 0) {
                    warnings.Add(Format(Resources.DEM_WarningOutsideFormat, coverage.OutsideCount));
                }

                if (coverage.NoDataCount > 0) {
                    warnings.Add(Format(Resources.DEM_WarningNoDataFormat, coverage.NoDataCount));
                }
            }
        }

        // Pairs each DEM with its per-file coverage by index; with no result, or an index past
        // PerDem, the coverage is null, so the coverage-based checks skip that file.
        var perDem = dems
            .Select((info, i) => (info, coverage: coverage is not null && i < coverage.PerDem.Length ? coverage.PerDem[i] : null))
            .ToList();

        // Each call below is one kind of warning, so all missing-CRS lines come first, then
        // assumed zones, and so on in call order.
        AddFileWarnings(warnings, perDem, (info, _) =>
            !info.HasCrs ? Format(Resources.DEM_WarningNoCrsFormat, info.FileName) : null);

        AddFileWarnings(warnings, perDem, (info, _) =>
            info.CrsOrigin == DemCrsOrigin.AssumedProjectZone
                ? Format(Resources.DEM_WarningAssumedCrsFormat, info.FileName, CrsName(info))
                : null);

        AddFileWarnings(warnings, perDem, (info, dem) =>
            dem is { Issue: DemCoverageIssue.NotTransformable } ? Format(Resources.DEM_WarningNotTransformableFormat, info.FileName) : null);

        AddFileWarnings(warnings, perDem, (info, dem) =>
            dem is { ReadFailures: > 0 } ? Format(Resources.DEM_WarningReadFailuresFormat, info.FileName, dem.ReadFailures) : null);

        AddFileWarnings(warnings, perDem, (info, _) =>
            info.HeightUnit == DemHeightUnit.Unrecognised ? Format(Resources.DEM_WarningUnrecognisedUnitFormat, info.FileName, info.HeightUnitName) : null);

        // Names the CRS's linear unit so the user can see what the heights might be measured in.
        AddFileWarnings(warnings, perDem, (info, _) =>
            HeightsMayBeInCrsUnit(info) ? Format(Resources.DEM_WarningHeightUnitNotStatedFormat, info.FileName, info.LinearUnitName) : null);

        return warnings;
    }

    /// <summary>What the configuration tooltip says: how many rows of the open project were covered.</summary>
    public static string CoverageSummary(DemSampleResult coverage, ProjectElevationTargets targets)
    {
        (int stations, int model) = targets.CountSampled(coverage);
        // CountSampled splits the sampled positions between station and model rows, and each count
        // is shown against its total.
        return Format(Resources.DEM_CoverageSummaryFormat, coverage.SampledCount, coverage.Status.Length, stations, targets.StationPositions.Count, model, targets.ModelPositions.Count);
    }

    /// <summary>The formats the user can choose a file in.</summary>
    public static string SupportedFormats(IReadOnlyList<DemFileFormat> formats) =>
        string.Join(Environment.NewLine, formats
            .Select(format => $"{format.Name} ({string.Join(", ", format.Patterns)})")
            .Prepend(Resources.DEM_SupportedFormats));

    /// <summary>Why a chosen file could not be used, in words the user can act on.</summary>
    public static string FailureReason(DemFileFailure failure) => failure switch
    {
        DemFileFailure.NoRasterBand => Resources.DEM_FileFailureNoRasterBand,
        DemFileFailure.NotGeoreferenced => Resources.DEM_FileFailureNotGeoreferenced,
        DemFileFailure.OnlyGroundControlPoints => Resources.DEM_FileFailureOnlyGroundControlPoints,
        DemFileFailure.Empty => Resources.DEM_FileFailureEmpty,
        DemFileFailure.ColourImage => Resources.DEM_FileFailureColourImage,
        DemFileFailure.NonAsciiPath => Resources.DEM_FileFailureNonAsciiPath,
        _ => Resources.DEM_FileFailureUnreadable
    };

    /// <summary>Formats a message with the current culture.</summary>
    public static string Format(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, format, args);

    /// <summary>
    /// Runs warningFor on every file, drops the nulls and adds what is left to warnings, capped so
    /// that one kind of warning adds at most four lines.
    /// </summary>
    private static void AddFileWarnings(List<string> warnings, IReadOnlyList<(DemRasterInfo info, DemCoverage? coverage)> files, Func<DemRasterInfo, DemCoverage?, string?> warningFor)
    {
        // A folder of DEMs must not add a line per file to the tooltip.
        const int MaxWarningsPerSubject = 3;

        List<string> warnings1 = [.. files.Select(file => warningFor(file.info, file.coverage)).OfType<string>()];
        // Up to four warnings are all shown, because a "more" line standing in for just one
        // warning would save nothing; with 6, three are shown followed by "3 more".
        if (warnings1.Count <= MaxWarningsPerSubject + 1) {
            warnings.AddRange(warnings1);
            return;
        }

        warnings.AddRange(warnings1.Take(MaxWarningsPerSubject));
        warnings.Add(Format(Resources.DEM_WarningMoreFilesFormat, warnings1.Count - MaxWarningsPerSubject));
    }

    /// <summary>Whether this file's heights may be in its CRS's linear unit: no height unit is stated and the
    /// file has a projected CRS whose unit is not the metre.</summary>
    private static bool HeightsMayBeInCrsUnit(DemRasterInfo info) =>
        info.HeightUnit == DemHeightUnit.NotStated &&
        info.HasCrs && !info.IsGeographic && Math.Abs(info.LinearUnitsToMetres - 1.0) > 1e-9;

    /// <summary>
    /// Values of 1000 or more, such as projected coordinates, keep two decimals (512345.678 gives
    /// 512345.68); smaller ones, such as degrees, keep up to six.
    /// </summary>
    private static string Number(double value) =>
        value.ToString(Math.Abs(value) >= 1000 ? "0.##" : "0.######", CultureInfo.CurrentCulture);

    /// <summary>
    /// The sign becomes the hemisphere, with zero counted as north: -33.86 gives "33.86°S".
    /// </summary>
    private static string Latitude(double value) =>
        Math.Abs(value).ToString("0.####", CultureInfo.CurrentCulture) + "°" + (value >= 0 ? "N" : "S");

    /// <summary>
    /// The sign becomes east or west, with zero counted as east: -0.1278 gives "0.1278°W".
    /// </summary>
    private static string Longitude(double value) =>
        Math.Abs(value).ToString("0.####", CultureInfo.CurrentCulture) + "°" + (value >= 0 ? "E" : "W");
}
