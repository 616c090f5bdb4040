/*
 * Loads a file asynchronously into a DemHandle, with optional progress reporting and cancellation,
 * then samples elevation at UTM coordinates through that handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImager.Services;

public interface IDemService
{
    Task<DemHandle> LoadAsync(string filePath, IProgress<DemLoadProgress>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing elevation.
    /// </summary>
    double? SampleElevation(DemHandle handle, double utmX, double utmY);
}
