using System.Collections.Generic;
using System.Threading.Tasks;

namespace TEMImage.Shared.Services.StbFiles;

/// <summary>Reads .stb files.</summary>
public interface IStbFileService
{
    Task<List<object>> LoadCoordinatesFromSTBFileAsync(string filePath);
    Task<STBReaderNET.STB.Datastack> LoadSTBFileAsync(string filePath);
}
