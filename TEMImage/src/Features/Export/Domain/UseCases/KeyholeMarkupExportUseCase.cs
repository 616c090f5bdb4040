/*
 * Exports an inversion's layered models as a KMZ archive that holds a single doc.kml, drawing each
 * survey line as a vertical curtain of coloured polygons. ExportModelAsync loads the models and
 * the project's EPSG code, opens the zip and hands a writer for the entry to WriteKmlFileAsync.
 * That method transforms each model position to latitude/longitude and turns layer thicknesses
 * into depth borders. It builds one quad per layer between neighbouring models on a line, then
 * writes the styles and placemarks folder by folder. ToPaletteIndex maps each quad's value onto
 * the colour palette on a log10 scale.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Formatting;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Features.Export.Domain.ValueObjects;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.UseCases;

public class KeyholeMarkupExportUseCase : IModelExporter
{
    /// <summary>
    /// Used to pad the layer list when a model has resistivities but no thicknesses at all.
    /// </summary>
    private const double FallbackHalfSpaceThickness = 20.0;

    private readonly IModelRepository _modelRepository;
    private readonly IProjectInfoRepository _projectInfoRepository;
    private readonly IColorPalettePort _colorPalettePort;
    private readonly IColorScaleSettingsPort _colorScaleSettings;
    private readonly IModelDisplayUnit _modelDisplayUnit;
    private readonly ILogger<KeyholeMarkupExportUseCase> _logger;

    public string FormatName => "KML/KMZ";
    public string FileExtension => ".kmz";
    public string DescriptionKey => "Export_FormatDesc_Kml";

    public bool RequiresFolderSelection => false;

    public KeyholeMarkupExportUseCase(
        IModelRepository modelRepository,
        IProjectInfoRepository projectInfoRepository,
        IColorPalettePort colorPalettePort,
        IColorScaleSettingsPort colorScaleSettings,
        IModelDisplayUnit modelDisplayUnit,
        ILogger<KeyholeMarkupExportUseCase> logger)
    {
        _modelRepository = modelRepository;
        _projectInfoRepository = projectInfoRepository;
        _colorPalettePort = colorPalettePort;
        _colorScaleSettings = colorScaleSettings;
        _modelDisplayUnit = modelDisplayUnit;
        _logger = logger;
    }

    public async Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default)
    {
        var modelUnit = _modelDisplayUnit.DisplayUnit;
        var models = await _modelRepository.GetModelsOrderedAsync(inversionId, ct);
        // An inversion with no models returns a warning before any file is created.
        if (models.Count == 0)
            return Result<ICollection<string>>.Warning("No models found for inversion");

        var epsg = await _projectInfoRepository.GetEpsgFromInversion(inversionId);
        path = Path.ChangeExtension(path, FileExtension);

        // The StreamWriter is declared later inside this block, so it is disposed first and
        // flushes into the entry before the archive closes. The zip is therefore complete before
        // the success result is returned.
        using (var archive = new ZipArchive(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None), ZipArchiveMode.Create))
        {
            var kmlEntry = archive.CreateEntry("doc.kml");
            using var kmlStream = new StreamWriter(kmlEntry.Open());
            await WriteKmlFileAsync(kmlStream, models, epsg, modelUnit);
        }

        _logger.LogInformation("Exported {ModelCount} models of inversion {InversionId} to {Path}", models.Count, inversionId, path);
        return Result<ICollection<string>>.Success(new List<string> { path });
    }

    private async Task WriteKmlFileAsync(TextWriter writer, ICollection<ExportModel> models, int epsg, ModelUnit modelUnit)
    {
        var scaleMin = _colorScaleSettings.ColorScaleMin;
        var scaleMax = _colorScaleSettings.ColorScaleMax;
        // The negated comparisons also reject NaN settings. Any invalid range falls back to
        // 1–1000.
        if (!(scaleMin > 0) || !(scaleMax > scaleMin))
        {
            scaleMin = 1;
            scaleMax = 1000;
        }

        var palette = _colorPalettePort.GetPalette(scaleMin, scaleMax, _colorScaleSettings.SelectedColorMap, _colorScaleSettings.IsColorMapFlipped);
        var coordinateTransform = new CoordinateTransform(CoordinateTransform.EPSG(epsg), CoordinateTransform.LatLng);

        // styleCounter runs across all lines, so every polygon gets a style id such as res0 or
        // res1 that is unique in the whole document.
        var styleCounter = 0;
        var lineFolders = new List<(int LineNumber, List<(double DisplayValue, string StyleId, List<string> Coordinates)> Polygons)>();

        // GroupBy keeps the order in which line numbers first appear, and keeps the repository
        // order of models within each line.
        foreach (var lineGroup in models.GroupBy(m => m.LineNumber))
        {
            //Constructing Models
            var modelDepths = new List<(double x, double y, double z, IList<double> resistivity, IList<double> thickness)>();
            foreach (var model in lineGroup)
            {
                var (x, y) = coordinateTransform.Transform(model.UTM_X, model.UTM_Y);
                var resistivities = model.Resistivity ?? Array.Empty<double>();
                var thicknesses = new List<double>(model.Thickness ?? Array.Empty<double>());
                // A thickness list shorter than the resistivity list is padded with its last
                // value, or with 20 when it is empty. For example, 3 resistivities with
                // thicknesses [10, 15] become [10, 15, 15], which gives the half-space a finite
                // bottom.
                var last = thicknesses.Count > 0 ? thicknesses[^1] : FallbackHalfSpaceThickness;
                while (thicknesses.Count < resistivities.Length)
                    thicknesses.Add(last);
                modelDepths.Add((x, y, model.UTM_Z, resistivities, thicknesses));
            }

            // A curtain needs at least two positions, so a line with a single model produces no
            // folder.
            if (modelDepths.Count < 2)
                continue;

            //MinMax
            var n = modelDepths.Count;
            var thicknessDisplacement = new List<double[]>(n);
            var resistivityArrays = new List<IList<double>>(n);
            var lowestDepth = double.MaxValue;
            for (var k = 0; k < n; k++)
            {
                var resistivities = modelDepths[k].resistivity;
                var thicknesses = modelDepths[k].thickness;
                var layerCount = resistivities.Count;
                // Borders run downward from the surface elevation: z = 100 with thicknesses [10,
                // 20] gives [100, 90, 70]. lowestDepth keeps the minimum border over the whole
                // line.
                var depthBorders = new double[layerCount + 1];
                depthBorders[0] = modelDepths[k].z;
                for (var j = 1; j <= layerCount; j++)
                    depthBorders[j] = depthBorders[j - 1] - thicknesses[j - 1];
                thicknessDisplacement.Add(depthBorders);
                resistivityArrays.Add(resistivities);
                var min = depthBorders.Min();
                if (min < lowestDepth) lowestDepth = min;
            }

            //Polygons
            var polygons = new List<(double DisplayValue, string StyleId, List<string> Coordinates)>();
            for (var j = 0; j < n - 1; j++)
            {
                var currentModel = modelDepths[j];
                var nextModel = modelDepths[j + 1];

                var currentDepths = thicknessDisplacement[j];
                var nextDepths = thicknessDisplacement[j + 1];
                var currentRes = resistivityArrays[j];
                var nextRes = resistivityArrays[j + 1];
                // A model without layers has no resistivity to colour a quad with, so the pair is skipped.
                if (currentRes.Count == 0 || nextRes.Count == 0)
                    continue;
                var currentLast = currentDepths.Length - 1;
                var nextLast = nextDepths.Length - 1;
                // When neighbours have different layer counts, the loop runs to the larger count.
                // The shorter model's borders and resistivity clamp to its last entry, so its edge
                // collapses to a point and the quad becomes a triangle. For example, with 2 layers
                // next to 3, at i = 2 the current side uses border 2 twice.
                var boundaryCount = Math.Max(currentLast, nextLast);
                for (var i = 0; i < boundaryCount; i++)
                {
                    var cd1 = i < currentLast ? currentDepths[i] : currentDepths[currentLast];
                    var cd2 = (i + 1) < currentDepths.Length ? currentDepths[i + 1] : currentDepths.Last();
                    var nd1 = i < nextLast ? nextDepths[i] : nextDepths[nextLast];
                    var nd2 = (i + 1) < nextDepths.Length ? nextDepths[i + 1] : nextDepths.Last();
                    // Altitudes are shifted so that the line's lowest border sits 5 m above ground
                    // in relativeToGround mode. With lowestDepth 70, a border at 100 is drawn at
                    // 35.
                    var curDepth1 = cd1 - lowestDepth + 5;
                    var curDepth2 = cd2 - lowestDepth + 5;
                    var nextDepth1 = nd1 - lowestDepth + 5;
                    var nextDepth2 = nd2 - lowestDepth + 5;
                    var cRes = i < currentRes.Count ? currentRes[i] : currentRes.Last();
                    var nRes = i < nextRes.Count ? nextRes[i] : nextRes.Last();
                    // Each quad is coloured by the mean of the two neighbouring layer
                    // resistivities, converted to the display unit before the palette lookup.
                    var displayValue = ModelUnitConversion.ToDisplay((cRes + nRes) / 2.0, modelUnit);

                    // The ring runs down the current model, across to the next model, back up, and
                    // returns to its first point, which closes the polygon as KML requires.
                    var coordinates = new List<string>(5)
                    {
                        ExportFormatter.FormatKmlCoordinate(currentModel.x, currentModel.y, curDepth1),
                        ExportFormatter.FormatKmlCoordinate(currentModel.x, currentModel.y, curDepth2),
                        ExportFormatter.FormatKmlCoordinate(nextModel.x, nextModel.y, nextDepth2),
                        ExportFormatter.FormatKmlCoordinate(nextModel.x, nextModel.y, nextDepth1),
                        ExportFormatter.FormatKmlCoordinate(currentModel.x, currentModel.y, curDepth1)
                    };
                    var styleId = $"res{styleCounter++}";
                    polygons.Add((displayValue, styleId, coordinates));
                }
            }

            // A line whose every pair was skipped produces no folder.
            if (polygons.Count > 0)
                lineFolders.Add((lineGroup.Key, polygons));
        }

        if (!lineFolders.Any())
            _logger.LogDebug("KML export contains no line with at least two models ({ModelCount} models)", models.Count);

        // Color scale uses magnitude range (log10 min/max) for the unit.
        var (displayMin, displayMax) = ModelUnitConversion.ToDisplayRange(scaleMin, scaleMax, modelUnit);
        var logMin = Math.Log10(displayMin);
        var logMax = Math.Log10(displayMax);

        // The header, document name and closing tags are written even when no folder follows, so
        // an empty export still yields a well-formed document.
        await writer.WriteLineAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        await writer.WriteLineAsync("<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\">");
        await writer.WriteLineAsync("  <Document>");
        await writer.WriteLineAsync(modelUnit == ModelUnit.Conductivity
            ? "    <name>Conductivity Models</name>"
            : "    <name>Resistivity Models</name>");

        foreach (var folder in lineFolders)
        {
            await writer.WriteLineAsync($"    <Folder><name>Line {folder.LineNumber}</name>");
            foreach (var (displayValue, styleId, coordinates) in folder.Polygons)
            {
                // Each polygon gets its own Style element, written just before the Placemark that
                // refers to it by id.
                var paletteIndex = ToPaletteIndex(displayValue, logMin, logMax, palette.Count);
                var rgba = palette[paletteIndex];
                var kmlColor = rgba.ToKmlHex();

                await writer.WriteLineAsync($"      <Style id=\"{styleId}\">");
                await writer.WriteLineAsync("        <PolyStyle>");
                await writer.WriteLineAsync($"          <color>{kmlColor}</color>");
                await writer.WriteLineAsync("          <outline>0</outline>");
                await writer.WriteLineAsync("        </PolyStyle>");
                await writer.WriteLineAsync("      </Style>");
                await writer.WriteLineAsync("      <Placemark>");
                await writer.WriteLineAsync($"        <styleUrl>#{styleId}</styleUrl>");
                await writer.WriteLineAsync("        <Polygon>");
                await writer.WriteLineAsync("          <altitudeMode>relativeToGround</altitudeMode>");
                await writer.WriteLineAsync("          <outerBoundaryIs>");
                await writer.WriteLineAsync("            <LinearRing>");
                await writer.WriteLineAsync("              <coordinates>");
                foreach (var coordinate in coordinates)
                    await writer.WriteLineAsync($"                {coordinate}");
                await writer.WriteLineAsync("              </coordinates>");
                await writer.WriteLineAsync("            </LinearRing>");
                await writer.WriteLineAsync("          </outerBoundaryIs>");
                await writer.WriteLineAsync("        </Polygon>");
                await writer.WriteLineAsync("      </Placemark>");
            }
            await writer.WriteLineAsync("    </Folder>");
        }

        await writer.WriteLineAsync("  </Document>");
        await writer.WriteLineAsync("</kml>");
    }

    /// <summary>
    /// Maps a value to a palette slot by its position between logMin and logMax in log10 space.
    /// With logMin 0, logMax 3 and 256 colours, a value of 100 gives 2/3 × 255 = 170. Non-positive
    /// or NaN values take slot 0, and out-of-range values clamp to the ends.
    /// </summary>
    internal static int ToPaletteIndex(double displayValue, double logMin, double logMax, int paletteCount)
    {
        if (!(displayValue > 0))
            return 0;

        var logValue = Math.Log10(displayValue);
        var relative = (logValue - logMin) / (logMax - logMin);
        var index = Math.Round(relative * (paletteCount - 1));
        return (int)Math.Clamp(index, 0.0, paletteCount - 1);
    }
}
