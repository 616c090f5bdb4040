/*
 * Wraps a ProjNet transformation between two coordinate systems. It is built once in the
 * constructor and reused by every Transform overload. Static helpers map longitude and latitude to
 * UTM zones, and UTM zones to and from WGS84 UTM EPSG codes (326xx for north, 327xx for south).
 * When both systems have equal parameters, the overloads return their input unchanged instead of
 * calling the math transform.
 */
using System;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace TEMImage.Shared.Calculations;

public class CoordinateTransform {
    private static readonly CoordinateTransformationFactory _ctFactory = new();

    private readonly CoordinateSystem _fromSystem;
    private readonly CoordinateSystem _toSystem;
    private readonly ICoordinateTransformation _transformation;
    private readonly bool _noTransform;

    public static CoordinateSystem LatLng => GeographicCoordinateSystem.WGS84;
    public static CoordinateSystem UTM(int zone, bool isNorth) => ProjectedCoordinateSystem.WGS84_UTM(zone, isNorth);
    public static CoordinateSystem EPSG(int epsg) {
        if (epsg == 4326)
            return LatLng;

        // Any code other than 4326 is read as a WGS84 UTM code, so codes that are not UTM throw
        // from UTMZoneFromEPSG.
        var (zone, isNorth) = UTMZoneFromEPSG(epsg);
        return ProjectedCoordinateSystem.WGS84_UTM(zone, isNorth);
    }

    public int GetFromEPSG() {
        // Throws unless the source system carries an EPSG authority; the authority code is then
        // cast to int.
        if (_fromSystem.Authority != "EPSG")
            throw new ArgumentException("Coordinate system is not EPSG");

        return (int)_fromSystem.AuthorityCode;
    }

    public static CoordinateSystem WebMercator => ProjectedCoordinateSystem.WebMercator;

    public CoordinateTransform(CoordinateSystem from, CoordinateSystem to) {
        // Equal parameters only set the shortcut flag; the transformation below is still created.
        if (from.EqualParams(to))
            _noTransform = true;

        _fromSystem = from;

        _toSystem = to;

        _transformation = _ctFactory.CreateFromCoordinateSystems(_fromSystem, _toSystem);
    }

    public Coordinate Transform(Coordinate coordinate) {
        if (_noTransform)
            return coordinate;

        var result = _transformation.MathTransform.Transform(new[] { coordinate.X, coordinate.Y });
        return new Coordinate(result[0], result[1]);
    }

    /// <summary>
    /// TransformX and TransformY each run a full transform and keep one axis; the tuple overload
    /// gets both axes from one call.
    /// </summary>
    public double TransformX(double x, double y) {
        if (_noTransform)
            return x;
        var result = _transformation.MathTransform.Transform(new[] { x, y });
        return result[0];
    }

    public double TransformY(double x, double y) {
        if (_noTransform)
            return y;
        var result = _transformation.MathTransform.Transform(new[] { x, y });
        return result[1];
    }

    public (double X, double Y) Transform(double x, double y) {
        if (_noTransform)
            return (x, y);
        var result = _transformation.MathTransform.Transform(new[] { x, y });
        return (result[0], result[1]);
    }

    public Point TransformToPoint(double x, double y) {
        if (_noTransform)
            return new Point(x, y);
        var result = _transformation.MathTransform.Transform(new[] { x, y });
        return new Point(result[0], result[1]);
    }

    /// <returns> Zone between 1 and 60, and boolean because UTM is divived in north and south</returns>
    public static (int utmZone, bool isNorth) UTMZoneFromLatLng(double lat, double lng) {
        // Zones are 6° wide starting at 180°W, so longitude 9.5 gives floor(189.5 / 6) + 1 = 32.
        // The equator counts as north.
        int zone = (int)Math.Floor((lng + 180) / 6) + 1;
        bool isNorth = lat >= 0;

        return (zone, isNorth);
    }

    public static int EPSGZoneFromLatLng(double lat, double lng) {
        var (zone, isNorth) = UTMZoneFromLatLng(lat, lng);
        return EPSGFromUTMZone(zone, isNorth);
    }

    // https://en.wikipedia.org/wiki/Universal_Transverse_Mercator_coordinate_system?wprov=sfti1#Grid_zones_and_natural_projection_zones
    public static int EPSGFromUTMZone(int utmZone, bool isNorth) {
        // Zone 32 north gives 32632, and zone 32 south gives 32732.
        if (isNorth)
            return 32600 + utmZone;
        return 32700 + utmZone;
    }

    // https://en.wikipedia.org/wiki/Universal_Transverse_Mercator_coordinate_system?wprov=sfti1#Latitude_bands
    public static int EPSGFromUTMZone(int utmZone, char latitudeBand) {
        if (utmZone is < 1 or > 60)
            throw new ArgumentException("Invalid UTM zone, it must be between 1 and 60", nameof(utmZone));

        char band = char.ToUpperInvariant(latitudeBand);
        if (band < 'C' || band > 'X' || band == 'I' || band == 'O')
            throw new ArgumentException("Invalid UTM latitude band, it must be a letter C–X excluding I and O", nameof(latitudeBand));

        // Bands N and later lie north of the equator, so 'T' maps to north and 'M' to south.
        bool isNorth = band >= 'N';

        return EPSGFromUTMZone(utmZone, isNorth);
    }

    public static (int utmZone, bool isNorth) UTMZoneFromEPSG(int epsg) {
        // Tries the southern 327xx range first; a negative difference sends the code to the
        // northern 326xx range. For example, 32632 gives zone 32 north, and 32733 gives zone 33
        // south.
        int zone = epsg - 32700;
        if (zone < 0) {
            // below the southern range - "north"
            zone = epsg - 32600;

            if (zone < 0 || zone > 60)
                throw new ArgumentException("Invalid EPSG code, it is not a UTM zone");

            return (zone, true);
        }

        if (zone < 0 || zone > 60)
            throw new ArgumentException("Invalid EPSG code, it is not a UTM zone");

        return (zone, false);
    }
}
