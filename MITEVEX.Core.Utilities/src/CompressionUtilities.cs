using System.IO.Compression;

namespace MITEVEX.Core.Utilities
{
    /// <summary>
    /// Zips files into one archive, each entry under its file name.
    /// </summary>
    public static class CompressionUtilities
    {
        public static void CompressToZipFile(string zipFilePath, IEnumerable<string> filePaths)
        {
            using var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create);
            foreach (var filePath in filePaths)
            {
                archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
            }
        }

        /// <summary>
        /// Reads each file while another writer may hold it open, such as a live log file. Missing
        /// or unreadable files are left out; the names of the files that went in are returned.
        /// </summary>
        public static List<string> CompressFilesInUseToZipFile(string zipFilePath, IEnumerable<string> filePaths)
        {
            var included = new List<string>();
            using var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create);
            foreach (var filePath in filePaths)
            {
                try
                {
                    using var source = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var entry = archive.CreateEntry(Path.GetFileName(filePath)).Open();
                    source.CopyTo(entry);
                    included.Add(Path.GetFileName(filePath));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return included;
        }
    }
}
