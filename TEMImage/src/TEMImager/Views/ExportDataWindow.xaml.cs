/*
 * Exports the project's station-stacked data or raw data to a fixed-width text file. The source
 * combo's item text picks the branch for both the preview, which shows a row count, and Export,
 * which asks for a file name and calls one of two writers. Both writers emit header sections from
 * the first RxTxSpecs entry. They then write a centred column header and one row per record,
 * walking SurveyLines in line-number order and padding short value arrays with filler. The legacy
 * project supplies the project name and, for raw export, a fallback filter source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TEMImager.Services;

namespace TEMImager.Views
{
    public partial class ExportDataWindow : Window
    {
        /// <summary>
        /// Supplies every exported row and the instrument specs.
        /// </summary>
        private readonly TEMProjectService _projectService;
        /// <summary>
        /// Supplies the project name used on every row and in the default file name.
        /// </summary>
        private readonly Project _legacyProject;

        public ExportDataWindow(TEMProjectService projectService, Project legacyProject)
        {
            try
            {
                // If the generated InitializeComponent is unavailable at run time, the XAML is
                // loaded directly from its component resource path.
                InitializeComponent();
            }
            catch (MissingMethodException)
            {
                var uri = new Uri("/TEMImage;component/Views/ExportDataWindow.xaml", UriKind.Relative);
                Application.LoadComponent(this, uri);
            }
            // Both dependencies are required; a null one throws, but only after the XAML has
            // already loaded.
            _projectService = projectService ?? throw new ArgumentNullException(nameof(projectService));
            _legacyProject = legacyProject ?? throw new ArgumentNullException(nameof(legacyProject));
            // The first preview waits for Loaded so the named controls exist when they are looked
            // up.
            Loaded += ExportDataWindow_Loaded;
        }

        private void ExportDataWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void DataSourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Controls are found by name, and the method returns quietly if either one is missing.
            var preview = (TextBlock)FindName("PreviewText");
            var souceCombo = (ComboBox)FindName("DataSourceCombo");
            if (preview == null || souceCombo == null)
            {
                return;
            }

            try
            {
                var sourceItem = souceCombo.SelectedItem as ComboBoxItem;
                // No selection counts as station data. Only the exact text "Raw Data" selects raw,
                // so any other item text previews station data.
                var source = sourceItem?.Content?.ToString() ?? "Station Stacked";
                if (source == "Raw Data")
                {
                    var rawData = _projectService?.RawStackData;
                    if (rawData == null || rawData.Count == 0)
                    {
                        preview.Text = "No raw data loaded.";
                    }
                    else
                    {
                        preview.Text = $"Raw records: {rawData.Count}";
                    }
                }
                else
                {
                    var stationData = _projectService?.StationStackData;
                    if (stationData == null || stationData.Count == 0)
                    {
                        preview.Text = "No station stacked data loaded.";
                    }
                    else
                    {
                        preview.Text = $"Stations: {stationData.Count}";
                    }
                }
            }
            catch (Exception ex)
            {
                preview.Text = $"Preview unavailable: {ex.Message}";
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var souceCombo = (ComboBox)FindName("DataSourceCombo");
            var selectedItem = souceCombo?.SelectedItem as ComboBoxItem;
            // The source is resolved exactly as in the preview, so the preview and the export
            // always take the same branch.
            var source = selectedItem?.Content?.ToString() ?? "Station Stacked";

            var dialog = new SaveFileDialog
            {
                Title = "Select export file (.xyz)",
                FileName = source == "Raw Data"
                    ? $"{_legacyProject.ProjectName}_RawData"
                    : $"{_legacyProject.ProjectName}_StationData",
                Filter = "XYZ (*.xyz)|*.xyz",
                AddExtension = true,
                DefaultExt = ".xyz"
            };

            // ShowDialog returns a nullable bool; cancel or close gives false or null, and nothing
            // is written.
            var result = dialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            // Writer exceptions are shown in a message box rather than rethrown. A file that was
            // already opened keeps whatever had been written before the failure.
            try
            {
                var path = dialog.FileName;
                if (source == "Raw Data")
                {
                    ExportRawData(path);
                }
                else
                {
                    ExportStationStacked(path);
                }

                MessageBox.Show($"Export complete:\n{path}", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportStationStacked(string path)
        {
            // Gate times are plain space-joined E6 values, unlike the waveform rows, which
            // right-align each value.
            string FormatGate(IEnumerable<double> vals) => string.Join(" ", vals.Select(by => by.ToString("E6")));
            // StreamWriter creates or overwrites the file at path using UTF-8 encoding.
            using (var writer = new System.IO.StreamWriter(path))
            {
                // Falls back to "unknown" when the entry assembly or its version is unavailable.
                var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
                writer.WriteLine("/TEMImage_Beta Station Stacked by GarviTor, version: " + version);
                writer.WriteLine("/Unit dB/dt: [V/(A*m4)]");
                writer.WriteLine("/Dummy dB/dt: 99999, stdF: 99999");
                writer.WriteLine();
                // Only the first specs entry is used, whatever its line. With no entry, each
                // section prints just its heading.
                var rxTx = _projectService.RxTxSpecs.FirstOrDefault();
                writer.WriteLine("/[Geometry Info]");
                if (rxTx != null)
                {
                    // A missing array element prints as 0; for example, a one-element loop length
                    // array gives LoopY 0.000.
                    double lx = rxTx.RxTxSpecs.TxLoopXYlength.Length > 0 ? rxTx.RxTxSpecs.TxLoopXYlength[0] : 0;
                    double ly = rxTx.RxTxSpecs.TxLoopXYlength.Length > 1 ? rxTx.RxTxSpecs.TxLoopXYlength[1] : 0;
                    double lz = rxTx.RxTxSpecs.TxLoopXYZPos.Length > 2 ? rxTx.RxTxSpecs.TxLoopXYZPos[2] : 0;
                    double area = rxTx.RxTxSpecs.TxLoopArea;
                    writer.WriteLine($"/LoopX (m): {lx:F3}");
                    writer.WriteLine($"/LoopY (m): {ly:F3}");
                    writer.WriteLine($"/LoopZ (m): {lz:F3}");
                    writer.WriteLine($"/LoopArea (m2): {area:F3}");
                    writer.WriteLine($"/LoopTurns : {rxTx.RxTxSpecs.NTurnsTxLoop}");
                    writer.WriteLine($"/RXcoil X-Position (m): {(rxTx.RxTxSpecs.RxCoilXYZPos.Length > 0 ? rxTx.RxTxSpecs.RxCoilXYZPos[0] : 0):F3}");
                }
                writer.WriteLine();
                writer.WriteLine("/[Waveform Info]");
                if (rxTx != null)
                {
                    // Each value is right-aligned in 14 characters. For example, 0.0015 in E6 is
                    // 1.500000E-003 (13 characters), so it gets one leading space.
                    if (rxTx.RxTxSpecs.LMWaveformTime.Any())
                        writer.WriteLine("/LM_WaveformTime:      " + FormatSeq(rxTx.RxTxSpecs.LMWaveformTime, "E6", 14));
                    if (rxTx.RxTxSpecs.LMWaveformAmplitude.Any())
                        writer.WriteLine("/LM_WaveformAmplitude: " + FormatSeq(rxTx.RxTxSpecs.LMWaveformAmplitude, "E5", 14));
                    if (rxTx.RxTxSpecs.HMWaveformTime.Any())
                        writer.WriteLine("/HM_WaveformTime:      " + FormatSeq(rxTx.RxTxSpecs.HMWaveformTime, "E6", 14));
                    if (rxTx.RxTxSpecs.HMWaveformAmplitude.Any())
                        writer.WriteLine("/HM_WaveformAmplitude: " + FormatSeq(rxTx.RxTxSpecs.HMWaveformAmplitude, "E5", 14));
                }
                writer.WriteLine();
                writer.WriteLine("/[Gate Times]");
                if (rxTx != null)
                {
                    if (rxTx.RxTxSpecs.LM_GateOpenTime.Any())
                        writer.WriteLine("/LM_GateOpenTime:   " + FormatGate(rxTx.RxTxSpecs.LM_GateOpenTime));
                    if (rxTx.RxTxSpecs.LM_GateCloseTime.Any())
                        writer.WriteLine("/LM_GateCloseTime:  " + FormatGate(rxTx.RxTxSpecs.LM_GateCloseTime));
                    if (rxTx.RxTxSpecs.LM_GateCentreTime.Any())
                        writer.WriteLine("/LM_GateCentreTime: " + FormatGate(rxTx.RxTxSpecs.LM_GateCentreTime));
                    if (rxTx.RxTxSpecs.HM_GateOpenTime.Any())
                        writer.WriteLine("/HM_GateOpenTime:   " + FormatGate(rxTx.RxTxSpecs.HM_GateOpenTime));
                    if (rxTx.RxTxSpecs.HM_GateCloseTime.Any())
                        writer.WriteLine("/HM_GateCloseTime:  " + FormatGate(rxTx.RxTxSpecs.HM_GateCloseTime));
                    if (rxTx.RxTxSpecs.HM_GateCentreTime.Any())
                        writer.WriteLine("/HM_GateCentreTime: " + FormatGate(rxTx.RxTxSpecs.HM_GateCentreTime));
                }
                writer.WriteLine();
                writer.WriteLine("/[1st Order Filters]");
                if (rxTx != null)
                {
                    var cutoffs = rxTx.RxTxSpecs?.LPFilter_1order;
                    if (cutoffs != null && cutoffs.Length > 0)
                    {
                        // Cutoffs use the default double text and are joined by commas without
                        // spaces.
                        writer.WriteLine("/Cutoff Frequencies: " + string.Join(",", cutoffs));
                    }
                }
                writer.WriteLine();
                var headers = new[] { "/Project", "Date", "Time", "Line", "Station", "Latitude", "Longitude", "Elevation" };
                int[] widths = { 20, 12, 16, 6, 10, 11, 12, 10 };
                // Column counts are the longest LM and HM arrays across all stations, or 0 when
                // there are none, so every row gets the same number of gate columns.
                int lmCount = _projectService.StationStackData.Select(s => s.LM_VoltageValues.Length).DefaultIfEmpty(0).Max();
                int hmCount = _projectService.StationStackData.Select(s => s.HM_VoltageValues.Length).DefaultIfEmpty(0).Max();
                // These header positions are followed by two spaces instead of one. The
                // doubleSpace flags passed to AppendBase for data rows match these positions, so
                // values stay under their headings.
                var doubleBreakIndices = new HashSet<int> { 2, 3, 4, 5, 6, 7 };
                foreach (var (name, i) in headers.Select((n, i) => (n, i)))
                {
                    // Example: "/Project" has 8 characters in a width of 20, so 12 spare spaces
                    // split as 6 on the left and 6 on the right.
                    writer.Write(PadCenter(name, widths[i]));
                    writer.Write(doubleBreakIndices.Contains(i) ? "  " : " ");
                }
                // All LM value columns come first, then all LM std columns, then the same pair of
                // blocks for HM.
                for (int i = 1; i <= lmCount; i++) writer.Write(PadCenter($"LMgate{i:000}", 15));
                for (int i = 1; i <= lmCount; i++) writer.Write(PadCenter($"LMstd{i:000}", 15));
                for (int i = 1; i <= hmCount; i++) writer.Write(PadCenter($"HMgate{i:000}", 15));
                for (int i = 1; i <= hmCount; i++) writer.Write(PadCenter($"HMstd{i:000}", 15));
                writer.WriteLine();
                foreach (var line in _projectService.SurveyLines.OrderBy(l => l.LineNumber))
                {
                    var stationData = _projectService.GetStationStackData(line.LineNumber);
                    // Numeric ids sort by value, so "10" follows "9". Non-numeric ids map to
                    // int.MaxValue and, because OrderBy is stable, keep their stored order at the
                    // end.
                    var stations = stationData?.OrderBy(s => int.TryParse(s.StationId, out var number) ? number : int.MaxValue);
                    foreach (var sd in stations ?? Enumerable.Empty<StationStackData>())
                    {
                        var sb = new StringBuilder();
                        // Each field is centred in its column and followed by one or two spaces. A
                        // null value, such as a missing latitude, becomes an empty padded field.
                        void AppendBase(string value, int width, bool doubleSpace)
                        {
                            sb.Append(Center(value, width));
                            sb.Append(doubleSpace ? "  " : " ");
                        }
                        AppendBase(_legacyProject.ProjectName ?? string.Empty, widths[0], false);
                        AppendBase(sd.Timestamp.ToString("yyyyMMdd"), widths[1], false);
                        // Dots separate the time parts; for example, 14:05:09.25 is written as
                        // 14.05.09.250000.
                        AppendBase(sd.Timestamp.ToString("HH.mm.ss.ffffff"), widths[2], true);
                        AppendBase(line.LineNumber.ToString("D3"), widths[3], true);
                        AppendBase(sd.StationId, widths[4], true);
                        AppendBase(sd.Latitude?.ToString("F7"), widths[5], true);
                        AppendBase(sd.Longitude?.ToString("F7"), widths[6], true);
                        AppendBase(sd.Elevation?.ToString("F2"), widths[7], true);
                        for (int i = 0; i < lmCount; i++)
                        {
                            // A station with fewer values than the widest array gets "9999" filler
                            // for the missing gates. Each cell is left-aligned in 15 characters.
                            if (i < sd.LM_VoltageValues.Length)
                                sb.Append(sd.LM_VoltageValues[i].ToString("E5").PadRight(15));
                            else
                                sb.Append("9999".PadRight(15));
                        }
                        for (int i = 0; i < lmCount; i++)
                        {
                            // A null std array is treated like an empty one, so the whole block is
                            // filler.
                            if (sd.LM_VoltageValues_STD != null && i < sd.LM_VoltageValues_STD.Length)
                                sb.Append(sd.LM_VoltageValues_STD[i].ToString("E5").PadRight(15));
                            else
                                sb.Append("9999".PadRight(15));
                        }
                        for (int i = 0; i < hmCount; i++)
                        {
                            if (i < sd.HM_VoltageValues.Length)
                                sb.Append(sd.HM_VoltageValues[i].ToString("E5").PadRight(15));
                            else
                                sb.Append("9999".PadRight(15));
                        }
                        for (int i = 0; i < hmCount; i++)
                        {
                            if (sd.HM_VoltageValues_STD != null && i < sd.HM_VoltageValues_STD.Length)
                                sb.Append(sd.HM_VoltageValues_STD[i].ToString("E5").PadRight(15));
                            else
                                sb.Append("9999".PadRight(15));
                        }
                        writer.WriteLine(sb.ToString());
                    }
                }
            }

            // Text at or over the width is cut to the width. Otherwise the spare space is split
            // with any odd space going right; for example, "Elevation" (9 characters) in a width
            // of 10 gets 0 spaces left and 1 right.
            string PadCenter(string text, int width)
            {
                if (text.Length >= width) return text.Substring(0, width);
                int total = width - text.Length;
                int left = total / 2;
                int right = total - left;
                return new string(' ', left) + text + new string(' ', right);
            }

            string FormatSeq(IEnumerable<double> vals, string fmt, int width)
            {
                return string.Join(" ", vals.Select(z => z.ToString(fmt).PadLeft(width)));
            }

            // Maps null to empty first, because PadCenter reads Length.
            string Center(string li, int lm) => PadCenter(li ?? string.Empty, lm);
        }

        /// <summary>
        /// Uses the same header layout as the station export, with one voltage block per raw record
        /// plus Channel and TxCurrent columns.
        /// </summary>
        private void ExportRawData(string path)
        {
            string FormatGate(IEnumerable<double> vals) => string.Join(" ", vals.Select(p => p.ToString("E6")));
            using (var writer = new System.IO.StreamWriter(path))
            {
                var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
                writer.WriteLine("/TEMImage_Beta Raw Data by GarviTor, version: " + version);
                writer.WriteLine("/Unit dB/dt: [V/(A*m4)]");
                writer.WriteLine("/Dummy dB/dt: 99999, stdF: 99999");
                writer.WriteLine();
                var rxTx = _projectService.RxTxSpecs.FirstOrDefault();
                writer.WriteLine("/[Geometry Info]");
                if (rxTx != null)
                {
                    double lx = rxTx.RxTxSpecs.TxLoopXYlength.Length > 0 ? rxTx.RxTxSpecs.TxLoopXYlength[0] : 0;
                    double ly = rxTx.RxTxSpecs.TxLoopXYlength.Length > 1 ? rxTx.RxTxSpecs.TxLoopXYlength[1] : 0;
                    double lz = rxTx.RxTxSpecs.TxLoopXYZPos.Length > 2 ? rxTx.RxTxSpecs.TxLoopXYZPos[2] : 0;
                    double area = rxTx.RxTxSpecs.TxLoopArea;
                    writer.WriteLine($"/LoopX (m): {lx:F3}");
                    writer.WriteLine($"/LoopY (m): {ly:F3}");
                    writer.WriteLine($"/LoopZ (m): {lz:F3}");
                    writer.WriteLine($"/LoopArea (m2): {area:F3}");
                    writer.WriteLine($"/LoopTurns : {rxTx.RxTxSpecs.NTurnsTxLoop}");
                    writer.WriteLine($"/RXcoil X-Position (m): {(rxTx.RxTxSpecs.RxCoilXYZPos.Length > 0 ? rxTx.RxTxSpecs.RxCoilXYZPos[0] : 0):F3}");
                }
                writer.WriteLine();
                writer.WriteLine("/[Waveform Info]");
                if (rxTx != null)
                {
                    if (rxTx.RxTxSpecs.LMWaveformTime.Any())
                        writer.WriteLine("/LM_WaveformTime:      " + FormatSeq(rxTx.RxTxSpecs.LMWaveformTime, "E6", 14));
                    if (rxTx.RxTxSpecs.LMWaveformAmplitude.Any())
                        writer.WriteLine("/LM_WaveformAmplitude: " + FormatSeq(rxTx.RxTxSpecs.LMWaveformAmplitude, "E5", 14));
                    if (rxTx.RxTxSpecs.HMWaveformTime.Any())
                        writer.WriteLine("/HM_WaveformTime:      " + FormatSeq(rxTx.RxTxSpecs.HMWaveformTime, "E6", 14));
                    if (rxTx.RxTxSpecs.HMWaveformAmplitude.Any())
                        writer.WriteLine("/HM_WaveformAmplitude: " + FormatSeq(rxTx.RxTxSpecs.HMWaveformAmplitude, "E5", 14));
                }
                writer.WriteLine();
                writer.WriteLine("/[Gate Times]");
                if (rxTx != null)
                {
                    if (rxTx.RxTxSpecs.LM_GateOpenTime.Any())
                        writer.WriteLine("/LM_GateOpenTime:   " + FormatGate(rxTx.RxTxSpecs.LM_GateOpenTime));
                    if (rxTx.RxTxSpecs.LM_GateCloseTime.Any())
                        writer.WriteLine("/LM_GateCloseTime:  " + FormatGate(rxTx.RxTxSpecs.LM_GateCloseTime));
                    if (rxTx.RxTxSpecs.LM_GateCentreTime.Any())
                        writer.WriteLine("/LM_GateCentreTime: " + FormatGate(rxTx.RxTxSpecs.LM_GateCentreTime));
                    if (rxTx.RxTxSpecs.HM_GateOpenTime.Any())
                        writer.WriteLine("/HM_GateOpenTime:   " + FormatGate(rxTx.RxTxSpecs.HM_GateOpenTime));
                    if (rxTx.RxTxSpecs.HM_GateCloseTime.Any())
                        writer.WriteLine("/HM_GateCloseTime:  " + FormatGate(rxTx.RxTxSpecs.HM_GateCloseTime));
                    if (rxTx.RxTxSpecs.HM_GateCentreTime.Any())
                        writer.WriteLine("/HM_GateCentreTime: " + FormatGate(rxTx.RxTxSpecs.HM_GateCentreTime));
                }
                writer.WriteLine();
                writer.WriteLine("/[1st Order Filters]");
                if (rxTx != null)
                {
                    var cutoffs = rxTx.RxTxSpecs?.LPFilter_1order;
                    if (cutoffs != null && cutoffs.Length > 0)
                    {
                        writer.WriteLine("/Cutoff Frequencies: " + string.Join(",", cutoffs));
                    }
                }
                else
                {
                    // Legacy filter fallback from channel data
                    var firstOrderFilters = _legacyProject.StationDataList.FirstOrDefault()?.Channels.FirstOrDefault(c => c.ChannelID == 1)?.FirstOrder_LPFilters;
                    // Used only when no specs entry exists: takes the first legacy station's
                    // channel with ID 1. A missing link anywhere in that chain omits the cutoff
                    // line.
                    if (firstOrderFilters != null)
                    {
                        writer.WriteLine("/Cutoff Frequencies: " + string.Join(",", firstOrderFilters));
                    }
                }
                writer.WriteLine();
                var headers = new[] { "/Project", "Date", "Time", "Line", "Station-ID", "Channel", "Latitude", "Longitude", "Elevation", "TxCurrent" };
                int[] widths = { 20, 12, 16, 6, 12, 8, 11, 12, 10, 12 };
                // The column count is the longest VoltageValues array across all raw rows, or 0
                // when there are none.
                int lmCount = _projectService.RawStackData.Select(r => r.VoltageValues.Length).DefaultIfEmpty(0).Max();
                var doubleBreakIdx = new HashSet<int> { 2, 3, 5, 6, 7 };
                for (int i = 0; i < headers.Length; i++)
                {
                    writer.Write(PadCenter(headers[i], widths[i]));
                    writer.Write(doubleBreakIdx.Contains(i) ? "  " : " ");
                }
                for (int i = 1; i <= lmCount; i++) writer.Write(PadCenter($"Gate{i:000}", 15));
                writer.WriteLine();
                foreach (var line in _projectService.SurveyLines.OrderBy(l => l.LineNumber))
                {
                    // Records of one line are written in timestamp order, so its stations and
                    // channels are interleaved by time rather than grouped.
                    var raw = _projectService.GetRawStackData(line.LineNumber).OrderBy(r => r.Timestamp);
                    foreach (var rd in raw)
                    {
                        var sb = new StringBuilder();
                        void AppendBaseRaw(string value, int width, bool doubleSpace)
                        {
                            sb.Append(Center(value, width));
                            sb.Append(doubleSpace ? "  " : " ");
                        }
                        AppendBaseRaw(_legacyProject.ProjectName ?? string.Empty, widths[0], false);
                        AppendBaseRaw(rd.Timestamp.ToString("yyyyMMdd"), widths[1], false);
                        AppendBaseRaw(rd.Timestamp.ToString("HH.mm.ss.ffffff"), widths[2], true);
                        AppendBaseRaw(line.LineNumber.ToString("D3"), widths[3], true);
                        AppendBaseRaw(rd.StationId ?? string.Empty, widths[4], true);
                        // Reduces the channel text to a short label that fits the 8-character
                        // column.
                        AppendBaseRaw(CanonicalChannel(rd.Channel), widths[5], false);
                        AppendBaseRaw(rd.Latitude?.ToString("F7"), widths[6], true);
                        AppendBaseRaw(rd.Longitude?.ToString("F7"), widths[7], true);
                        AppendBaseRaw(rd.Elevation?.ToString("F2"), widths[8], true);
                        // Current is written with two decimals.
                        AppendBaseRaw(rd.Current.ToString("F2"), widths[9], false);
                        for (int i = 0; i < lmCount; i++)
                        {
                            if (i < rd.VoltageValues.Length)
                                sb.Append(rd.VoltageValues[i].ToString("E5").PadRight(15));
                            else
                                sb.Append("9999".PadRight(15));
                        }
                        writer.WriteLine(sb.ToString());
                    }
                }
            }

            string PadCenter(string text, int width)
            {
                if (text.Length >= width) return text.Substring(0, width);
                int total = width - text.Length;
                int left = total / 2;
                int right = total - left;
                return new string(' ', left) + text + new string(' ', right);
            }

            string FormatSeq(IEnumerable<double> vals, string fmt, int width)
            {
                return string.Join(" ", vals.Select(o => o.ToString(fmt).PadLeft(width)));
            }

            string Center(string dx, int dy)
            {
                return PadCenter(dx ?? string.Empty, dy);
            }

            // HM is tested before LM, so a name containing both becomes HM. For example, "lm_ch1"
            // upper-cases to "LM_CH1" and returns "LM", while "channel12" becomes "CHANNEL1".
            string CanonicalChannel(string ch)
            {
                if (string.IsNullOrWhiteSpace(ch)) return "";
                ch = ch.ToUpperInvariant();
                if (ch.Contains("HM")) return "HM";
                if (ch.Contains("LM")) return "LM";
                return ch.Length <= 8 ? ch : ch.Substring(0, 8);
            }
        }

        /// <summary>
        /// Closes the window without writing anything.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
