using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TEMImage.Shared.Utilities;

/// <summary>
/// Off-UI-thread, batched file-existence checks using <see cref="File.Exists"/>.
/// </summary>
public static class FileAvailability
{
    /// <summary>Returns, index-aligned with <paramref name="paths"/>, whether each path's file exists.</summary>
    public static Task<bool[]> ExistAsync(IEnumerable<string> paths)
        => Task.WhenAll(paths.Select(path => Task.Run(() => File.Exists(path))));
}
