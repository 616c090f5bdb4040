using MaxRev.Gdal.Core;
using OSGeo.GDAL;
using OSGeo.OGR;

namespace TEMImage.Shared.Geospatial;

/// <summary>
/// Initializes GDAL/OGR once per process before any native geospatial API is used. Because GDAL
/// configuration is static and global, it must not run concurrently, hence the lock and the once-only
/// guard.
/// </summary>
public static class GdalStartup
{
    private static readonly object StartLock = new();
    private static volatile bool _started;

    public static void EnsureStarted()
    {
        // The volatile read lets threads after the first skip the lock; the second check inside
        // the lock stops two threads that both saw false from both running the setup.
        if (_started)
        {
            return;
        }

        lock (StartLock)
        {
            if (_started)
            {
                return;
            }

            // Configured only if not done already; the GDAL and OGR driver registration below
            // still always runs once.
            if (!GdalBase.IsConfigured)
            {
                GdalBase.ConfigureAll();
            }

            Gdal.AllRegister();
            Ogr.RegisterAll();
            // Set last, so other threads never see true before registration has finished.
            _started = true;
        }
    }
}
