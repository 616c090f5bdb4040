using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Decides whether a specific <see cref="InstrumentType"/> is licensed.
/// </summary>
public interface IInstrumentLicenseGate
{
    /// <summary>
    /// Returns true if the given instrument type is licensed (or no license is loaded).
    /// </summary>
    public bool IsLicensed(InstrumentType instrumentType);
}
