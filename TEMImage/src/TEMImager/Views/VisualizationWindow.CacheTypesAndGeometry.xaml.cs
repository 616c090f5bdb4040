/*
 * Holds the heatmap cache entry types, a smoothstep easing function, the live GPS marker update,
 * distance and projection helpers, the building of a profile record from inversion models near a
 * drawn route, and the base-map provider context menu. BuildProfilesJsonRecordAlongRoute reads
 * _inversionModels and _routePointsWgs84 and converts the route to UTM. It uses ProjectOntoUtmLine
 * to keep models within the search radius, orders them by distance along the route and serializes
 * them into one record. UpdateLiveMarkerLonLat draws into _liveGpsLayer and refreshes _mapControl.
 * CreateMapContextMenu stores each provider's URL template in its menu item's Tag, and
 * SelectMapProvider_Click reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfPoint = System.Windows.Point;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;
using MediaShapes = System.Windows.Shapes;
using WpfShapes = System.Windows.Shapes;
using MediaPen = System.Windows.Media.Pen;
using WpfApp = System.Windows.Application;
using NumericsVector2 = System.Numerics.Vector2;
using NumericsVector4 = System.Numerics.Vector4;
using GeoColor = Mapsui.Styles.Color;
using GeoLineString = NetTopologySuite.Geometries.LineString;
using GeoNetTopologyCoordinate = NetTopologySuite.Geometries.Coordinate;
using GeoMultiLineString = NetTopologySuite.Geometries.MultiLineString;
using GeoPolygon = NetTopologySuite.Geometries.Polygon;
using XamlPoint = System.Windows.Point;
using TEMImager;
using TEMImager.Analysis;
using TEMImager.Controls;
using TEMImager.Core;
using TEMImager.Helper;
using TEMImager.Map;
using TEMImager.MapGeometry;
using TEMImager.MapProviders;
using TEMImager.Services;
using LinCoord = NetTopologySuite.Geometries.Coordinate;
using LinLineString = NetTopologySuite.Geometries.LineString;
using LinMultiLineString = NetTopologySuite.Geometries.MultiLineString;
using LinPolygon = NetTopologySuite.Geometries.Polygon;
using System.Data.SQLite;
using System.Windows.Media.Media3D;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Rendering.Skia.Extensions;
using Mapsui.Nts.Extensions;
using Mapsui.Providers;
using Mapsui.Rendering;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using Mapsui.Projections;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using SkiaSharp;

namespace TEMImager.Views
{
    public partial class VisualizationWindow : Window
    {
        /// <summary>
        /// Keeps a built heatmap image layer together with its data source, encoded image bytes and
        /// map extent; every property is settable, so an entry can be updated in place.
        /// </summary>
        private sealed class HeatmapCacheEntry
        {
            public HeatmapCacheEntry(Mapsui.Layers.ImageLayer layer, Mapsui.Providers.IProvider dataSource, byte[] pngBytes, Mapsui.MRect extent)
            {
                Layer = layer;
                DataSource = dataSource;
                PngBytes = pngBytes;
                Extent = extent;
            }

            public Mapsui.Layers.ImageLayer Layer { get; set; }
            public Mapsui.Providers.IProvider DataSource { get; set; }
            public byte[] PngBytes { get; set; }
            public Mapsui.MRect Extent { get; set; }
        }

        private sealed partial record HeatmapScalarCacheEntry(
            double[,] Grid,
            double Min,
            double Max,
            Mapsui.MRect Extent,
            double MinX,
            double MinY,
            double MaxX,
            double MaxY,
            int ZoneNumber,
            string ZoneLetter,
            int DisplayNx,
            int DisplayNy
        );

        /// <summary>
        /// Clamps t to [0,1], then applies 3t² − 2t³, which eases in and out. For example, t = 0.25
        /// gives 0.0625 × 2.5 = 0.15625, t = 0.5 gives 0.5, and any t below 0 gives 0.
        /// </summary>
        internal static double SmoothStep(double t)
        {
            t = Math.Clamp(t, 0.0, 1.0);
            return t * t * (3.0 - 2.0 * t);
        }

        private void MarkInterpolationSettingsReady()
        {
            _interpolationSettingsReady = true;
        }

        // ---------------- Live GPS marker ----------------

        /// <summary>
        /// Move the current GPS marker (red dot). Call repeatedly for each NMEA fix.
        /// lon, lat are WGS84 (degrees).
        /// </summary>
        public void UpdateLiveMarkerLonLat(double lon, double lat)
        {
            // Without a live layer, the fix is dropped silently, so calls made before the layer
            // exists have no effect.
            if (_liveGpsLayer == null) return;

            // The layer is emptied first, so each fix replaces the previous marker instead of
            // adding a trail.
            _liveGpsLayer.Clear();
            // Converts to spherical Mercator so the point matches the map's coordinate system.
            var (mercX, mercY) = SphericalMercator.FromLonLat(lon, lat);

            var pt = new PointFeature(new MPoint(mercX, mercY));

            OxyColor col = UserSettings.Instance.MapSettings.ColorOfLiveGPS; // UI type
            // The settings color is an OxyPlot type and is copied channel by channel into a Mapsui
            // color.
            GeoColor liveCol = GeoColor.FromArgb(col.A, col.R, col.G, col.B);

            pt.Styles.Add(new SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = 0.5,
                Fill = new Mapsui.Styles.Brush(liveCol),
                Outline = null
            });

            _liveGpsLayer.Add(pt);

            // Marks the data as changed, restores the overlay order and then refreshes;
            // _mapControl may be null, in which case only the redraw is skipped.
            _liveGpsLayer.DataHasChanged();
            EnsureMapOverlayOrdering();
            _mapControl?.Refresh();
        }

        // ---- Profiles: JSON record assembly and map helpers ----

        // ------------------------- geodesy helpers -------------------------
        private static double Haversine(double lon1, double lat1, double lon2, double lat2)
        {
            // Great-circle distance on a sphere of radius 6371000 m. Two points one degree of
            // latitude apart give dLat ≈ 0.017453 rad, c ≈ 0.017453 and about 111195 m.
            double dLat = ToRad(lat2 - lat1);
            double dLon = ToRad(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return 6371000.0 * c;
        }

        private static double ToRad(double deg) => deg * Math.PI / 180.0;

        /// <summary>
        /// circ / 2π equals 6378137 m, so the input is multiplied by that radius times cos(lat). At
        /// latitude 0 the factor is 6378137; at latitude 60 it is about 3189068.5.
        /// </summary>
        private static double MercatorMetersAtLatitude(double mercatorDistance, double lat)
        {
            double circ = 40075016.68557849; // Earth's equatorial circumference in meters
            double factor = circ * Math.Cos(ToRad(lat)) / (2.0 * Math.PI);
            return mercatorDistance * factor;
        }

        // ------------------------- nearest-point to polyline -------------------------
        /// <summary>
        /// Returns the distance along the polyline up to the projection of the point that lies closest to it,
        /// scaled by the WGS84 equatorial radius.
        /// </summary>
        private static double ProjectPointOntoLineDistance(LineString line, NetTopologySuite.Geometries.Point point)
        {
            // cum is the length of all segments before the current one, and bestCum is the
            // position along the line of the nearest foot found so far. With fewer than two points
            // the loop never runs and 0 is returned.
            double cum = 0.0;
            double bestCum = 0.0;
            double bestDist = double.MaxValue;
            Coordinate p = (Coordinate)point.Coordinate;

            for (int i = 1; i < line.NumPoints; i++)
            {
                Coordinate a = line.GetCoordinateN(i - 1);
                Coordinate b = line.GetCoordinateN(i);
                double segLen = a.Distance(b); // in map units
                // Zero-length segments are skipped, which also keeps the division computing t from
                // dividing by zero.
                if (segLen <= 0) continue;

                double t = ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) /
                           ((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // Clamping t keeps the foot point on the segment, so a point beyond an end vertex
                // projects onto that vertex.
                t = Math.Max(0.0, Math.Min(1.0, t));

                double px = a.X + t * (b.X - a.X);
                double py = a.Y + t * (b.Y - a.Y);
                double dx = p.X - px, dy = p.Y - py;
                double d = Math.Sqrt(dx * dx + dy * dy);

                // The strict comparison keeps the earlier segment when two feet are equally close.
                // Example: line (0,0)-(2,0)-(2,2) and point (3,1). The first segment gives foot
                // (2,0) at √2, the second gives foot (2,1) at 1, so bestCum = 2 + 1 = 3 units.
                if (d < bestDist)
                {
                    bestDist = d;
                    bestCum = cum + segLen * t;
                }

                cum += segLen;
            }

            double metersPerUnit = 6378137.000000001;

            return bestCum * metersPerUnit;
        }

        /// <summary>
        /// Projects a UTM point onto a UTM polyline and returns the projected UTM (x,y),
        /// the along-track distance (m) and the perpendicular offset (m).
        /// </summary>
        private static (double projX, double projY, double U, double perp) ProjectOntoUtmLine(
            GeoLineString utmLine, double x, double y)
        {
            double along = 0.0;
            double bestU = 0.0;
            // Squared distances are compared, and the square root is taken once at return. If
            // every segment has zero length, the result is the input point, U = 0 and an offset
            // near 1.3e154, which fails any radius test.
            double bestPerp = double.MaxValue;
            double bestPX = x, bestPY = y;

            for (int i = 1; i < utmLine.NumPoints; i++)
            {
                GeoNetTopologyCoordinate a = utmLine.GetCoordinateN(i - 1);
                GeoNetTopologyCoordinate b = utmLine.GetCoordinateN(i);
                double vx = b.X - a.X, vy = b.Y - a.Y;
                double vv = vx * vx + vy * vy;
                if (vv <= 0) continue;

                // Example: segment (0,0)-(100,0) and point (30,40) give t = 3000/10000 = 0.3, foot
                // (30,0), U = 30 plus earlier lengths, and perp = 40.
                double t = ((x - a.X) * vx + (y - a.Y) * vy) / vv;
                t = Math.Max(0.0, Math.Min(1.0, t));
                double px = a.X + t * vx;
                double py = a.Y + t * vy;

                // squared perpendicular distance
                double rx = x - px, ry = y - py;
                double perp = rx * rx + ry * ry;

                if (perp < bestPerp)
                {
                    bestPerp = perp;
                    bestU = along + Math.Sqrt(vv) * t;
                    bestPX = px;
                    bestPY = py;
                }

                along += Math.Sqrt(vv);
            }

            return (bestPX, bestPY, bestU, Math.Sqrt(bestPerp));
        }

        // ------------------------- build ProfileJsonRecord along route -------------------------
        private TEMDataBaseService.ProfileJsonRecord? BuildProfilesJsonRecordAlongRoute(
            string profileName,
            double searchRadiusMeters)
        {
            // A profile needs at least one model and a route of at least two points; otherwise no
            // record is built.
            if (_inversionModels == null || _inversionModels.Count == 0) return null;
            if (_routePointsWgs84.Count < 2) return null;

            var converter = new LatLngUTMConverter("WGS 84");

            // Derive UTM zone/letter from the first route point
            var zone0 = converter.convertLatLngToUtm(_routePointsWgs84[0].Lat, _routePointsWgs84[0].Lon);
            // The zone and letter of the first route point are kept for converting projected
            // points back to latitude/longitude later.
            int utmZoneNumber = zone0.ZoneNumber;
            string utmZoneLetter = zone0.ZoneLetter;

            // Prepare route polyline (UTM)
            var utmCoords = new List<LinCoord>(_routePointsWgs84.Count);
            // Route tuples are (lon, lat), while the converter takes latitude first.
            foreach (var (lon, lat) in _routePointsWgs84)
            {
                var utm = converter.convertLatLngToUtm(lat, lon);
                utmCoords.Add(new LinCoord(utm.Easting, utm.Northing));
            }
            var utmLine = new LinLineString(utmCoords.ToArray());

            // The radius is floored at 1 m, so zero or negative input behaves as 1 m.
            double r = Math.Max(1.0, searchRadiusMeters);

            IEnumerable<InversionModel> selection = _inversionModels;
            // A non-blank dropdown selection restricts models by name, ignoring case; otherwise
            // all models are considered.
            if (InversionDropDown?.SelectedItem is string selInv && !string.IsNullOrWhiteSpace(selInv))
                selection = selection.Where(m => string.Equals(m.InversionName, selInv, StringComparison.OrdinalIgnoreCase));
            var candidates = new List<(double U, double X, double Y, InversionModel M)>();
            foreach (var inv in selection)
            {
                var (px, py, along, dist) = ProjectOntoUtmLine(utmLine, inv.UTMx, inv.UTMy);
                // The boundary is inclusive: a model exactly r metres from the route is kept.
                if (dist <= r)
                    candidates.Add((along, px, py, inv));
            }

            if (candidates.Count == 0) return null;

            // Sort by along-track distance
            candidates.Sort((a, b) => a.U.CompareTo(b.U));

            int N = candidates.Count;
            // The layer count is the smallest of min(resistivity length, thickness length) over
            // all candidates, with a null array counting as 0. For example, models with (5,5) and
            // (4,5) layers give 4, and a single model without layers makes NLayers 0 for the whole
            // profile.
            int minLayers = candidates.Select(p => Math.Min(p.M.Resistivity?.Length ?? 0, p.M.Thickness?.Length ?? 0)).DefaultIfEmpty(0).Min();
            if (minLayers < 0) minLayers = 0;

            var payload = new TEMDataBaseService.ProfileDataPayload
            {
                UTMx = new double[N],
                UTMy = new double[N],
                Latitude = new double[N],
                Longitude = new double[N],
                Elevation = new double[N],
                UTMz = new double[N],
                Resistivity = new List<double[]>(N),
                Thickness = new List<double[]>(N),
                DataResidual = new double[N],
                Distance = new double[N],
                DOI = new double?[N]
            };

            for (int i = 0; i < N; i++)
            {
                var (U, X, Y, m) = candidates[i];

                // The stored coordinates are the model's foot point on the route, not its own UTM
                // location.
                payload.UTMx[i] = X;
                payload.UTMy[i] = Y;

                // Try to convert back to LatLng using detected zone/letter
                try
                {
                    // Any exception from the back-conversion falls back to the model's own stored
                    // longitude and latitude.
                    var ll = converter.convertUtmToLatLng(X, Y, utmZoneNumber, utmZoneLetter);
                    payload.Longitude[i] = ll.Lng;
                    payload.Latitude[i] = ll.Lat;
                }
                catch
                {
                    payload.Longitude[i] = m.Longitude;
                    payload.Latitude[i] = m.Latitude;
                }

                // Elevation falls back to UTMz when it is missing, and a missing DataFit is
                // written as 0.
                payload.Elevation[i] = m.Elevation ?? m.UTMz;
                payload.UTMz[i] = m.UTMz;
                payload.DataResidual[i] = m.DataFit ?? 0.0;
                // Distance is the along-route distance in metres from the first route point to the
                // foot point.
                payload.Distance[i] = U;
                payload.DOI[i] = m.DOI;

                // Each row is cut to the common layer count, so every model contributes rows of
                // equal length.
                double[] rhoRow = (m.Resistivity ?? Array.Empty<double>()).Take(minLayers).ToArray();
                double[] thkRow = (m.Thickness ?? Array.Empty<double>()).Take(minLayers).ToArray();

                if (rhoRow.Length != minLayers) Array.Resize(ref rhoRow, minLayers);
                if (thkRow.Length != minLayers) Array.Resize(ref thkRow, minLayers);

                payload.Resistivity.Add(rhoRow);
                payload.Thickness.Add(thkRow);
            }

            // The payload is serialized with Newtonsoft.Json and stored as text in ProfileData,
            // next to the model and layer counts.
            string json = JsonConvert.SerializeObject(payload);

            var record = new TEMDataBaseService.ProfileJsonRecord
            {
                ProfileName = profileName,
                NModels = N,
                NLayers = minLayers,
                ProfileData = json
            };

            return record;
        }

        // ------------------------- Core/Map context menu -------------------------
        private void CreateMapContextMenu()
        {
            var contextMenu = new ContextMenu();

            var mapProvidersMenu = new MenuItem { Header = "Select map provider" };
            foreach (var provider in _mapProviderManager.MapProviders)
            {
                // The URL template travels in Tag so the click handler can read it back together
                // with the Header name.
                var subMenuItem = new MenuItem { Header = provider.Name, Tag = provider.Url };
                subMenuItem.Click += SelectMapProvider_Click;
                mapProvidersMenu.Items.Add(subMenuItem);
            }

            contextMenu.Items.Add(mapProvidersMenu);
            // Assigning the menu replaces any context menu the map control already had.
            _mapControl.ContextMenu = contextMenu;
        }

        // ------------------------- choose map provider -------------------------
        private void SelectMapProvider_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from items whose Tag is not a string are ignored.
            if (sender is MenuItem menuItem && menuItem.Tag is string urlTemplate)
            {
                string provider = (menuItem.Header?.ToString() ?? "OpenStreetMap");
                // The new provider is applied to this window first and then passed to
                // MapProviderBus.
                SetBaseMapProvider(provider, urlTemplate);
                MapProviderBus.Set(provider, urlTemplate);
            }
        }
    }
}
