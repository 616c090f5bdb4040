using System;
using System.Collections.Generic;

namespace TEMImage.Features.License.Domain;

/// <summary>
/// Details about a license fetched from the license server.
/// </summary>
public sealed record LicenseDetails(
    DateTime ExpirationDate,
    DateTime? SupportExpirationDate,
    int NumberOfRegistrations,
    int MaxActivations,
    string LicenseType,
    int OfflineValidityInDays,
    string LicenseIdentifier,
    IReadOnlyList<string> ActiveUsers,
    IReadOnlyList<string> Permissions);
