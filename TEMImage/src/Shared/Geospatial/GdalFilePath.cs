namespace TEMImage.Shared.Geospatial;

/// <summary>
/// Paths as GDAL is given them. HDF5-based files (netCDF-4 among them) are opened by a library
/// that takes the full path only, and on Windows only one in ASCII.
/// </summary>
public static class GdalFilePath
{
    private static readonly byte[] Hdf5Signature = [0x89, (byte)'H', (byte)'D', (byte)'F', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Whether the file begins with the HDF5 signature.</summary>
    public static bool IsHdf5(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            var head = new byte[Hdf5Signature.Length];
            return stream.Read(head, 0, head.Length) == head.Length && head.AsSpan().SequenceEqual(Hdf5Signature);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The path handed to GDAL for an HDF5-based file: the full path.</summary>
    public static string ForGdal(string filePath) => Path.GetFullPath(filePath);

    public static bool IsAscii(string path) => path.All(c => c < 128);
}
