/*
 * Recolors cached heatmap layers, runs a progress window for the newest recolor request, sets up
 * the Mapsui map with base tiles, station, inversion-point, route and live GPS layers, and exports
 * cached heatmaps as georeferenced PNGs. BuildHeatmapRecolorResult renders a grid to PNG bytes
 * plus an extent, and ApplyHeatmapRecolorResult stores these in _heatmapScalarCache and
 * _heatmapCache before showing or prewarming the layer. Each progress-window method compares its
 * request id with _heatmapRecolorRequestVersion, so a superseded request cannot open, update or
 * close the shared window. Picking another inversion clears both heatmap caches, removes the
 * heatmap layer and rebuilds the layer dropdown, while closing the window cancels recolor work and
 * unsubscribes from the provider and plot-settings buses.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using TEMImager.Importers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using Mapsui.Extensions;
using Mapsui.Widgets.ScaleBar;
using OxyPlot;
using OxyPlot.Wpf;
using BruTile;
using BruTile.Web;
using BruTile.Predefined;
using Mapsui.Tiling.Layers;
using NetTopologySuite.Geometries;
using Microsoft.Extensions.Logging;
using MaxRev.Gdal.Core;
using OSGeo.GDAL;
using OSGeo.OSR;
using System.Data.SQLite;
using System.Data.Common;
using Newtonsoft.Json;
using TEMImager.Utils;
using TEMImager.Services;
using System.Windows.Controls;
using TemCalc.GeoTiff;
using ExportProgressWindow = TEMImager.Views.SimpleProgressWindow;
using ExportProgressWindow1 = TEMImager.Views.SimpleProgressWindow;
using ExportProgressWindow2 = TEMImager.Views.SimpleProgressWindow;
using ExportProgressWindow3 = TEMImager.Views.SimpleProgressWindow;
using System.Runtime.InteropServices.JavaScript;
using System.Net.NetworkInformation;


namespace TEMImager.Views
{
	public partial class VisualizationWindow : Window
	{
		/// <summary>
		/// Returns the recolored layer as PNG bytes and extent, or null when rendering fails. A
		/// forced min or max overrides the entry's own value, so layers can share one color scale;
		/// e.g. forcedDisplayMin 10 with no forced max gives a range of 10 to entry.Max.
		/// Cancellation is checked before rendering, after it and after encoding, so a cancelled
		/// request throws instead of returning a result.
		/// </summary>
		private HeatmapRecolorResult BuildHeatmapRecolorResult(
			HeatmapRecolorWorkItem workItem,
			OxyPlot.OxyPalette palette,
			double? forcedDisplayMin,
			double? forcedDisplayMax,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var entry = workItem.Entry;
			double gridMin = forcedDisplayMin.HasValue ? forcedDisplayMin.Value : entry.Min;
			double gridMax = forcedDisplayMax.HasValue ? forcedDisplayMax.Value : entry.Max;
			var converter = new LatLngUTMConverter("WGS 84");

			if (!TryRenderWarpedGridToWriteableBitmap(
				entry.Grid,
				palette,
				gridMin,
				gridMax,
				entry.MinX,
				entry.MinY,
				entry.MaxX,
				entry.MaxY,
				entry.ZoneNumber,
				entry.ZoneLetter,
				converter,
				entry.DisplayNx,
				entry.DisplayNy,
				out var wb,
				out var extent,
				out string err))
			{
				// Failure is logged and returned as null rather than thrown, so callers must check
				// for null before applying a result.
				Console.WriteLine($"Recolor heatmap failed for layer {workItem.LayerIndex}: {err}");
				return null;
			}

			cancellationToken.ThrowIfCancellationRequested();

			byte[] bytes;
			using (var ms = new MemoryStream())
			{
				// PNG bytes are what the map data source, the heatmap cache and the export all
				// consume, so the bitmap is encoded once here.
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(wb));
				encoder.Save(ms);
				cancellationToken.ThrowIfCancellationRequested();
				bytes = ms.ToArray();
			}

			return new HeatmapRecolorResult(workItem.LayerIndex, bytes, extent);
		}

		/// <summary>
		/// Builds a fresh image layer from the result and records it in both caches. An existing
		/// heatmap cache entry is updated in place, so anything holding that entry sees the new
		/// layer; an index with no entry gets a new one. The scalar cache only gets its extent
		/// replaced, and indexes it lacks are not added. showOnMap decides between adding the
		/// cached layer to the map and only prewarming it.
		/// </summary>
		private void ApplyHeatmapRecolorResult(HeatmapRecolorResult result, bool showOnMap)
		{
			var heatmapDataSource = CreateHeatmapDataSource(result.PngBytes, result.Extent);
			var imageLayer = CreateHeatmapImageLayer(heatmapDataSource);

			lock (_heatmapScalarCache)
			{
				if (_heatmapScalarCache.TryGetValue(result.LayerIndex, out var scalarEntry))
				{
					// The with expression builds a copy that differs only in Extent, and that copy
					// replaces the stored value.
					_heatmapScalarCache[result.LayerIndex] = scalarEntry with { Extent = result.Extent };
				}
			}

			HeatmapCacheEntry entryToCache;
			lock (_heatmapCache)
			{
				if (_heatmapCache.TryGetValue(result.LayerIndex, out entryToCache))
				{
					entryToCache.DataSource = heatmapDataSource;
					entryToCache.Layer = imageLayer;
					entryToCache.PngBytes = result.PngBytes;
					entryToCache.Extent = result.Extent;
				}
				else
				{
					entryToCache = new HeatmapCacheEntry(imageLayer, heatmapDataSource, result.PngBytes, result.Extent);
					_heatmapCache[result.LayerIndex] = entryToCache;
				}
			}

			// Signals that the layer's data changed; an exception here is swallowed so the show or
			// prewarm step below still runs.
			try { imageLayer.DataHasChanged(); } catch { }

			if (showOnMap)
			{
				AddCachedHeatmapToMap(result.LayerIndex);
			}
			else
			{
				PrewarmHeatmapLayer(imageLayer);
			}
		}

		/// <summary>
		/// A request is current only while its id equals the version counter; the volatile read
		/// lets this see a value stored by another thread.
		/// </summary>
		private bool IsLatestHeatmapRecolorRequest(int requestId)
		{
			return requestId == Volatile.Read(ref _heatmapRecolorRequestVersion);
		}

		/// <summary>
		/// Stale requests return without touching anything. Otherwise any open window is closed and
		/// replaced, the in-progress flag is set and layer controls stay disabled until
		/// CloseHeatmapRecolorProgressWindow runs with the same id.
		/// </summary>
		private void ShowHeatmapRecolorProgressWindow(int requestId, string message)
		{
			if (!IsLatestHeatmapRecolorRequest(requestId))
				return;

			try
			{
				_heatmapRecolorProgressWindow?.CloseProgress();
			}
			catch { }

			_heatmapRecolorProgressWindow = new SimpleProgressWindow
			{
				Owner = this,
				Title = "Applying Color Scheme",
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};

			_isHeatmapRecolorInProgress = true;
			try { SetLayerControlsEnabled(false); } catch { }
			_heatmapRecolorProgressWindow.ShowProgress(message, showCancel: true);
		}

		private void UpdateHeatmapRecolorProgress(int requestId, string message, int completedLayers, int totalLayers)
		{
			if (!IsLatestHeatmapRecolorRequest(requestId))
				return;

			var window = _heatmapRecolorProgressWindow;
			if (window == null)
				return;

			window.UpdateStatus(message);
			// A zero total leaves the bar as it was and avoids dividing by zero. Example: 3 of 8
			// layers gives 37.5, which Math.Round makes 38; the clamp keeps the value in 0 to 100
			// even if completed exceeds total.
			if (totalLayers > 0)
			{
				window.SetIndeterminate(false);
				int pct = (int)Math.Round(100.0 * completedLayers / totalLayers);
				window.UpdateProgress(Math.Clamp(pct, 0, 100));
			}
		}

		/// <summary>
		/// Only the current request may close the window and re-enable controls, so a stale request
		/// finishing late cannot end a newer request's progress display.
		/// </summary>
		private void CloseHeatmapRecolorProgressWindow(int requestId)
		{
			if (!IsLatestHeatmapRecolorRequest(requestId))
				return;

			var window = _heatmapRecolorProgressWindow;
			// The field is cleared before closing, so a later show call does not try to close this
			// window again.
			_heatmapRecolorProgressWindow = null;
			try
			{
				window?.CloseProgress();
			}
			catch { }

			_isHeatmapRecolorInProgress = false;
			try { SetLayerControlsEnabled(true); } catch { }
		}

		/// <summary>
		/// Map setup and the inversion dropdown run synchronously so the window opens with a usable
		/// map; loading persisted GPS lines and the route waits until the dispatcher is idle.
		/// </summary>
		private async void VisualizationWindow_Loaded(object sender, RoutedEventArgs e)
		{

			InitializeMap();
			PopulateInversionDropdown();

			// Live: if other App Windows change the provider, update this window too.
			try { TEMImager.Helper.MapProviderBus.ProviderChanged += OnGlobalProviderChanged; } catch { }

			// Apply persisted plot display settings for this window.
			try { ApplyPlotDisplaySettings(); } catch { }

			// Live: if plot settings are changed elsewhere.
			try { TEMImager.Helper.PlotDisplaySettingsBus.SettingsChanged += OnPlotDisplaySettingsChanged; } catch { }

			// Defer non-essential startup work so the window can open quickly.
			_ = Dispatcher.InvokeAsync(async () =>
			{
				try
				{
					// A failure loading persisted GPS lines is swallowed so LoadRouteData still
					// runs.
					await LoadPersistedLiveGpsLinesAsync();
				}
				catch { }
				try { LoadRouteData(); } catch { }
			}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		protected override void OnClosed(EventArgs e)
		{
			try
			{
				// Cancel comes before Dispose so running recolor work observes the cancellation;
				// the field is then nulled so nothing uses the disposed source.
				_heatmapRecolorCts?.Cancel();
				_heatmapRecolorCts?.Dispose();
				_heatmapRecolorCts = null;
			}
			catch { }

			try
			{
				_heatmapRecolorProgressWindow?.CloseProgress();
				_heatmapRecolorProgressWindow = null;
			}
			catch { }

			// Bus handlers are removed so a closed window no longer receives provider or
			// plot-settings changes.
			base.OnClosed(e);
			try { TEMImager.Helper.MapProviderBus.ProviderChanged -= OnGlobalProviderChanged; } catch { }
			try { TEMImager.Helper.PlotDisplaySettingsBus.SettingsChanged -= OnPlotDisplaySettingsChanged; } catch { }
		}

		private void ExportHeatmapBtn_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				List<int> layerIndexes;
				lock (_heatmapCache)
				{
					// Keys are copied and sorted under the lock, so files are written in layer
					// order while the cache stays free to change.
					layerIndexes = _heatmapCache.Keys.OrderBy(k => k).ToList();
				}
				if (layerIndexes.Count == 0)
				{
					MessageBox.Show(this, "No cached heatmaps to export. Generate a heatmap first.", "Export Heatmap", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}

				var dlg = new SaveFileDialog
				{
					Title = "Export Heatmap (PNG + PGW + PRJ)",
					Filter = "PNG Image (*.png)|*.png",
					FileName = ((_project?.ProjectName ?? "heatmap") + "_mean_resistivity.png").Replace(' ', '_')
				};
				if (dlg.ShowDialog(this) != true)
					return;

				var dir = Path.GetDirectoryName(dlg.FileName);
				var baseName = Path.Combine(dir, Path.GetFileNameWithoutExtension(dlg.FileName));
				// Well-known text for the Web Mercator projection (EPSG 3857 per its AUTHORITY
				// entry), the same spherical mercator used for station points, written beside
				// every PNG.
				string prj = "PROJCS[\"WGS_84_Pseudo_Mercator\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Mercator_1SP\"],PARAMETER[\"False_Easting\",0],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",0],PARAMETER[\"latitude_of_origin\",0],UNIT[\"Meter\",1],AUTHORITY[\"EPSG\",3857]]";

                int exported = 0;
                foreach (int layerIdx in layerIndexes)
                {
                    HeatmapCacheEntry entry;
                    lock (_heatmapCache)
                    {
                        entry = _heatmapCache[layerIdx];
                    }
                    // Example: a base of site_mean_resistivity and layer index 0 gives
                    // site_mean_resistivity_L1.png with matching .pgw and .prj files.
                    string pngPath = $"{baseName}_L{layerIdx + 1}.png";
                    string pgwPath = Path.ChangeExtension(pngPath, ".pgw");
                    string prjPath = Path.ChangeExtension(pngPath, ".prj");
                    File.WriteAllBytes(pngPath, entry.PngBytes);
                    // Pixel size is extent size over PNG size, with Math.Max guarding a zero size
                    // from a short PNG. Example: an extent 5000 units wide rendered 500 pixels
                    // wide gives 10 per pixel, so the world file origin, the center of the
                    // top-left pixel, is MinX + 5 and MaxY minus half a pixel height.
                    double pw = GetPngWidth(entry.PngBytes), ph = GetPngHeight(entry.PngBytes);
                    double pixelX = entry.Extent.Width / Math.Max(1.0, pw);
                    double pixelY = entry.Extent.Height / Math.Max(1.0, ph);
                    double centerX = entry.Extent.MinX + 0.5 * pixelX;
                    double centerY = entry.Extent.MaxY - 0.5 * pixelY;
                    // World file order is x pixel size, two rotation terms of 0, negative y pixel
                    // size because rows run downward, then the origin x and y; G17 with invariant
                    // culture keeps full precision and a dot decimal separator.
                    var pgwLines = new[] { pixelX.ToString("G17", CultureInfo.InvariantCulture), "0", "0", (-pixelY).ToString("G17", CultureInfo.InvariantCulture), centerX.ToString("G17", CultureInfo.InvariantCulture), centerY.ToString("G17", CultureInfo.InvariantCulture) };
                    File.WriteAllLines(pgwPath, pgwLines);
                    File.WriteAllText(prjPath, prj);
                    exported++;
                }

                MessageBox.Show(this, $"Exported {exported} heatmap layer(s).", "Export Heatmap", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Export failed: " + ex.Message, "Export Heatmap", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A PNG stores width as a big-endian 32-bit value at bytes 16 to 19, inside the IHDR chunk
        /// after the 8-byte signature; arrays shorter than 24 bytes give 0.
        /// </summary>
        private static int GetPngWidth(byte[] png)
        {
            if (png == null || png.Length < 24) return 0;
            return (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        }

        /// <summary>
        /// Height follows width in IHDR at bytes 20 to 23, read the same big-endian way.
        /// </summary>
        private static int GetPngHeight(byte[] png)
        {
            if (png == null || png.Length < 24) return 0;
            return (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        }

		private void OnGlobalProviderChanged(string name, string url)
		{
			// Invoke marshals the bus event onto this window's UI thread and blocks the caller
			// until the base layer is replaced.
			Dispatcher.Invoke(() => SetBaseMapProvider(name, url));
		}

		private void InitializeMap()
		{

			// Clearing the layers matters because SetBaseMapProvider treats index 0 as the base
			// layer; the base tiles go in first and the stations, inversion points, route and live
			// GPS layers stack above it in that order.
			_mapControl.Map ??= new Mapsui.Map();
			_mapControl.Map.Layers.Clear();

			// Add selected base map provider (global, app-wide)
			var savedProvider = TEMImager.Helper.MapProviderBus.Current;

			if (savedProvider.HasValue)
			{
				SetBaseMapProvider(savedProvider.Value.name, savedProvider.Value.url);
			}
			else
			{
				var mgr = new MapProviders.MapProviderManager();
				var def = MapProviders.GetDefaultProvider(mgr);
				SetBaseMapProvider(def.Name, def.Url);
			}

			// Add scale bar
			try
			{
				var scaleBarWidget = new ScaleBarWidget(_mapControl.Map)
				{
					TextAlignment = Mapsui.Widgets.Alignment.Center,
					HorizontalAlignment = Mapsui.Widgets.HorizontalAlignment.Left,
					VerticalAlignment = Mapsui.Widgets.VerticalAlignment.Bottom,
					MarginX = 16,
					MarginY = 16
				};
				_mapControl.Map.Widgets.Enqueue(scaleBarWidget);
			}
			catch { }

			// Add zoom controls
			try
			{
				// The zoom widget is matched by type name, so a second call does not add a
				// duplicate.
				var hasZoom = _mapControl.Map.Widgets.Any(w => w?.GetType().Name == "ZoomInOutWidget");
				if (!hasZoom)
				{
					var zoomWidget = new Mapsui.Widgets.Zoom.ZoomInOutWidget
					{
						HorizontalAlignment = Mapsui.Widgets.HorizontalAlignment.Right,
						VerticalAlignment = Mapsui.Widgets.VerticalAlignment.Bottom,
						MarginX = 16,
						MarginY = 16,
						BackColor = Mapsui.Styles.Color.White,
						Opacity = 0.8f,
						TextColor = Mapsui.Styles.Color.Black
					};
					_mapControl.Map.Widgets.Enqueue(zoomWidget);
				}
			}
			catch { }

			// Add stations layer
			try { PlotStations(); }
			catch (Exception ex) { Console.WriteLine("VisualizationWindow: PlotStations failed: " + ex.Message); }

			// Add default inversion layer — small point markers above base layer
			_inversionPointsLayer = new Layer("InversionModels")
			{
				Style = new Mapsui.Styles.SymbolStyle
				{
					SymbolType = SymbolType.Ellipse,
					SymbolScale = 0.1,
					Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(255, 255, 255, 255)), // White marker
					Outline = null // No outline for marker
				}
			};
			_inversionPointsLayer.Enabled = true;
			_inversionPointsLayer.Opacity = 1.0;
			_mapControl.Map.Layers.Add(_inversionPointsLayer);

			// Add route layer above the inversion points layer so it's visible even when markers are present
			_routeLayer = new WritableLayer { Name = "Route", Style = null };
			_mapControl.Map.Layers.Add(_routeLayer);

			// Add live GPS trace layer (updated at runtime)
			_liveGpsLayer = new WritableLayer { Name = "LiveGPS", Style = null };
			_mapControl.Map.Layers.Add(_liveGpsLayer);

			// Wire mouse events for tooltips
			_mapControl.Info += MapControl_Info;
		}

		/// <summary>
		/// If the URL template cannot build a tile source, OpenStreetMap is used instead and the
		/// layer is named after it.
		/// </summary>
		private void SetBaseMapProvider(string name, string urlTemplate)
		{
			ITileSource tileSource;
			try
			{
				tileSource = new HttpTileSource(new GlobalSphericalMercator(),
					urlTemplate, null, null, name);
			}
			catch
			{
				tileSource = KnownTileSources.Create(KnownTileSource.OpenStreetMap);
				name = "OpenStreetMap";
			}

			// Create new base tile layer
			var baseTileLayer = new TileLayer(tileSource) { Name = name };

			// Preserve other layers, only replace the base tile layer
			var map = _mapControl.Map;
			if (map.Layers.Count > 0)
			{
				// Index 0 is taken to be the base tile layer and dropped; the others are re-added
				// in their existing order above the new base.
				var existingLayers = map.Layers.Skip(1).ToList();
				map.Layers.Clear();
				map.Layers.Add(baseTileLayer);
				foreach (var layer in existingLayers)
					map.Layers.Add(layer);
			}
			else
			{
				map.Layers.Add(baseTileLayer);
			}

			_mapControl?.Refresh(); // Refresh the map to apply changes
		}

		/// <summary>
		/// Station stack entries with coordinates are preferred; raw stack data is used only when
		/// none exist. Each station becomes a black point in spherical mercator, and _stationPoints
		/// is rebuilt for auto-zoom. With no points no layer is added and no zoom happens.
		/// </summary>
		private void PlotStations()
		{
			// 1) Points
			var features = new List<IFeature>();
			_stationPoints.Clear();

			// Prefer Inversion.csv-derived station stack data
			var invStations = _project.StationStackData
				.Where(s => s.Latitude.HasValue && s.Longitude.HasValue)
				.ToList();

			// When both sources are empty the else branch runs over an empty list and the method
			// returns at the feature count check.
			if (invStations.Count == 0 && _project.RawStackData.Any())
			{
				// Fallback: derive station list from imported CF8 .dat RawStackData
				var stationPoints = _project.RawStackData
					.Where(r => r.Latitude.HasValue && r.Longitude.HasValue)
					.Select(r => new { r.StationId, r.Latitude, r.Longitude })
					.GroupBy(x => x.StationId)
					.Select(g => g.First())
					.ToList();

				foreach (var s in stationPoints)
				{
					var mercator = SphericalMercator.FromLonLat(s.Longitude.Value, s.Latitude.Value);
					double x = mercator.x;
					double y = mercator.y;

					var mPoint = new MPoint(x, y);
					_stationPoints.Add(mPoint);
					var f = new PointFeature(mPoint);
					f.Styles.Add(new Mapsui.Styles.SymbolStyle
					{
						SymbolType = SymbolType.Ellipse,
						SymbolScale = 0.2,
						Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(255, 0, 0, 0)), // Black marker
						Outline = null // No outline for marker
					});
					features.Add(f);
				}
			}
			else
			{
				foreach (var s in invStations)
				{
					var mercator = SphericalMercator.FromLonLat(s.Longitude.Value, s.Latitude.Value);
					double x = mercator.x;
					double y = mercator.y;

					var mPoint = new MPoint(x, y);
					_stationPoints.Add(mPoint);
					var f = new PointFeature(mPoint);
					f.Styles.Add(new Mapsui.Styles.SymbolStyle
					{
						SymbolType = SymbolType.Ellipse,
						SymbolScale = 0.2,
						Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(255, 0, 0, 0)), // Black marker
						Outline = null // No outline for marker
					});
					features.Add(f);
				}
			}

			if (features.Count == 0)
				return;

			var provider = new Mapsui.Providers.MemoryProvider(features);
			_stationsLayer = new Layer("Stations")
			{
				DataSource = provider,
				// Station markers render as small black points above the base map
				Style = new Mapsui.Styles.SymbolStyle
				{
					SymbolType = SymbolType.Ellipse,
					SymbolScale = 0.2,
					Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(255, 0, 0, 0)),
					Outline = null
				}
			};
			_mapControl.Map.Layers.Add(_stationsLayer);

			// Respect persisted settings at creation time.
			ApplyStationsLayerState();

			// 3) Auto-zoom to stations extent in Mapsui units
			TryZoomToStations(_stationPoints);
		}

		/// <summary>
		/// Names are de-duplicated, blank names dropped and sorted; the first is selected and
		/// drawn, and with none the points layer is updated with null.
		/// </summary>
		private void PopulateInversionDropdown()
		{
			try
			{
				// Get all unique inversion names from InversionModels
				var names = _project.InversionModels
					.Select(m => m.InversionName)
					.Where(n => !string.IsNullOrWhiteSpace(n))
					.Distinct()
					.OrderBy(n => n)
					.ToList();

			    InversionDropDown.ItemsSource = names;

				// Auto-select first available inversion if any
				if (names.Count > 0)
				{
					InversionDropDown.SelectedIndex = 0;
					UpdateInversionPointsLayer(names[0]);
				}
				else
				{
					UpdateInversionPointsLayer(null);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to populate inversion dropdown: " + ex.Message);
			}
		}

		/// <summary>
		/// Cached heatmaps are cleared because they were rendered for the previous inversion. The
		/// layer dropdown gets one entry per layer, counting the longer of Resistivity and
		/// Thickness for each model and taking the maximum; e.g. 5 resistivities and 4 thicknesses
		/// give items 1 to 5, and no models still give item 1.
		/// </summary>
		private void InversionDropDown_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				var selectedName = InversionDropDown.SelectedItem as string;
				UpdateInversionPointsLayer(selectedName);

				// Invalidate cached heatmaps and remove any existing heatmap layer
				try
				{
					lock (_heatmapCache) { _heatmapCache.Clear(); }
					lock (_heatmapScalarCache) { _heatmapScalarCache.Clear(); }
					if (_heatmapLayer != null)
					{
						if (_mapControl?.Map != null && _mapControl.Map.Layers.Contains(_heatmapLayer))
						{
							_mapControl.Map.Layers.Remove(_heatmapLayer);
						}
					}
					_heatmapLayer = null;
					EnsureMapOverlayOrdering();
					ApplyPointLayersVisualState(false);
				}
				catch { }

				// Update the layer selection dropdown with available inversion layers for the selected inversion.
				try
				{
					var models = GetModelsForGridding();
					int maxLayersDisplayed = models != null && models.Count > 0
						? models.Max(m => Math.Max(m.Resistivity?.Length ?? 0, m.Thickness?.Length ?? 0))
						: 0;
					if (maxLayersDisplayed <= 0) maxLayersDisplayed = 1;
					var items = Enumerable.Range(1, maxLayersDisplayed).Select(i => i.ToString()).ToList();
					// The suppress flag is set while the items and selection change and reset in
					// finally, so it never stays set after an exception.
					_suppressLayerDropdownEvent = true;
					try
					{
						if (LayerDropdown != null)
						{
							LayerDropdown.ItemsSource = items;
							// The previous layer choice is kept when still in range; otherwise the
							// first layer is selected.
							if (LayerDropdown.SelectedIndex < 0 || LayerDropdown.SelectedIndex >= maxLayersDisplayed)
								LayerDropdown.SelectedIndex = 0;
						}
						ComputeLayerCenterDepths();
					}
					finally
					{
						_suppressLayerDropdownEvent = false;
					}
				}
				catch { }
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to update inversion layer: " + ex.Message);
			}
		}
	}
}
