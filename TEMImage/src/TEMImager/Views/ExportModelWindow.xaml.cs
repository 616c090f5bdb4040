/*
 * Dialog that exports the models of one inversion, chosen by name, to any mix of Leapfrog CSV,
 * general CSV, PDF report, XYZ, DAT, KMZ and VTK files. When the window loads, it fills the combo
 * box with the distinct inversion names from the project service, and each selection change
 * rebuilds a short text preview. Export builds a save-dialog filter from the ticked formats and
 * strips the extension from the chosen file name. It derives every output path from that base,
 * then calls the exporters in a fixed order. PDF export runs on a worker thread while a progress
 * window reports per-model progress, and a summary lists the files written.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using TEMImager.Services;

namespace TEMImager.Views
{
    public partial class ExportModelWindow : Window
    {
        /// <summary>
        /// Source of the inversion models; every query in this dialog filters its InversionModels
        /// by InversionName.
        /// </summary>
        private readonly TEMProjectService _projectService;
        /// <summary>
        /// Supplies the project name used for the default file name, and is passed to each exporter
        /// and to the PDF report.
        /// </summary>
        private readonly Project _legacyProject;

        /// <summary>
        /// Both arguments are required; a null one throws before the Loaded handler is attached.
        /// Name loading waits for the Loaded event, and its errors are shown in a message box
        /// rather than thrown from the constructor.
        /// </summary>
        public ExportModelWindow(TEMProjectService projectService, Project legacyProject)
        {
            InitializeComponent();
            _projectService = projectService ?? throw new ArgumentNullException(nameof(projectService));
            _legacyProject = legacyProject ?? throw new ArgumentNullException(nameof(legacyProject));
            Loaded += ExportModelWindow_Loaded;
        }

        private void ExportModelWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each name appears once and the list is sorted, so models named B, A, B give the
                // list A, B.
                var inversionNames = _projectService.InversionModels
                    .Select(m => m.InversionName)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                InversionNameCombo.ItemsSource = inversionNames;

                PreviewText.Text = inversionNames.Any() ? "Select an inversion." : "No inversions available.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load inversion names: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void InversionNameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // SelectedItem is null when nothing is chosen; null, empty and whitespace names all
            // fall back to the prompt.
            string invName = InversionNameCombo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(invName))
            {
                PreviewText.Text = "Select an inversion.";
                return;
            }

            // Sorted by line number, then by distance along the profile, so the first model is the
            // earliest point on the lowest line.
            var models = _projectService.InversionModels
                .Where(m => m.InversionName == invName)
                .OrderBy(m => m.LineNumber)
                .ThenBy(m => m.ProfileLocalDistance)
                .ToList();

            if (!models.Any())
            {
                PreviewText.Text = "No models found for selection.";
                return;
            }

            // Show quick stats from first model
            var first = models.First();
            // Shows the model count and at most five resistivity values of the first model with
            // one decimal. For example, 12 models whose first has layers 10, 25.34 and 100 give
            // "Models: 12" and "First resistivity layers: 10.0,25.3,100.0".
            PreviewText.Text = $"Models: {models.Count}\nFirst resistivity layers: {string.Join(",", first.Resistivity.Take(Math.Min(5, first.Resistivity.Length)).Select(v => v.ToString("F1")))}";
        }

        /// <summary>
        /// Declared async void because it is an event handler. The outer try covers the checks and
        /// the save dialog that run before the inner try starts, so no exception reaches the
        /// dispatcher.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string invName = InversionNameCombo.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(invName))
                {
                    MessageBox.Show("Please select an inversion first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A named checkbox that is null counts as unticked.
                bool exportXyz = ChkXyz?.IsChecked == true;
                bool exportKml = ChkKml?.IsChecked == true;
                bool exportVtk = ChkVtk?.IsChecked == true;
                bool exportDat = ChkDat?.IsChecked == true;
                bool exportLeapfrogCsv = ChkLeapfrogCsv?.IsChecked == true;
                bool exportGeneralCsv = ChkGeneralCsv?.IsChecked == true;
                // The PDF checkbox has no name; it is found by its Tag.
                var chkPdfCb = FindCheckBoxByTag(this, "PdfReport");
                bool exportPdf = chkPdfCb?.IsChecked == true;

                // Stops before the save dialog when nothing is ticked, so no empty export can
                // start.
                if (!(exportXyz || exportKml || exportVtk || exportDat || exportLeapfrogCsv || exportGeneralCsv || exportPdf))
                {
                    MessageBox.Show("Select at least one export format.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Build dynamic file type list from available checkboxes
                var allTypes = new List<(string desc, string ext, string extension)>();
                // Entries are added in this fixed order; each tuple holds the label, the dialog
                // wildcard and the suffix.
                if (exportXyz) allTypes.Add(("XYZ", "*.xyz", ".xyz"));
                if (exportKml) allTypes.Add(("KMZ", "*.kmz", ".kmz"));
                if (exportVtk) allTypes.Add(("VTK", "*.vtk", ".vtk"));
                if (exportDat) allTypes.Add(("DAT", "*.dat", ".dat"));
                if (exportLeapfrogCsv) allTypes.Add(("Leapfrog CSV", "*.csv", ".csv"));
                if (exportGeneralCsv) allTypes.Add(("CSV (general)", "*.csv", ".csv"));
                if (exportPdf) allTypes.Add(("PDF", "*.pdf", ".pdf"));

                // Create a filter that shows all selected types
                string filter;
                if (allTypes.Count == 1)
                {
                    var single = allTypes[0];
                    // A lone XYZ selection gives "XYZ (*.xyz)|*.xyz".
                    filter = $"{single.desc} ({single.ext})|{single.ext}";
                }
                else
                {
                    // Combine all extensions into one filter entry
                    string combinedExts = string.Join(";", allTypes.ConvertAll(f => f.ext));
                    string combinedDesc = string.Join(", ", allTypes.ConvertAll(f => f.desc));
                    var filterParts = new List<string>
                    {
                        $"Selected ({combinedDesc})|{combinedExts}"
                    };
                    // Optionally add individual type filters for user convenience
                    filterParts.AddRange(allTypes.ConvertAll(f => $"{f.desc} ({f.ext})|{f.ext}"));
                    // With XYZ and PDF ticked this gives "Selected (XYZ, PDF)|*.xyz;*.pdf|XYZ
                    // (*.xyz)|*.xyz|PDF (*.pdf)|*.pdf", so the combined entry comes first and is
                    // the default. Ticking both CSV kinds lists *.csv twice.
                    filter = string.Join("|", filterParts);
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Select export base file (extension will adapt)",
                    FileName = _legacyProject.ProjectName + "_model",
                    Filter = filter,
                    AddExtension = false // we will add the correct extension ourselves
                };

                // Cancelling the dialog returns before any file is written.
                if (dlg.ShowDialog() != true) return;

                // Only the last extension is dropped: C:\out\site.xyz becomes C:\out\site, and
                // site.v2.dat becomes site.v2. Each format then appends its own suffix.
                string basePath = Path.Combine(Path.GetDirectoryName(dlg.FileName), Path.GetFileNameWithoutExtension(dlg.FileName));
                // Counts files, not formats: the KMZ counts once, while each moved VTK file counts
                // separately.
                int exportedCount = 0;
                var exportedFiles = new List<string>();

                // Declared outside the try so the finally block can close it whatever the outcome.
                SimpleProgressWindow pdfProgress = null;

                try
                {
                    // Create a shared IProgress once so it will be reused (if PDF enabled)
                    IProgress<(int Current, int Total)> progressCopy = null;
                    // The Progress instance is created here on the UI thread, so its callback runs
                    // there even though the PDF exporter reports from a worker thread.
                    if (exportPdf)
                    {
                        pdfProgress = new SimpleProgressWindow { Owner = this };
                        pdfProgress.ShowProgress("Preparing PDF export...", false);
                        progressCopy = new Progress<(int Current, int Total)>(p =>
                        {
                            string status = $"Exporting model {p.Current}/{p.Total}";
                            pdfProgress.UpdateStatus(status);
                            // Example: 3 of 8 gives 37.5, which Math.Round's default round-to-even
                            // turns into 38. A zero total shows 0 instead of dividing by zero.
                            int pct = p.Total > 0 ? (int)Math.Round((double)p.Current / p.Total * 100) : 0;
                            pdfProgress.UpdateProgress(pct);
                        });
                    }

                    // Formats are written in this order. If one throws, files already written
                    // stay, later formats are skipped, and only the failure message is shown.
                    if (exportLeapfrogCsv)
                    {
                        string path = basePath + ".csv";
                        CSVExporter.ExportModelToCsv(path, _legacyProject, _projectService, null, invName);
                        exportedCount++;
                        exportedFiles.Add(path);
                    }

                    if (exportGeneralCsv)
                    {
                        // The _general suffix keeps this file from overwriting the Leapfrog CSV
                        // when both kinds are ticked.
                        string path = basePath + "_general.csv";
                        CSVExporter.ExportModelToGeneralCsv(path, _legacyProject, _projectService, null, invName);
                        exportedCount++;
                        exportedFiles.Add(path);
                    }

                    if (exportPdf)
                    {
                        // The PDF uses its own order, by AverageDataID first, unlike the preview's
                        // line-then-distance order.
                        var modelsForPdf = _projectService.InversionModels
                            .Where(m => m.InversionName == invName)
                            .OrderBy(m => m.AverageDataID)
                            .ThenBy(m => m.LineNumber)
                            .ThenBy(m => m.ProfileLocalDistance)
                            .ToList();

                        // Throwing here lands in the catch below, so an inversion with no models
                        // reports an error instead of producing a report.
                        if (!modelsForPdf.Any()) throw new InvalidOperationException("No inversion models found for PDF export.");

                        string path = basePath + ".pdf";
                        // Runs off the UI thread so the progress window can keep repainting. The
                        // await resumes on the UI thread before the counters and the list are
                        // updated.
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            Helper.PdfReportExporter.ExportInversionReport(
                                path,
                                _legacyProject.ProjectName,
                                invName,
                                modelsForPdf,
                                _projectService,
                                progressCopy);
                        });

                        exportedCount++;
                        exportedFiles.Add(path);
                    }

                    if (exportXyz)
                    {
                        string path = basePath + ".xyz";
                        XyzExporter.ExportModelToXyz(path, _legacyProject, _projectService, null, invName);
                        exportedCount++;
                        exportedFiles.Add(path);
                    }
                    if (exportDat)
                    {
                        string path = basePath + ".dat";
                        XyzExporter.ExportModelToDat(path, _legacyProject, _projectService, null, invName);
                        exportedCount++;
                        exportedFiles.Add(path);
                    }

                    if (exportKml)
                    {
                        // The exporter returns the paths of the KML files it wrote, which are then
                        // packed into a single KMZ archive.
                        List<string> kmlFiles = KmlExporter.ExportInterpolatedGridToKml(
                            basePath + ".kml", _legacyProject, _projectService, null, invName);

                        string kmzPath = basePath + ".kmz";
                        // Remove old .kmz first so a fresh archive can be created
                        if (File.Exists(kmzPath)) File.Delete(kmzPath);

                        // A single KML file is stored as "doc.kml"; when the exporter returns
                        // several files, each keeps its own file name as the entry name.
                        using (var zip = System.IO.Compression.ZipFile.Open(kmzPath, System.IO.Compression.ZipArchiveMode.Create))
                        {
                            foreach (string kmlFile in kmlFiles)
                                zip.CreateEntryFromFile(kmlFile, kmlFiles.Count == 1 ? "doc.kml" : Path.GetFileName(kmlFile));
                        }

                        // Only the KMZ is counted and listed, not the KML files inside it.
                        exportedFiles.Add(kmzPath);
                        exportedCount++;

                        // ── Delete the loose intermediates now packed inside the KMZ ──
                        foreach (string f in kmlFiles)
                        {
                            // A KML file that cannot be deleted is left in place without failing
                            // the export.
                            try { File.Delete(f); } catch { }
                        }
                    }

                    if (exportVtk)
                    {
                        string vtkPath = basePath + ".vtk";
                        string targetDir = Path.GetDirectoryName(vtkPath);
                        // Individual VTK files end up in a vtk subfolder beside the chosen path;
                        // CreateDirectory does nothing if the folder already exists.
                        string vtkDir = Path.Combine(targetDir, "vtk");
                        Directory.CreateDirectory(vtkDir);
                        string vtkBaseName = Path.GetFileNameWithoutExtension(vtkPath);

                        XyzExporter.ExportInterpolatedGridToVtk(vtkPath, _legacyProject, _projectService, null, invName);

                        // Move VTK files to Dir/vtk
                        var files = Directory.GetFiles(targetDir, vtkBaseName + "_line*.vtk");
                        // Only files in the target folder named base + "_line" + anything + ".vtk"
                        // are moved and counted. The plain base.vtk path does not match the
                        // pattern, and with no matches nothing is added.
                        foreach (var f in files)
                        {
                            string dest = Path.Combine(vtkDir, Path.GetFileName(f));
                            // File.Move fails when the destination exists, so a file from an
                            // earlier export is removed first.
                            if (File.Exists(dest)) File.Delete(dest);
                            File.Move(f, dest);
                            exportedFiles.Add(dest);
                            exportedCount++;
                        }
                    }

                    // A count of zero happens when VTK was the only format and no line files
                    // matched.
                    if (exportedCount > 0)
                    {
                        var sb = new System.Text.StringBuilder();
                        sb.AppendLine($"Export complete. {exportedCount} file(s) written.");
                        sb.AppendLine();
                        sb.AppendLine("Paths:");
                        foreach (var p in exportedFiles) sb.AppendLine(p);

                        MessageBox.Show(sb.ToString(), "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("No formats exported.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures from any exporter, the PDF model check, and the KMZ and VTK
                    // file operations.
                    MessageBox.Show($"Export failed: {ex.Message}", "Export", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Errors while closing the progress window are ignored so they cannot replace
                    // the result already shown.
                    try
                    {
                        if (pdfProgress != null)
                        {
                            pdfProgress.CloseProgress();
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Helper: find a CheckBox by its tag value logically within an element tree.
        private static System.Windows.Controls.CheckBox FindCheckBoxByTag(System.Windows.DependencyObject root, string tag)
        {
            // Depth-first search of the logical tree. The first CheckBox whose string Tag matches
            // case-insensitively wins, and null means none matched, which leaves PDF export off.
            foreach (var childObj in System.Windows.LogicalTreeHelper.GetChildren(root))
            {
                var child = childObj as System.Windows.DependencyObject;
                // Logical children can be plain objects such as text content, which have no
                // subtree to search.
                if (child == null) continue;

                if (child is CheckBox cb)
                {
                    if (string.Equals(cb.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                        return cb;
                }

                // recurse
                var found = FindCheckBoxByTag(child, tag);
                // A match anywhere in this child's subtree ends the search before later siblings
                // are visited.
                if (found != null) return found;
            }

            return null;
        }
    }
}
