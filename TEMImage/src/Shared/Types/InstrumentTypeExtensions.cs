using System;
using System.Collections.Generic;
using System.Linq;

namespace TEMImage.Shared.Types;

/// <summary>
/// Extension methods for <see cref="InstrumentType"/>.
/// </summary>
public static class InstrumentTypeExtensions
{
    private const string STemPermission = "sTEM";

    private const string TTemPermission = "tTEM";

    private const string Tem2GoPermission = "TEM2Go";

    private const string xTEMPermission = "xTEM";

    /// <summary>
    /// sTEM, xTEM and sTEMp form one family, which decides both line-file use and manual drawing
    /// below.
    /// </summary>
    public static bool Is_sTEM(this InstrumentType instrumentType) => instrumentType switch
    {
        InstrumentType.sTEM => true,
        InstrumentType.xTEM => true,
        InstrumentType.sTEMp => true,
        _ => false,
    };

    /// <summary>
    /// Only the non-sTEM family reads line files.
    /// </summary>
    public static bool UsesLineFiles(this InstrumentType instrumentType) => !instrumentType.Is_sTEM();

    /// <summary>
    /// Automatic division is limited to tTEM and floatTEM.
    /// </summary>
    public static bool SupportsAutoLineDivision(this InstrumentType instrumentType) =>
        instrumentType == InstrumentType.tTEM || instrumentType == InstrumentType.floatTEM;

    /// <summary>
    /// Only plain sTEM is excluded here, so xTEM and sTEMp still allow manual lines.
    /// </summary>
    public static bool SupportsManualLineDrawing(this InstrumentType instrumentType) =>
        instrumentType != InstrumentType.sTEM;

    /// <summary>
    /// LicenseSystem.NetAPI permission name for this instrument type's family, or
    /// <c>null</c> when no type-derived license gate applies.
    /// </summary>
    public static string? GetRequiredLicensePermission(this InstrumentType instrumentType) =>
        instrumentType switch
        {
            InstrumentType.sTEM or InstrumentType.sTEMp => STemPermission,
            InstrumentType.tTEM or InstrumentType.floatTEM => TTemPermission,
            InstrumentType.TEM2Go => Tem2GoPermission,
            InstrumentType.xTEM => xTEMPermission,
            _ => null,
        };

    /// <summary>
    /// Every licensable permission token derived from the <see cref="InstrumentType"/>
    /// enum via <see cref="GetRequiredLicensePermission"/>. This is the single source of
    /// truth for permission names; callers should read from here rather than hard-coding
    /// literal strings or enumerating instrument types elsewhere.
    /// </summary>
    public static IReadOnlyList<string> LicensablePermissions { get; } =
        Enum.GetValues<InstrumentType>()
            .Select(type => type.GetRequiredLicensePermission())
            .Where(permission => permission is not null)
            .Select(permission => permission!)
            .Distinct()
            .ToList();
}
