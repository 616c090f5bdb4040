/*
 * A WPF dialog that rewrites the elevations (UtmZ/UTMz) of project stations, inversion models and
 * stored profile JSON from one of three sources: a DEM GeoTIFF sampled through IDemService, online
 * lookups by latitude/longitude through ElevationService, or the project's own recorded
 * elevations. Browse fills the path and enables Load, and Load stores a DemHandle that Apply
 * needs; Apply does nothing until a load succeeds. Each apply path edits objects held by
 * TEMProjectService, marks affected lines and unsaved changes, saves stations and models, then
 * reads, edits and upserts every profile record. Controls are found by name at run time, and every
 * lookup allows for a missing control.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TEMImager.Services;

namespace TEMImager.Views
{
    public partial class DemUpdateDialog : Window
    {
        /// <summary>
        /// Used by Load to read the raster and by Apply to sample it point by point.
        /// </summary>
        private readonly IDemService _demService;
        /// <summary>
        /// Source of stations, inversion models, raw stack data and the database service; every
        /// apply path changes objects it exposes and then asks it to save.
        /// </summary>
        private readonly TEMProjectService _projectService;
        /// <summary>
        /// Set only when a load succeeds, so Apply_Click returns at once while it is null; a later
        /// successful load replaces it.
        /// </summary>
        private DemHandle? _handle;
        /// <summary>
        /// Only the DEM load call receives this token, so Close can cancel a running load but not
        /// an apply in progress.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Separate instance, used only by the online path.
        /// </summary>
        private readonly ElevationService _elevationService = new ElevationService();

        /// <summary>
        /// The owner is set before the view loads; if the XAML fails to load, LoadView rethrows and
        /// the constructor fails.
        /// </summary>
        public DemUpdateDialog(Window owner, IDemService demService, TEMProjectService projectService)
        {
            Owner = owner;
            _demService = demService;
            _projectService = projectService;
            // Must run before any handler, because every control access goes through FindName on
            // the loaded view.
            LoadView();
        }

        // Helper to find and cast XAML-named controls
        private T? C<T>(string name) where T : class => FindName(name) as T;

        /// <summary>
        /// Loads the markup into this instance by relative URI, so FindName can resolve the control
        /// names used throughout the dialog.
        /// </summary>
        private void LoadView()
        {
            try
            {
                // Explicitly load XAML to avoid InitializeComponent issues
                System.Windows.Application.LoadComponent(this, new Uri("/Views/DemUpdateDialog.xaml", UriKind.Relative));
            }
            catch (Exception ex)
            {
                // The error is shown first and then rethrown, so no window without content is ever
                // returned.
                MessageBox.Show("Failed to load dialog XAML: " + ex.Message, "DEM Dialog", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// Only fills the path box and enables Load; the file is not opened here. Cancelling the
        /// file dialog leaves both unchanged.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "GeoTIFF (*.tif;*.tiff)|*.tif;*.tiff|All files (*.*)|*.*",
                Title = "Select DEM GeoTIFF"
            };
            if (dlg.ShowDialog(this) == true)
            {
                var textBox = C<TextBox>("FilePathTextBox");
                if (textBox != null) textBox.Text = dlg.FileName;
                var loadBtn = C<Button>("LoadButton");
                if (loadBtn != null) loadBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// The path is read from the text box, so a typed path works as well as one chosen through
        /// Browse; an empty or whitespace path is ignored.
        /// </summary>
        private async void Load_Click(object sender, RoutedEventArgs e)
        {
            var tb = C<TextBox>("FilePathTextBox");
            if (tb == null || string.IsNullOrWhiteSpace(tb.Text)) return;
            try
            {
                SetStatus("Loading DEM...", true);
                // A new token source per load; Close_Click cancels whichever one is current.
                _cts = new CancellationTokenSource();
                // A Progress<T> created on the UI thread runs its callback on that thread, so the
                // handler can touch controls directly. A report without Percent leaves the bar
                // value as it was but still replaces the status text with the stage.
                var progress = new Progress<DemLoadProgress>(p =>
                {
                    // Handle ProgressBar explicitly
                    var bar = C<ProgressBar>("ProgressBarCtrl");
                    if (p.Percent.HasValue && bar != null) bar.Value = p.Percent.Value;
                    var statusOnly = C<TextBlock>("StatusText");
                    if (statusOnly != null) statusOnly.Text = p.Stage;
                });
                // If this throws, including on cancellation, _handle is not reassigned, so an
                // earlier successful load stays in use and Apply stays as it was.
                _handle = await _demService.LoadAsync(tb.Text, progress, _cts.Token);
                ShowMetadata(_handle);
                SetStatus("DEM loaded successfully.", false);
                var applyBtn = C<Button>("ApplyButton"); if (applyBtn != null) applyBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                SetStatus("Error: " + ex.Message, false);
            }
            finally
            {
                // Runs after success and after failure, so the bar never stays visible once a load
                // ends.
                var bar = C<ProgressBar>("ProgressBarCtrl");
                if (bar != null) bar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fills the metadata panel from the handle; any text block that cannot be found is
        /// skipped.
        /// </summary>
        private void ShowMetadata(DemHandle h)
        {
            var metaPanel = C<StackPanel>("MetadataPanel");
            if (metaPanel != null) metaPanel.Visibility = Visibility.Visible;
            var sizeTb = C<TextBlock>("MetaSize"); if (sizeTb != null) sizeTb.Text = $"Size: {h.Width} x {h.Height}";
            // Absolute values are shown because a north-up raster stores a negative pixel height.
            var resTb = C<TextBlock>("MetaResolution"); if (resTb != null) resTb.Text = $"Pixel: {Math.Abs(h.PixelWidth):0.###} x {Math.Abs(h.PixelHeight):0.###} m";
            // The spatial reference text is cut to 60 characters; a 300-character WKT shows its
            // first 60 characters followed by "...".
            var srsTb = C<TextBlock>("MetaSrs"); if (srsTb != null) srsTb.Text = "SRS: " + (string.IsNullOrWhiteSpace(h.SpatialRefWkt) ? "(unknown)" : h.SpatialRefWkt.Substring(0, Math.Min(60, h.SpatialRefWkt.Length)) + (h.SpatialRefWkt.Length > 60 ? "..." : ""));

            // Uses the six-term affine geotransform: gt[0] and gt[3] are the top-left corner,
            // gt[1] and gt[5] the pixel width and height. The rotation terms gt[2] and gt[4] are
            // not used.
            if (h.GeoTransform != null && h.GeoTransform.Length == 6)
            {
                var gt = h.GeoTransform!; // non-null assert
                var minX = gt[0];
                var maxY = gt[3];
                var maxX = gt[0] + gt[1] * h.Width;
                // With a negative gt[5] this is the bottom edge; for gt[3]=5000, gt[5]=-10 and
                // Height=100, minY is 5000-1000=4000.
                var minY = gt[3] + gt[5] * h.Height;
                var extentTb = FindName("MetaExtent") as TextBlock; if (extentTb != null) extentTb.Text = $"Extent X:[{minX:0.##},{maxX:0.##}] Y:[{minY:0.##},{maxY:0.##}]";
            }
            else
            {
                var extentTb = FindName("MetaExtent") as TextBlock; if (extentTb != null) extentTb.Text = "Extent: (no transform)";
            }

            var statsTb = FindName("MetaStats") as TextBlock;
            if (statsTb != null)
            {
                // Build stats text starting empty (avoid "null" leaking)
                string statsText = string.Empty;
                // Each pair of statistics is shown only when both of its values exist, and the
                // parts are joined with single spaces.
                if (h.Min.HasValue && h.Max.HasValue)
                {
                    statsText = $"Min/Max: {h.Min:0.###}/{h.Max:0.###}";
                }
                if (h.Mean.HasValue && h.StdDev.HasValue)
                {
                    var meanPart = $"Mean±Std: {h.Mean:0.###}±{h.StdDev:0.###}";
                    statsText = statsText + (statsText.Length > 0 ? " " : "") + meanPart;
                }
                if (h.Scale.HasValue || h.Offset.HasValue)
                {
                    // When only one of the two is set, the other shows its neutral value: 1 for
                    // scale, 0 for offset.
                    var sp = $"Scale={h.Scale?.ToString("0.###") ?? "1"} Offset={h.Offset?.ToString("0.###") ?? "0"}";
                    statsText = statsText + (statsText.Length > 0 ? " " : "") + sp;
                }
                if (string.IsNullOrEmpty(statsText)) statsText = "(No stats)";
                statsTb.Text = statsText;
            }
        }

        /// <summary>
        /// Samples the loaded DEM at each station's and each inversion model's UTM coordinates,
        /// then at every point of every stored profile. A null or NaN sample leaves a station's or
        /// model's elevation unchanged.
        /// </summary>
        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_handle == null) return;
            try
            {
                SetStatus("Applying DEM to stations & models...", true);
                int updatedStations = 0, nullStationSamples = 0, outOfRangeStations = 0;

                // Compute DEM world extents once
                double? demMinX = null, demMaxX = null, demMinY = null, demMaxY = null;
                // The extent only sorts failed station samples into out-of-range or not; the
                // update itself depends only on SampleElevation.
                if (_handle.GeoTransform != null && _handle.GeoTransform.Length == 6)
                {
                    var gtx = _handle.GeoTransform!;
                    demMinX = gtx[0];
                    demMaxY = gtx[3];
                    demMaxX = gtx[0] + gtx[1] * _handle.Width;
                    demMinY = gtx[3] + gtx[5] * _handle.Height;
                }
                // A set, so each line is marked modified once however many of its stations change.
                var updatedLines = new HashSet<int>();
                foreach (var s in _projectService.StationStackData)
                {
                    var z = _demService.SampleElevation(_handle, s.UtmX, s.UtmY);
                    if (z.HasValue && !double.IsNaN(z.Value))
                    {
                        s.UtmZ = z.Value;
                        updatedLines.Add(s.LineNumber);
                        updatedStations++;
                    }
                    else
                    {
                        nullStationSamples++;
                        // demMinX stands in for all four bounds, which are set together above. A
                        // failed sample outside the extent counts as out of range; one inside the
                        // extent, such as a nodata cell, counts only as a null sample.
                        if (demMinX.HasValue && (s.UtmX < demMinX.Value || s.UtmX > demMaxX!.Value || s.UtmY < demMinY!.Value || s.UtmY > demMaxY!.Value))
                            outOfRangeStations++;
                    }
                }
                // Lines are marked only after the loop, so each one is marked once.
                foreach (var ln in updatedLines) _projectService.MarkLineAsModified(ln);

                int updatedInversionModels = 0;
                foreach (var model in _projectService.InversionModels)
                {
                    var z = _demService.SampleElevation(_handle, model.UTMx, model.UTMy);
                    // As for stations, a null or NaN sample leaves the model's UTMz as it is.
                    if (z.HasValue && !double.IsNaN(z.Value))
                    {
                        model.UTMz = z.Value;
                        updatedInversionModels++;
                    }
                }

                // Update stored profile JSON ProfileData (UTMz arrays)
                int updatedProfilePoints = 0;
                // The profile step has its own try, so if it fails the status reports a partial
                // update and the station and model saves below still run.
                try
                {
                    SetStatus("Applying DEM to profiles...", true);
                    var db = _projectService._databaseService;
                    var allProfiles = await db.GetProfilesJsonAsync(); // null -> all
                    if (allProfiles.Any())
                    {
                        foreach (var prof in allProfiles)
                        {
                            if (string.IsNullOrWhiteSpace(prof.ProfileData)) continue;
                            // Deserialize ProfileData JSON into a mutable payload object
                            TEMDataBaseService.ProfileDataPayload? payload = null;
                            try
                            {
                                // A record whose JSON cannot be parsed is skipped and written back
                                // unchanged by the upsert.
                                payload = Newtonsoft.Json.JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(prof.ProfileData!);
                            }
                            catch { /* ignore malformed */ }
                            if (payload == null) continue;
                            // The UTMx length sets the point count, and both UTMx and UTMy are
                            // read up to that index.
                            int n = payload.UTMx?.Length ?? 0;
                            if (n == 0) continue;
                            // Ensure UTMz array exists (create if null or wrong length)
                            if (payload.UTMz == null || payload.UTMz.Length != n)
                            {
                                // A rebuilt array starts at zero, so any point whose sample fails
                                // ends up with elevation 0 rather than an earlier value.
                                payload.UTMz = new double[n];
                            }

                            if (payload.UTMx != null && payload.UTMy != null)
                            {
                                for (int i = 0; i < n; i++)
                                {
                                    var z = _demService.SampleElevation(_handle, payload.UTMx[i], payload.UTMy[i]);
                                    if (z.HasValue && !double.IsNaN(z.Value))
                                    {
                                        payload.UTMz[i] = z.Value;
                                        updatedProfilePoints++;
                                    }
                                }
                                // Re-serialize updated payload back into ProfileData
                                prof.ProfileData = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                            }
                        }
                        // Writes back every profile that was fetched, including those that were
                        // skipped or left unchanged.
                        await db.UpsertProfilesJsonAsync(allProfiles); // persist updates
                    }
                }
                catch (Exception exProf)
                {
                    SetStatus("Profiles update partial: " + exProf.Message);
                }

                // Called before the saves. A save failure is only written to the console, so the
                // edited values stay in memory either way.
                _projectService.FlagUnsavedChanges();
                try
                {
                    await _projectService.SaveModifiedStationsAsync();
                    await _projectService.SaveAllInversionModelChangesAsync();
                }
                catch (Exception persistEx)
                {
                    System.Console.WriteLine("DEM Apply persistence warning: " + persistEx.Message);
                }
                string diag = string.Empty;
                // The note appears only when no station got a value; OutOfRange=120/120, for
                // example, means every failed station lies outside the raster extent.
                if (updatedStations == 0 && nullStationSamples > 0)
                {
                    diag = $" (All station samples null. OutOfRange={outOfRangeStations}/{nullStationSamples}. Possible CRS mismatch.)";
                }
                SetStatus($"Applied DEM: {updatedStations} stations, {updatedInversionModels} inversion models, {updatedProfilePoints} profile models updated.{diag}");
                MessageBox.Show(this, $"DEM applied successfully:\n{updatedStations} stations updated, {updatedInversionModels} inversion models updated, ", "DEM Update", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("Error applying DEM: " + ex.Message);
            }
        }

        /// <summary>
        /// busy=true shows an indeterminate bar and busy=false hides it, so a caller that omits
        /// busy also hides the bar.
        /// </summary>
        private void SetStatus(string msg, bool busy = false)
        {
            var statusTb = C<TextBlock>("StatusText"); if (statusTb != null) statusTb.Text = msg;
            var bar = C<ProgressBar>("ProgressBarCtrl");
            if (bar != null)
            {
                bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                bar.IsIndeterminate = busy;
            }
        }

        /// <summary>
        /// Cancels any running load before closing; apply operations are not tied to the token.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { _cts?.Cancel(); Close(); }
        /// <summary>
        /// Looks up elevations by latitude/longitude in batches: first for stations, with stations
        /// at the same rounded position sharing one lookup, then for inversion models. Stations and
        /// models are saved before the profile points are updated.
        /// </summary>
        private async void ApplyOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Fetching online elevations...", true);
                var bar = C<ProgressBar>("ProgressBarCtrl"); if (bar != null) bar.IsIndeterminate = true;

                int updatedStations = 0;
                int updatedInversionModels = 0;
                int skippedFail = 0;
                int batchFailures = 0;
                // When checked, an elevation below 1e-6 in size is treated as a failed lookup, and
                // the station or model keeps its old elevation.
                bool skipZero = C<System.Windows.Controls.CheckBox>("ChkSkipIfZero")?.IsChecked == true;

                var updatedLines = new HashSet<int>();
                // A snapshot, so the grouping and the counts below all work on one fixed list.
                var allStations = _projectService.StationStackData.ToList();

                // Collect stations with coords
                var stationCoords = new List<(double lat, double lon, StationStackData station)>();
                foreach (var s in allStations)
                {
                    if (s.Latitude.HasValue && s.Longitude.HasValue)
                        stationCoords.Add((s.Latitude.Value, s.Longitude.Value, s));
                }
                // Returns before anything is saved, so models and profiles are not processed
                // either; the finally block still hides the bar.
                if (!stationCoords.Any())
                {
                    SetStatus("No stations with lat/lon available for online DEM.");
                    return;
                }

                // Up to 90 unique coordinates per request, for both stations and models.
                const int batchSize = 90;
                int totalStations = stationCoords.Count;
                // A null latitude or longitude counts as zero here, so stations with missing
                // coordinates are included; the value is used only in the console log.
                int zeroCoords = allStations.Count(s => (s.Latitude ?? 0) == 0 || (s.Longitude ?? 0) == 0);

                // Group stations by rounded lat/lon so each unique coordinate is queried once
                var groups = stationCoords
                    .GroupBy(c => (lat: Math.Round(c.lat, 6), lon: Math.Round(c.lon, 6)))
                    .ToList();
                // Rounding to 6 decimals merges stations at the same position; 250 stations at 200
                // distinct positions give 200 groups, queried in batches of 90, 90 and 20.
                int uniqueCoords = groups.Count;
                // Reduces each group to its coordinate and station list, so a batch holds
                // coordinates and the returned elevations map back to groups by position.
                var ungrouped = groups.Select(g => (g.Key.lat, g.Key.lon, stations: g.Select(x => x.station).ToList())).ToList();
                int missingLatLon = allStations.Count - totalStations;
                int duplicateGroups = groups.Count(g => g.Count() > 1);
                int duplicateStations = groups.Sum(g => Math.Max(0, g.Count() - 1));
                // groups cannot be empty here because of the early return, so Min and Max do not
                // throw.
                double minLat = groups.Min(g => g.Key.lat);
                double maxLat = groups.Max(g => g.Key.lat);
                double minLon = groups.Min(g => g.Key.lon);
                double maxLon = groups.Max(g => g.Key.lon);
                // A histogram for the log; "1:180, 2:20" means 180 coordinates hold one station
                // each and 20 hold two.
                var groupSizeDist = groups
                    .GroupBy(g => g.Count())
                    .OrderBy(g => g.Key)
                    .Select(g => (stationsPerCoord: $"{g.Key}", count: g.Count()))
                    .ToList();

                // Query unique coordinates in batches
                int processedGroups = 0;
                // Collect failed/zero stations for the fallback pass
                var fallbackStations = new List<StationStackData>();
                int offset = 0;
                while (offset < ungrouped.Count)
                {
                    var batch = ungrouped.Skip(offset).Take(batchSize).ToList();
                    var elevations = new List<double>();
                    bool ok = false;
                    // Retry with backoff
                    for (int retry = 0; retry < 3; retry++)
                    {
                        var pts = batch.Select(b => (b.lat, b.lon));
                        // Each batch gets up to three attempts, with waits of 200, 400 and 600 ms
                        // after the first, second and third failure.
                        var result = await _elevationService.GetElevationsAsync(pts);
                        elevations = result.Elevations;
                        ok = result.Success;
                        if (ok) break;
                        // backoff
                        await Task.Delay(200 * (retry + 1));
                    }
                    if (ok)
                    {
                        // Elevations are matched to groups by index; if fewer values come back
                        // than coordinates were sent, the trailing groups are left unchanged and
                        // not counted.
                        for (int i = 0; i < batch.Count && i < elevations.Count; i++)
                        {
                            var group = batch[i];
                            var z = elevations[i];
                            foreach (var st in group.stations)
                            {
                                if (skipZero && Math.Abs(z) < 0.000001)
                                {
                                    skippedFail++;
                                    fallbackStations.Add(st);
                                    continue;
                                }
                                // Without skipZero a zero is still written to UtmZ and counted as
                                // updated, and the station is also queued for the single-point
                                // retry.
                                if (Math.Abs(z) < 0.000001) fallbackStations.Add(st);
                                st.UtmZ = z; updatedStations++; updatedLines.Add(st.LineNumber);
                            }
                            if (Math.Abs(z) >= 0.000001) processedGroups++;
                        }
                    }
                    else
                    {
                        // A batch that fails all three attempts counts each of its stations as
                        // failed and leaves their elevations unchanged; those stations are not
                        // queued for the retry.
                        batchFailures++; skippedFail += batch.Sum(b => b.stations.Count);
                    }
                    offset += batchSize;
                }

                // Fallback: single-point queries per coordinate when many results were zero and zeros are not skipped.
                if (!skipZero && fallbackStations.Count > 0 &&
                    (updatedStations == 0 || (double)fallbackStations.Count / (updatedStations + fallbackStations.Count) > 0.3))
                {
                    // The retry runs when no station was updated, or when zeros make up more than
                    // 30% of updated plus queued stations. With 60 updated including 20 zeros,
                    // 20/80 = 0.25, so there is no retry; with 30 updated including 15 zeros,
                    // 15/45 ≈ 0.33, so the retry runs. Each unique coordinate is then requested
                    // alone, and only a non-zero answer replaces the stored zero.
                    var fallbackGroups = fallbackStations
                        .Where(s => s.Latitude.HasValue && s.Longitude.HasValue)
                        .GroupBy(s => (lat: Math.Round(s.Latitude!.Value, 6), lon: Math.Round(s.Longitude!.Value, 6)))
                        .Select(g => (g.Key.lat, g.Key.lon, stations: g.ToList()))
                        .ToList();
                    foreach (var group in fallbackGroups)
                    {
                        var singleResult = await _elevationService.GetElevationsAsync(new[] { (group.lat, group.lon) });
                        if (singleResult.Success && singleResult.Elevations.Count > 0)
                        {
                            var z = singleResult.Elevations[0];
                            if (Math.Abs(z) >= 1e-6)
                            {
                                foreach (var s in group.stations)
                                {
                                    s.UtmZ = z; updatedStations++; updatedLines.Add(s.LineNumber);
                                }
                            }
                        }
                    }
                }

                // Diagnostics
                var topZeroCoords = fallbackStations
                    .Where(s => s.Latitude.HasValue && s.Longitude.HasValue)
                    .GroupBy(s => (lat: Math.Round(s.Latitude!.Value, 6), lon: Math.Round(s.Longitude!.Value, 6)))
                    .Select(g => new { Lat = g.Key.lat, Lon = g.Key.lon, Count = g.Count() })
                    .OrderByDescending(g => g.Count)
                    .Take(10)
                    .ToList();
                // Up to ten of the most repeated zero-result coordinates, taken from every queued
                // station whether or not the retry later fixed it.
                string topZeroText = string.Join("; ", topZeroCoords.Select(z => $"{z.Lat:F6},{z.Lon:F6} x{z.Count}"));
                string groupSizeText = string.Join(", ", groupSizeDist.Select(b => $"{b.stationsPerCoord}:{b.count}"));
                // Diagnostics go only to the console, not to the status text.
                System.Console.WriteLine($"ONLINE DEM DIAG: StationsWithLatLon={totalStations}, MissingLatLon={missingLatLon}, UniqueCoords={uniqueCoords}, DuplicateCoordGroups={duplicateGroups}, DuplicateStations={duplicateStations}, UpdatedStations={updatedStations}, ZeroLatLon={zeroCoords}, BatchFailures={batchFailures}, FailedLookups={skippedFail}, LatRange=[{minLat:F6},{maxLat:F6}], LonRange=[{minLon:F6},{maxLon:F6}]\n  GroupSizeDist (stationsPerCoord:count) => {groupSizeText}\n  TopZeroCoords => {topZeroText}");

                // Inversion models
                var models = _projectService.InversionModels.ToList();
                // Models use their own latitude/longitude with no grouping and no retries; a model
                // whose latitude or longitude is exactly 0 is never queried.
                if (models.Any())
                {
                    var validModels = models.Where(m => m.Latitude != 0 && m.Longitude != 0);
                    var modelCoords = validModels.Select(m => (m.Latitude, m.Longitude, m)).ToList();
                    for (int i2 = 0; i2 < modelCoords.Count; i2 += batchSize)
                    {
                        var batch = modelCoords.Skip(i2).Take(batchSize).ToList();
                        var pts = batch.Select(c => (c.Latitude, c.Longitude));
                        var result = await _elevationService.GetElevationsAsync(pts);
                        var elevations = result.Elevations;
                        if (!result.Success)
                        {
                            // A failed batch counts each of its models as failed, and the loop
                            // moves on to the next batch.
                            skippedFail += batch.Count; batchFailures++; continue;
                        }
                        for (int k = 0; k < batch.Count && k < elevations.Count; k++)
                        {
                            var z = elevations[k];
                            if (skipZero && Math.Abs(z) < 0.000001)
                            {
                                skippedFail++;
                                continue;
                            }
                            batch[k].m.UTMz = z;
                            updatedInversionModels++;
                        }
                    }
                }

                _projectService.FlagUnsavedChanges();
                // Lines are marked in one call after both the batch pass and the retry pass.
                if (updatedLines.Count > 0) _projectService.MarkLinesAsModified(updatedLines);

                // A save failure is logged and does not stop the profile update below.
                try
                {
                    await _projectService.SaveModifiedStationsAsync();
                    await _projectService.SaveAllInversionModelChangesAsync();
                }
                catch (Exception persistEx)
                {
                    System.Console.WriteLine("Online DEM persistence warning: " + persistEx.Message);
                }

                // Update stored profiles (ProfileData JSON)
                try
                {
                    var db = _projectService._databaseService;
                    // Retrieve all profile JSON payloads (null/empty project list -> all)
                    var allProfiles = await db.GetProfilesJsonAsync(); // returns List<ProfileJsonRecord>
                    if (allProfiles.Any())
                    {
                        foreach (var prof in allProfiles)
                        {
                            if (string.IsNullOrWhiteSpace(prof.ProfileData)) continue;
                            TEMDataBaseService.ProfileDataPayload? payload = null;
                            try
                            {
                                payload = Newtonsoft.Json.JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(prof.ProfileData!);
                            }
                            catch { /* ignore malformed */ }
                            if (payload == null) continue;
                            // Arrays may be null; treat as empty arrays
                            var lat = payload.Latitude ?? Array.Empty<double>();
                            var lon = payload.Longitude ?? Array.Empty<double>();
                            int n = lat.Length;
                            if (n == 0) continue;
                            if (payload.UTMz == null || payload.UTMz.Length != n)
                            {
                                payload.UTMz = new double[n];
                            }

                            // Batch through coordinates and update payload.UTMz, then reserialize
                            const int profBatch = 50;
                            // 50 points per request with a single attempt and no skipZero check,
                            // so zeros from the service are written as they are. A failed chunk
                            // leaves its points at their stored value, or at 0 if the array was
                            // rebuilt.
                            for (int start = 0; start < n; start += profBatch)
                            {
                                var chunk = new List<(double lat, double lon)>();
                                int end = Math.Min(n, start + profBatch);
                                for (int i = start; i < end; i++)
                                {
                                    if (i < lat.Length && i < lon.Length)
                                        chunk.Add((lat[i], lon[i]));
                                }
                                if (chunk.Count == 0) continue;
                                var r = await _elevationService.GetElevationsAsync(chunk);
                                if (r.Success)
                                {
                                    for (int k = 0; k < chunk.Count; k++)
                                    {
                                        // start=100 and k=3 update point 103; the mapping holds
                                        // because skipped indices can only fall at the end of a
                                        // chunk.
                                        int global = start + k;
                                        if (global < payload.UTMz.Length && k < r.Elevations.Count)
                                            payload.UTMz[global] = r.Elevations[k];
                                    }
                                }
                            }

                            // Serialize updated payload back into DB
                            prof.ProfileData = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                        }
                        // Persist all updated profile records
                        await db.UpsertProfilesJsonAsync(allProfiles);
                    }
                }
                catch (Exception exProf)
                {
                    System.Console.WriteLine("Online DEM profile update warning: " + exProf.Message);
                }

                // The fail/skipped count covers failed batches and zero-skipped entries for both
                // stations and models.
                SetStatus($"Online DEM applied: {updatedStations} stations, {updatedInversionModels} models. Fail/Skipped={skippedFail} (Batch failures: {batchFailures})");
                MessageBox.Show(this, $"Online DEM applied (open-elevation):\nStations updated: {updatedStations}\nModels updated: {updatedInversionModels}\nFailed/Skipped: {skippedFail}\nBatch failures: {batchFailures}", "Online DEM", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("Online DEM error: " + ex.Message);
            }
            finally
            {
                var bar = C<ProgressBar>("ProgressBarCtrl"); if (bar != null) bar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Restores elevations from recorded values. Each station's Elevation, filled from the
        /// median of its raw records when missing, is copied to UtmZ. Each model on a line with
        /// stations copies its own Elevation, or that of the nearest station, to UTMz. Each profile
        /// copies its Elevation array to UTMz.
        /// </summary>
        private async void RestoreOriginal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Yields first, so the rest of the handler runs as a later dispatcher callback
                // instead of inside the click call.
                await Task.Yield();
                SetStatus("Restoring original elevations from raw data...", true);
                var bar = C<ProgressBar>("ProgressBarCtrl"); if (bar != null) bar.IsIndeterminate = true;

                // Pre-aggregate raw elevations by station id for median fallback
                var rawByStation = _projectService.RawStackData
                    .GroupBy(r => r.StationId)
                    .ToDictionary(g => g.Key, g => g.Where(r => r.Elevation.HasValue).Select(r => r.Elevation!.Value).OrderBy(v => v).ToList());

                int updatedStations = 0;
                var updatedLines = new HashSet<int>();
                // Update StationStackData -> UtmZ
                foreach (var s in _projectService.StationStackData)
                {
                    if (!s.Elevation.HasValue)
                    {
                        // Stations whose raw rows all lack an elevation map to an empty list,
                        // which the Any check rejects.
                        if (rawByStation.TryGetValue(s.StationId, out var vals) && vals.Any())
                        {
                            // The raw values are sorted ascending, so Count/2 gives the median for
                            // an odd count and the upper middle value for an even one; [10, 12,
                            // 15, 20] gives index 2, value 15.
                            var median = vals[vals.Count / 2];
                            // The median goes into Elevation itself, so it is kept as the
                            // station's recorded elevation and not only in UtmZ.
                            s.Elevation = median;
                        }
                    }
                    // A station with neither an elevation nor raw elevations keeps its current
                    // UtmZ and is not counted.
                    if (s.Elevation.HasValue)
                    {
                        s.UtmZ = s.Elevation.Value;
                        updatedStations++;
                        updatedLines.Add(s.LineNumber);
                    }
                }

                // Update InversionModels
                int updatedModels = 0;
                // Build quick lookup for StationStackData by LineNumber for model matching
                var stationsByLine = _projectService.StationStackData
                    .GroupBy(s => s.LineNumber)
                    .ToDictionary(g => g.Key, g => g.OrderBy(s => s.ProfileDistance).ToList());

                foreach (var model in _projectService.InversionModels)
                {
                    // A model on a line with no stations is skipped entirely, even when it has its
                    // own Elevation.
                    if (stationsByLine.TryGetValue(model.LineNumber, out var stLine) && stLine.Any())
                    {
                        // Prefer nearest by ProfileDistance
                        var nearest = stLine.OrderBy(s => Math.Abs(s.ProfileDistance - model.ProfileLocalDistance)).FirstOrDefault();
                        // A model's own Elevation always wins; the nearest station's value is used
                        // only when the model has none.
                        if (!model.Elevation.HasValue && nearest != null && nearest.Elevation.HasValue)
                        {
                            model.Elevation = nearest.Elevation;
                        }
                        if (model.Elevation.HasValue)
                        {
                            model.UTMz = model.Elevation.Value; // keep UTMz aligned with row elevation
                            updatedModels++;
                        }
                    }
                }

                _projectService.FlagUnsavedChanges();
                // Only lines with at least one restored station are marked modified.
                if (updatedLines.Count > 0) _projectService.MarkLinesAsModified(updatedLines);

                // Persist
                try
                {
                    await _projectService.SaveModifiedStationsAsync();
                    await _projectService.SaveAllInversionModelChangesAsync();
                }
                catch (Exception persistEx)
                {
                    System.Console.WriteLine("Restore elevations persistence warning: " + persistEx.Message);
                }

                // Update stored profiles' JSON UTMz arrays
                try
                {
                    var db = _projectService._databaseService;
                    var profiles = await db.GetProfilesJsonAsync();
                    if (profiles.Any())
                    {
                        foreach (var prof in profiles)
                        {
                            if (string.IsNullOrWhiteSpace(prof.ProfileData)) continue;
                            TEMDataBaseService.ProfileDataPayload? payload = null;
                            try
                            {
                                payload = Newtonsoft.Json.JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(prof.ProfileData!);
                            }
                            catch { }
                            if (payload == null) continue;
                            // A profile without an Elevation array keeps its UTMz, but it is still
                            // part of the upsert below.
                            if (payload.Elevation != null && payload.Elevation.Length > 0)
                            {
                                if (payload.UTMz == null || payload.UTMz.Length != payload.Elevation.Length)
                                    payload.UTMz = new double[payload.Elevation.Length];
                                // The array is sized to match Elevation just above, so every value
                                // is copied.
                                Array.Copy(payload.Elevation, payload.UTMz, Math.Min(payload.Elevation.Length, payload.UTMz.Length));
                                prof.ProfileData = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                            }
                        }
                        await db.UpsertProfilesJsonAsync(profiles);
                    }
                }
                catch (Exception exProf)
                {
                    System.Console.WriteLine("Restore elevations profile update warning: " + exProf.Message);
                }

                // The model count covers only models on lines that have stations and that end with
                // an elevation.
                SetStatus($"Original elevations restored: {updatedStations} stations, {updatedModels} models");
                MessageBox.Show(this, $"Original elevations restored.\nStations: {updatedStations}\nModels: {updatedModels}", "Restore Elevations", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("Restore error: " + ex.Message);
            }
            finally
            {
                var bar = C<ProgressBar>("ProgressBarCtrl"); if (bar != null) bar.Visibility = Visibility.Collapsed;
            }
        }

    }
}
