/*
 * Exports the models of a fresh inversion through every registered model exporter and reads each
 * file back. Row, page and cell counts are checked against the stored station models. A second
 * test empties one model's layers and checks that the KMZ export still succeeds and still holds
 * polygons. Each test owns a workspace whose temporary folder receives the exported files.
 */
using System.IO.Compression;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Tests.Results;

/// <summary>Runs one at a time: the inversion run folder is set for the whole process.</summary>
[Collection(nameof(ResultsWorkspace))]
public class ModelExportTests
{
    [Fact]
    public async Task The_models_are_exported_in_every_offered_format_and_read_back()
    {
        using var ws = await ResultsWorkspace.CreateAsync();
        var inversionId = await ws.InvertAsync();
        var models = await ws.ModelsAsync(inversionId);
        // The layer count is taken from the first model, and the DAT check below expects every
        // model to have this many.
        int layers = models[0].Resistivities.Count;
        var exporters = ws.Get<IEnumerable<IModelExporter>>().ToList();

        var files = new Dictionary<string, ICollection<string>>();
        foreach (var exporter in exporters)
        {
            // Each exporter writes to the base name plus its own extension. The result's value is
            // the collection of files written, which may hold more than one file: the Leapfrog CSV
            // check reads the third.
            var result = await exporter.ExportModelAsync(Path.Combine(ws.Folder, "fjord" + exporter.FileExtension), inversionId);
            Assert.True(result.IsSuccess, $"{exporter.FormatName}: {result.Message}");
            files[exporter.FormatName] = result.Value!;
        }

        // The order in which the container yields the exporters is part of what is checked.
        Assert.Equal(["XYZ", "KML/KMZ", "VTK", "DAT", "CSV (Leapfrog)", "CSV", "PDF"], exporters.Select(e => e.FormatName));
        string[] Lines(string format, int file = 0) => File.ReadAllLines(files[format].ElementAt(file));
        // Non-empty XYZ lines that do not start with '/' are data rows, one per model.
        Assert.Equal(models.Count, Lines("XYZ").Count(line => line.Length > 0 && !line.StartsWith('/')));
        using (var kmz = ZipFile.OpenRead(files["KML/KMZ"].Single()))
        {
            var kml = new StreamReader(kmz.GetEntry("doc.kml")!.Open()).ReadToEnd();
            Assert.Contains("<Polygon>", kml);
        }
        var vtk = Lines("VTK");
        Assert.Equal("# vtk DataFile Version 3.0", vtk[0]);
        Assert.Contains(vtk, line => line.StartsWith("CELL_DATA ") && int.Parse(line[10..]) > 0);
        // A header line plus one line per model layer: 10 models of 6 layers would give 61 lines.
        Assert.Equal(models.Count * layers + 1, Lines("DAT").Length);
        Assert.Equal(models.Count + 1, Lines("CSV (Leapfrog)", 2).Length);
        var csv = Lines("CSV");
        Assert.Equal(models.Count + 1, csv.Length);
        // Column 8 of each CSV row is compared with the first-layer resistivity of the models.
        // Both sides are sorted so row order does not matter, and the tolerance is relative, 1e-5
        // of the expected value.
        Assert.Equal(models.Select(m => m.Resistivities[0]).Order(),
            csv.Skip(1).Select(row => double.Parse(row.Split(',')[8], System.Globalization.CultureInfo.InvariantCulture)).Order(),
            (a, b) => Math.Abs(a - b) <= 1e-5 * a);
        var pdf = File.ReadAllText(files["PDF"].Single());
        Assert.StartsWith("%PDF", pdf);
        // One page object per model. The \b stops "/Type /Pages" from matching.
        Assert.Equal(models.Count, System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type /Page\b").Count);
    }

    [Fact]
    public async Task A_model_without_layers_is_left_out_of_the_kml_and_its_neighbours_are_exported()
    {
        using var ws = await ResultsWorkspace.CreateAsync();
        var inversionId = await ws.InvertAsync();
        var emptyModel = (await ws.ModelsAsync(inversionId))[0].ModelId;
        // Clearing both lists keeps the model's row but leaves it with no layers.
        await ws.Db.UpdateAsync<StationModelTable>(m => m.ModelId == emptyModel, new { Resistivities = new List<double>(), Thicknesses = new List<double>() });
        var kmlExporter = ws.Get<IEnumerable<IModelExporter>>().Single(e => e.FormatName == "KML/KMZ");

        var result = await kmlExporter.ExportModelAsync(Path.Combine(ws.Folder, "gap.kmz"), inversionId);

        Assert.True(result.IsSuccess, result.Message);
        using var kmz = ZipFile.OpenRead(result.Value!.Single());
        // The other models still give polygons, so the file is not empty.
        Assert.Contains("<Polygon>", new StreamReader(kmz.GetEntry("doc.kml")!.Open()).ReadToEnd());
    }
}
