using System.ComponentModel;
using System.Diagnostics;
using TEMImage.Features.LupusInversion.Domain.Exceptions;
using TEMImage.Features.LupusInversion.Domain.Interface;

namespace TEMImage.Features.LupusInversion.Infrastructure;

/// <summary>
/// Production wrapper around <see cref="Process"/>, used to run the LupusInversion executable.
/// </summary>
public class InversionProcess : Process, IInversionProcess
{
    /// <summary>
    /// <c>ERROR_FILE_NOT_FOUND</c> — the value a <see cref="Win32Exception"/> reports in its
    /// <see cref="Win32Exception.NativeErrorCode"/> when the executable cannot be located.
    /// </summary>
    private const int FileNotFoundErrorCode = 2;

    /// <inheritdoc />
    bool IInversionProcess.Start()
    {
        // Only a missing executable is turned into the domain exception; other start failures
        // propagate unchanged.
        try
        {
            return Start();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == FileNotFoundErrorCode)
        {
            throw new LupusEngineNotFoundException(
                "The LupusInversion executable could not be found: " + StartInfo.FileName,
                StartInfo.FileName, ex);
        }
    }

    /// <inheritdoc />
    void IInversionProcess.Kill() => Kill();

    /// <inheritdoc />
    Task IInversionProcess.WaitForExitAsync(CancellationToken ct) => WaitForExitAsync(ct);

    /// <inheritdoc />
    bool IInversionProcess.HasExited => HasExited;
}
