/*
 * Reads STB files with STBReaderNET, either collecting the GPS start of every datastack or
 * returning the first datastack. Both methods work synchronously and return an already completed
 * task.
 */
using TEMImage.Shared.Services.Interfaces;
using FileReaderNET;

namespace TEMImage.Shared.Services.StbFiles;

internal class STBFileService : IStbFileService
{
    public Task<List<object>> LoadCoordinatesFromSTBFileAsync(string filePath)
    {
        List<object> coordinates = [];
        var stb = STBReaderNET.STB.STBFile.Read(filePath); // May return many datastacks
        foreach (var datastack in stb.Datastacks)
        {
            var gps = datastack.GPSStart;
            // Each entry is an anonymous object holding Latitude, Longitude and Time, so callers
            // get it only as object.
            coordinates.Add(new {gps.Latitude, gps.Longitude, gps.Time});
        }
        return Task.FromResult(coordinates);
    }
    public Task<STBReaderNET.STB.Datastack> LoadSTBFileAsync(string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        {
            var stb = STBReaderNET.STB.STBFile.Read(stream);
            _ = stb.AllDatastacks;
        }
        
        var file = STBReaderNET.STB.STBFile.Read(filePath);
        if (file.Datastacks.Any())
        {
            try
            {
                return Task.FromResult(file.Datastacks.FirstOrDefault());
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load datastack from {filePath}: {ex.Message}");
            }
        }
       
        // A file with no datastacks throws rather than returning null.
        throw new Exception($"No datastacks found in {filePath}");
    }
}
