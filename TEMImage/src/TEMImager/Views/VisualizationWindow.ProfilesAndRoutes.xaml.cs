/*
 * Drives the map side of the visualization window: it plots inversion model positions and a
 * legend, zooms to stations, fills the profiles sidebar from the database, and handles its
 * context-menu actions (show, GPS shapefile export, delete, rename). It also lets the user draw a
 * route by clicking the map and save it as a new profile, and it draws a saved profile's route and
 * model markers as a named overlay layer. Clicked points go into two parallel lists, _routePoints
 * in spherical-mercator map units and _routePointsWgs84 as lon/lat, which every edit keeps in
 * step. UpdateRouteLayer redraws the route and rebuilds a UTM polyline with cumulative distances,
 * and TryGetLonLatForProfileDistance uses that cache to turn a distance along the profile into
 * lon/lat. Overlays are tracked by profile name in _profileOverlayLayers, so opening a plot window
 * adds one and closing that window removes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Text.Json;
using System.Windows.Threading;
using System.Threading.Tasks;
using Mapsui.UI.Wpf;
using Mapsui.Extensions;
using Mapsui.Styles;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Tiling;
using Mapsui.Layers;
using Mapsui;
using NetTopologySuite.Geometries;
using Ookii.Dialogs.Wpf;
using ProjNet.CoordinateSystems;
using Mapsui.Projections;
using MapsuiPointFeature = Mapsui.Layers.PointFeature;
using MapsuiGeometryFeature = Mapsui.Nts.GeometryFeature;
using OxyPlot;
using OxyPlot.Series;
using TEMImager.Services;
using Newtonsoft.Json;
using TEMImager.Views;
using OxyPlot.SkiaSharp.Wpf;
using OxyPlot.Wpf;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using System.Data.SQLite;
using NetTopologySuite.IO;
using TEMImager.Controls;

namespace TEMImager.Views
{
    public partial class VisualizationWindow : Window
    {
        // Manage display state of point layers (soundings and inversions)
        private void UpdateInversionPointsLayer(string inversionName)
        {
            // Nothing is changed when the layer has not been created or the project has no
            // inversion models; in that case the previous points stay on the map.
            if (_inversionPointsLayer == null) return;
            if (_project.InversionModels == null) return;

            var points = new List<IFeature>();

            // A blank or whitespace name keeps this sequence empty, so the layer is then replaced
            // with an empty provider and shows no inversion points.
            IEnumerable<InversionModel> models = Enumerable.Empty<InversionModel>();
            if (!string.IsNullOrWhiteSpace(inversionName))
            {
                // Model names are matched case-insensitively, so "Line1" and "LINE1" select the
                // same models.
                models = _project.InversionModels.Where(m => string.Equals(m.InversionName, inversionName, StringComparison.OrdinalIgnoreCase));
            }

            // Determine zone from first available station location
            int zoneNum = 33; string zoneLetter = "N";
            // The first station with both latitude and longitude sets the UTM zone used for every
            // model below; if no such station exists or conversion throws, the fallback zone set
            // just above is used unchanged.
            try
            {
                var anyStation = _project.StationStackData.FirstOrDefault(s => s.Latitude.HasValue && s.Longitude.HasValue);
                if (anyStation != null)
                {
                    var converter = new LatLngUTMConverter("WGS 84");
                    var utm = converter.convertLatLngToUtm(anyStation.Latitude!.Value, anyStation.Longitude!.Value);
                    zoneNum = utm.ZoneNumber; zoneLetter = utm.ZoneLetter;
                }
            }
            catch { }

            // Each model's UTM easting/northing goes to lat/lng and then to spherical-mercator map
            // units; a model whose conversion throws is skipped silently, so the layer can hold
            // fewer points than models.
            foreach (var m in models)
            {
                try
                {
                    var converter = new LatLngUTMConverter("WGS 84");
                    var ll = converter.convertUtmToLatLng(m.UTMx, m.UTMy, zoneNum, zoneLetter);
                    var (mx, my) = SphericalMercator.FromLonLat(ll.Lng, ll.Lat);
                    points.Add(new PointFeature(new MPoint(mx, my)));
                }
                catch { }
            }
            // A new MemoryProvider replaces the old data source, and DataHasChanged tells Mapsui
            // to re-read it.
            _inversionPointsLayer.DataSource = new Mapsui.Providers.MemoryProvider(points);
            _inversionPointsLayer.DataHasChanged();
            // Keep both point layers visible; do not clear station layer
            ApplyPointLayersVisualState(stationActive: true, inversionName: null);
        }

        /// <summary>
        /// The legend is a WPF element laid over the map grid rather than a Mapsui layer, so it
        /// stays fixed while the map pans and zooms; each call adds another legend.
        /// </summary>
        private void AddLegendOverlay()
        {
            // Build legend UI
            var panel = new StackPanel { Orientation = Orientation.Vertical };

            // Local helper that builds one legend row: a 10-pixel dot in the given colour with a
            // thin white outline, followed by the label.
            StackPanel Item(string label, System.Windows.Media.Color color)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,2,0,2) };
                var dot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(color), Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 1, Margin = new Thickness(0,0,6,0) };
                var txt = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(dot);
                sp.Children.Add(txt);
                return sp;
            }

            panel.Children.Add(Item("All Soundings", Colors.Black));
            panel.Children.Add(Item("Inversions", Colors.White));

            // Anchored top-right with a 16-pixel margin; alpha 180 of 255 lets the map show
            // through the background.
            var border = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 255, 255, 255)), // semi-transparent white
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 16, 16, 0),
                Child = panel
            };

            // Being added after the map in the same grid, the border renders above it.
            MapHostGrid.Children.Add(border);
        }

        /// <summary>
        /// Zooms to the bounding box of the points padded by 5% of its width and height on each
        /// side. For X values from 1000 to 3000, dx is 100 and the box spans 900 to 3100; a single
        /// point gives a zero-size box.
        /// </summary>
        private void TryZoomToStations(List<MPoint> points)
        {
            if (points == null || points.Count == 0) return;
            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            var maxX = points.Max(p => p.X);
            var maxY = points.Max(p => p.Y);

            // Infinite extremes give no usable box, so zooming is skipped.
            if (double.IsInfinity(minX) || double.IsInfinity(minY) || double.IsInfinity(maxX) || double.IsInfinity(maxY))
                return;

            var dx = (maxX - minX) * 0.05;
            var dy = (maxY - minY) * 0.05;
            var box = new Mapsui.MRect(minX - dx, minY - dy, maxX + dx, maxY + dy);
            try
            {
                // A null Map or Navigator skips the zoom through the null-conditional calls; any
                // exception from Mapsui is only written to the console.
                _mapControl!.Map?.Navigator?.ZoomToBox(box, MBoxFit.Fit);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ZoomToBox failed: " + ex.Message);
            }
        }

        // Double-click to open profile plotting
        private void ProfilesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a selected ProfileListItem with a non-blank name opens a plot window.
            if (ProfilesList.SelectedItem is ProfileListItem item && !string.IsNullOrWhiteSpace(item.Name))
            {
                try
                {
                    // The plot window is built first, so a constructor failure lands in the catch
                    // below before any overlay is drawn.
                    var win = new TEMImager.Views.ProfilePlotWindow(_db, item.Name) { Owner = this };
                    var profileName = item.Name;
                    // The overlay task is not awaited, so the window opens at once; the task
                    // reports its own failures with message boxes.
                    _ = DrawProfileOverlayByNameAsync(profileName); // background
                    // Closing the plot window removes the overlay for this profile; the name is
                    // captured in a local so the handler does not depend on the later selection.
                    win.Closed += (_, __) =>
                    {
                        try { Dispatcher.Invoke(() => ClearActiveProfileOverlay(profileName)); } catch { }
                    };
                    win.Show();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to open Profile Plot: " + ex.Message);
                }
            }
        }

        // ===== Profiles sidebar =====
        private async Task LoadProfilesAsync()
        {
            // Reads every stored profile row, keeps the first row per name, and replaces the
            // sidebar source with a name-sorted list; on failure the error is only logged and the
            // old list stays.
            try
            {
                var profs = await _db.GetProfilesJsonAsync();
                var map = new Dictionary<string, ProfileListItem>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in profs)
                {
                    if (string.IsNullOrWhiteSpace(p.ProfileName)) continue;
                    // Names are compared case-insensitively, so later rows whose name differs only
                    // in case are ignored.
                    if (map.ContainsKey(p.ProfileName)) continue;
                    double dist = 0.0;
                    try
                    {
                        // The shown distance is the largest value of the payload's Distance array,
                        // e.g. [0, 120.5, 480] gives 480; a missing, empty or unparseable payload
                        // leaves it at 0.
                        var payload = JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(p.ProfileData);
                        if (payload?.Distance != null && payload.Distance.Length > 0) dist = payload.Distance.Max();
                    }
                    catch { }
                    map[p.ProfileName] = new ProfileListItem { ID = p.ID, Name = p.ProfileName, Distance = dist };
                }
                var list = map.Values.OrderBy(x => x.Name).ToList();
                ProfilesList.ItemsSource = list;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to load profiles: " + ex.Message);
            }
        }

        private void ZoomToStationsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses the station points collected elsewhere in the window; an empty or null list
            // does nothing.
            TryZoomToStations(_stationPoints);
        }

        /// <summary>
        /// Finds the profile the context menu was opened on through its placement target's
        /// DataContext, and falls back to the current selection when the sender is not such a menu
        /// item.
        /// </summary>
        private ProfileListItem? GetContextProfileListItem(object sender)
        {
            if (sender is MenuItem mi)
            {
                var cm = mi.Parent as ContextMenu;
                if (cm?.PlacementTarget is FrameworkElement fe)
                {
                    if (fe.DataContext is ProfileListItem p)
                    {
                        // The right-clicked item also becomes the selection, so the list highlight
                        // matches the item being acted on.
                        if (!ReferenceEquals(ProfilesList.SelectedItem, p))
                            ProfilesList.SelectedItem = p;
                        return p;
                    }
                }
            }
            return ProfilesList.SelectedItem as ProfileListItem;
        }

        private void Profile_Show_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the double-click handler: open the plot window, draw the overlay in the
            // background, and remove it when the window closes.
            var pli = GetContextProfileListItem(sender);
            if (pli != null && !string.IsNullOrWhiteSpace(pli.Name))
            {
                try
                {
                    var win = new TEMImager.Views.ProfilePlotWindow(_db, pli.Name) { Owner = this };
                    var profileName = pli.Name;
                    _ = DrawProfileOverlayByNameAsync(profileName); // background
                    win.Closed += (_, __) =>
                    {
                        try { Dispatcher.Invoke(() => ClearActiveProfileOverlay(profileName)); } catch { }
                    };
                    win.Show();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to open Profile Plot: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The async void handler catches every failure itself, so errors end in a message box
        /// rather than escaping to the dispatcher.
        /// </summary>
        private async void Profile_ExportGpsPositions_Click(object sender, RoutedEventArgs e)
        {
            var pli = GetContextProfileListItem(sender);
            if (pli == null || string.IsNullOrWhiteSpace(pli.Name))
                return;

            try
            {
                var rows = await _db.GetProfilesJsonAsync(pli.Name);
                // Only the first row stored under the name is exported.
                var row = rows.FirstOrDefault();
                if (row == null || string.IsNullOrWhiteSpace(row.ProfileData))
                {
                    MessageBox.Show("Selected profile contains no stored GPS positions.", "Export GPS Positions", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A parse error and a null result are handled the same way, with a warning and no
                // dialog shown.
                TEMDataBaseService.ProfileDataPayload? payload = null;
                try { payload = JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(row.ProfileData); }
                catch { payload = null; }
                if (payload == null)
                {
                    MessageBox.Show("Selected profile could not be read for GPS export.", "Export GPS Positions", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Suggested file name is the profile name followed by "_GPS"; the dialog appends
                // .shp.
                var initialFile = $"{pli.Name}_GPS";
                var saveDlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export GPS Positions (ESRI Shapefile)",
                    FileName = initialFile,
                    Filter = "ESRI Shapefile (*.shp)|*.shp",
                    AddExtension = true,
                    DefaultExt = ".shp"
                };
                if (saveDlg.ShowDialog() != true)
                    return;

                // The exporter writes the shapefile and returns the number of positions written,
                // which is shown to the user.
                var count = GpsPositionExporter.ExportProfileToShapefile(payload, pli.Name, saveDlg.FileName);
                MessageBox.Show($"Exported {count} positions to:\n{saveDlg.FileName}", "Export GPS Positions", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("GPS export failed: " + ex.Message, "Export GPS Positions", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// After a Yes, the list is reloaded whether or not rows were deleted; a result of zero or
        /// less only adds a failure message.
        /// </summary>
        private async void Profile_Delete_Click(object sender, RoutedEventArgs e)
        {
            var pli = GetContextProfileListItem(sender);
            if (pli == null || string.IsNullOrWhiteSpace(pli.Name))
                return;
            var confirm = MessageBox.Show($"Delete all entries for '{pli.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm == MessageBoxResult.Yes)
            {
                var deleted = await _db.DeleteProfilesJsonByNameAsync(pli.Name);
                if (deleted <= 0)
                {
                    MessageBox.Show("Delete failed.");
                }
                await LoadProfilesAsync();
            }
        }

        /// <summary>
        /// Renaming copies the rows under the new name and then deletes the old ones, so if the
        /// upsert fails the old rows are left untouched.
        /// </summary>
        private async void Profile_Rename_Click(object sender, RoutedEventArgs e)
        {
            var pli = GetContextProfileListItem(sender);
            if (pli == null || string.IsNullOrWhiteSpace(pli.Name))
                return;
            var dlg = new TextInputDialog("Rename Profile", "New name:", pli.Name);
            var ok = dlg.ShowDialog();
            if (ok == true)
            {
                // An ordinal comparison is used here, so a change in letter case alone counts as a
                // new name.
                var newName = dlg.Value?.Trim();
                if (!string.IsNullOrWhiteSpace(newName) && !string.Equals(newName, pli.Name, StringComparison.Ordinal))
                {
                    // Move rows by deleting old name after updating JSON rows
                    var jsonRecs = await _db.GetProfilesJsonAsync(pli.Name);
                    int affected = 0;
                    // When no rows exist under the old name, affected stays 0 and "Rename failed."
                    // is shown.
                    if (jsonRecs.Count > 0)
                    {
                        foreach (var r in jsonRecs) r.ProfileName = newName;
                        var upserted = await _db.UpsertProfilesJsonAsync(jsonRecs);
                        if (upserted)
                        {
                            // The old rows are deleted only after a successful upsert; the delete
                            // result itself is not checked.
                            await _db.DeleteProfilesJsonByNameAsync(pli.Name);
                            affected = Math.Max(affected, jsonRecs.Count);
                        }
                    }
                    if (affected <= 0)
                    {
                        MessageBox.Show("Rename failed.");
                    }
                    await LoadProfilesAsync();
                }
            }
        }

        // ===== Route editing from map clicks =====
        private void DrawRouteToggle_Checked(object sender, RoutedEventArgs e)
        {
            // The flag is read by MapControl_Info and Map_MouseLeftButtonDown; the cursor change
            // sits in a try so a missing map control cannot stop the toggle.
            _isDrawingRoute = true;
            try { _mapControl!.Cursor = System.Windows.Input.Cursors.Cross; } catch { }
        }
        private void DrawRouteToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _isDrawingRoute = false;
            try { _mapControl!.Cursor = System.Windows.Input.Cursors.Arrow; } catch { }
        }

        /// <summary>
        /// While drawing, a double-click finishes the route through the same handler as the save
        /// button, and marking the event handled stops the map from zooming.
        /// </summary>
        private void Map_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_isDrawingRoute && e.ClickCount >= 2)
                {
                    e.Handled = true; // prevent map zoom-on-double-click
                    // finish route
                    FinishSaveBtn_Click(sender, new RoutedEventArgs());
                }
            }
            catch { }
        }

        private void ClearRouteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both lists are cleared together so their indexes stay paired.
            _routePoints.Clear();
            _routePointsWgs84.Clear();
            UpdateRouteLayer();
        }

        private void UndoRouteBtn_Click(object sender, RoutedEventArgs e)
        {
            // The last point is removed from both lists so map and lon/lat points stay paired; the
            // inner count check only guards the lon/lat list.
            if (_routePoints.Count > 0)
            {
                _routePoints.RemoveAt(_routePoints.Count - 1);
                if (_routePointsWgs84.Count > 0) _routePointsWgs84.RemoveAt(_routePointsWgs84.Count - 1);
                UpdateRouteLayer();
            }
        }

        /// <summary>
        /// Each map click while drawing appends the clicked world position and its lon/lat, then
        /// redraws the route.
        /// </summary>
        private void MapControl_Info(object? sender, MapInfoEventArgs e)
        {
            if (!_isDrawingRoute) return;
            try
            {
                var world = e.MapInfo?.WorldPosition; // Mapsui world coordinates (projected)
                if (world != null)
                {
                    // If we don't know whether map is projected, assume projected and convert only to WGS84 for DB
                    _routePoints.Add(new MPoint(world.X, world.Y));
                    // Converts map units back to lon/lat with the inverse of the projection used
                    // for drawing.
                    var (lon, lat) = SphericalMercator.ToLonLat(world.X, world.Y);
                    _routePointsWgs84.Add((lon, lat));
                    UpdateRouteLayer();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Map click error: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds every route feature from _routePoints on each call, so the layer always matches
        /// the lists after an add, undo or clear.
        /// </summary>
        private void UpdateRouteLayer()
        {
            if (_routeLayer == null) return;
            _routeLayer.Clear();
            // points
            foreach (var p in _routePoints)
            {
                // Each clicked point becomes a small filled circle with no outline.
                var f = new MapsuiPointFeature(p);
                f.Styles = new System.Collections.Generic.List<IStyle>
                {
                    new SymbolStyle
                    {
                        SymbolType = Mapsui.Styles.SymbolType.Ellipse,
                        SymbolScale = 0.2,
                        Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(255, 30, 144, 255)), // Dodger blue
                        Outline = null
                    }
                };
                _routeLayer.Add(f);
            }
            // line
            if (_routePoints.Count >= 2)
            {
                // A line is drawn only once there are two points, since a LineString needs at
                // least two coordinates.
                var coords = _routePoints.Select(p => new Coordinate(p.X, p.Y)).ToArray();
                var line = new LineString(coords);
                var lineFeature = line.ToFeature();
                lineFeature.Styles.Add(new Mapsui.Styles.VectorStyle
                {
                    Line = new Mapsui.Styles.Pen(Mapsui.Styles.Color.FromArgb(255, 255, 165, 0), 2.0) // Orange
                });
                _routeLayer.Add(lineFeature);
            }
            // DataHasChanged makes Mapsui pick up the rebuilt features before the overlay order is
            // reapplied and the UTM cache rebuilt.
            _routeLayer.DataHasChanged();
            EnsureMapOverlayOrdering();
            // Rebuild UTM route cache for position conversions
            try { RebuildUtmRouteCache(); } catch { }

            // Refresh map
            _mapControl?.Refresh();
        }

        /// <summary>
        /// Checks that rows exist, loads the lightweight record with ProfileData and RouteJson, and
        /// parses both. It then swaps in a new overlay layer for this profile on the UI thread. A
        /// bad RouteJson is tolerated and yields no geometry, while a bad ProfileData stops the
        /// draw.
        /// </summary>
        private async Task DrawProfileOverlayByNameAsync(string profileName)
        {
            try
            {
                // The full row list is fetched only to test whether any row exists.
                if ((await _db.GetProfilesJsonAsync(profileName)).Count == 0)
                {
                    MessageBox.Show("No soundings found for the selected profile.");
                    return;
                }

                var rec = await _db.GetProfileJsonLightweightAsync(profileName);
                if (rec == null || string.IsNullOrWhiteSpace(rec.ProfileData))
                {
                    MessageBox.Show("Failed to read profile JSON.");
                    return;
                }

                ProfileRouteDto? route = null;
                // An unparseable RouteJson leaves route null, which later shows the no-geometry
                // message rather than an error.
                if (!string.IsNullOrWhiteSpace(rec.RouteJson))
                {
                    try { route = JsonConvert.DeserializeObject<ProfileRouteDto>(rec.RouteJson!); }
                    catch { route = null; }
                }

                TEMDataBaseService.ProfileDataPayload? payload = null;
                try { payload = JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(rec.ProfileData); }
                catch { payload = null; }
                if (payload == null)
                {
                    MessageBox.Show("Failed to parse profile payload.");
                    return;
                }

                // Map layers are only changed through the window's dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var map = _mapControl!.Map;
                        // Any earlier overlay for the same name is removed first, so showing a
                        // profile twice leaves a single layer.
                        if (_profileOverlayLayers.TryGetValue(profileName, out var existing))
                        {
                            if (map.Layers.Contains(existing))
                                map.Layers.Remove(existing);
                            _profileOverlayLayers.Remove(profileName);
                        }

                        // Route vertices are stored in UTM and go through the project's converter
                        // to lon/lat, then to spherical-mercator map units.
                        MPoint toMPointFromUtm(double utmE, double utmN)
                        {
                            var (lon, lat) = _project.ValrevexTools.UTMToLongLat(utmE, utmN);
                            var (mx, my) = SphericalMercator.FromLonLat(lon, lat);
                            return new MPoint(mx, my);
                        }

                        var overlayLayer = new WritableLayer
                        {
                            Name = $"Profile_{profileName}",
                            Enabled = true
                        };

                        // The route line needs at least two stored vertices; with fewer, only
                        // markers are drawn.
                        if (route?.UtmRoute != null && route.UtmRoute.Count >= 2)
                        {
                            var lineStyle = new VectorStyle
                            {
                                Fill = null,
                                Outline = null,
                                Line = new Mapsui.Styles.Pen(Mapsui.Styles.Color.DodgerBlue, 3)
                            };
                            var pts = route.UtmRoute.Select(pt => toMPointFromUtm(pt.UtmX, pt.UtmY)).ToArray();
                            var coords = pts.Select(p => new Coordinate(p.X, p.Y)).ToArray();
                            var line = new LineString(coords);
                            var lineFeature = line.ToFeature();
                            lineFeature.Styles.Add(lineStyle);
                            overlayLayer.Add(lineFeature);
                        }

                        // Determine whether this profile has inversion models by name
                        bool hasInversion = _project.InversionModels?.Any(m => string.Equals(m.InversionName, profileName, StringComparison.OrdinalIgnoreCase)) == true;

                        // Per-model markers (nearest-neighbor MPoints)
                        {
                            // Marker positions are already in map units and are used without
                            // conversion; every marker of a profile gets one colour, chosen by
                            // whether any inversion model has the profile's name.
                            if (route?.NearestModelPoints != null)
                            for (int i = 0; i < route.NearestModelPoints.Count; i++)
                            {
                                    var m = route.NearestModelPoints[i];
                                    // Inversion: grey circle; Sounding: modern green circle
                                    var color = hasInversion ? System.Windows.Media.Color.FromRgb(128, 128, 128) : System.Windows.Media.Color.FromRgb(60, 179, 113);
                                    var fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(255, color.R, color.G, color.B));
                                    var outline = new Mapsui.Styles.Pen(Mapsui.Styles.Color.FromArgb(200, 0, 0, 0), 1);
                                    var style = new SymbolStyle
                                    {
                                        SymbolType = Mapsui.Styles.SymbolType.Ellipse,
                                        SymbolScale = 0.18,
                                        Fill = fill,
                                        Outline = outline
                                    };
                                    var feature = new MapsuiPointFeature(new MPoint(m.MapX, m.MapY));
                                    feature.Styles!.Add(style);
                                overlayLayer.Add(feature);
                            }
                        }

                        // Diagnostic: report counts so it's easy to see why nothing rendered
                        int lineCount = route?.UtmRoute?.Count ?? 0;
                        int pointCount = route?.NearestModelPoints?.Count ?? 0;

                        // With no route vertices and no markers a diagnostic is shown, but the
                        // empty layer is still added and tracked.
                        if (lineCount == 0 && pointCount == 0)
                        {
                            MessageBox.Show(
                                $"No geometry data found for profile '{profileName}'.\n" +
                                $"RouteJson is {(string.IsNullOrWhiteSpace(rec.RouteJson) ? "missing" : "present")}.\n" +
                                $"ProfileData UTMx/UTMy have {payload.UTMx?.Length ?? 0} / {payload.UTMy?.Length ?? 0} entries.",
                                "Profile Overlay – No Geometry");
                        }

                        // The layer goes on top of the existing ones and is recorded by name so
                        // ClearActiveProfileOverlay can find it later.
                        map.Layers.Add(overlayLayer);
                        _profileOverlayLayers[profileName] = overlayLayer;
                        _mapControl!.Refresh();
                    }
                    catch (Exception exUi)
                    {
                        MessageBox.Show("Failed to draw overlay layer:\n" + exUi.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to draw profile overlay: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the tracked overlay for the name if present; an unknown name only triggers a
        /// refresh, and any exception is swallowed.
        /// </summary>
        private void ClearActiveProfileOverlay(string profileName)
        {
            try
            {
                var map = _mapControl?.Map;
                if (map != null && _profileOverlayLayers.TryGetValue(profileName, out var layer))
                {
                    if (map.Layers.Contains(layer))
                        map.Layers.Remove(layer);
                    _profileOverlayLayers.Remove(profileName);
                }
                _mapControl?.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// Both point lists need at least two entries, the minimum for a route line.
        /// </summary>
        private async void FinishSaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_routePoints.Count < 2 || _routePointsWgs84.Count < 2)
            {
                MessageBox.Show("Add at least two points to define a route.");
                return;
            }

            // The dialog starts with a suggested name and a 15 m search radius.
            var saveDialog = new ProfileSaveDialog("Save Profile", "Profile-00", 15.0)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual
            };

            // On Loaded, when the dialog's size is known, it is centred over the map grid. An
            // explicit Width or Height is preferred, then the actual size, then 420 by 260. With
            // window Left 100, grid offset 0, grid width 1000 and dialog width 420, Left becomes
            // 100 + 0 + 290 = 390, and it is never placed left of or above the owner window's Left
            // and Top.
            saveDialog.Loaded += (s, args) =>
            {
                try
                {
                    saveDialog.UpdateLayout();
                    var topLeft = MapHostGrid.TransformToAncestor(this)
                        .Transform(new System.Windows.Point(0, 0));
                    var dialogWidth = double.IsNaN(saveDialog.Width) || saveDialog.Width <= 0
                        ? saveDialog.ActualWidth
                        : saveDialog.Width;
                    var dialogHeight = double.IsNaN(saveDialog.Height) || saveDialog.Height <= 0
                        ? saveDialog.ActualHeight
                        : saveDialog.Height;

                    if (dialogWidth <= 0) dialogWidth = 420;
                    if (dialogHeight <= 0) dialogHeight = 260;

                    double targetLeftInScreen = Left + topLeft.X + ((MapHostGrid.ActualWidth - dialogWidth) / 2.0);
                    double targetTopInScreen = Top + topLeft.Y + ((MapHostGrid.ActualHeight - dialogHeight) / 2.0);

                    saveDialog.Left = Math.Max(Left, targetLeftInScreen);
                    saveDialog.Top = Math.Max(Top, targetTopInScreen);
                }
                catch { }
            };

            var ok = saveDialog.ShowDialog();

            if (ok != true)
                return;

            var profileName = saveDialog.ProfileName;
            // A null radius from the dialog falls back to 15 m.
            var searchRadius = saveDialog.SearchRadiusMeters ?? 15.0;
            try
            {
                // new profile only
                var allProfiles = await _db.GetProfilesJsonAsync();
                // Names clash case-insensitively across all stored rows; on a clash the handler
                // calls itself, which opens a fresh dialog with the same defaults while the drawn
                // route is still in place.
                var existingProfile = allProfiles.Any(r => !string.IsNullOrWhiteSpace(r.ProfileName) && string.Equals(r.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
                if (existingProfile)
                {
                    MessageBox.Show("A profile named '" + profileName + "' already exists. Please choose a different name.");
                    // re-open the save dialog so the user can choose another name
                    FinishSaveBtn_Click(sender, e);
                    return;
                }

                // A null record is treated as no models near the route, and nothing is written.
                var jsonRec = BuildProfilesJsonRecordAlongRoute(profileName, searchRadius);

                if (jsonRec == null)
                {
                    MessageBox.Show("No inversion models near the route; nothing to save.");
                    return;
                }

                var upserted = await _db.UpsertProfilesJsonAsync(new[] { jsonRec });
                if (!upserted)
                {
                    MessageBox.Show("Failed to save profile JSON.");
                    return;
                }

                // Validation checks
                var checkRows = await _db.GetProfilesJsonAsync(profileName);
                // The read-back check only logs: it compares the UTM array lengths with NModels,
                // and a null array throws into the catch, which logs as well.
                if (checkRows.Count > 0)
                {
                    try
                    {
                        var pload = JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(checkRows[0].ProfileData);
                        if (pload != null)
                        {
                            if (pload.UTMx.Length != checkRows[0].NModels || pload.UTMy.Length != checkRows[0].NModels)
                            {
                                Console.WriteLine("ProfilesJson validation: UTM array lengths mismatch NModels.");
                            }
                        }
                    }
                    catch (Exception vx)
                    {
                        Console.WriteLine("ProfilesJson validation failed: " + vx.Message);
                    }
                }

                // Refresh and clear UI
                await LoadProfilesAsync();
                // The drawn route is discarded only after a successful save, and unchecking the
                // toggle leaves drawing mode.
                _routePoints.Clear();
                _routePointsWgs84.Clear();
                UpdateRouteLayer();
                DrawRouteToggle.IsChecked = false;
                MessageBox.Show("Profile Saved under '" + profileName + "'.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to build/save profile: " + ex.Message);
            }
        }

        // ===== Route + inversion helper methods =====
        private void RebuildUtmRouteCache()
        {
            // The caches are cleared first, so with fewer than two points they stay null and
            // TryGetLonLatForProfileDistance returns false.
            _utmRouteLine = null;
            _utmCumulativeMeters = null;
            if (_routePointsWgs84.Count < 2) return;

            // The zone number and letter of the first point are stored for the reverse conversion;
            // later points' eastings and northings are used as returned. Note the converter takes
            // latitude before longitude.
            var converter = new LatLngUTMConverter("WGS 84");
            // Use zone of first point; all should be same if local area
            var first = converter.convertLatLngToUtm(_routePointsWgs84[0].lat, _routePointsWgs84[0].lon);
            _utmZoneNumber = first.ZoneNumber;
            _utmZoneLetter = first.ZoneLetter;
            var coords = new List<Coordinate>(_routePointsWgs84.Count);
            foreach (var wp in _routePointsWgs84)
            {
                var res = converter.convertLatLngToUtm(wp.lat, wp.lon);
                coords.Add(new Coordinate(res.Easting, res.Northing));
            }
            _utmRouteLine = new LineString(coords.ToArray());
            // cumulative
            var cum = new List<double>();
            // Cumulative lengths start at 0 and add each segment's straight-line length, e.g.
            // vertices (0,0), (300,400), (300,1000) give [0, 500, 1100].
            double acc = 0.0;
            cum.Add(0.0);
            for (int i = 1; i < coords.Count; i++)
            {
                var dx = coords[i].X - coords[i-1].X;
                var dy = coords[i].Y - coords[i-1].Y;
                acc += Math.Sqrt(dx*dx + dy*dy);
                cum.Add(acc);
            }
            _utmCumulativeMeters = cum;
        }

        /// <summary>
        /// Clamps the distance to [0, route length], finds the segment containing it by binary
        /// search over the cumulative lengths, interpolates linearly between that segment's UTM
        /// vertices, and converts back with the cached zone.
        /// </summary>
        public bool TryGetLonLatForProfileDistance(double distanceMeters, out double lon, out double lat)
        {
            // On every false return the outputs are left at zero.
            lon = 0; lat = 0;
            if (_utmRouteLine == null || _utmCumulativeMeters == null || _utmCumulativeMeters.Count < 2)
                return false;
            // Clamp
            var d = Math.Max(0.0, Math.Min(distanceMeters, _utmCumulativeMeters.Last()));
            // Find segment
            int idx = _utmCumulativeMeters.BinarySearch(d);
            // With [0, 500, 1100] and d = 800, BinarySearch returns ~2, so seg is 2 and i0 is 1, t
            // = (800 - 500) / 600 = 0.5, giving (300, 700). With d = 0 the exact match at index 0
            // is raised to seg 1 with t = 0, the first vertex.
            int seg;
            if (idx < 0) {
                int ins = ~idx; // first greater
                if (ins <= 0) seg = 1; else if (ins >= _utmCumulativeMeters.Count) seg = _utmCumulativeMeters.Count - 1; else seg = ins;
            } else seg = Math.Max(1, idx);
            int i0 = seg - 1;
            double acc0 = _utmCumulativeMeters[i0];
            double acc1 = _utmCumulativeMeters[seg];
            // A zero-length segment, as from two clicks on the same spot, gives t = 0 instead of
            // dividing by zero.
            double t = acc1 > acc0 ? (d - acc0) / (acc1 - acc0) : 0.0;
            var p0 = _utmRouteLine.GetCoordinateN(i0);
            var p1 = _utmRouteLine.GetCoordinateN(seg);
            double ex = p0.X + t * (p1.X - p0.X);
            double ny = p0.Y + t * (p1.Y - p0.Y);
            // Convert from UTM back to lon/lat using the route's zone
            try
            {
                // If the reverse conversion throws, false is returned and the outputs stay zero.
                var converter = new LatLngUTMConverter("WGS 84");
                var ll = converter.convertUtmToLatLng(ex, ny, _utmZoneNumber, _utmZoneLetter);
                lon = ll.Lng; lat = ll.Lat;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
