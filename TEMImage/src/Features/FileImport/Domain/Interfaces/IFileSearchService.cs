/*
 * Finds STB, line and model files for a given path and returns each set as a list of path strings.
 */
namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IFileSearchService
{
    List<string> FindStbFiles(string path);
    List<string> FindLineFiles(string path);
    List<string> FindModelFiles(string path);
}
