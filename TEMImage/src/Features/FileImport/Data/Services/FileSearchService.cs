/*
 * Searches a directory and all its subdirectories for .stb files, .lin files, and model files
 * named ModelsLine*.json. A missing directory yields an empty list instead of an exception. Only
 * the .stb results are sorted; the other two keep the order the file system returns.
 */
using System.IO;
using TEMImage.Features.FileImport.Domain.Interfaces;

namespace TEMImage.Features.FileImport.Data.Services;

public class FileSearchService : IFileSearchService
{
    public List<string> FindStbFiles(string path)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        // Case-insensitive ordinal sort of full paths, so "a.stb" sorts before "B.stb" even though
        // 'B' has the lower code.
        return Directory.GetFiles(path, "*.stb", SearchOption.AllDirectories)
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public List<string> FindLineFiles(string path)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        return Directory.GetFiles(path, "*.lin", SearchOption.AllDirectories).ToList();
    }

    public List<string> FindModelFiles(string path)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        return Directory.GetFiles(path, "ModelsLine*.json", SearchOption.AllDirectories).ToList();
    }
}
