// Stand-in for MaxRev.Gdal.Core (not served here), which loads GDAL's native libraries. The OSGeo
// stand-in beside it needs no native library, so configuring only records that it was done.
namespace MaxRev.Gdal.Core;

public static class GdalBase
{
    public static bool IsConfigured { get; private set; }

    public static void ConfigureAll() => IsConfigured = true;
}
