using OSGeo.OSR;
using TEMImage.Features.DigitalElevationModel.Domain.Exceptions;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Geospatial;

namespace TEMImage.Features.DigitalElevationModel.Data.Adapters
{
    /// <summary>
    /// <see cref="CoordinateTransform"/> between two EPSG coordinate systems.
    /// </summary>
    public class CoordinateTransformAdapter : CoordinateTransform, ICoordinateTransformer
    {
        public CoordinateTransformAdapter(int fromEpsg, int toEpsg)
            : base(CoordinateTransform.EPSG(fromEpsg), CoordinateTransform.EPSG(toEpsg))
        {
        }
    }

    public class CoordinateTransformFactory : ICoordinateTransformerFactory
    {
        public ICoordinateTransformer GetCoordinateTransformer(int fromEpsg, int toEpsg) =>
            new CoordinateTransformAdapter(fromEpsg, toEpsg);
    }

    /// <summary>
    /// Builds <see cref="SpatialReference"/> objects from whatever the caller has at hand, and
    /// hands back their horizontal-only systems.
    /// </summary>
    internal static class GdalCrs
    {
        public const int Wgs84Epsg = 4326;
        /// <summary>
        /// Upper bound on points per bulk TransformPoints call; the last chunk may be shorter.
        /// </summary>
        const int TransformBatchSize = 4096;

        /// <summary>Creates the spatial reference for an EPSG code held by the project tables.</summary>
        public static SpatialReference FromEpsg(int epsg)
        {
            if (epsg <= 0)
                throw new ArgumentOutOfRangeException(nameof(epsg), epsg, "EPSG must be a positive integer.");

            // Invariant culture keeps the code free of group separators or other locale formatting
            // that the EPSG: prefix parser would reject.
            return FromUserInput("EPSG:" + epsg.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Creates a spatial reference from whatever a user or a file supplied: an EPSG code, a WKT
        /// string, a PROJ string, or an ESRI .prj body.
        ///
        /// The catch this method exists to hide is axis order. EPSG geographic systems are defined
        /// in latitude-longitude order (EPSG:4326 means latitude first), while older WKT1 strings
        /// are used in longitude-latitude order. Left alone, that difference turns coordinate
        /// pairs into their own reflection across the y=x diagonal.
        /// Forcing TRADITIONAL_GIS_ORDER collapses all of that to "x = easting, y = northing, always".
        /// </summary>
        public static SpatialReference FromUserInput(string definition)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(definition);

            GdalStartup.EnsureStarted();

            string text = definition.Trim();

            // In this application's convention a bare integer is always an EPSG
            // code, so say so explicitly.
            if (int.TryParse(text, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out int bareCode))
            {
                text = "EPSG:" + bareCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Built empty so that SetFromUserInput alone decides the definition.
            var srs = new SpatialReference(string.Empty);
            int status;

            try
            {
                // ALLOW_NETWORK_ACCESS=NO: resolving a definition must never go to the network.
                // If it is not already known locally it simply does not resolve, and the caller
                // is told that directly.
                status = srs.SetFromUserInput(text, new[] { "ALLOW_NETWORK_ACCESS=NO" });
            }
            catch (ApplicationException cause)
            {
                // Both failure paths dispose the native object before throwing because the caller
                // never receives it to dispose itself.
                srs.Dispose();
                throw new DemFileException(
                    $"'{text}' is not a coordinate system GDAL/PROJ recognises.",
                    DemFileFailure.UnknownCoordinateSystem,
                    cause);
            }

            if (status != OSGeo.OGR.Ogr.OGRERR_NONE)
            {
                srs.Dispose();
                throw new DemFileException(
                    $"'{text}' is not a coordinate system GDAL/PROJ recognises (OGR error {status}).",
                    DemFileFailure.UnknownCoordinateSystem,
                    null);
            }

            // Must come after a successful parse; callers always get x as easting or longitude and
            // y as northing or latitude.
            srs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
            return srs;
        }

        /// <summary>
        /// The horizontal (2‑D) system underlying <paramref name="srs"/> — for a compound
        /// system, its horizontal component with the vertical datum removed; otherwise a copy.
        /// </summary>
        public static SpatialReference Horizontal(SpatialReference srs)
        {
            // Works on a clone so the caller's spatial reference keeps its vertical component and
            // axis strategy.
            SpatialReference clone = srs.Clone();
            if (clone.IsCompound() != 0)
                clone.StripVertical();
            // Cloning is not relied on to keep the mapping strategy, so it is set again.
            clone.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
            return clone;
        }

        /// <summary>
        /// The EPSG code of <paramref name="srs"/> if its authority identifies it as one; otherwise
        /// null.
        /// </summary>
        public static int? TryIdentifyEpsg(SpatialReference srs)
        {
            using SpatialReference clone = srs.Clone();
            // Identification failure is not an error here; the authority lookup below then simply
            // finds no EPSG entry and null is returned.
            try { clone.AutoIdentifyEPSG(); } catch (ApplicationException) { /* nothing to find */ }

            string authority = clone.GetAuthorityName(null);
            string code = clone.GetAuthorityCode(null);

            // Only a positive integer code under the EPSG authority counts; other authorities or
            // non-numeric codes give null.
            return string.Equals(authority, "EPSG", StringComparison.OrdinalIgnoreCase)
                   && int.TryParse(code, System.Globalization.NumberStyles.Integer,
                                   System.Globalization.CultureInfo.InvariantCulture, out int epsg)
                   && epsg > 0
                       ? epsg
                       : null;
        }

        /// <summary>
        /// A human-readable description of <paramref name="srs"/>: "EPSG:26910 (NAD83 / UTM zone 10N)"
        /// when the EPSG code is known, otherwise the coordinate system's name, otherwise null.
        /// </summary>
        public static string? Describe(SpatialReference srs)
        {
            string name = srs.GetName() ?? string.Empty;
            // A name of "unknown" in any case is treated the same as having no name.
            bool haveName = !string.IsNullOrWhiteSpace(name) && !string.Equals(name, "unknown", StringComparison.OrdinalIgnoreCase);

            int? epsg = TryIdentifyEpsg(srs);

            if (epsg.HasValue)
                return haveName ? $"EPSG:{epsg.Value} ({name})" : $"EPSG:{epsg.Value}";

            return haveName ? name : null;
        }

        /// <summary>
        /// Transforms <paramref name="xs"/>/<paramref name="ys"/> in place with
        /// <paramref name="transform"/>, in chunks of at most <see cref="TransformBatchSize"/> points.
        ///
        /// A chunk that fails as a whole is retried one point at a time before the points
        /// inside it are written off as NaN: a single failing point aborts the bulk request
        /// even though every other point in the chunk is usable.
        /// </summary>
        public static void TransformInPlace(CoordinateTransformation transform, double[] xs, double[] ys)
        {
            // One three-element buffer is reused by every single-point retry; TransformPoint
            // writes x, y, z into it.
            var single = new double[3];

            // Chunks start at 0, 4096, 8192 and so on; for 10000 points the last chunk holds 10000
            // - 8192 = 1808 points. An empty array skips the loop and nothing is transformed.
            for (int offset = 0; offset < xs.Length; offset += TransformBatchSize)
            {
                int count = Math.Min(TransformBatchSize, xs.Length - offset);

                var chunkX = new double[count];
                var chunkY = new double[count];
                // Z is passed as zeros and discarded, so any height change from the transform is
                // lost; only x and y are written back.
                var chunkZ = new double[count];
                Array.Copy(xs, offset, chunkX, 0, count);
                Array.Copy(ys, offset, chunkY, 0, count);

                try
                {
                    transform.TransformPoints(count, chunkX, chunkY, chunkZ);
                }
                catch (ApplicationException)
                {
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            // Reads from xs/ys rather than chunkX/chunkY because a failed bulk
                            // call may have left the chunk buffers partly overwritten.
                            transform.TransformPoint(single, xs[offset + i], ys[offset + i], 0.0);
                            chunkX[i] = single[0];
                            chunkY[i] = single[1];
                        }
                        catch (ApplicationException)
                        {
                            chunkX[i] = double.NaN;
                            chunkY[i] = double.NaN;
                        }
                    }
                }

                // Copying back only after the chunk is finished keeps the caller's arrays
                // unchanged for this range until every point has either a result or NaN.
                Array.Copy(chunkX, 0, xs, offset, count);
                Array.Copy(chunkY, 0, ys, offset, count);
            }
        }
    }
}
