/*
 * Looks up a permission by name as a result type the caller chooses, and reports whether a given
 * instrument, or any instrument, is licensed.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IPermissionService
{
    TPermission GetPermission<TPermission>(string permissionName);
    bool IsInstrumentLicensed(InstrumentType instrumentType);
    bool IsAnyInstrumentLicensed();
}
