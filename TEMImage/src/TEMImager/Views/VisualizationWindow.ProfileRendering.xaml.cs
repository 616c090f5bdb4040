/*
 * Draws a stored profile as a dashed black line on the map window's Mapsui map.
 * RenderProfileOnMapAsync loads the profile's JSON from _db and deserializes it into a payload. It
 * takes the payload's longitude and latitude, or converts its UTM coordinates to them, orders the
 * points by Distance, and projects them to spherical Mercator. The resulting LineString feature is
 * placed on the UI thread into a writable layer kept per profile name in _profileOverlayLayers.
 * Every exception is swallowed, so any failure simply leaves the map unchanged.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using LicenseSystem;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Wpf;
using Mapsui.Nts.Extensions;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using Newtonsoft.Json;
using TEMImager.Services;
using static TEMImager.Services.LayoutManager;
using CoreCartesian = CoreTemImager.Cartesian;
using CoreMath = CoreTemImager.MathStuff;
using CorePlates = CoreTemImager.Plates;
using LicensingCryptoHelper = LicenseSystem.CryptoHelper;
using UserSession = LicenseSystem.UserSession;
using static LicenseSystem.UserSession;

namespace TEMImager.Views;

public partial class VisualizationWindow : Window
{
    private async System.Threading.Tasks.Task RenderProfileOnMapAsync(string? profileName)
    {
        try
        {
            // Only the first matching profile is used; with no profile or blank ProfileData there
            // is nothing to draw.
            var profiles = await _db.GetProfilesJsonAsync(profileName);
            var profile = profiles.FirstOrDefault();
            if (profile == null || string.IsNullOrWhiteSpace(profile.ProfileData)) return;

            TEMDataBaseService.ProfileDataPayload? payload = null;
            try
            {
                // Malformed JSON is caught by the empty catch and leaves payload null, which ends
                // the method below.
                payload = JsonConvert.DeserializeObject<TEMDataBaseService.ProfileDataPayload>(profile.ProfileData);
            }
            catch { }

            if (payload == null) return;

            // The point count comes from UTMx alone, and a single point cannot form a line.
            var n = payload.UTMx?.Length ?? 0;
            if (n <= 1) return;

            // Prefer Longitude/Latitude if present; otherwise attempt conversion from UTM
            double[] lons = (payload.Longitude != null && payload.Longitude.Length == n) ? payload.Longitude.ToArray() : new double[n];
            // Longitude and latitude arrays are used only when their length equals the UTMx count;
            // otherwise they start zero-filled and are expected to be filled by the UTM
            // conversion.
            double[] lats = (payload.Latitude != null && payload.Latitude.Length == n) ? payload.Latitude.ToArray() : new double[n];

            if (payload.Longitude == null || payload.Longitude.Length != n)
            {
                // Attempt UTM -> Lat/Lng if UTM present
                if (payload.UTMx != null && payload.UTMy != null)
                {
                    try
                    {
                        // The window's stored UTM zone is tried first.
                        var zoneNum = this._utmZoneNumber;
                        var zoneLtr = this._utmZoneLetter;

                        // Fallback: derive zone from first station if missing
                        if (zoneNum <= 0 || string.IsNullOrEmpty(zoneLtr))
                        {
                            // When no zone is stored, the zone is computed from the first project
                            // station that has both latitude and longitude.
                            var station = _project?.StationStackData?.FirstOrDefault(st => st.Latitude.HasValue && st.Longitude.HasValue);
                            if (station != null)
                            {
                                var converter = new LatLngUTMConverter("WGS 84");
                                var res = converter.convertLatLngToUtm(station.Latitude!.Value, station.Longitude!.Value);
                                zoneNum = res.ZoneNumber;
                                zoneLtr = res.ZoneLetter;
                            }
                        }

                        // Without a usable zone number no conversion runs, and the arrays keep
                        // their earlier contents.
                        if (zoneNum > 0)
                        {
                            var converter = new LatLngUTMConverter("WGS 84");
                            for (int i = 0; i < n; i++)
                            {
                                // Each point is converted with the same zone, so a profile is
                                // assumed to lie in one UTM zone.
                                var ll = converter.convertUtmToLatLng(payload.UTMx[i], payload.UTMy[i], zoneNum, zoneLtr);
                                lons[i] = ll.Lng;
                                lats[i] = ll.Lat;
                            }
                        }
                    }
                    catch { }
                }
            }

            // Build ordered indices: by Distance if available, else index order
            var idx = Enumerable.Range(0, n).ToArray();
            if (payload.Distance != null && payload.Distance.Length == n)
            {
                // For example, Distance [30, 10, 20] gives idx [1, 2, 0], so the line runs from
                // the nearest point to the farthest.
                idx = idx.OrderBy(i => payload.Distance[i]).ToArray();
            }

            var coords = new List<Coordinate>(n);
            foreach (var i in idx)
            {
                // Points with a NaN longitude or latitude are dropped, while the remaining points
                // keep their order.
                if (double.IsNaN(lons[i]) || double.IsNaN(lats[i])) continue;
                // Mapsui map coordinates are spherical Mercator metres, so longitude and latitude
                // must be projected first.
                var (x, y) = SphericalMercator.FromLonLat(lons[i], lats[i]);
                coords.Add(new Coordinate(x, y));
            }

            // Dropping NaN points can leave fewer than two, which would not make a valid line.
            if (coords.Count <= 1) return;

            var line = new LineString(coords.ToArray());
            var feature = line.ToFeature();
            feature.Styles.Add(new VectorStyle
            {
                Line = new Mapsui.Styles.Pen
                {
                    Color = Mapsui.Styles.Color.FromArgb(255, 0, 0, 0), // Black profile line
                    Width = 3.0,
                    DashArray = new float[] { 6, 4 }
                }
            });

            // Layer collections and the map control belong to the UI thread, so every change to
            // them is marshalled through the Dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                // Maintain one WritableLayer per profile name
                if (!_profileOverlayLayers.TryGetValue(profileName!, out var layer))
                {
                    // Style is null so that only the feature's own dashed pen is applied.
                    layer = new WritableLayer
                    {
                        Name = $"Profile:{profileName}",
                        Style = null
                    };
                    _profileOverlayLayers[profileName!] = layer;
                    _mapControl!.Map.Layers.Add(layer);
                }
                // Clearing before adding makes a redraw replace the profile's previous line
                // instead of stacking a second copy.
                layer.Clear();
                layer.Add(feature);
                // DataHasChanged tells Mapsui the layer's features changed so that the next
                // Refresh repaints them.
                layer.DataHasChanged();
                // A newly added layer lands on top, so the overlay order is reapplied afterwards.
                EnsureMapOverlayOrdering();
                _mapControl?.Refresh();
            });
        }
        catch { }
    }
}
