/*
 * Keeps a route the user is drawing as an ordered list of latitude/longitude points plus a search
 * radius, and finds stations that lie within that radius of any route segment. StartNewLine clears
 * the points and sets the radius, AddPoint appends points, FinishNewLine keeps them, and
 * CancelNewLine discards them. CollectStationsAlongRoute takes its route as an argument but reads
 * the radius stored by StartNewLine. All distances and directions are measured in UTM metres after
 * projecting each point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TEMImager.Helper;
using System.Windows;
using System.Windows.Controls;
using Mapsui.Projections;

namespace TEMImager.Helper
{
    public class RouteHelper
    {
        /// <summary>
        /// RoutePoints hands out this same list instance, so callers see the clears done by
        /// StartNewLine and CancelNewLine.
        /// </summary>
        private List<LatLng> routePoints = new List<LatLng>();
        public List<LatLng> RoutePoints => routePoints;
        
        /// <summary>
        /// Metres; it is zero until StartNewLine runs, so then only stations exactly on the route
        /// match.
        /// </summary>
        private double SearchRadius;
        private bool isCreatingNewLine = false;

        public bool IsCreatingNewLine => isCreatingNewLine;
        public double CurrentSearchRadius => SearchRadius;

        public void StartNewLine(double radius)
        {
            isCreatingNewLine = true;
            SearchRadius = radius;
            routePoints.Clear();
        }

        public void AddPoint(LatLng point)
        {
            routePoints.Add(point);
        }

        public void FinishNewLine()
        {
            isCreatingNewLine = false;
        }

        public void CancelNewLine()
        {
            isCreatingNewLine = false;
            routePoints.Clear();
        }

        /// <summary>
        /// Only the first and last points are compared, and ties go to the X axis. For example,
        /// easting change 300 and northing change -500 gives (false, false); fewer than two points
        /// gives (true, true).
        /// </summary>
        public static (bool bXaxis, bool bIncreasing) DetermineAxisOrder(List<LatLng> route)
        {
            if (route == null || route.Count < 2)
                return (true, true);

            var start = route[0];
            var end = route[route.Count - 1];
            var converter = new LatLngUTMConverter("WGS 84");
            var startXY = converter.convertLatLngToUtm(start.Lat, start.Lng);
            var endXY = converter.convertLatLngToUtm(end.Lat, end.Lng);

            var deltaX = endXY.Easting - startXY.Easting;
            var deltaY = endXY.Northing - startXY.Northing;

            bool bXaxis;
            bool bIncreasing;
            if (Math.Abs(deltaX) >= Math.Abs(deltaY))
            {
                bXaxis = true;
                bIncreasing = deltaX >= 0;
            }
            else
            {
                bXaxis = false;
                bIncreasing = deltaY >= 0;
            }
            return (bXaxis, bIncreasing);
        }
        public List<StationData> CollectStationsAlongRoute(
            List<LatLng> routePoints,
            List<StationData> stationDataList)
        {
            List<StationData> stationsAlongRoute = new();

            // A route with fewer than two points has no segments and yields an empty list.
            for (int i = 0; i < routePoints.Count - 1; i++)
            {
                LatLng p1 = routePoints[i];
                LatLng p2 = routePoints[i + 1];
                foreach (var station in stationDataList)
                {
                    LatLng stationLatLng = new LatLng(station.Lat, station.Long);

                    // 判断测站位置与本段路线的距离是否小于SearchRadius
                    bool isNearSegment = IsPointNearLineSegment(p1, p2, stationLatLng, SearchRadius);

                    if (isNearSegment)
                    {
                        // A station near several segments is kept once, in the order its first
                        // nearby segment is reached.
                        if (!stationsAlongRoute.Contains(station))
                        {
                            stationsAlongRoute.Add(station);
                        }
                    }
                }
            }

            return stationsAlongRoute;
        }
        // 判断点到线段的距离是否小于目标值（单位：米）
        private bool IsPointNearLineSegment(LatLng start, LatLng end, LatLng point, double radius)
        {
            double distance = DistanceFromPointToLineSegment(start, end, point);
            return distance <= radius;
        }

        // 计算点到线段的最小距离（单位：米）
        private double DistanceFromPointToLineSegment(LatLng start, LatLng end, LatLng point)
        {
            var converter = new LatLngUTMConverter("WGS 84");
            var pUtm = converter.convertLatLngToUtm(point.Lat, point.Lng);
            var aUtm = converter.convertLatLngToUtm(start.Lat, start.Lng);
            var bUtm = converter.convertLatLngToUtm(end.Lat, end.Lng);

            double px = pUtm.Easting, py = pUtm.Northing;
            double ax = aUtm.Easting, ay = aUtm.Northing;
            double bx = bUtm.Easting, by = bUtm.Northing;

            double dx = px - ax;
            double dy = py - ay;
            double sx = bx - ax;
            double sy = by - ay;

            double dot = dx * sx + dy * sy;
            double len2 = sx * sx + sy * sy;
            // t is where the point projects onto the segment as a fraction of its length; a
            // zero-length segment gets -1 so the start point is used. For example, with a=(0,0),
            // b=(10,0) and p=(4,3): dot=40, len2=100, t=0.4, closest point (4,0), distance 3.
            double t = len2 != 0 ? dot / len2 : -1;

            double closestX, closestY;
            // Projections outside the segment are clamped to the nearer endpoint.
            if (t < 0) { closestX = ax; closestY = ay; }
            else if (t > 1) { closestX = bx; closestY = by; }
            else { closestX = ax + t * sx; closestY = ay + t * sy; }

            double distX = px - closestX;
            double distY = py - closestY;

            return Math.Sqrt(distX * distX + distY * distY);
        }
    }
}
