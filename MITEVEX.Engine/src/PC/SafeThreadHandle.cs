using Microsoft.Win32.SafeHandles;

namespace MITEVEX.Engine.PC;
/// <summary>
/// Safe handle for managing process and thread handles
/// </summary>
internal sealed class SafeThreadHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// Owns the handle, so it is closed when disposed or finalized.
    /// </summary>
    public SafeThreadHandle() : base(true) { }

    // https://learn.microsoft.com/en-us/windows/desktop/api/handleapi/nf-handleapi-closehandle
    protected override bool ReleaseHandle() {
        return CpuNativeMethods.CloseHandle(handle);
    }
}
