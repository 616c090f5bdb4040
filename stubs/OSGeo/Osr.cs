// Stand-in for GDAL's OSGeo.OSR binding (not served here): spatial references and transformations
// handed on to ProjNET. A definition is an "EPSG:n" code or a WKT string; the EPSG codes known are
// those ProjNET builds itself (4326, 3857 and the WGS 84 UTM zones 32601-32660 and 32701-32760).
// ProjNET has no compound or vertical systems, so none is ever compound.
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.IO.CoordinateSystems;

namespace OSGeo.OSR;

public enum AxisMappingStrategy
{
    OAMS_TRADITIONAL_GIS_ORDER = 0,
    OAMS_AUTHORITY_COMPLIANT = 1,
    OAMS_CUSTOM = 2,
}

public class SpatialReference : IDisposable
{
    internal CoordinateSystem? System { get; private set; }

    public SpatialReference(string wkt)
    {
        if (!string.IsNullOrWhiteSpace(wkt) && ImportFromWkt(wkt) != OGR.Ogr.OGRERR_NONE)
            throw new ApplicationException($"'{wkt}' is not a WKT coordinate system.");
    }

    private SpatialReference(CoordinateSystem? system) => System = system;

    internal static CoordinateSystem? FromEpsg(int epsg) => epsg switch
    {
        4326 => GeographicCoordinateSystem.WGS84,
        3857 => ProjectedCoordinateSystem.WebMercator,
        >= 32601 and <= 32660 => ProjectedCoordinateSystem.WGS84_UTM(epsg - 32600, true),
        >= 32701 and <= 32760 => ProjectedCoordinateSystem.WGS84_UTM(epsg - 32700, false),
        _ => null,
    };

    public int ImportFromEPSG(int epsg)
    {
        var system = FromEpsg(epsg);
        if (system == null)
            return OGR.Ogr.OGRERR_UNSUPPORTED_SRS;
        System = system;
        return OGR.Ogr.OGRERR_NONE;
    }

    private int ImportFromWkt(string wkt)
    {
        try
        {
            System = CoordinateSystemWktReader.Parse(wkt) as CoordinateSystem;
        }
        catch (Exception)
        {
            System = null;
        }
        return System == null ? OGR.Ogr.OGRERR_CORRUPT_DATA : OGR.Ogr.OGRERR_NONE;
    }

    public int SetFromUserInput(string definition, string[]? options)
    {
        var text = definition.Trim();
        if (text.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(text[5..], out var epsg))
            return ImportFromEPSG(epsg);
        return ImportFromWkt(text);
    }

    public int ExportToWkt(out string wkt, string[]? options)
    {
        wkt = System?.WKT ?? string.Empty;
        return OGR.Ogr.OGRERR_NONE;
    }

    /// <summary>
    /// The strategy is ignored. In GDAL, a geographic EPSG system such as 4326 takes latitude first
    /// unless traditional GIS order is set.
    /// </summary>
    public void SetAxisMappingStrategy(AxisMappingStrategy strategy)
    {
        // ProjNET always works in easting/longitude first, northing/latitude second.
    }

    public SpatialReference Clone() => new(System);

    public int IsCompound() => 0;

    public int StripVertical() => OGR.Ogr.OGRERR_NONE;

    public int IsGeographic() => System is GeographicCoordinateSystem ? 1 : 0;

    public int AutoIdentifyEPSG()
    {
        var code = IdentifyEpsg();
        if (code == null)
            return OGR.Ogr.OGRERR_UNSUPPORTED_SRS;
        System = FromEpsg(code.Value);
        return OGR.Ogr.OGRERR_NONE;
    }

    /// <summary>The EPSG code of the system: its authority's, or that of a known system with equal parameters.</summary>
    internal int? IdentifyEpsg()
    {
        if (System == null)
            return null;
        if (string.Equals(System.Authority, "EPSG", StringComparison.OrdinalIgnoreCase) && System.AuthorityCode > 0)
            return (int)System.AuthorityCode;
        foreach (var code in new[] { 4326, 3857 }.Concat(Enumerable.Range(32601, 60)).Concat(Enumerable.Range(32701, 60)))
        {
            if (FromEpsg(code)!.EqualParams(System))
                return code;
        }
        return null;
    }

    public string? GetAuthorityName(string? targetKey) => System?.Authority;

    public string? GetAuthorityCode(string? targetKey) =>
        System == null || System.AuthorityCode <= 0 ? null : System.AuthorityCode.ToString(global::System.Globalization.CultureInfo.InvariantCulture);

    public string? GetName() => System?.Name;

    public double GetLinearUnits() => System is ProjectedCoordinateSystem projected ? projected.LinearUnit.MetersPerUnit : 1.0;

    public string GetLinearUnitsName() => System is ProjectedCoordinateSystem projected ? projected.LinearUnit.Name : "degree";

    public double GetAngularUnits() => System switch
    {
        GeographicCoordinateSystem geographic => geographic.AngularUnit.RadiansPerUnit,
        ProjectedCoordinateSystem projected => projected.GeographicCoordinateSystem.AngularUnit.RadiansPerUnit,
        _ => Math.PI / 180.0,
    };

    public double GetTargetLinearUnits(string targetKey) => GetLinearUnits();

    /// <summary>
    /// This stub always returns null, while GDAL returns the value of the node at the given path
    /// and child index.
    /// </summary>
    public string? GetAttrValue(string path, int child) => null;

    public void Dispose()
    {
    }
}

public class CoordinateTransformation : IDisposable
{
    private static readonly CoordinateTransformationFactory Factory = new();
    private readonly MathTransform _transform;

    public CoordinateTransformation(SpatialReference source, SpatialReference target)
    {
        if (source.System == null || target.System == null)
            throw new ApplicationException("A coordinate system without a definition cannot be transformed.");
        try
        {
            _transform = Factory.CreateFromCoordinateSystems(source.System, target.System).MathTransform;
        }
        catch (Exception ex) when (ex is not ApplicationException)
        {
            throw new ApplicationException($"No transformation from {source.System.Name} to {target.System.Name}: {ex.Message}", ex);
        }
    }

    public void TransformPoint(double[] inout, double x, double y, double z)
    {
        var (tx, ty) = Transform(x, y);
        inout[0] = tx;
        inout[1] = ty;
        inout[2] = z;
    }

    public void TransformPoints(int count, double[] xs, double[] ys, double[] zs)
    {
        for (var i = 0; i < count; i++)
            (xs[i], ys[i]) = Transform(xs[i], ys[i]);
    }

    /// <summary>The bounds of a box after transformation, from <paramref name="densify"/> points along each edge.</summary>
    public void TransformBounds(double[] result, double minX, double minY, double maxX, double maxY, int densify)
    {
        double xMin = double.PositiveInfinity, yMin = double.PositiveInfinity;
        double xMax = double.NegativeInfinity, yMax = double.NegativeInfinity;
        var steps = Math.Max(1, densify + 1);
        for (var i = 0; i <= steps; i++)
        {
            var f = (double)i / steps;
            foreach (var (x, y) in new[]
                     {
                         (minX + f * (maxX - minX), minY), (minX + f * (maxX - minX), maxY),
                         (minX, minY + f * (maxY - minY)), (maxX, minY + f * (maxY - minY)),
                     })
            {
                var (tx, ty) = Transform(x, y);
                xMin = Math.Min(xMin, tx);
                yMin = Math.Min(yMin, ty);
                xMax = Math.Max(xMax, tx);
                yMax = Math.Max(yMax, ty);
            }
        }
        result[0] = xMin;
        result[1] = yMin;
        result[2] = xMax;
        result[3] = yMax;
    }

    private (double X, double Y) Transform(double x, double y)
    {
        var point = _transform.Transform(new[] { x, y });
        if (!double.IsFinite(point[0]) || !double.IsFinite(point[1]))
            throw new ApplicationException($"Point ({x}, {y}) cannot be transformed.");
        return (point[0], point[1]);
    }

    public void Dispose()
    {
    }
}
