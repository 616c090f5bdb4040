// Stand-in for GDAL's OSGeo.OGR binding (not served here): the "ESRI Shapefile" driver, writing
// point layers with their attribute fields and .prj through NetTopologySuite.IO.Esri.Shapefile.
using NetTopologySuite.Features;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;
using NtsPoint = NetTopologySuite.Geometries.Point;

namespace OSGeo.OGR;

public enum wkbGeometryType
{
    wkbUnknown = 0,
    wkbPoint = 1,
}

public enum FieldType
{
    OFTInteger = 0,
    OFTReal = 2,
    OFTString = 4,
}

public static class Ogr
{
    public const int OGRERR_NONE = 0;
    public const int OGRERR_FAILURE = 6;
    public const int OGRERR_CORRUPT_DATA = 5;
    public const int OGRERR_UNSUPPORTED_SRS = 7;

    /// <summary>
    /// Registers nothing. In this stub, GetDriverByName below returns the Shapefile driver whether
    /// or not this ran, whereas GDAL returns null for a driver that was never registered.
    /// </summary>
    public static void RegisterAll()
    {
    }

    public static Driver? GetDriverByName(string name) =>
        string.Equals(name, "ESRI Shapefile", StringComparison.OrdinalIgnoreCase) ? new Driver() : null;
}

public class Driver : IDisposable
{
    public DataSource? CreateDataSource(string path, string[]? options) =>
        Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))) ? new DataSource(path) : null;

    public void Dispose()
    {
    }
}

public class DataSource : IDisposable
{
    private readonly string _path;
    private readonly List<Layer> _layers = [];

    internal DataSource(string path) => _path = path;

    public Layer? CreateLayer(string name, OSR.SpatialReference? srs, wkbGeometryType type, string[]? options)
    {
        // Only point layers are made here; any other geometry type gives null, though GDAL's
        // Shapefile driver also creates line and polygon layers.
        if (type != wkbGeometryType.wkbPoint)
            return null;
        // A path ending in .shp is the layer's file; otherwise it is a folder the layer is written in.
        var file = _path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase) ? _path : Path.Combine(_path, name + ".shp");
        var layer = new Layer(file, srs);
        _layers.Add(layer);
        return layer;
    }

    public void SyncToDisk()
    {
        foreach (var layer in _layers)
            layer.SyncToDisk();
    }

    public void Dispose() => SyncToDisk();
}

public class Layer : IDisposable
{
    private readonly string _file;
    private readonly string? _projection;
    private readonly FeatureDefn _definition = new();
    private readonly List<Feature> _features = [];
    private bool _dirty = true;

    internal Layer(string file, OSR.SpatialReference? srs)
    {
        _file = file;
        if (srs != null && srs.ExportToWkt(out var wkt, null) == Ogr.OGRERR_NONE && wkt.Length > 0)
            _projection = wkt;
    }

    public int CreateField(FieldDefn field, int approxOk)
    {
        if (_definition.Fields.Any(f => string.Equals(f.Name, field.Name, StringComparison.OrdinalIgnoreCase)))
            return Ogr.OGRERR_FAILURE;
        _definition.Fields.Add(field);
        _dirty = true;
        return Ogr.OGRERR_NONE;
    }

    public FeatureDefn GetLayerDefn() => _definition;

    public int CreateFeature(Feature feature)
    {
        if (feature.Geometry is not NtsPoint)
            return Ogr.OGRERR_FAILURE;
        _features.Add(feature.Copy());
        _dirty = true;
        return Ogr.OGRERR_NONE;
    }

    /// <summary>Writes the .shp, .shx, .dbf and .prj files of everything created so far.</summary>
    public int SyncToDisk()
    {
        if (!_dirty)
            return Ogr.OGRERR_NONE;
        var fields = _definition.Fields.Select(f => f.Type switch
        {
            FieldType.OFTInteger => (DbfField)new DbfNumericInt32Field(f.Name, f.Width > 0 ? f.Width : 10),
            FieldType.OFTReal => new DbfNumericDoubleField(f.Name, f.Width > 0 ? f.Width : 24, f.Precision > 0 ? f.Precision : 15),
            _ => new DbfCharacterField(f.Name, f.Width > 0 ? f.Width : 80),
        }).ToArray();
        var options = new ShapefileWriterOptions(ShapeType.Point, fields) { Projection = _projection };
        using (var writer = Shapefile.OpenWrite(_file, options))
        {
            foreach (var feature in _features)
            {
                writer.Geometry = feature.Geometry;
                foreach (var field in writer.Fields)
                    field.Value = feature.Values.GetValueOrDefault(field.Name);
                writer.Write();
            }
        }
        _dirty = false;
        return Ogr.OGRERR_NONE;
    }

    public void Dispose() => SyncToDisk();
}

public class FeatureDefn
{
    internal List<FieldDefn> Fields { get; } = [];

    public int GetFieldCount() => Fields.Count;
}

public class FieldDefn : IDisposable
{
    public FieldDefn(string name, FieldType type)
    {
        Name = name;
        Type = type;
    }

    internal string Name { get; }
    internal FieldType Type { get; }
    internal int Width { get; private set; }
    internal int Precision { get; private set; }

    public void SetWidth(int width) => Width = width;

    public void SetPrecision(int precision) => Precision = precision;

    public void Dispose()
    {
    }
}

public class Geometry : IDisposable
{
    private static readonly NetTopologySuite.Geometries.GeometryFactory Factory = new();
    private readonly wkbGeometryType _type;

    public Geometry(wkbGeometryType type) => _type = type;

    internal NtsGeometry? Value { get; private set; }

    public void AddPoint_2D(double x, double y)
    {
        if (_type == wkbGeometryType.wkbPoint)
            Value = Factory.CreatePoint(new NetTopologySuite.Geometries.Coordinate(x, y));
    }

    public void Dispose()
    {
    }
}

public class Feature : IDisposable
{
    private readonly FeatureDefn _definition;

    public Feature(FeatureDefn definition) => _definition = definition;

    internal NtsGeometry? Geometry { get; private set; }
    internal Dictionary<string, object?> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public int SetGeometry(Geometry geometry)
    {
        Geometry = geometry.Value?.Copy();
        return Ogr.OGRERR_NONE;
    }

    public void SetField(string name, string value) => Set(name, value);

    public void SetField(string name, int value) => Set(name, value);

    public void SetField(string name, double value) => Set(name, value);

    private void Set(string name, object value)
    {
        var field = _definition.Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApplicationException($"No field '{name}' in the layer.");
        Values[field.Name] = field.Type switch
        {
            FieldType.OFTInteger => Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture),
            FieldType.OFTReal => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    internal Feature Copy()
    {
        var copy = new Feature(_definition) { Geometry = Geometry };
        foreach (var (key, value) in Values)
            copy.Values[key] = value;
        return copy;
    }

    public void Dispose()
    {
    }
}
