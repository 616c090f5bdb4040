/*
 * Holds a file's name, full path and last-modified time, compared by value.
 */
namespace MITEVEX.Models.DTO.Private;

public record RecentFileDTO(string Name, string FullPath, DateTime DateModified);
